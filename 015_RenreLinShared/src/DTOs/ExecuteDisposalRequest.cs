namespace RenreLin.Shared.DTOs;

/// <summary>طلب تنفيذ إتلاف مستندات مؤرشفة وفق قرار إتلاف معتمد (UP-AL-04 / NA04).</summary>
public record ExecuteDisposalRequest
{
    public string DecisionNumber { get; init; } = string.Empty;
    public string ApprovedBy { get; init; } = string.Empty;
    /// <summary>
    /// Starts as an empty list, so an omitted list reads as empty, not null.
    /// </summary>
    public List<Guid> DocumentIds { get; init; } = [];
    public string ExecutedBy { get; init; } = string.Empty;
}
