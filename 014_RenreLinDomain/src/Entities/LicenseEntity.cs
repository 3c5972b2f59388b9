/*
 * Describes one license issued to a customer for a product. It holds the status, type, device
 * limit, validity window, offline grace days, allowed release channel, optional scanner binding,
 * tier, page limit and usage, and a JSON list of features. Keys and Activations hold the license
 * keys and device activations. A new license starts as Available and Trial, for one device on the
 * Test channel, with 15 offline grace days and no end date.
 */
using RenreLin.Domain.Common;
using RenreLin.Domain.Enums;

namespace RenreLin.Domain.Entities;

public class LicenseEntity : BaseEntity
{
    public string LicenseCode { get; set; } = string.Empty;
    public Guid CustomerId { get; set; }
    public Customer Customer { get; set; } = default!;
    public Guid ProductId { get; set; }
    public Product Product { get; set; } = default!;
    public PlatformLicenseStatus Status { get; set; } = PlatformLicenseStatus.Available;
    public LicenseType Type { get; set; } = LicenseType.Trial;
    public int MaxDevices { get; set; } = 1;
    public DateTime ValidFrom { get; set; } = DateTime.UtcNow;
    public DateTime? ValidUntil { get; set; }
    public int OfflineGraceDays { get; set; } = 15;
    public ReleaseChannel AllowedChannel { get; set; } = ReleaseChannel.Test;
    public string? ProjectCode { get; set; }
    public string? Notes { get; set; }

    // Hardware Bind & License Metadata Fields
    public string? BoundScannerSerial { get; set; }
    public string? BoundScannerModel { get; set; }
    public string? BoundScannerVendor { get; set; }
    public string Tier { get; set; } = "Enterprise"; // Essential, Professional, Enterprise
    public int? MaxPages { get; set; } // Total or daily page limit
    public bool IsDailyPageLimit { get; set; } = false;
    /// <summary>
    /// Separate from DeviceActivation.UsedPages; nothing in these classes adds one into the other.
    /// </summary>
    public int UsedPages { get; set; } = 0;
    /// <summary>
    /// A JSON array of feature names stored as a string. Unlike ConsentRecord, this class has no
    /// helper to read or write it.
    /// </summary>
    public string FeaturesJson { get; set; } = "[\"Scan\",\"OcrBasic\",\"OcrPaddle\",\"ExportPdf\",\"ExportData\",\"Barcode\",\"Search\",\"BatchProcessing\",\"Customization\",\"BackupRestore\",\"DigitalSignature\"]";

    public ICollection<LicenseKeyEntity> Keys { get; set; } = new List<LicenseKeyEntity>();
    public ICollection<DeviceActivation> Activations { get; set; } = new List<DeviceActivation>();
}
