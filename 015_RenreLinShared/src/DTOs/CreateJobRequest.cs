namespace RenreLin.Shared.DTOs
{
    /// <summary>
    /// Request to create a processing job
    /// </summary>
    public record CreateJobRequest
    {
        /// <summary>
        /// Defaults to an empty string rather than null, so an omitted job type is never null.
        /// </summary>
        public string JobType { get; init; } = string.Empty;
        public Guid? EntityId { get; init; }
        public string? EntityType { get; init; }
        public string? ParametersJson { get; init; }
        public int Priority { get; init; } = 3; // Default: Medium priority
    }
}
