/*
 * Immutable record holding one processing job's identity, target entity, status, progress, outcome
 * and timestamps.
 */
namespace RenreLin.Shared.DTOs
{
    public record ProcessingJobDto
    {
        public Guid Id { get; init; }
        public string JobType { get; init; } = string.Empty;
        public Guid? EntityId { get; init; }
        public string? EntityType { get; init; }
        public int Priority { get; init; }
        public int Status { get; init; }
        public int Progress { get; init; }
        public string? ResultJson { get; init; }
        public string? ErrorMessage { get; init; }
        /// <summary>
        /// Nullable, unlike CreatedAt, so these two times may be absent.
        /// </summary>
        public DateTime? StartedAt { get; init; }
        public DateTime? CompletedAt { get; init; }
        public DateTime CreatedAt { get; init; }
    }
}
