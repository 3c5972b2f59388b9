/*
 * Handles data subject rights requests through the database context: submitting a request with a
 * 72-hour deadline, changing its status, carrying out erasure by withdrawing consents, exporting a
 * subject's consents and archival metadata to a JSON file, and listing open requests near their
 * deadline. Each write method loads or creates a DsrRequest, changes it, saves through the shared
 * context and then records an audit entry. Erasure and export match archival records in two steps:
 * a substring query narrows the rows in the database, then only headings where the subject id
 * stands as a whole token are kept. Erasure checks legal holds before touching consents, and a
 * hold ends the call with a rejected request.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using RenreLin.Domain.Common;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;
using RenreLin.Domain.Interfaces;
using RenreLin.Persistence;

namespace RenreLin.Application.Services;

/// <summary>
/// Dịch vụ Quản lý Quyền chủ thể dữ liệu (Data Subject Rights - DSR) thực thi NĐ 13/2023.
/// </summary>
public class DsrService : IDsrService
{
    private readonly AppDbContext _dbContext;
    private readonly IAuditService _auditService;

    public DsrService(AppDbContext dbContext, IAuditService auditService)
    {
        // Both dependencies are required; a null one throws here at construction rather than at
        // first use.
        _dbContext = dbContext ?? throw new ArgumentNullException(nameof(dbContext));
        _auditService = auditService ?? throw new ArgumentNullException(nameof(auditService));
    }

    /// <summary>
    /// A null, empty or whitespace subject id throws; the id, name and reason are trimmed before
    /// storing. The request starts Pending and is due 72 hours later, e.g. one submitted at 08:00
    /// UTC Monday is due at 08:00 UTC Thursday.
    /// </summary>
    public async Task<DsrRequest> SubmitRequestAsync(
        string subjectId,
        string? subjectName,
        DsrRequestType type,
        string? reason,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(subjectId);
        var request = new DsrRequest
        {
            SubjectId = subjectId.Trim(),
            SubjectName = subjectName?.Trim(),
            RequestType = type,
            Status = DsrRequestStatus.Pending,
            Reason = reason?.Trim(),
            RequestedAtUtc = DateTime.UtcNow,
            DueAtUtc = DateTime.UtcNow.AddHours(72) // Thời hạn xử lý 72 giờ
        };

        await _dbContext.DsrRequests.AddAsync(request, ct);
        await _dbContext.SaveChangesAsync(ct);
        // The audit entry is written only after SaveChangesAsync returns, so a failed save throws
        // before anything is logged.
        await _auditService.LogAsync(
            category: "DSR",
            action: "SubmitRequest",
            description: $"Tiếp nhận yêu cầu quyền DSR {type} từ chủ thể {subjectId}",
            entityId: request.Id,
            entityType: nameof(DsrRequest),
            additionalData: new { subjectId, type = type.ToString(), request.DueAtUtc },
            ct: ct);
        return request;
    }

    /// <summary>
    /// No transition rule is checked: whatever status is passed replaces the current one, together
    /// with the notes and the processor.
    /// </summary>
    public async Task<DsrRequest?> ProcessRequestAsync(
        Guid requestId,
        DsrRequestStatus newStatus,
        string? resolutionNotes,
        string processedBy,
        CancellationToken ct = default)
    {
        DsrRequest? request = await _dbContext.DsrRequests
            .FirstOrDefaultAsync(r => r.Id == requestId, ct);

        // An unknown id returns null and writes no audit entry.
        if (request is null)
        {
            return null;
        }

        request.Status = newStatus;
        request.ResolutionNotes = resolutionNotes;
        request.ProcessedBy = processedBy;
        request.UpdatedAt = DateTime.UtcNow;

        // Only the two final statuses stamp CompletedAtUtc; any other status leaves an earlier
        // completion time as it was.
        if (newStatus == DsrRequestStatus.Fulfilled || newStatus == DsrRequestStatus.Rejected)
        {
            request.CompletedAtUtc = DateTime.UtcNow;
        }

        await _dbContext.SaveChangesAsync(ct);
        await _auditService.LogAsync(
            category: "DSR",
            action: "ProcessRequest",
            description: $"Cập nhật trạng thái yêu cầu DSR {requestId} thành {newStatus}",
            entityId: request.Id,
            entityType: nameof(DsrRequest),
            additionalData: new { status = newStatus.ToString(), resolutionNotes },
            actor: processedBy,
            ct: ct);
        return request;
    }

    /// <summary>
    /// Returns (success, message, deferredByLegalHold): an unknown request gives (false, not-found
    /// message, false) with no save or audit; a legal hold gives (false, the rejection notes,
    /// true); otherwise (true, success message, false).
    /// </summary>
    public async Task<(bool success, string message, bool deferredByLegalHold)> ExecuteErasureAsync(
        Guid requestId,
        string subjectId,
        string processedBy,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(subjectId);

        var request = await _dbContext.DsrRequests
            .FirstOrDefaultAsync(r => r.Id == requestId, ct);

        if (request is null)
        {
            return (false, "Không tìm thấy yêu cầu DSR.", false);
        }

        // Kiểm tra Cờ Legal Hold (Luật Lưu trữ 33/2024/QH15 Điều 16 khoản 2)
        var legalHoldHeadings = await _dbContext.ArchivalMetadatas
            .Where(m => m.SubjectHeading.Contains(subjectId) && 
                (m.HasLegalHold || m.StorageDuration == StorageDurationType.Permanent))
            .Select(m => m.SubjectHeading)
            .ToListAsync(ct);
        // A record counts as a hold if it is flagged HasLegalHold or its storage duration is
        // Permanent. The query only narrows by substring, so this second pass keeps a heading only
        // where the id is a whole token; id 12 does not match a heading that holds only 123.
        bool hasLegalHold = legalHoldHeadings.Any(h => ContainsSubjectToken(h, subjectId));

        // The request is rejected and flagged LegalHoldPrevented, and no consent is changed in
        // this branch.
        if (hasLegalHold)
        {
            request.LegalHoldPrevented = true;
            request.Status = DsrRequestStatus.Rejected;
            request.CompletedAtUtc = DateTime.UtcNow;
            request.ProcessedBy = processedBy;
            request.ResolutionNotes = "Từ chối xóa dữ liệu: Hồ sơ tài liệu đang chịu lệnh Lưu giữ Pháp lý (Legal Hold) hoặc bảo quản bắt buộc theo Luật Lưu trữ 33/2024/QH15 (Điều 16 khoản 2 NĐ 13/2023).";
            request.UpdatedAt = DateTime.UtcNow;

            await _dbContext.SaveChangesAsync(ct);
            // The "Warning" argument is passed by position between additionalData and actor.
            await _auditService.LogAsync(
                category: "DSR",
                action: "ErasureBlockedByLegalHold",
                description: $"Ngăn chặn xóa dữ liệu chủ thể {subjectId} do ràng buộc Legal Hold / Luật Lưu trữ",
                entityId: request.Id,
                entityType: nameof(DsrRequest),
                additionalData: null,
                "Warning",
                actor: processedBy,
                ct: ct);

            return (false, request.ResolutionNotes, true);
        }

        // Tiến hành hủy đồng ý
        var consents = await _dbContext.ConsentRecords
            .Where(c => c.SubjectId == subjectId && !c.IsWithdrawn)
            .ToListAsync(ct);

        // Only consents that are still active for the exact subject id are changed; consents
        // already withdrawn keep their original withdrawal details. If there are none, the request
        // is still marked Fulfilled.
        foreach (var consent in consents)
        {
            consent.IsWithdrawn = true;
            consent.WithdrawnAtUtc = DateTime.UtcNow;
            consent.WithdrawalReason = "Chủ thể thực hiện quyền xóa dữ liệu cá nhân (Right to Erasure)";
            consent.WithdrawnBy = processedBy;
            consent.UpdatedAt = DateTime.UtcNow;
        }

        request.Status = DsrRequestStatus.Fulfilled;
        request.CompletedAtUtc = DateTime.UtcNow;
        request.ProcessedBy = processedBy;
        request.ResolutionNotes = "Đã thu hồi toàn bộ quyền xử lý dữ liệu và xóa dữ liệu theo Điều 16 NĐ 13/2023.";
        request.UpdatedAt = DateTime.UtcNow;

        // A single save persists the consent changes and the request update together.
        await _dbContext.SaveChangesAsync(ct);
        await _auditService.LogAsync(
            category: "DSR",
            action: "ExecuteErasure",
            description: $"Hoàn tất quyền xóa dữ liệu cho chủ thể {subjectId}",
            entityId: request.Id,
            entityType: nameof(DsrRequest),
            actor: processedBy,
            ct: ct);

        return (true, "Đã thực hiện xóa dữ liệu thành công.", false);
    }

    /// <summary>
    /// The file is written before the request is looked at, so an unknown requestId still produces
    /// the file and an audit entry with a null entity id. The returned value is the combined output
    /// path.
    /// </summary>
    public async Task<string> ExportSubjectDataAsync(
        Guid requestId,
        string subjectId,
        string outputDirectory,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(subjectId);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputDirectory);
        // Creates the directory if it does not exist; an existing directory is left as it is.
        Directory.CreateDirectory(outputDirectory);

        var request = await _dbContext.DsrRequests
            .FirstOrDefaultAsync(r => r.Id == requestId, ct);

        // Consents are exported whether or not they have been withdrawn.
        var consents = await _dbContext.ConsentRecords
            .Where(c => c.SubjectId == subjectId)
            .ToListAsync(ct);

        var archivalMetadata = await _dbContext.ArchivalMetadatas
            .Where(m => m.SubjectHeading.Contains(subjectId))
            .Select(m => new
            {
                m.ArchivalIdentifier,
                m.DocCode,
                m.DocDate,
                m.DocType,
                m.SubjectHeading,
                m.PageCount,
                StorageDuration = m.StorageDuration.ToString(),
                m.FormatName,
                m.DigitalMasterChecksum
            })
            .ToListAsync(ct);
        // Same whole-token filtering as in erasure, applied in memory after the substring query.
        // Records under legal hold are included here as well.
        archivalMetadata = archivalMetadata
            .Where(m => ContainsSubjectToken(m.SubjectHeading, subjectId))
            .ToList();

        var exportData = new
        {
            SubjectId = subjectId,
            ExportedAtUtc = DateTime.UtcNow,
            LegalBasis = "Nghi Dinh 13/2023/ND-CP - Dieu 9 khoan 2 (Quyen tiep can va trich xuat)",
            Consents = consents.Select(c => new
            {
                c.Id,
                c.PolicyVersion,
                Purposes = c.GetPurposes(),
                c.IsAffirmative,
                c.ConsentedAtUtc,
                c.IsWithdrawn,
                c.WithdrawnAtUtc,
                c.WithdrawalReason
            }),
            ArchivalMetadata = archivalMetadata
        };

        // Example: subject a/b gives dsr_export_a_b_ followed by the UTC time formatted as
        // yyyyMMddHHmmss and the .json extension.
        string filePath = Path.Combine(outputDirectory, $"dsr_export_{ToFileNamePart(subjectId)}_{DateTime.UtcNow:yyyyMMddHHmmss}.json");
        byte[] jsonBytes = JsonSerializer.SerializeToUtf8Bytes(exportData, new JsonSerializerOptions { WriteIndented = true });
        await File.WriteAllBytesAsync(filePath, jsonBytes, ct);

        // Only an existing request is marked Fulfilled and given the export path.
        if (request is not null)
        {
            request.ExportArtifactPath = filePath;
            request.Status = DsrRequestStatus.Fulfilled;
            request.CompletedAtUtc = DateTime.UtcNow;
            request.ResolutionNotes = $"Đã trích xuất gói dữ liệu di chuyển tại {filePath}";
            request.UpdatedAt = DateTime.UtcNow;
            await _dbContext.SaveChangesAsync(ct);
        }

        await _auditService.LogAsync(
            category: "DSR",
            action: "ExportSubjectData",
            description: $"Xuất dữ liệu cá nhân theo quyền Data Portability cho chủ thể {subjectId}",
            entityId: request?.Id,
            entityType: nameof(DsrRequest),
            ct: ct);

        return filePath;
    }

    /// <summary>
    /// Finds subjectId as a token that has no letter or digit directly before or after it. Trace
    /// for "12" in "ID 123; 12-A": the match at index 3 fails because the next character is '3'.
    /// The match at index 8 has a space before it and '-' after it, so the method returns true.
    /// </summary>
    private static bool ContainsSubjectToken(string? heading, string subjectId)
    {
        if (heading is null)
        {
            return false;
        }
        int idx = heading.IndexOf(subjectId, StringComparison.Ordinal);
        while (idx >= 0)
        {
            int end = idx + subjectId.Length;
            bool startOk = idx == 0 || !char.IsLetterOrDigit(heading[idx - 1]);
            bool endOk = end == heading.Length || !char.IsLetterOrDigit(heading[end]);
            if (startOk && endOk)
            {
                return true;
            }
            // Restarting one character past the previous match also finds overlapping occurrences.
            idx = heading.IndexOf(subjectId, idx + 1, StringComparison.Ordinal);
        }
        return false;
    }

    /// <summary>
    /// Each character that is invalid in a file name or is a directory separator becomes '_', e.g.
    /// a/b becomes a_b. All other characters, spaces included, are kept.
    /// </summary>
    private static string ToFileNamePart(string value)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        char[] chars = value
            .Select(ch => Array.IndexOf(invalid, ch) >= 0 ||
                ch == Path.DirectorySeparatorChar ||
                ch == Path.AltDirectorySeparatorChar ? '_' : ch)
            .ToArray();
        return new string(chars);
    }

    /// <summary>
    /// Returns Pending or InProgress requests due at or before nowUtc plus the warning window,
    /// earliest first. Overdue requests are included. Example: with now at 10:00 and the default of
    /// 12 hours, requests due by 22:00 are returned.
    /// </summary>
    public async Task<IReadOnlyList<DsrRequest>> GetPendingRequestsApproachingDeadlineAsync(
        DateTime nowUtc,
        double warningHoursRemaining = 12.0,
        CancellationToken ct = default)
    {
        var threshold = nowUtc.AddHours(warningHoursRemaining);
        return await _dbContext.DsrRequests
            .Where(r => (r.Status == DsrRequestStatus.Pending || r.Status == DsrRequestStatus.InProgress) &&
                r.DueAtUtc <= threshold)
            .OrderBy(r => r.DueAtUtc)
            .ToListAsync(ct);
    }
}
