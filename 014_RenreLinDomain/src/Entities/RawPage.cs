using RenreLin.Domain.Common;
using RenreLin.Domain.Enums;
using System.Text.Json.Serialization;

namespace RenreLin.Domain.Entities;

/// <summary>
/// Represents a physical scanned page prior to logical document splitting
/// </summary>
public class RawPage : BaseEntity
{
    public Guid ScanSessionId { get; set; }
    public int ScanSequence { get; set; }
    public string OriginalFilePath { get; set; } = string.Empty;
    public string? ThumbnailPath { get; set; }
    public string? FileHash { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public int Dpi { get; set; }
    public long FileSize { get; set; }
    /// <summary>
    /// There is no initializer, so it starts as Color (0), the value Page sets explicitly.
    /// </summary>
    public ColorMode ColorMode { get; set; }
    public bool IsBlankPage { get; set; }
    public double? BlankScore { get; set; }
    
    /// <summary>
    /// JSON-serialized list of detected barcodes/QRs on this physical page
    /// </summary>
    public string? BarcodeResultsJson { get; set; }

    /// <summary>
    /// Denormalized flag to quickly find separator sheets
    /// </summary>
    public bool IsSeparatorSheet { get; set; }

    /// <summary>
    /// Set to true once post-processing has finished the barcode/QR scan for this page 
    /// (sync or async). Used by auto-analysis to distinguish "not yet scanned" from
    /// "scanned, no barcodes found".
    /// </summary>
    public bool BarcodeScanPerformed { get; set; }

    /// <summary>
    /// JSON-serialized SeparatorPayload (barcode, metadata key-values, etc.) extracted from a master-separator page
    /// </summary>
    public string? SeparatorPayloadJson { get; set; }

    /// <summary>
    /// Raw OCR text captured during the fast post-processing OCR pass (SampleRight or LimitedHeader).
    /// Null when the side was eligible but OCR was not run (skipped / engine not ready).
    /// </summary>
    public string? QuickOcrText { get; set; }

    /// <summary>
    /// Mean confidence (0-100) of the fast-pass OCR, if OCR ran.
    /// </summary>
    public double? OcrConfidence { get; set; }

    /// <summary>
    /// Hash of the header/footer ROI layout, computed from the
    /// fast-pass OCR positions. Same layout => same source document => strong SplitConflict.
    /// Null when OCR is disabled or no text words were detected.
    /// </summary>
    public string? LayoutHash { get; set; }

    /// <summary>
    /// Normalized identifier tokens (alphanumeric, 3+ chars) extracted from the fast-pass OCR text.
    /// Populated during fast-pass post-processing and consumed by live boundary fingerprint analysis.
    /// </summary>
    public string? ExtractedIdentifiersJson { get; set; }

    /// <summary>
    /// Set to true once the fast-pass barcode/OCR analysis has been performed on this page
    /// and the results (e.g., LayoutHash) have been stored directly in the object.
    /// Decouples pagination availability from the large ExtractedIdentifiersJson/LayoutHash columns.
    /// </summary>
    public bool IsAnalyzed { get; set; }

    /// <summary>
    /// Set true once the full-header/footer OCR pass has completed for this page.
    /// Gates duplicate scheduling and prevents re-running an expensive pass that previously found nothing.
    /// </summary>
    public bool IsFullOcrCompleted { get; set; }

    /// <summary>
    /// Indexed header/footer text from the full OCR pass. Consumed by search and lazily by live fingerprint.
    /// </summary>
    public string? FullOcrText { get; set; }

    /// <summary>
    /// Left out of JSON; ScanSessionId carries the link.
    /// </summary>
    [JsonIgnore]
    public ScanSession? ScanSession { get; set; }

    /// <summary>
    /// Side of the sheet: Front or Back.
    /// Capacity planning only: NOT a per-page field in Python VHScan.
    /// </summary>
    public string Side { get; set; } = "Front";
}
