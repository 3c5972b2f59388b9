/*
 * Manages archival metadata per document, legal holds, and disposal of documents whose retention
 * has run out. Each change is saved through the shared DbContext before an audit entry is written.
 * Edits rely on GetByDocumentIdAsync returning a tracked entity so that SaveChangesAsync persists
 * them. ExecuteDisposalAsync checks the whole batch first, soft-deletes pages, documents and
 * metadata, and saves a hashed disposal record. Only then does it overwrite and delete the files
 * on disk.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;
using RenreLin.Domain.Interfaces;
using RenreLin.Persistence;

namespace RenreLin.Application.Services;

/// <summary>
/// Metadata lưu trữ cấp văn bản, lệnh lưu giữ pháp lý (Legal Hold) và tiêu hủy tài liệu hết hạn bảo quản
/// theo quyết định tiêu hủy (Luật Lưu trữ 33/2024/QH15).
/// </summary>
public class ArchivalService : IArchivalService
{
    private readonly AppDbContext _dbContext;
    private readonly IAuditService _auditService;

    public ArchivalService(AppDbContext dbContext, IAuditService auditService)
    {
        _dbContext = dbContext ?? throw new ArgumentNullException(nameof(dbContext));
        _auditService = auditService ?? throw new ArgumentNullException(nameof(auditService));
    }

    /// <summary>
    /// Allows one metadata row per document; a second registration throws, and the audit entry is
    /// written only after the save succeeds.
    /// </summary>
    public async Task<ArchivalMetadata> RegisterArchivalMetadataAsync(ArchivalMetadata metadata, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(metadata);
        if (metadata.DocumentId == Guid.Empty)
        {
            throw new ArgumentException("DocumentId is required.", nameof(metadata));
        }

        if (await _dbContext.ArchivalMetadatas.AnyAsync(m => m.DocumentId == metadata.DocumentId, ct))
        {
            throw new InvalidOperationException($"Văn bản {metadata.DocumentId} đã có metadata lưu trữ.");
        }

        await _dbContext.ArchivalMetadatas.AddAsync(metadata, ct);
        await _dbContext.SaveChangesAsync(ct);
        await _auditService.LogAsync(
            "Archival",
            "RegisterMetadata",
            $"Đăng ký metadata lưu trữ {metadata.ArchivalIdentifier} cho văn bản {metadata.DocumentId}",
            metadata.Id,
            nameof(ArchivalMetadata),
            new { metadata.DocumentId, metadata.ArchivalIdentifier, StorageDuration = metadata.StorageDuration.ToString(), metadata.RetentionYears },
            ct: ct);
        return metadata;
    }

    public Task<ArchivalMetadata?> GetByDocumentIdAsync(Guid documentId, CancellationToken ct = default)
        => _dbContext.ArchivalMetadatas.FirstOrDefaultAsync(m => m.DocumentId == documentId, ct);

    /// <summary>
    /// Returns false when the document has no metadata; applying a hold again replaces the reason,
    /// placer and time.
    /// </summary>
    public async Task<bool> ApplyLegalHoldAsync(Guid documentId, string reason, string placedBy, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);
        var metadata = await GetByDocumentIdAsync(documentId, ct);
        if (metadata is null)
        {
            return false;
        }

        metadata.HasLegalHold = true;
        metadata.LegalHoldReason = reason.Trim();
        metadata.LegalHoldPlacedAtUtc = DateTime.UtcNow;
        metadata.LegalHoldPlacedBy = placedBy;
        metadata.UpdatedAt = DateTime.UtcNow;
        await _dbContext.SaveChangesAsync(ct);
        await _auditService.LogAsync(
            "Archival",
            "ApplyLegalHold",
            $"Áp dụng Legal Hold cho văn bản {documentId}: {reason}",
            metadata.Id,
            nameof(ArchivalMetadata),
            new { documentId, reason, placedBy, metadata.LegalHoldPlacedAtUtc },
            "Warning",
            placedBy,
            ct: ct);
        return true;
    }

    /// <summary>
    /// Returns false when there is no metadata or no active hold.
    /// </summary>
    public async Task<bool> ReleaseLegalHoldAsync(Guid documentId, string reason, string releasedBy, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);
        var metadata = await GetByDocumentIdAsync(documentId, ct);
        if (metadata is null || !metadata.HasLegalHold)
        {
            return false;
        }

        // The old hold details are captured before they are cleared so the audit entry can record
        // what was released.
        var previous = new { metadata.LegalHoldReason, metadata.LegalHoldPlacedBy, metadata.LegalHoldPlacedAtUtc };
        metadata.HasLegalHold = false;
        metadata.LegalHoldReason = null;
        metadata.LegalHoldPlacedAtUtc = null;
        metadata.LegalHoldPlacedBy = null;
        metadata.UpdatedAt = DateTime.UtcNow;
        await _dbContext.SaveChangesAsync(ct);
        await _auditService.LogAsync(
            "Archival",
            "ReleaseLegalHold",
            $"Gỡ Legal Hold của văn bản {documentId}: {reason}",
            metadata.Id,
            nameof(ArchivalMetadata),
            new { documentId, reason, releasedBy, releasedAtUtc = DateTime.UtcNow, previous },
            "Warning",
            releasedBy,
            ct: ct);
        return true;
    }

    /// <summary>
    /// The database filter keeps documents that have no hold, limited storage and set retention
    /// years; the date check runs in memory through IsRetentionElapsed, and results are ordered
    /// oldest first.
    /// </summary>
    public async Task<IReadOnlyList<ArchivalMetadata>> GetEligibleForDisposalAsync(DateTime asOfDateUtc, CancellationToken ct = default)
    {
        var candidates = await _dbContext.ArchivalMetadatas
            .Where(m => !m.HasLegalHold && m.StorageDuration == StorageDurationType.Limited && m.RetentionYears != null)
            .ToListAsync(ct);
        return candidates
            .Where(m => IsRetentionElapsed(m, asOfDateUtc))
            .OrderBy(m => m.DocDate)
            .ToList();
    }

    public async Task<DisposalRecord> ExecuteDisposalAsync(string decisionNumber, string approvedBy, IEnumerable<Guid> documentIds, string executedBy, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(decisionNumber);
        ArgumentException.ThrowIfNullOrWhiteSpace(approvedBy);
        // Duplicate ids are collapsed, and an empty list throws before any query runs.
        var ids = documentIds.Distinct().ToList();
        if (ids.Count == 0)
        {
            throw new ArgumentException("No documents to dispose.", nameof(documentIds));
        }

        var now = DateTime.UtcNow;
        var metadatas = await _dbContext.ArchivalMetadatas.Where(m => ids.Contains(m.DocumentId)).ToListAsync(ct);
        // The batch is all-or-nothing: one id without metadata, under a hold, not Limited, or not
        // yet elapsed as of now rejects every id, and nothing is modified.
        var refused = ids
            .Where(id => metadatas.FirstOrDefault(m => m.DocumentId == id) is not { } m ||
                         m.HasLegalHold || m.StorageDuration != StorageDurationType.Limited || !IsRetentionElapsed(m, now))
            .ToList();
        if (refused.Count > 0)
        {
            throw new InvalidOperationException(
                "Không thể tiêu hủy: văn bản chưa hết hạn bảo quản, đang có Legal Hold hoặc chưa có metadata lưu trữ: " +
                string.Join(", ", refused));
        }

        var documents = await _dbContext.Documents.Where(d => ids.Contains(d.Id)).ToListAsync(ct);
        var pages = await _dbContext.Pages.Where(p => ids.Contains(p.DocumentId)).ToListAsync(ct);
        var manifest = new List<object>();
        var filesToShred = new List<string>();

        foreach (var metadata in metadatas)
        {
            var destroyedFiles = 0;
            foreach (var page in pages.Where(p => p.DocumentId == metadata.DocumentId))
            {
                // Only existing files among the three page paths are counted and queued; deletion
                // waits until the records are saved.
                foreach (var path in new[] { page.OriginalFilePath, page.ProcessedFilePath, page.ThumbnailPath })
                {
                    if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                    {
                        filesToShred.Add(path);
                        destroyedFiles++;
                    }
                }
                // Pages, documents and metadata are soft-deleted with one shared timestamp.
                page.IsDeleted = true;
                page.DeletedAt = now;
            }

            if (documents.FirstOrDefault(d => d.Id == metadata.DocumentId) is { } document)
            {
                document.IsDeleted = true;
                document.DeletedAt = now;
            }

            metadata.IsDeleted = true;
            metadata.DeletedAt = now;
            // The manifest keeps identifying details and the destroyed-file count of each
            // document, so the record outlives the deleted data.
            manifest.Add(new
            {
                metadata.DocumentId,
                metadata.ArchivalIdentifier,
                metadata.FileCatalogNumber,
                metadata.DocCode,
                metadata.DocDate,
                metadata.SubjectHeading,
                metadata.RetentionYears,
                metadata.DigitalMasterChecksum,
                DestroyedFiles = destroyedFiles
            });
        }

        var manifestJson = JsonSerializer.Serialize(manifest);
        var record = new DisposalRecord
        {
            DecisionNumber = decisionNumber.Trim(),
            ApprovedAtUtc = now,
            ApprovedBy = approvedBy,
            ItemsCount = metadatas.Count,
            ExecutedAtUtc = now,
            ExecutedBy = executedBy,
            DestructionManifestJson = manifestJson
        };
        // The certificate is a lower-case hex SHA-256 over the decision number, approver,
        // executor, round-trip execution time and manifest JSON joined with '|'; checking it means
        // rebuilding exactly this string.
        record.CertificateSha256 = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            $"{record.DecisionNumber}|{record.ApprovedBy}|{record.ExecutedBy}|{record.ExecutedAtUtc:O}|{manifestJson}"))).ToLowerInvariant();

        await _dbContext.DisposalRecords.AddAsync(record, ct);
        await _dbContext.SaveChangesAsync(ct);
        await _auditService.LogAsync(
            "Archival",
            "ExecuteDisposal",
            $"Tiêu hủy {record.ItemsCount} văn bản theo quyết định {record.DecisionNumber}",
            record.Id,
            nameof(DisposalRecord),
            new { record.DecisionNumber, approvedBy, executedBy, record.ItemsCount, record.CertificateSha256 },
            "Warning",
            executedBy,
            ct: ct);
        // Files are shredded only after the save and audit succeed, so a failed save leaves them
        // on disk; a shred failure here comes after the record is already stored.
        foreach (var path in filesToShred)
        {
            ShredFile(path);
        }
        return record;
    }

    /// <summary>
    /// A null retention never elapses; the boundary counts, so 10 years from DocDate is eligible on
    /// the tenth anniversary itself.
    /// </summary>
    private static bool IsRetentionElapsed(ArchivalMetadata metadata, DateTime asOfDateUtc)
        => metadata.RetentionYears is { } years && metadata.DocDate.AddYears(years) <= asOfDateUtc;

    // Ghi đè nội dung bằng 0 trước khi xóa để bản sao trên đĩa không còn đọc được.
    private static bool ShredFile(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return false;
        }

        // Writes zeros in blocks of 81,920 bytes; a 200,000-byte file takes writes of 81,920,
        // 81,920 and 36,160.
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Write))
        {
            var zeros = new byte[81920];
            var remaining = stream.Length;
            while (remaining > 0)
            {
                var chunk = (int)Math.Min(zeros.Length, remaining);
                stream.Write(zeros, 0, chunk);
                remaining -= chunk;
            }
            // Flush(true) pushes the zeros to the disk before the file is deleted.
            stream.Flush(true);
        }
        File.Delete(path);
        return true;
    }
}
