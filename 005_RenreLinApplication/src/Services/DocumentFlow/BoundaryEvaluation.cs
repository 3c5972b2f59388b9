using RenreLin.Domain.Enums;

namespace RenreLin.Application.Services.DocumentFlow;

/// <summary>What <see cref="SeparationRuleEngine"/> decided for one boundary between two pages.</summary>
public sealed class BoundaryEvaluation
{
    /// <summary>
    /// Pending is the default until the rule engine sets a status.
    /// </summary>
    public BoundaryStatus Status { get; set; } = BoundaryStatus.Pending;
    /// <summary>
    /// Null means no split or join decision was reached.
    /// </summary>
    public bool? IsSplit { get; set; }
    public double? SplitProbability { get; set; }
    public BoundaryDecisionSource DecisionSource { get; set; } = BoundaryDecisionSource.System;
    public string Reason { get; set; } = string.Empty;

    /// <summary>The signals that led to the decision (serialised into PageBoundary.SignalsJson).</summary>
    public List<BoundarySignal> Signals { get; } = new();
}

/// <summary>One piece of evidence about a boundary and the weight it carried.</summary>
public sealed record BoundarySignal(BoundarySignalType Type, string Name, double Weight, string Detail);
