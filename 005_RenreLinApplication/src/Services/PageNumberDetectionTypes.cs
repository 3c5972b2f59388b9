/*
 * Holds the data types for page-number detection: an immutable candidate record carrying a
 * detected number, optional total, confidence, evidence kind and whether it came from header or
 * footer, plus an options class of tunable switches and thresholds.
 */
namespace RenreLin.Application.Services;

public sealed record PageNumberCandidate(
    int? Number,
    int? TotalPages,
    double Confidence,
    PageNumberEvidenceKind Kind,
    string? Evidence,
    bool FromHeader,
    bool FromFooter)
{
    public bool HasNumber => Number.HasValue;

    /// <summary>
    /// Các số trang tìm thấy trên cùng một ảnh ghép nhiều trang.
    /// </summary>
    public IReadOnlyList<int> SpreadNumbers { get; init; } = Array.Empty<int>();

    /// <summary>
    /// SpreadNumbers defaults to an empty array, so it is never null and IsSpread stays false
    /// unless an init sets two or more numbers.
    /// </summary>
    public bool IsSpread => SpreadNumbers.Count >= 2;

    /// <summary>
    /// Shared empty result: null number, zero confidence, no header or footer flag, so HasNumber is
    /// false.
    /// </summary>
    public static PageNumberCandidate None { get; } = new(null, null, 0, PageNumberEvidenceKind.None, null, false, false);
}

public sealed class PageNumberDetectionOptions
{
    public bool AllowBareNumbers { get; init; } = true;
    public bool AllowBareNumbersInTextOnly { get; init; }
    public bool AllowRomanNumerals { get; init; } = true;
    public int MaxPageNumber { get; init; } = 5000;
    public double BandRatio { get; init; } = 0.22;
    public double PageBandRatio { get; init; } = 0.12;
    public double HeaderBandRatio { get; init; } = 0.12;
    public double FooterBandRatio { get; init; } = 0.12;
    public bool RequireIsolatedBareNumber { get; init; } = true;
    public int HeaderEdgeLineCount { get; init; } = 2;
    public int FooterEdgeLineCount { get; init; } = 3;
    public int EdgeLineCount { get; init; } = 3;
    public double MinConfidence { get; init; } = 0.5;

    /// <summary>
    /// Copies every option but sets PageBandRatio, HeaderBandRatio and FooterBandRatio to the given
    /// value; BandRatio keeps its current value. A new option must be copied here too, or this copy
    /// resets it to its default.
    /// </summary>
    public PageNumberDetectionOptions WithPageBandRatio(double bandRatio) => new()
    {
        AllowBareNumbers = AllowBareNumbers,
        AllowBareNumbersInTextOnly = AllowBareNumbersInTextOnly,
        AllowRomanNumerals = AllowRomanNumerals,
        MaxPageNumber = MaxPageNumber,
        BandRatio = BandRatio,
        PageBandRatio = bandRatio,
        HeaderBandRatio = bandRatio,
        FooterBandRatio = bandRatio,
        RequireIsolatedBareNumber = RequireIsolatedBareNumber,
        HeaderEdgeLineCount = HeaderEdgeLineCount,
        FooterEdgeLineCount = FooterEdgeLineCount,
        EdgeLineCount = EdgeLineCount,
        MinConfidence = MinConfidence,
    };
}
