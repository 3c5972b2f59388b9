namespace RenreLin.Shared;

/// <summary>
/// Options for the Local or Sync operation mode.
/// </summary>
public class SyncOptions
{
    /// <summary>
    /// The operation mode (Local or Sync).
    /// </summary>
    public RenreLin.Shared.Enums.OperationMode Mode { get; set; }
    /// <summary>
    /// The server URL for sync. Only used in Sync mode.
    /// </summary>
    public string? ServerUrl { get; set; }
    /// <summary>
    /// The API key for sync authentication. Only used in Sync mode.
    /// </summary>
    public string? ApiKey { get; set; }
    /// <summary>
    /// The workstation ID. Only used in Sync mode.
    /// </summary>
    public Guid WorkstationId { get; set; }
    /// <summary>
    /// The workstation name. Only used in Sync mode.
    /// </summary>
    public string? WorkstationName { get; set; }
}
