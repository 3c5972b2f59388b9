namespace RenreLin.Domain.Enums;

/// <summary>
/// Source of a boundary decision — determines if user can change it.
/// </summary>
public enum BoundaryDecisionSource
{
    System,             // Default (model)
    PhysicalSeparator,  // General blank, TrangTiepNhan, QR -> LOCKED
    HardRule,           // Explicit pattern match (BARCODE/PATCHCODE/STRUCTURED) -> LOCKED
    SoftSignalAggregation, // Calculated from signals
    SecondaryAnalysis,  // Deep analysis scan
    Operator,           // User manual override
    AiModel,            // AI/Neural network decision
    /// <summary>
    /// The aliases reuse values 0–6. HardBarcode is pinned at 7, past AiModel (6), and Group
    /// through Ocr then take 8 to 11.
    /// </summary>
    ReviewerOverride = Operator,
    SystemPrediction = System,
    SeparatorSheetFront = PhysicalSeparator,
    Separator = PhysicalSeparator,
    Barcode = HardRule,
    HardBarcode = 7,
    Group,
    OcrHeader,
    Handwriting,
    Ocr
}
