/*
 * Links one license to one device as an activation, holding its status, activation mode, admin
 * details, optional scanner serial and offline token, and a per-activation count of used pages.
 */
using RenreLin.Domain.Common;
using RenreLin.Domain.Enums;
using System.Text.Json.Serialization;

namespace RenreLin.Domain.Entities;

public class DeviceActivation : BaseEntity
{
    public Guid LicenseId { get; set; }
    [JsonIgnore]
    public LicenseEntity License { get; set; } = default!;
    public Guid DeviceEntityId { get; set; }
    /// <summary>
    /// Unlike License, Device has no JsonIgnore, so serializing an activation includes the device
    /// object.
    /// </summary>
    public DeviceEntity Device { get; set; } = default!;
    public DateTime ActivatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? DeactivatedAt { get; set; }
    public DeviceActivationStatus Status { get; set; } = DeviceActivationStatus.Active;

    // Hardware Bind & Online-Offline Token Fields
    public ActivationMode ActivationMode { get; set; } = ActivationMode.Online;
    public string? IssuedByAdmin { get; set; }
    public string? AdminNotes { get; set; }
    public string? ScannerSerial { get; set; }
    public string? OfflineToken { get; set; }
    /// <summary>
    /// Defaults to 15 days after construction, which matches the default of
    /// LicenseEntity.OfflineGraceDays but is not read from it; a license with a different grace
    /// period needs this set explicitly.
    /// </summary>
    public DateTime OfflineTokenUntil { get; set; } = DateTime.UtcNow.AddDays(15);
    public int UsedPages { get; set; } = 0;
}
