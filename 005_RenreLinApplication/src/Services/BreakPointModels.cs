/*
 * Data passed into and out of the break-point pipeline. Each PageIngestItem describes one page
 * image to analyse. BreakPointProgress carries running counters and status text while pages
 * arrive, and BreakPointPipelineResult sums up a scan session. BoundaryResolvedEventArgs reports
 * the decision for the boundary between two raw pages, together with the signals behind it.
 */
using RenreLin.Application.Services.DocumentFlow;
using RenreLin.Domain.Enums;

namespace RenreLin.Application.Services;

/// <summary>One scanned or imported page handed to BreakPointPipeline.</summary>
public class PageIngestItem
{
    public Guid PageId { get; set; }
    public string ImageFilePath { get; set; } = string.Empty;
    public int ScanSequence { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public int Dpi { get; set; }
    public long FileSize { get; set; }
    /// <summary>
    /// Defaults to Front when the source sets no side.
    /// </summary>
    public string Side { get; set; } = "Front";
}

public class BreakPointProgress
{
    public int TotalReceived { get; set; }
    public int Analyzed { get; set; }
    public int BoundariesEvaluated { get; set; }
    public int AutoSplit { get; set; }
    public int AutoSame { get; set; }
    public int NeedsReview { get; set; }
    public int SeparatorConfirmed { get; set; }
    public int InvalidSeparatorQr { get; set; }
    public string? LastWarning { get; set; }
    public bool IsComplete { get; set; }
    public string StatusMessage { get; set; } = string.Empty;
}

public class BreakPointPipelineResult
{
    public Guid ScanSessionId { get; set; }
    public int TotalPages { get; set; }
    public int AnalyzedPages { get; set; }
    public int BoundariesEvaluated { get; set; }
    public int BoundariesNeedingReview { get; set; }
    public bool HasSeparator { get; set; }
    public ScanSessionStatus SessionStatus { get; set; }
}

public class BoundaryResolvedEventArgs : EventArgs
{
    public Guid ScanSessionId { get; set; }
    public Guid BoundaryId { get; set; }
    public Guid LeftRawPageId { get; set; }
    public Guid RightRawPageId { get; set; }
    public int BoundaryIndex { get; set; }
    public BoundaryStatus Status { get; set; }
    public bool? IsSplit { get; set; }
    public double SplitProbability { get; set; }
    public BoundaryDecisionSource DecisionSource { get; set; }
    public string Reason { get; set; } = string.Empty;
    public IReadOnlyList<BoundarySignal> Signals { get; set; } = [];
    /// <summary>
    /// Operator decisions don't count here. ConfirmedByOperator is a separate status and Operator
    /// is not among the listed sources, so a boundary is hard only when its status is Confirmed or
    /// it was decided by a barcode, a separator sheet front or a hard barcode.
    /// </summary>
    public bool IsHardBreak => Status == BoundaryStatus.Confirmed
        || DecisionSource is BoundaryDecisionSource.Barcode or BoundaryDecisionSource.SeparatorSheetFront or BoundaryDecisionSource.HardBarcode;
}
