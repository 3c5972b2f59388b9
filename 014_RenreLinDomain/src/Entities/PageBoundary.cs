/*
 * Records the split decision between two consecutive raw pages of a scan session, placed by
 * BoundaryIndex, along with how, why and by whom it was made.
 */
using RenreLin.Domain.Common;
using RenreLin.Domain.Enums;
using System.Text.Json.Serialization;

namespace RenreLin.Domain.Entities;

public class PageBoundary : BaseEntity
{
    public Guid ScanSessionId { get; set; }
    public Guid LeftRawPageId { get; set; }
    public Guid RightRawPageId { get; set; }
    public int BoundaryIndex { get; set; }
    public BoundaryStatus Status { get; set; } = BoundaryStatus.UncertainPending;
    /// <summary>
    /// Null means no split decision has been made yet; SplitProbability is kept alongside as a
    /// separate nullable score.
    /// </summary>
    public bool? IsSplit { get; set; }
    public double? SplitProbability { get; set; }
    
    public BoundaryDecisionSource DecisionSource { get; set; } = BoundaryDecisionSource.System;
    public string? SignalsJson { get; set; }        // Serialized SignalFingerprint[] with reasons
    public string? Reason { get; set; }              // Reason for the decision
    public string? ConfirmedBy { get; set; }         // Operator username (for audit)
    public DateTime? ConfirmedAt { get; set; }       // When operator confirmed
    /// <summary>
    /// For undo to work, the current IsSplit and Status have to be copied here before an override
    /// replaces them.
    /// </summary>
    public bool? PreviousDecision { get; set; }      // For undo: original IsSplit
    public BoundaryStatus? PreviousStatus { get; set; } // For undo: original Status
    
    // Deep Analysis
    public bool SecondaryAnalysisCompleted { get; set; }
    public string? SecondaryAnalysisJson { get; set; }

    [JsonIgnore]
    public ScanSession? ScanSession { get; set; }
    
    [JsonIgnore]
    public RawPage? LeftRawPage { get; set; }

    [JsonIgnore]
    public RawPage? RightRawPage { get; set; }
}
