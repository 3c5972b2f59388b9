namespace RenreLin.Shared.Enums;

/// <summary>
/// Status eines Verarbeitungsauftrags.
/// </summary>
public enum ProcessingJobStatus
{
    /// <summary>
    /// Each member has an explicit number, so reordering members keeps its value.
    /// </summary>
    Pending = 0,
    Running = 1,
    Completed = 2,
    Failed = 3,
    Cancelled = 4
}
