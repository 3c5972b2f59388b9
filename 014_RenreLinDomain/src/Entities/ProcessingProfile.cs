using RenreLin.Domain.Common;
using RenreLin.Domain.Enums;

namespace RenreLin.Domain.Entities;

/// <summary>
/// Configurable image processing pipeline for scanned documents
/// </summary>
public class ProcessingProfile : BaseEntity
{
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }

    /// <summary>
    /// All is 4095, which covers bits 1 through 2048. Sharpen (4096) and AdaptiveContrast (8192)
    /// lie outside it, so the default leaves them off.
    /// </summary>
    public ImageProcessingStep EnabledSteps { get; set; } = ImageProcessingStep.All;

    // === Document Separation ===
    public DocumentSeparationMethod SeparationMethod { get; set; }
    /// <summary>
    /// SeparationMethod above has no initializer, so it starts as None (0). The count starts at 0
    /// and the patterns start null.
    /// </summary>
    public int FixedPageCount { get; set; }
    public string? BarcodePattern { get; set; }
    public string? OcrRulePattern { get; set; }

    // === Remove Blank Pages (match Python return_result) ===
    /// <summary>Blank remove threshold: average RGB of 16 corners must be >= this to be considered blank (Python: 97)</summary>
    public int BlankPageThreshold { get; set; } = 97;
    /// <summary>Delete threshold: if blankCount exceeds this, delete ALL blank pages (Python: 98.5)</summary>
    public double BlankPageDeleteThreshold { get; set; } = 98.5;
    /// <summary>
    /// Flag is the same value as Annotate. Delete and Remove are both AutoDelete.
    /// </summary>
    public BlankPageAction BlankPageAction { get; set; } = BlankPageAction.Flag;

    // === Auto Correct Orientation ===
    public double MaxDeskewAngle { get; set; } = 15.0;

    // === Clear Black Borders ===
    /// <summary>Denoise strength (0-10)</summary>
    public int DenoiseStrength { get; set; } = 2;

    // === Color Adjustment ===
    /// <summary>Contrast alpha multiplier (default 1.1)</summary>
    public double ContrastAlpha { get; set; } = 1.1;
    public double ContrastBeta { get; set; }

    /// <summary>
    /// The method is held as a string, so a misspelled name is not caught at compile time.
    /// </summary>
    public string BinarizationMethod { get; set; } = "Otsu";
    public int BinarizationThreshold { get; set; } = 128;

    // === Quality Checks ===
    public int MinAcceptableDpi { get; set; } = 200;
    public double BlurThreshold { get; set; } = 50.0;
    /// <summary>
    /// The defaults keep ScanDpi (300) above MinAcceptableDpi (200).
    /// </summary>
    public int ScanDpi { get; set; } = 300;

    // === Auto Correct Orientation (match Python autocorrectOrientation.py) ===
    /// <summary>Min red-pixel ratio required to accept a 180° rotation decision (Python: 0.85).</summary>
    public double OrientationMinConfidence { get; set; } = 0.85;

    // === Despeckle / salt-and-pepper (match Python salt_pepper_fix.py) ===
    /// <summary>Max connected-component area (px) at 300 DPI eligible for removal (Python: 25).</summary>
    public int DespeckleMaxAreaAt300Dpi { get; set; } = 25;
    /// <summary>Max component width/height (px) at 300 DPI eligible for removal (Python: 7).</summary>
    public int DespeckleMaxDimAt300Dpi { get; set; } = 7;

    // === Hole-based rotation (match Python holepunch_and_hole_holepunch_fix.py / punchHole.py) ===
    /// <summary>Lower bound on hole diameter in mm eligible for rotation (Python: 5).</summary>
    public double HoleDiameterMmMin { get; set; } = 5.0;
    /// <summary>Upper bound on hole diameter in mm eligible for rotation (Python: 12).</summary>
    public double HoleDiameterMmMax { get; set; } = 12.0;
    /// <summary>Maximum distance from a page corner (mm) for a hole to count as a hole-punch vs. a corner hole (Python: 15).</summary>
    public double HoleMarginMm { get; set; } = 15.0;
    /// <summary>Where detected holes live on the page: FullPage (counts anywhere), Corners (only near the four corners) or Both.</summary>
    public string HoleScope { get; set; } = "Both"; // FullPage | Corners | Both

    // === Protected Zones (JSON-encoded List<NormalizedRect>) ===
    /// <summary>JSON array of normalized rectangles. Any fields detected inside a zone are kept out of the "document fields" and routed to technical metadata.</summary>
    public string? ProtectedZonesJson { get; set; }

    public bool IsDefault { get; set; }
}
