/*
 * Holds a license's status and its full record: key, customer, machine and scanner binding, dates,
 * features, signature and page-quota counters. Computed properties derive quota limits, OEM
 * scanner bundling, the effective SKU, remaining time and Vietnamese display text from these
 * fields. Most of them check Status first, so a license left at None reads as inactive or shows
 * placeholder text, whatever its dates say.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using RenreLin.Domain.Licensing;

namespace RenreLin.License;

/// <summary>
/// Status of a trial or licensed session.
/// </summary>
public enum LicenseStatus
{
    None = 0,
    Valid = 1,
    TrialValid = 2,
    Expired = 3,
    TrialExpired = 4,
    MachineMismatch = 5,
    InvalidSignature = 6,
    TrialIneligible = 7,
    /// <summary>
    /// The aliases reuse earlier values, so Unlicensed and NoLicenseFile equal None and compare
    /// identically to it; do not rely on which name ToString prints for a shared value.
    /// </summary>
    Unlicensed = None,
    NoLicenseFile = None,
    Trial = TrialValid,
    Invalid = InvalidSignature,
    HardwareMismatch = MachineMismatch
}

/// <summary>
/// Contains details of a purchased license key.
/// </summary>
public class LicenseInfo
{
    /// <summary>
    /// Each new instance gets its own Guid, and both timestamps below default to the creation time
    /// in UTC.
    /// </summary>
    public Guid LicenseId { get; set; } = Guid.NewGuid();
    public string ProductKey { get; set; } = string.Empty;
    public string CustomerName { get; set; } = string.Empty;
    public string CustomerEmail { get; set; } = string.Empty;
    public string MachineId { get; set; } = string.Empty;
    public string Edition { get; set; } = string.Empty; // "Basic", "Pro", "Enterprise", "Trial"
    public DateTime IssuedAt { get; set; } = DateTime.UtcNow;
    public DateTime ActivatedAt { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// Null means perpetual: IsPerpetual, DaysRemaining (99999) and both display strings treat it
    /// as no expiry.
    /// </summary>
    public DateTime? ExpiresAt { get; set; } = null;
    public DateTime? OfflineUntil { get; set; }
    public LicenseStatus Status { get; set; } = LicenseStatus.None;
    public List<string> EnabledFeatures { get; set; } = new List<string>();
    public string Signature { get; set; } = string.Empty;
    public string? RawSignedToken { get; set; }

    public string? ScannerSerial { get; set; }
    public string? ScannerModel { get; set; }
    public string? ScannerVendor { get; set; }
    public string? SkuCode { get; set; }
    public int? MaxPages { get; set; }
    /// <summary>
    /// Quota checks use whichever page counter is larger; e.g. MaxPages 100, UsedPages 40,
    /// DeviceUsedPages 70 gives RemainingPages 30.
    /// </summary>
    public int UsedPages { get; set; } = 0;
    public int DeviceUsedPages { get; set; } = 0;
    public bool IsDailyPageLimit { get; set; }
    public string? LastQuotaDateUtc { get; set; }

    /// <summary>
    /// A null, zero or negative MaxPages means no quota, so RemainingPages reports int.MaxValue and
    /// the quota is never exceeded.
    /// </summary>
    [JsonIgnore]
    public bool HasPageQuota => MaxPages.HasValue && MaxPages.Value > 0;

    [JsonIgnore]
    public int RemainingPages => HasPageQuota ? Math.Max(0, MaxPages!.Value - Math.Max(UsedPages, DeviceUsedPages)) : int.MaxValue;

    [JsonIgnore]
    public bool IsPageQuotaExceeded => HasPageQuota && Math.Max(UsedPages, DeviceUsedPages) >= MaxPages!.Value;

    /// <summary>
    /// Bundled requires a scanner serial, plus an OEM-prefixed SkuCode whenever a SkuCode is
    /// present.
    /// </summary>
    public bool IsScannerBundled
    {
        get
        {
            if (string.IsNullOrWhiteSpace(ScannerSerial)) return false;

            // Normal customer licenses have a single-machine SKU such as "VHD-TRL".
            // OEM laboratory licenses must explicitly carry the OEM SKU.
            if (!string.IsNullOrWhiteSpace(SkuCode) && 
                !SkuCode.StartsWith("VHD-OEM", StringComparison.OrdinalIgnoreCase) && 
                !SkuCode.StartsWith("RenreLin-OEM", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var serial = ScannerSerial.Trim();
            // Compatibility with old tokens that omitted SkuCode and wrote PKG /
            // device-locked OEM tokens with the wildcard serial.
            if (serial == "0000" || serial == "0001" || serial == "0002" || serial == "0003")
            {
                // A serial from 0000 to 0003 counts only if there is a scanner model, MachineId is
                // "*", or the product key has an OEM prefix.
                if (string.IsNullOrWhiteSpace(ScannerModel) && MachineId != "*" &&
                    (ProductKey?.StartsWith("VHD-OEM-", StringComparison.OrdinalIgnoreCase) != true) &&
                    (ProductKey?.StartsWith("VHS-OEM-", StringComparison.OrdinalIgnoreCase) != true))
                    return false;
            }

            return true;
        }
    }

    /// <summary>
    /// The signed-token hydration in the codec copies this value into SkuCode when the payload
    /// carries none.
    /// </summary>
    public string EffectiveSkuCode
    {
        get
        {
            if (Status == LicenseStatus.None) return "—";

            // Legacy normal tokens may contain SKUs tied to the previous physical scanner.
            // They must not be displayed or used to label a newly bound machine.
            if (string.IsNullOrWhiteSpace(SkuCode) ||
                (!IsScannerBundled &&
                 (SkuCode.StartsWith("VHD-OEM", StringComparison.OrdinalIgnoreCase) ||
                  SkuCode.StartsWith("RenreLin-OEM", StringComparison.OrdinalIgnoreCase))))
            {
                // A missing SKU, or an OEM SKU on a license that is not bundled, is rebuilt from
                // edition, dates, vendor and quota, with a count of 1.
                return FeatureCatalog.BuildSkuCode(
                    Edition,
                    IsScannerBundled,
                    IssuedAt,
                    ExpiresAt,
                    1,
                    ScannerVendor,
                    MaxPages,
                    IsDailyPageLimit);
            }

            return SkuCode;
        }
    }

    /// <summary>
    /// Only Valid and TrialValid are active; any other status makes DaysRemaining 0 and HasFeature
    /// false.
    /// </summary>
    public bool IsActive => Status == LicenseStatus.Valid || Status == LicenseStatus.TrialValid;
    [JsonIgnore]
    public bool IsTrial => string.Equals(Edition, "Trial", StringComparison.OrdinalIgnoreCase) || 
                           (!string.IsNullOrWhiteSpace(SkuCode) && 
                            (SkuCode.StartsWith("VHD-TRL", StringComparison.OrdinalIgnoreCase) || 
                             SkuCode.StartsWith("RenreLin-TRL", StringComparison.OrdinalIgnoreCase)));
    public bool IsPerpetual => IsActive && ExpiresAt is null;

    public int DaysRemaining
    {
        get
        {
            if (!IsActive) return 0;
            if (ExpiresAt is null) return 99999;
            var days = (ExpiresAt.Value - DateTime.UtcNow).TotalDays;
            // Partial days round up: 1.2 days left gives 2.
            return days <= 0 ? 0 : (int)Math.Ceiling(days);
        }
    }

    public TimeSpan? TimeRemaining
    {
        get
        {
            // Null covers both inactive and perpetual licenses, and past expiry the value is
            // clamped to zero.
            if (!IsActive || ExpiresAt is null) return null;
            var span = ExpiresAt.Value - DateTime.UtcNow;
            return span <= TimeSpan.Zero ? TimeSpan.Zero : span;
        }
    }

    public string ExpirationDisplayString
    {
        get
        {
            // Status checks come before the date, so a machine or signature failure is shown even
            // when an expiry exists.
            if (Status == LicenseStatus.None) return "—";
            if (Status == LicenseStatus.MachineMismatch) return "Sai mã thiết bị";
            if (Status == LicenseStatus.InvalidSignature) return "Chữ ký không hợp lệ";
            if (ExpiresAt is null) return "Vô thời hạn (Vĩnh viễn)";
            // The expiry is stored in UTC and converted to local time only for display.
            return ExpiresAt.Value.ToLocalTime().ToString("dd/MM/yyyy HH:mm");
        }
    }

    public string TimeRemainingDisplayString
    {
        get
        {
            if (Status == LicenseStatus.None) return "Chưa kích hoạt";
            if (Status == LicenseStatus.MachineMismatch) return "Sai mã máy thiết bị";
            if (Status == LicenseStatus.InvalidSignature) return "Chữ ký không hợp lệ";
            // The date is checked as well as the status, so a Valid license whose expiry has
            // passed still shows as expired.
            if (Status == LicenseStatus.Expired || Status == LicenseStatus.TrialExpired) return "Đã hết hạn";
            if (ExpiresAt is null) return "Vĩnh viễn (Không thời hạn)";

            var span = ExpiresAt.Value - DateTime.UtcNow;
            if (span <= TimeSpan.Zero) return "Đã hết hạn";

            // Units round up: 26 hours shows 2 days and 90 minutes shows 2 hours.
            if (span.TotalDays >= 1)
                return $"Còn {(int)Math.Ceiling(span.TotalDays)} ngày";
            if (span.TotalHours >= 1)
                return $"Còn {(int)Math.Ceiling(span.TotalHours)} giờ";
            return "Còn dưới 1 giờ";
        }
    }

    public bool HasFeature(string featureName)
    {
        // An inactive license grants no feature, even when the feature appears in EnabledFeatures.
        if (!IsActive) return false;
        if (string.IsNullOrWhiteSpace(featureName)) return false;
        return FeatureCatalog.IsFeatureEnabled(EnabledFeatures, featureName);
    }
}
