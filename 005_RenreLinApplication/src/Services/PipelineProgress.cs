/*
 * Holds counters and a status message that ScanPipeline updates under its lock; ProgressChanged
 * listeners receive a copy, so the values they get stay fixed.
 */
namespace RenreLin.Application.Services;

/// <summary>
/// Progress snapshot for the scan pipeline.
/// </summary>
public class PipelineProgress
{
    public int TotalPagesReceived { get; set; }
    public int PagesAnalyzed { get; set; }
    public int BoundariesEvaluated { get; set; }
    public int BoundariesAutoResolved { get; set; }
    public int BoundariesNeedingReview { get; set; }
    public int TentativeDocumentsFormed { get; set; }
    public bool IsComplete { get; set; }
    public string? StatusMessage { get; set; }
}
