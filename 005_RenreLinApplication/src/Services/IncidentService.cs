/*
 * Stores personal-data breach incidents through the shared AppDbContext, changes their status,
 * records when they were reported to A05, and lists unreported ones whose 72-hour deadline is
 * close. Each write method saves the entity first and only then writes an audit entry, so a failed
 * save leaves no audit record. The deadline set in ReportIncidentAsync is what
 * GetBreachesApproaching72hDeadlineAsync filters on, and setting ReportedToA05AtUtc in
 * MarkReportedToA05Async removes an incident from that list.
 */
#nullable enable
using Microsoft.EntityFrameworkCore;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;
using RenreLin.Domain.Interfaces;
using RenreLin.Persistence;

namespace RenreLin.Application.Services;

/// <summary>Quản lý vòng đời sự cố dữ liệu cá nhân (Nghị định 13/2023/NĐ-CP, Điều 23 — A05).</summary>
public class IncidentService : IIncidentService
{
    private readonly AppDbContext _dbContext;
    private readonly IAuditService _auditService;

    public IncidentService(AppDbContext dbContext, IAuditService auditService)
    {
        // Null dependencies fail here in the constructor rather than at the first save or audit
        // call.
        _dbContext = dbContext ?? throw new ArgumentNullException(nameof(dbContext));
        _auditService = auditService ?? throw new ArgumentNullException(nameof(auditService));
    }

    /// <summary>
    /// Creates an incident in Detected status with a report deadline 72 hours after now; a negative
    /// affected-subjects estimate is stored as 0 (for example, -5 becomes 0).
    /// </summary>
    public async Task<DataBreachIncident> ReportIncidentAsync(
        string incidentCode,
        string title,
        string description,
        IncidentSeverity severity,
        int affectedSubjectsEstimate,
        string reportedBy,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(incidentCode);
        ArgumentException.ThrowIfNullOrWhiteSpace(title);

        var incident = new DataBreachIncident
        {
            IncidentCode = incidentCode.Trim(),
            Title = title.Trim(),
            Description = description.Trim(),
            Severity = severity,
            Status = IncidentStatus.Detected,
            AffectedSubjectsEstimate = Math.Max(0, affectedSubjectsEstimate),
            DetectedAtUtc = DateTime.UtcNow,
            ReportDeadlineUtc = DateTime.UtcNow.AddHours(72),
            HandledBy = reportedBy
        };

        // The insert is saved before auditing so the audit entry carries the incident Id as
        // stored.
        await _dbContext.DataBreachIncidents.AddAsync(incident, ct);
        await _dbContext.SaveChangesAsync(ct);

        // Severity at or above High is logged at Critical level, anything lower at Warning; this
        // relies on the enum's numeric order.
        await _auditService.LogAsync(
            category: "Incident",
            action: "ReportIncident",
            description: $"Ghi nhận sự cố dữ liệu cá nhân: {incidentCode} - {title}. Hạn chót báo cáo A05: {incident.ReportDeadlineUtc:yyyy-MM-dd HH:mm:ss} UTC",
            entityId: incident.Id,
            entityType: nameof(DataBreachIncident),
            additionalData: new { incidentCode, severity = severity.ToString(), reportDeadlineUtc = incident.ReportDeadlineUtc },
            level: severity >= IncidentSeverity.High ? "Critical" : "Warning",
            actor: reportedBy,
            ct: ct);

        return incident;
    }

    /// <summary>
    /// Returns false when no incident has the given Id; otherwise any status may be set from any
    /// status, and blank remediationPlan or handledBy keep their stored values.
    /// </summary>
    public async Task<bool> UpdateIncidentStatusAsync(
        Guid incidentId,
        IncidentStatus status,
        string? remediationPlan,
        string? handledBy,
        CancellationToken ct = default)
    {
        var incident = await _dbContext.DataBreachIncidents.FirstOrDefaultAsync(i => i.Id == incidentId, ct);
        if (incident is null) return false;

        incident.Status = status;
        if (!string.IsNullOrWhiteSpace(remediationPlan))
        {
            incident.RemediationPlan = remediationPlan.Trim();
        }
        if (!string.IsNullOrWhiteSpace(handledBy))
        {
            incident.HandledBy = handledBy.Trim();
        }
        incident.UpdatedAt = DateTime.UtcNow;

        // ClosedAtUtc is overwritten each time Closed is set, and moving to another status later
        // leaves it in place.
        if (status == IncidentStatus.Closed)
        {
            incident.ClosedAtUtc = DateTime.UtcNow;
        }

        await _dbContext.SaveChangesAsync(ct);

        // The audit actor is handledBy exactly as passed, untrimmed and possibly null, not the
        // stored HandledBy.
        await _auditService.LogAsync(
            category: "Incident",
            action: "UpdateIncidentStatus",
            description: $"Cập nhật trạng thái sự cố {incident.IncidentCode} thành {status}",
            entityId: incident.Id,
            entityType: nameof(DataBreachIncident),
            additionalData: new { incidentCode = incident.IncidentCode, newStatus = status.ToString() },
            level: "Info",
            actor: handledBy,
            ct: ct);

        return true;
    }

    /// <summary>
    /// Sets Status to Reported whatever the previous status was; calling it again overwrites the
    /// report time and reference.
    /// </summary>
    public async Task<bool> MarkReportedToA05Async(
        Guid incidentId,
        string a05Reference,
        string? handledBy,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(a05Reference);

        var incident = await _dbContext.DataBreachIncidents.FirstOrDefaultAsync(i => i.Id == incidentId, ct);
        if (incident is null) return false;

        incident.ReportedToA05AtUtc = DateTime.UtcNow;
        incident.A05ReportReference = a05Reference.Trim();
        incident.Status = IncidentStatus.Reported;
        if (!string.IsNullOrWhiteSpace(handledBy))
        {
            incident.HandledBy = handledBy.Trim();
        }
        incident.UpdatedAt = DateTime.UtcNow;

        await _dbContext.SaveChangesAsync(ct);

        await _auditService.LogAsync(
            category: "Incident",
            action: "MarkReportedToA05",
            description: $"Đã hoàn thành báo cáo sự cố {incident.IncidentCode} tới Cục A05 (Mã số: {a05Reference})",
            entityId: incident.Id,
            entityType: nameof(DataBreachIncident),
            additionalData: new { incidentCode = incident.IncidentCode, a05Reference, reportedAtUtc = incident.ReportedToA05AtUtc },
            level: "Info",
            actor: handledBy,
            ct: ct);

        return true;
    }

    /// <summary>
    /// The threshold is now plus the warning window: with nowUtc 08:00 and the default 12 hours,
    /// deadlines up to 20:00 match, including ones already past. Reported and closed incidents are
    /// excluded, and the earliest deadline comes first.
    /// </summary>
    public async Task<IReadOnlyList<DataBreachIncident>> GetBreachesApproaching72hDeadlineAsync(
        DateTime nowUtc,
        double warningHoursRemaining = 12,
        CancellationToken ct = default)
    {
        var threshold = nowUtc.AddHours(warningHoursRemaining);
        return await _dbContext.DataBreachIncidents
            .Where(i => i.ReportedToA05AtUtc == null &&
                        i.Status != IncidentStatus.Closed &&
                        i.ReportDeadlineUtc <= threshold)
            .OrderBy(i => i.ReportDeadlineUtc)
            .ToListAsync(ct);
    }
}
