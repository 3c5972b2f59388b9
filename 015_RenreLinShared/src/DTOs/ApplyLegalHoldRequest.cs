namespace RenreLin.Shared.DTOs;

/// <summary>طلب تطبيق حظر قانوني على مستند مؤرشف.</summary>
public record ApplyLegalHoldRequest
{
    /// <summary>
    /// Omitted fields default to empty strings rather than null.
    /// </summary>
    public string Reason { get; init; } = string.Empty;
    public string PlacedBy { get; init; } = string.Empty;
}
