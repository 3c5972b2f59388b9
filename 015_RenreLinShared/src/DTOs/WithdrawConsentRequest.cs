namespace RenreLin.Shared.DTOs
{
    /// <summary>
    /// Request to withdraw consent
    /// </summary>
    public record WithdrawConsentRequest
    {
        /// <summary>
        /// Empty when omitted; Reason and WithdrawnBy may stay null.
        /// </summary>
        public string SubjectId { get; init; } = string.Empty;
        public string? Reason { get; init; }
        public string? WithdrawnBy { get; init; }
    }
}
