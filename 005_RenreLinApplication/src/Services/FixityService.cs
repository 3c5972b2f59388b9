/*
 * Verifies stored files against expected SHA-256 digests and saves each completed check as a
 * FixityCheckLog through the EF Core context, whether it passes or fails. A failed check is also
 * sent to the audit service at Critical level. The batch method runs the single check
 * sequentially, so each item is saved before the next begins.
 */
using Microsoft.EntityFrameworkCore;
using System.Security.Cryptography;
using RenreLin.Domain.Common;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Interfaces;
using RenreLin.Persistence;

namespace RenreLin.Application.Services;

public class FixityService : IFixityService
{
    private readonly AppDbContext _dbContext;
    private readonly IAuditService _auditService;

    public FixityService(AppDbContext dbContext, IAuditService auditService)
    {
        _dbContext = dbContext ?? throw new ArgumentNullException(nameof(dbContext));
        _auditService = auditService ?? throw new ArgumentNullException(nameof(auditService));
    }

    public async Task<FixityCheckLog> CheckFixityAsync(
        string targetIdentifier,
        string filePath,
        string expectedSha256,
        string checkedBy,
        CancellationToken ct = default)
    {
        // A null or whitespace identifier, path or hash throws before anything is logged. A blank
        // checkedBy is stored as AutomatedFixityWorker, but the audit call still receives the raw
        // value.
        ArgumentException.ThrowIfNullOrWhiteSpace(targetIdentifier);
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(expectedSha256);

        var log = new FixityCheckLog
        {
            TargetIdentifier = targetIdentifier.Trim(),
            FilePath = filePath,
            ExpectedSha256 = expectedSha256.Trim(),
            CheckedBy = string.IsNullOrWhiteSpace(checkedBy) ? "AutomatedFixityWorker" : checkedBy.Trim(),
            CheckedAtUtc = DateTime.UtcNow
        };

        // A missing file is recorded as a failure with an empty actual hash rather than thrown as
        // an exception.
        if (!File.Exists(filePath))
        {
            log.IsPassed = false;
            log.ActualSha256 = string.Empty;
            log.FailureReason = $"Tệp tin không tồn tại trên hệ thống lưu trữ: {filePath}";
        }
        else
        {
            // The whole file is read into memory and hashed at once. Convert.ToHexString yields
            // uppercase hex and the comparison ignores case, so a lowercase expected digest still
            // passes.
            byte[] fileBytes = await File.ReadAllBytesAsync(filePath, ct);
            byte[] hash = SHA256.HashData(fileBytes);
            string actualSha256 = Convert.ToHexString(hash);

            log.ActualSha256 = actualSha256;

            if (string.Equals(log.ExpectedSha256, actualSha256, StringComparison.OrdinalIgnoreCase))
            {
                log.IsPassed = true;
            }
            else
            {
                log.IsPassed = false;
                log.FailureReason = $"Sai lệch mã băm (Kỳ vọng: {expectedSha256}, Thực tế: {actualSha256}) — Nguy cơ Bit-Rot hoặc tệp bị can thiệp trái phép!";
            }
        }

        // The log is saved before the audit entry is written, and the audit entry refers to it by
        // log.Id.
        await _dbContext.FixityCheckLogs.AddAsync(log, ct);
        await _dbContext.SaveChangesAsync(ct);

        if (!log.IsPassed)
        {
            await _auditService.LogAsync(
                category: "Fixity",
                action: "FixityCheckFailed",
                description: $"CẢNH BÁO TOÀN VẸN: {log.FailureReason}",
                entityId: log.Id,
                entityType: "FixityCheckLog",
                additionalData: new
                {
                    TargetId = targetIdentifier,
                    FilePath = filePath,
                    Expected = expectedSha256,
                    Actual = log.ActualSha256
                },
                level: "Critical",
                actor: checkedBy,
                ct: ct);
        }

        return log;
    }

    /// <summary>
    /// Items are checked one at a time in input order. An exception from any item stops the loop,
    /// and logs already saved stay in the database.
    /// </summary>
    public async Task<IReadOnlyList<FixityCheckLog>> CheckBatchFixityAsync(
        IEnumerable<(string targetIdentifier, string filePath, string expectedSha256)> items,
        string checkedBy,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(items);
        var results = new List<FixityCheckLog>();
        foreach (var item in items)
        {
            ct.ThrowIfCancellationRequested();
            var log = await CheckFixityAsync(item.targetIdentifier, item.filePath, item.expectedSha256, checkedBy, ct);
            results.Add(log);
        }

        return results;
    }
}
