using RenreLin.Domain.Common;
using RenreLin.Domain.Enums;

namespace RenreLin.Domain.Entities;

/// <summary>
/// Audit log for QC decisions on Batch, Document, or Page
/// </summary>
public class QcHistory : BaseEntity
{
    public string TargetType { get; set; } = string.Empty; // Batch | Document | Page
    /// <summary>
    /// TargetId has no navigation property, so TargetType is needed to tell what kind of record it
    /// identifies.
    /// </summary>
    public Guid TargetId { get; set; }
    public QcStatus Status { get; set; }
    public string OperatorName { get; set; } = "Operator";
    public string? RejectReason { get; set; }
    public string? ChecklistFlags { get; set; } // JSON representation of checked items
    public string? Notes { get; set; }
}
