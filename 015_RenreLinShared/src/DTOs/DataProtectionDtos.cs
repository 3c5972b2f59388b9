/*
 * Immutable records carry consent, data-subject-request and incident data between callers, with no
 * logic of their own. Request records hold what a caller submits, and the DTO records describe
 * stored items. Properties are init-only, so a value is fixed once the object is built. Missing
 * strings default to empty, and missing numbers keep set defaults.
 */
using System.Text.Json.Serialization;

namespace RenreLin.Shared.DTOs;

public record ConsentDto
{
    public Guid Id { get; init; }
    public string SubjectId { get; init; } = string.Empty;
    public string? SubjectName { get; init; }
    public string PolicyVersion { get; init; } = string.Empty;
    /// <summary>
    /// Starts as an empty list, not null, when no purposes are supplied.
    /// </summary>
    public List<string> Purposes { get; init; } = [];
    public bool IsAffirmative { get; init; }
    public DateTime ConsentedAtUtc { get; init; }
    public bool IsWithdrawn { get; init; }
    public DateTime? WithdrawnAtUtc { get; init; }
    public string? WithdrawalReason { get; init; }
}

public record SubmitDsrRequest
{
    public string SubjectId { get; init; } = string.Empty;
    public string? SubjectName { get; init; }
    /// <summary>
    /// When a caller omits RequestType, it is 1.
    /// </summary>
    public int RequestType { get; init; } = 1;
    public string? Reason { get; init; }
}

public record ProcessDsrRequest
{
    public int Status { get; init; }
    public string? ResolutionNotes { get; init; }
    public string? ProcessedBy { get; init; }
}

public record DsrRequestDto
{
    public Guid Id { get; init; }
    public string SubjectId { get; init; } = string.Empty;
    public string? SubjectName { get; init; }
    public int RequestType { get; init; }
    public int Status { get; init; }
    public string? Reason { get; init; }
    public DateTime RequestedAtUtc { get; init; }
    public DateTime DueAtUtc { get; init; }
    /// <summary>
    /// Plain stored values, not derived from DueAtUtc by this record.
    /// </summary>
    public double HoursRemaining { get; init; }
    public bool IsOverdue { get; init; }
    public DateTime? CompletedAtUtc { get; init; }
    public string? ProcessedBy { get; init; }
    public string? ResolutionNotes { get; init; }
    public bool LegalHoldPrevented { get; init; }
    public string? ExportArtifactPath { get; init; }
}

public record ReportIncidentRequest
{
    public string IncidentCode { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    /// <summary>
    /// When a caller omits Severity, it is 3.
    /// </summary>
    public int Severity { get; init; } = 3;
    public int AffectedSubjectsCount { get; init; }
    public string HandledBy { get; init; } = string.Empty;
}
