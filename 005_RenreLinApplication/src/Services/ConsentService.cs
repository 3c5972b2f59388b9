/*
 * Records, withdraws and looks up consent records through the injected AppDbContext, and writes an
 * audit entry after each recording or withdrawal is saved. Recording accepts only affirmative
 * consent with at least one non-blank purpose. Withdrawal flags the record instead of deleting it.
 * Both lookup methods treat only records that are not withdrawn and are affirmative as active.
 */
using Microsoft.EntityFrameworkCore;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Interfaces;
using RenreLin.Persistence;

namespace RenreLin.Application.Services;

/// <summary>
/// Triển khai dịch vụ quản lý đồng ý xử lý dữ liệu (Điều 9-11 Luật BVDLCN; Điều 11 NĐ 13/2023/NĐ-CP).
/// </summary>
public class ConsentService : IConsentService
{
    private readonly AppDbContext _dbContext;
    private readonly IAuditService _auditService;

    public ConsentService(AppDbContext dbContext, IAuditService auditService)
    {
        _dbContext = dbContext ?? throw new ArgumentNullException(nameof(dbContext));
        _auditService = auditService ?? throw new ArgumentNullException(nameof(auditService));
    }

    public async Task<ConsentRecord> RecordConsentAsync(string subjectId, string subjectName, string policyVersion,
        IEnumerable<string> purposes, bool isAffirmative, string recordedBy,
        string? ipAddress = null, string? deviceName = null, CancellationToken ct = default)
    {
        // subjectName and recordedBy are not validated; a null subjectName stays null after the
        // conditional Trim below.
        ArgumentException.ThrowIfNullOrWhiteSpace(subjectId);
        ArgumentException.ThrowIfNullOrWhiteSpace(policyVersion);
        ArgumentNullException.ThrowIfNull(purposes);

        // Điều 11 Khoản 1: Đồng ý phải NÓI RÕ, KHẲNG ĐỊNH. Không chấp nhận "đồng ý mặc định" (opt-out / pre-ticked).
        if (!isAffirmative)
            throw new InvalidOperationException(
                "Sự đồng ý phải được thể hiện khẳng định, rõ ràng và tự nguyện theo Điều 11 NĐ 13/2023/NĐ-CP; không chấp nhận đồng ý mặc định.");

        // Blank purposes are dropped, and duplicates are removed with case-sensitive comparison,
        // so "Marketing" and "marketing" both remain. A list made only of blanks is rejected.
        var purposeList = purposes.Where(p => !string.IsNullOrWhiteSpace(p)).Distinct().ToList();
        if (purposeList.Count == 0)
            throw new ArgumentException("Phải xác định ít nhất một mục đích xử lý dữ liệu cá nhân cụ thể.", nameof(purposes));

        // SubjectId is stored trimmed, but the lookups below compare it exactly, so callers must
        // pass the trimmed id to find the record.
        var record = new ConsentRecord
        {
            SubjectId = subjectId.Trim(),
            SubjectName = subjectName?.Trim(),
            PolicyVersion = policyVersion.Trim(),
            IsAffirmative = true,
            ConsentedAtUtc = DateTime.UtcNow,
            RecordedBy = recordedBy,
            IpAddress = ipAddress,
            DeviceName = deviceName
        };
        record.SetPurposes(purposeList);

        await _dbContext.ConsentRecords.AddAsync(record, ct);
        // The audit call runs only after the save succeeds; if auditing then fails, the consent is
        // already stored.
        await _dbContext.SaveChangesAsync(ct);

        await _auditService.LogAsync(
            category: "Consent",
            action: "RecordConsent",
            description: $"Ghi nhận sự đồng ý của chủ thể {subjectId} (phiên bản chính sách: {policyVersion})",
            entityId: record.Id,
            entityType: nameof(ConsentRecord),
            additionalData: new { subjectId, purposeList },
            level: "Info",
            actor: recordedBy,
            ipAddress: ipAddress,
            deviceName: deviceName,
            ct: ct);

        return record;
    }

    public async Task<bool> WithdrawConsentAsync(Guid consentId, string reason, string? withdrawnBy = null, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);

        // Điều 17 NĐ 13/2023/NĐ-CP: rút lại sự đồng ý phải dễ dàng như khi đồng ý và bằng phương thức phù hợp để nhận diện có sự đồng ý.
        var record = await _dbContext.ConsentRecords.FirstOrDefaultAsync(c => c.Id == consentId, ct);
        // False means only that the id is unknown.
        if (record == null)
            return false;

        // A repeated withdrawal returns true and leaves the original reason, time and audit entry
        // untouched.
        if (record.IsWithdrawn)
            return true; // Idempotent: đã rút trước đó

        record.IsWithdrawn = true;
        record.WithdrawnAtUtc = DateTime.UtcNow;
        record.WithdrawalReason = reason.Trim();
        record.WithdrawnBy = withdrawnBy;
        record.UpdatedAt = DateTime.UtcNow;

        // As with recording, the audit entry is written only after the withdrawal is saved.
        await _dbContext.SaveChangesAsync(ct);

        await _auditService.LogAsync(
            category: "Consent",
            action: "WithdrawConsent",
            description: $"Chủ thể {record.SubjectId} rút lại sự đồng ý. Lý do: {reason}",
            entityId: record.Id,
            entityType: nameof(ConsentRecord),
            level: "Info",
            actor: withdrawnBy,
            ct: ct);

        return true;
    }

    public async Task<bool> HasActiveConsentAsync(string subjectId, string purpose, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(subjectId) || string.IsNullOrWhiteSpace(purpose))
            return false;

        // Purposes are read through GetPurposes, so the purpose check runs in memory over all of
        // the subject's active records.
        var active = await _dbContext.ConsentRecords
            .Where(c => c.SubjectId == subjectId && !c.IsWithdrawn && c.IsAffirmative)
            .ToListAsync(ct);

        // The purpose match ignores case, while the SubjectId match above does not.
        return active.Any(c => c.GetPurposes().Contains(purpose, StringComparer.OrdinalIgnoreCase));
    }

    public async Task<IReadOnlyList<ConsentRecord>> GetActiveConsentsAsync(string subjectId, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(subjectId))
            return Array.Empty<ConsentRecord>();

        // Newest consent first.
        return await _dbContext.ConsentRecords
            .Where(c => c.SubjectId == subjectId && !c.IsWithdrawn && c.IsAffirmative)
            .OrderByDescending(c => c.ConsentedAtUtc)
            .ToListAsync(ct);
    }
}
