using RenreLin.Domain.Common;

namespace RenreLin.Domain.Entities;

/// <summary>
/// Represents a registered workstation in the system
/// </summary>
public class Workstation : BaseEntity
{
    public string Name { get; set; } = string.Empty;
    public string MachineId { get; set; } = string.Empty;
    public string? IpAddress { get; set; }
    
    /// <summary>
    /// API Key for secure authentication. Set by Desktop on registration.
    /// </summary>
    public string? ApiKey { get; set; }
    // Hash of the API key
    public string? ApiKeyHash { get; set; }
    
    /// <summary>
    /// This is not nullable, so a workstation that has never sent a heartbeat holds
    /// DateTime.MinValue.
    /// </summary>
    public DateTime LastHeartbeat { get; set; }
    public bool IsOnline { get; set; } = false;
    public string? Notes { get; set; }
}
