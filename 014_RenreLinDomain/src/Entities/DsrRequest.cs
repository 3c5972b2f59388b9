/*
 * Tracks one data subject request from Pending to completion, with a due time, processing details,
 * an export artifact path and a flag set when a legal hold prevented it.
 */
using RenreLin.Domain.Common;

namespace RenreLin.Domain.Entities;

public class DsrRequest : BaseEntity
{
    public string SubjectId { get; set; } = string.Empty;
    public string? SubjectName { get; set; }
    public RenreLin.Domain.Enums.DsrRequestType RequestType { get; set; } = RenreLin.Domain.Enums.DsrRequestType.Access;
    public RenreLin.Domain.Enums.DsrRequestStatus Status { get; set; } = RenreLin.Domain.Enums.DsrRequestStatus.Pending;
    public DateTime RequestedAtUtc { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// RequestedAtUtc and DueAtUtc each call DateTime.UtcNow at construction, so the due time is 72
    /// hours after creation and does not follow later edits to RequestedAtUtc.
    /// </summary>
    public DateTime DueAtUtc { get; set; } = DateTime.UtcNow.AddHours(72);
    public DateTime? CompletedAtUtc { get; set; }
    public string? ProcessedBy { get; set; }
    public string? ResolutionNotes { get; set; }
    public bool LegalHoldPrevented { get; set; } = false;
    public string? ExportArtifactPath { get; set; }
    public string? Reason { get; set; }
}
