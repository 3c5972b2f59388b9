/*
 * Records one operator correction against a target entity. Old, new and predicted values are kept
 * as JSON strings, with optional scan session, batch and project ids for context.
 */
using RenreLin.Domain.Common;

namespace RenreLin.Domain.Entities;

public class FeedbackRecord : BaseEntity
{
    public Guid? ScanSessionId { get; set; }
    public Guid? BatchId { get; set; }
    public Guid? ProjectId { get; set; }
    public string FeedbackType { get; set; } = string.Empty;
    public string TargetEntityType { get; set; } = string.Empty;
    public Guid TargetEntityId { get; set; }
    public string? OldValueJson { get; set; }
    public string? NewValueJson { get; set; }
    public string? SystemPredictionJson { get; set; }
    public string? OperatorName { get; set; }
    /// <summary>
    /// IsExported and ExportedAt are set separately; a new record starts unexported with no export
    /// time.
    /// </summary>
    public bool IsExported { get; set; } = false;
    public DateTime? ExportedAt { get; set; }
    public string? TrainingContextJson { get; set; }
}
