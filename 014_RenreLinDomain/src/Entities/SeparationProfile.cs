using RenreLin.Domain.Common;
using RenreLin.Domain.Enums;
using System.Text.Json.Serialization;

namespace RenreLin.Domain.Entities;

/// <summary>
/// Configuration for how scanned pages are grouped into logical documents.
/// Supports rule-based segmentation, barcode/QR separators, and AI boundaries.
/// </summary>
public class SeparationProfile : BaseEntity
{
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public int ProfileVersion { get; set; } = 1;
    public bool IsActive { get; set; } = true;
    public bool IsDefault { get; set; }
    
    // Type of Separation
    public SeparationMethodType MethodType { get; set; } = SeparationMethodType.SeparatorSheet;
    
    // Legacy method settings
    public bool EnableBarcodeSeparator { get; set; } = false;
    public bool EnablePatchCodeSeparator { get; set; } = false;
    public bool EnableTextSeparator { get; set; } = false;
    public bool EnableStructuredBarcodeSeparator { get; set; } = false;
    public string? TextBreakRulesJson { get; set; }
    public string? StructuredBarcodeRulesJson { get; set; }
    
    // Barcode & Separator Rules
    public string? BarcodeSeparatorPattern { get; set; }
    /// <summary>
    /// QR separators start on, while the other Enable* separator switches start off.
    /// </summary>
    public bool EnableQrSeparator { get; set; } = true;
    public int FixedPageCount { get; set; }
    /// <summary>
    /// Discard is Exclude (0), the same value as Embedded and IgnoreForGrouping.
    /// </summary>
    public SeparatorDisposition SeparatorDisposition { get; set; } = SeparatorDisposition.Discard;

    // Typed Updated Code 128 separator infrastructure
    public string? SeparatorHmacKey { get; set; }
    public string? SeparatorRoiJson { get; set; }
    /// <summary>
    /// Blank pages do not separate by default. BlankPageThreshold below keeps ProcessingProfile's
    /// default of 97.
    /// </summary>
    public bool BlankPageAsSeparator { get; set; } = false;
    
    // Blank Page Rules
    public int BlankPageThreshold { get; set; } = 97;
    public int BlankPageConsecutiveCount { get; set; } = 1;
    public bool BlankPageDuplexGuard { get; set; } = true;
    
    /// <summary>
    /// JSON configuration for high-confidence rules (Hard Stop) that force document split.
    /// Example: { "TrangTiepNhan": ["TO TRINH", "TO_TRINH"] }
    /// Any page containing "TO TRINH" starts a new document.
    /// </summary>
    public string? HardSplitRulesJson { get; set; }

    /// <summary>
    /// JSON configuration for patterns that MUST stay in the same document as the previous page.
    /// Example: { "TrangTiepNhan": ["TRANG", "|", "SO"] }
    /// Prevents false splits from continuation headers.
    /// </summary>
    public string? HardKeepRulesJson { get; set; }

    /// <summary>
    /// JSON configuration for custom weights of soft signals.
    /// Example: { "DocType": 0.30, "DocNumber": 0.25 }
    /// </summary>
    public string? SoftSignalWeightsJson { get; set; }

    /// <summary>
    /// JSON array of identity fields used as strong soft-signal when OCR detects a value mismatch
    /// between two adjacent pages. e.g. ["Bienso","MaSoThue"]. Null uses defaults.
    /// </summary>
    public string? IdentityFieldsJson { get; set; }
    
    /// <summary>
    /// JSON dictionary mapping Document Types to specific HardSplit and HardKeep rules.
    /// These merge with the global Legacy rules.
    /// Example: {"NGHIEM_THU": { "HardSplit": ["NGHIỆM THU CÔNG TRÌNH"] } }
    /// </summary>
    public string? DocumentTypeOverridesJson { get; set; }
    
    /// <summary>
    /// Both thresholds use a 0–1 scale. The defaults of 0.15 and 0.85 leave a band between them
    /// that neither auto-keeps nor auto-splits.
    /// </summary>
    public double AutoKeepThreshold { get; set; } = 0.15;
    public double AutoSplitThreshold { get; set; } = 0.85;
    /// <summary>
    /// 60 fits a 0–100 scale like RawPage.OcrConfidence, not a 0–1 one.
    /// </summary>
    public double MinOcrConfidenceForSignal { get; set; } = 60;

    /// <summary>
    /// Policy when a sufficient signal (Barcode/OCR/TrangTiepNhan) exists AND Hard Signals disputes it.
    /// Options: "review" (send to user), "accept" (trust signal), "discard" (ignore signal)
    /// </summary>
    public string ConflictPolicy { get; set; } = "review";
    
    // Document Constraints
    public int MinPagesPerDocument { get; set; } = 1;
    public int MinSeparationBetweenBreaks { get; set; } = 1;
    public bool ReviewFirstBoundary { get; set; } = false;
    public int ReviewIfPagesExceed { get; set; } = 0;
    public int MaxPagesPerDocument { get; set; } = 0;
    
    public bool AutoAcceptAll { get; set; }
    public string? AiModelName { get; set; }
    public string? AiModelVersion { get; set; }
    
    /// <summary>
    /// Path to the AI model used for boundary detection or classification.
    /// </summary>
    public string? AiModelPath { get; set; }

    /// <summary>
    /// Nullable: a profile need not belong to a project.
    /// </summary>
    public Guid? ProjectId { get; set; }

    [JsonIgnore]
    public Project? Project { get; set; }
}
