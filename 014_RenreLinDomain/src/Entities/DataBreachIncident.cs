/*
 * Tracks one data breach from detection to closure, with a reporting deadline and a check for
 * whether the report is late.
 */
using RenreLin.Domain.Common;

namespace RenreLin.Domain.Entities;

public class DataBreachIncident : BaseEntity
{
    public string IncidentCode { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public RenreLin.Domain.Enums.IncidentSeverity Severity { get; set; } = RenreLin.Domain.Enums.IncidentSeverity.Medium;
    public RenreLin.Domain.Enums.IncidentStatus Status { get; set; } = RenreLin.Domain.Enums.IncidentStatus.Detected;
    public DateTime DetectedAtUtc { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// The 72-hour default comes from its own DateTime.UtcNow call at construction, not from
    /// DetectedAtUtc, so later changes to DetectedAtUtc do not move the deadline.
    /// </summary>
    public DateTime ReportDeadlineUtc { get; set; } = DateTime.UtcNow.AddHours(72);
    public DateTime? ReportedToA05AtUtc { get; set; } // Official notification to digital data protection authority
    public string? A05ReportReference { get; set; }
    public int AffectedSubjectsEstimate { get; set; }
    public string? RemediationPlan { get; set; }
    public DateTime? ClosedAtUtc { get; set; }
    public string? HandledBy { get; set; }

    /// <summary>
    /// Returns false once a report time is recorded, even if that report came after the deadline;
    /// otherwise it is true only strictly after the deadline. Example: with a deadline of 12:00 and
    /// no report, nowUtc 12:00 gives false and 12:01 gives true.
    /// </summary>
    public bool IsOverdueForA05Report(DateTime nowUtc)
    {
        if (ReportedToA05AtUtc.HasValue) return false;
        return nowUtc > ReportDeadlineUtc;
    }
}
