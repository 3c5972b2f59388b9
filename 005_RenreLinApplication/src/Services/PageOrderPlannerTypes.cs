namespace RenreLin.Application.Services;

/// <summary>
/// The detected-page-number "shape" of a scan. A scan where 90% of pages carry a page
/// number is reorderable on those numbers; a scan where only a handful do is not, no
/// matter how high any individual confidence is — the unnumbered majority is exactly
/// where a move orphans a page.
/// </summary>
public sealed class PageOrderPlannerOptions
{
    /// <summary>Floor 1: a scan needs at least this many detected pages to be reorderable.</summary>
    public int MinDetectedPages { get; init; } = 2;

    /// <summary>Floor 2: at least this fraction of all pages must carry a detected number.</summary>
    public double MinDetectedRatio { get; init; } = 0.34;

    /// <summary>Floor 3: a detection below this confidence is treated as undetected.</summary>
    public double MinConfidence { get; init; } = 0.5;

    /// <summary>
    /// Floor 4: the longest run of consecutively-numbered detected pages must cover at
    /// least this fraction of the whole batch. Guards against a reorder of a tiny
    /// disconnected island of numbered pages in an otherwise unnumbered scan.
    /// </summary>
    public double MinSequenceCoverage { get; init; } = 0.7;
}

/// <summary>
/// Pure description of one planned move: the combined-order position a page occupies
/// now, its combined-order position after the plan, and the page number it was
/// narrated as.
/// </summary>
public sealed record PageOrderMove(
    int FromPosition,
    int ToPosition,
    string Label,
    int? DetectedNumber);

/// <summary>
/// One record serves every issue code; fields a code does not set keep their defaults.
/// </summary>
public sealed record PageOrderIssue(PageOrderIssueCode Code)
{
    /// <summary>
    /// Defaults to an empty array rather than null, so any issue can be enumerated without a null
    /// check.
    /// </summary>
    public IReadOnlyList<int> Numbers { get; init; } = Array.Empty<int>();

    public IReadOnlyList<int> Counts { get; init; } = Array.Empty<int>();

    /// <summary>
    /// Value1 and Value2 default to 0, so a stored 0 reads the same as an unset value.
    /// </summary>
    public int Value1 { get; init; }

    public int Value2 { get; init; }
}

/// <summary>
/// RequiredCount is optional and reads 0 when the caller passes none.
/// </summary>
public sealed record PageOrderBlock(
    PageOrderBlockCode Code,
    int DetectedCount,
    int TotalPages,
    int RequiredCount = 0);

/// <summary>
/// One page's place in the planned order. A <b>spread</b> is a two-up flip-book photo
/// of two adjacent book pages and contributes both page numbers [L, R] to the order.
/// </summary>
/// <param name="Index">0-based position in the incoming list.</param>
/// <param name="Label">The narrated label ("02", "02-1", "iii", …; a spread's two sides
/// read "L-Lx" / "Rx-R").</param>
/// <param name="DetectedNumber">The confident printed page number, or null when not detected.</param>
/// <param name="Confidence">OCR confidence of that number on a 0..1 scale (0 when not detected).</param>
/// <param name="TotalPages">The scan's declared total from the page's "x of N" label;
/// null when not written.</param>
/// <param name="Evidence">The located number as read off the page, e.g. "3 de 02".</param>
/// <param name="NumeralSystem">The numeral system the page number was parsed under.</param>
public sealed record PageOrderItem(
    int Index,
    string Label,
    int? DetectedNumber,
    double Confidence = 0.0,
    int? TotalPages = null,
    string? Evidence = null,
    PageNumberNumeralSystem NumeralSystem = PageNumberNumeralSystem.Arabic)
{
    /// <summary>
    /// Detection here is only whether DetectedNumber is present. Confidence is not consulted, so
    /// the MinConfidence floor must already be applied when the number is set, or checked
    /// separately.
    /// </summary>
    public bool IsDetected => DetectedNumber is not null;

    /// <summary>True for a two-up flip-book photo covering two adjacent book pages.</summary>
    public bool IsSpread { get; init; } = false;

    /// <summary>
    /// The page numbers a spread covers, [L, R] in reading order. Empty when
    /// <see cref="IsSpread"/> is false.
    /// </summary>
    public IReadOnlyList<int> SpreadNumbers { get; init; } = Array.Empty<int>();
}
