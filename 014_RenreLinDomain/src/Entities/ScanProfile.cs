/*
 * Bundles the settings for one scan run: source, duplex, resolution, color and paper, the
 * automatic cleanup toggles, page limits, output naming and storage, and links to an optional
 * metadata template and separation profile. Only the ids of the linked records serialize to JSON,
 * because both navigations are ignored.
 */
using RenreLin.Domain.Common;
using RenreLin.Domain.Enums;
using System.Text.Json.Serialization;

namespace RenreLin.Domain.Entities;

/// <summary>
/// Configuration for scanning operations
/// </summary>
public class ScanProfile : BaseEntity
{
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public ScanSource Source { get; set; } = ScanSource.Adf;
    public bool Duplex { get; set; } = false;
    public int Resolution { get; set; } = 300;
    public ColorMode ColorMode { get; set; } = ColorMode.Grayscale;
    public PaperSize PaperSize { get; set; } = PaperSize.A4;
    
    public string ImageFormat { get; set; } = "TIFF";
    
    public bool AutoDeskew { get; set; } = true;
    public bool AutoCrop { get; set; } = true;
    public bool AutoRotate { get; set; } = true;
    public bool AutoDespeckle { get; set; } = true;
    public bool AutoHolePunchRemoval { get; set; } = true;
    public bool AutoCornerHoleRemoval { get; set; } = true;
    public bool AutoTearRemoval { get; set; } = true;
    public bool AutoRemoveBlankPages { get; set; } = true;

    /// <summary>
    /// Stored as text rather than as the BlankPageAction enum; the default "Remove" matches the
    /// name of an alias of AutoDelete in that enum.
    /// </summary>
    public string BlankPageAction { get; set; } = "Remove";

    public PageLimitMode PageLimitMode { get; set; } = PageLimitMode.None;
    public int MaxPages { get; set; } = 0;
    public int Brightness { get; set; } = 0;
    public int Contrast { get; set; } = 0;
    public bool IsDefault { get; set; }

    public string StoragePath { get; set; } = string.Empty;
    
    /// <summary>
    /// File naming format template
    /// </summary>
    public string NamingTemplate { get; set; } = "{ProjectCode}_{BatchCode}_{DocumentCode}";
    /// <summary>
    /// Both default to an empty string rather than null, so code that parses them as JSON has to
    /// handle an empty value.
    /// </summary>
    public string OcrConfigJson { get; set; } = string.Empty;
    public string ProcessingConfigJson { get; set; } = string.Empty;
    
    /// <summary>
    /// Optional; when null the profile uses no metadata template and the MetadataTemplate
    /// navigation stays null.
    /// </summary>
    public Guid? MetadataTemplateId { get; set; }
    
    [JsonIgnore]
    public MetadataTemplate? MetadataTemplate { get; set; }

    // Separation Integration
    public Guid? SeparationProfileId { get; set; }

    [JsonIgnore]
    public SeparationProfile? SeparationProfile { get; set; }

    /// <summary>
    /// Configuration for post-scan processing timing.
    /// Controls the "thinking gap" between captures to prevent UI hammering.
    /// </summary>
    public int InterPageDelayMs { get; set; } = 500;
    /// <summary>
    /// Time for hardware/driver to settle after a scan stop.
    /// </summary>
    public int StabilizationDelayMs { get; set; } = 500;
}
