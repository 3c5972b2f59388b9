/*
 * Represents one client device by its DeviceId string, with last-seen details, a block flag and
 * reason, and its activations.
 */
using RenreLin.Domain.Common;

namespace RenreLin.Domain.Entities;

public class DeviceEntity : BaseEntity
{
    public string DeviceId { get; set; } = string.Empty;
    public string DeviceName { get; set; } = string.Empty;
    public string? OperatingSystem { get; set; }
    public string? AppVersion { get; set; }
    public DateTime LastSeenAt { get; set; } = DateTime.UtcNow;
    public string? LastIp { get; set; }
    /// <summary>
    /// IsBlocked and BlockReason are independent, so a reason stays after unblocking unless it is
    /// cleared.
    /// </summary>
    public bool IsBlocked { get; set; }
    public string? BlockReason { get; set; }

    public ICollection<DeviceActivation> Activations { get; set; } = new List<DeviceActivation>();
}
