using RenreLin.Domain.Entities;

namespace RenreLin.Application.Services;

/// <summary>
/// Holds evaluation context for a pair of adjacent pages being evaluated for document boundaries.
/// </summary>
public class BoundaryEvaluationContext
{
    /// <summary>
    /// The null! defaults only silence nullable warnings: these five stay null until the caller
    /// assigns them, so all must be set before evaluation.
    /// </summary>
    public RawPage LeftPage { get; set; } = null!;
    public RawPage RightPage { get; set; } = null!;
    public SeparationProfile Profile { get; set; } = null!;
    public PageAnalysisResult LeftAnalysis { get; set; } = null!;
    public PageAnalysisResult RightAnalysis { get; set; } = null!;
    /// <summary>
    /// Both match lists default to an empty array, so readers can enumerate them without null
    /// checks when no matches are supplied.
    /// </summary>
    public IReadOnlyList<TextBreakMatch> RightTextMatches { get; set; } = Array.Empty<TextBreakMatch>();
    public IReadOnlyList<TextBreakMatch> LeftTextMatches { get; set; } = Array.Empty<TextBreakMatch>();

    /// <summary>
    /// Number of pages since the last document break.
    /// </summary>
    public int? PagesSinceLastBreak { get; set; }

    /// <summary>
    /// Current document page count (number of pages in the current document).
    /// </summary>
    public int? CurrentDocumentPageCount { get; set; }

    /// <summary>
    /// Number of consecutive blank pages ending at the current page.
    /// </summary>
    public int ConsecutiveBlankCount { get; set; }

    /// <summary>
    /// Optional operator decision for this boundary.
    /// null = no override, true = force new document, false = force continuation.
    /// </summary>
    public bool? OperatorDecision { get; set; }
}
