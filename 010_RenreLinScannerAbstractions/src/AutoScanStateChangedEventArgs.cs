using System;

namespace RenreLin.Scanner.Abstractions;

public sealed class AutoScanStateChangedEventArgs : EventArgs
{
    public AutoScanState State { get; init; }
    /// <summary>
    /// Message defaults to an empty string, so handlers need no null check.
    /// </summary>
    public string Message { get; init; } = string.Empty;
    public int PagesInBatch { get; init; }
    public int PagesInSession { get; init; }

    /// <summary>True when the auto-scan loop is probing for paper by attempting a scan.</summary>
    public bool ProbingByScan { get; init; }
}
