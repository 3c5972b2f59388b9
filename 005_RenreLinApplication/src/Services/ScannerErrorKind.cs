/*
 * Scanner fault categories; Unknown is zero, so it is the default value.
 */
namespace RenreLin.Application.Services;

public enum ScannerErrorKind
{
    Unknown,
    PaperJam,
    CoverOpen,
    OutOfPaper,
    Offline,
    Busy,
    WarmingUp,
    DoubleFeed,
    Communication,
    DriverError
}
