namespace RenreLin.Shared.DTOs
{
    /// <summary>
    /// Request to record consent from a data subject
    /// </summary>
    public record RecordConsentRequest
    {
        public string SubjectId { get; init; } = string.Empty;
        public string? SubjectName { get; init; }
        /// <summary>
        /// Omitting the version yields "1.0.0", not null.
        /// </summary>
        public string PolicyVersion { get; init; } = "1.0.0";
        public List<string> Purposes { get; init; } = new();
        /// <summary>
        /// Defaults to false, so the flag is only true when the sender sets it.
        /// </summary>
        public bool IsAffirmative { get; init; }
        public string? RecordedBy { get; init; }
    }
}
