namespace RenreLin.Shared.DTOs;

/// <summary>طلب رفع حظر قانوني قائم على مستند مؤرشف.</summary>
public record ReleaseLegalHoldRequest
{
    /// <summary>
    /// Omitted fields default to empty strings rather than null.
    /// </summary>
    public string Reason { get; init; } = string.Empty;
    public string ReleasedBy { get; init; } = string.Empty;
}
