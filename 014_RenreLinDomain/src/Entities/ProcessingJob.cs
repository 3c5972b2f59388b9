/*
 * Represents one queued unit of work: JobType names the work, ParametersJson and ResultJson carry
 * its input and output, and EntityId with EntityType point loosely at the affected record without
 * a navigation property.
 */
using RenreLin.Domain.Common;
using RenreLin.Shared.Enums;

namespace RenreLin.Domain.Entities;

/// <summary>
/// Represents a processing job in the queue
/// </summary>
public class ProcessingJob : BaseEntity
{
    public Guid? EntityId { get; set; }
    public string? EntityType { get; set; }
    public string JobType { get; set; } = string.Empty;
    public string? ParametersJson { get; set; }
    public int Priority { get; set; }
    public ProcessingJobStatus Status { get; set; } = ProcessingJobStatus.Pending;
    public int Progress { get; set; }
    public string? ResultJson { get; set; }
    public string? ErrorMessage { get; set; }
    public Guid? AssignedWorkerId { get; set; }
    public DateTime? StartedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
}
