/*
 * Holds what page analysis found for one page: blankness, separator and barcode checks, text-break
 * matches, suggested document code and type, quick OCR text, and extracted identifiers.
 */
namespace RenreLin.Application.Services;

/// <summary>What PageAnalyzer found on one page.</summary>
public class PageAnalysisResult
{
    public string? FileHash { get; set; }
    public double BlankScore { get; set; }
    public bool IsBlank { get; set; }
    public SeparatorDetectionResult? SeparatorResult { get; set; }
    public bool BarcodeScanPerformed { get; set; }
    public bool WasTextBreakCandidate { get; set; }
    /// <summary>
    /// Starts as an empty list, as `ExtractedIdentifiers` starts as an empty dictionary.
    /// </summary>
    public List<TextBreakMatch> TextBreakMatches { get; set; } = new();
    public string? SuggestedDocumentCode { get; set; }
    public string? SuggestedDocumentType { get; set; }
    public string? QuickOcrText { get; set; }
    public double? OcrConfidence { get; set; }
    public Dictionary<string, string> ExtractedIdentifiers { get; set; } = new();
    public string? LayoutHash { get; set; }
    public TimeSpan Duration { get; set; }
}
