/*
 * Names the stages of an automatic paper scan, from waiting to stopped or timed out.
 */
namespace RenreLin.Scanner.Abstractions;

public enum AutoScanState
{
    WaitingForPaper = 0,
    PaperDetected = 1,
    Scanning = 2,
    BatchCompleted = 3,
    Completed = 4,
    Stopped = 5,
    TimedOut = 6
}
