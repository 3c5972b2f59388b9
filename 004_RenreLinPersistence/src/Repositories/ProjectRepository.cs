/*
 * Persists projects on top of the generic repository. It offers lookups by code or status, a soft
 * delete that spreads to batches and documents, a restore that makes codes unique again, a hard
 * delete, and the moving of stored file paths to a new storage root. The path methods walk one
 * chain of links: Batch → Document → Page and DocumentVersion → DocumentVersionFile →
 * SignatureRecord, and Batch → ScanSession → RawPage. Every step calls IgnoreQueryFilters so
 * global filters do not narrow the walk. Each path is cut at its "batches" or "exports" segment to
 * infer the root it was stored under. RestoreAsync picks the children to bring back by the shared
 * DeletedAt timestamp that DeleteAsync writes.
 */
using RenreLin.Domain.Common;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;
using RenreLin.Domain.Interfaces;
using Microsoft.EntityFrameworkCore;
using RenreLin.Shared.Helpers;

namespace RenreLin.Persistence.Repositories;

/// <summary>
/// Uses the base class's _dbSet for projects and _context for every other entity set, so all
/// changes made here share one unit of work.
/// </summary>
public class ProjectRepository : Repository<Project>, IProjectRepository
{
    public ProjectRepository(AppDbContext context) : base(context)
    {
    }

    /// <summary>
    /// Plain equality translated by the provider; whether the match ignores case depends on the
    /// database collation.
    /// </summary>
    public async Task<Project?> GetByCodeAsync(string code, CancellationToken ct = default)
    {
        return await _dbSet.FirstOrDefaultAsync(p => p.Code == code, ct);
    }

    /// <summary>
    /// Newest projects come first.
    /// </summary>
    public async Task<IReadOnlyList<Project>> GetActiveProjectsAsync(CancellationToken ct = default)
    {
        return await _dbSet
            .Where(p => p.Status == ProjectStatus.Active)
            .OrderByDescending(p => p.CreatedAt)
            .ToListAsync(ct);
    }

    /// <summary>
    /// Bypasses global filters so deleted rows can be selected; the most recently deleted come
    /// first.
    /// </summary>
    public async Task<IReadOnlyList<Project>> GetDeletedProjectsAsync(CancellationToken ct = default)
    {
        return await _dbSet
            .IgnoreQueryFilters()
            .Where(p => p.IsDeleted)
            .OrderByDescending(p => p.DeletedAt)
            .ToListAsync(ct);
    }

    /// <summary>
    /// The filtered Include loads only batches whose IsDeleted is false; returns null when no
    /// project has this id.
    /// </summary>
    public async Task<Project?> GetWithBatchesAsync(Guid id, CancellationToken ct = default)
    {
        return await _dbSet
            .Include(p => p.Batches.Where(b => !b.IsDeleted))
            .FirstOrDefaultAsync(p => p.Id == id, ct);
    }

    /// <summary>
    /// Every project row regardless of deletion state, newest first.
    /// </summary>
    public async Task<IReadOnlyList<Project>> GetAllIncludingDeletedAsync(CancellationToken ct = default)
    {
        return await _dbSet
            .IgnoreQueryFilters()
            .OrderByDescending(p => p.CreatedAt)
            .ToListAsync(ct);
    }

    /// <summary>
    /// Collects historical file-storage roots from batch-level file paths (projectRoot\batches\... and projectRoot\exports\...).
    /// </summary>
    public async Task<IReadOnlyList<string>> GetHistoricalStorageRootsAsync(Guid projectId, CancellationToken ct = default)
    {
        // Batch ids start the walk; each later level is queried only when the level above returned
        // ids.
        var batchIds = await _context.Batches.IgnoreQueryFilters()
            .Where(b => b.ProjectId == projectId)
            .Select(b => b.Id)
            .ToListAsync(ct);

        // With no batches no page, scan or version file can belong to the project, so there is
        // nothing to infer.
        if (batchIds.Count == 0)
            return Array.Empty<string>();

        // These lists start empty so the loops below simply run zero times for a level that found
        // nothing.
        var pagePathRows = new List<(string OriginalFilePath, string ProcessedFilePath, string ThumbnailPath)>();
        var rawPageRows = new List<(string OriginalFilePath, string ThumbnailPath)>();
        var documentVersionFileRows = new List<(Guid Id, string FilePath)>();

        var docIds = await _context.Documents.IgnoreQueryFilters()
            .Where(d => batchIds.Contains(d.BatchId))
            .Select(d => d.Id)
            .ToListAsync(ct);

        if (docIds.Count > 0)
        {
            // The query projects to an anonymous type; conversion to tuples happens in memory
            // after ToListAsync.
            pagePathRows = (await _context.Pages.IgnoreQueryFilters()
                .Where(p => docIds.Contains(p.DocumentId))
                .Select(p => new
                {
                    p.OriginalFilePath,
                    p.ProcessedFilePath,
                    p.ThumbnailPath
                }).ToListAsync(ct))
                .Select(p => (p.OriginalFilePath, p.ProcessedFilePath, p.ThumbnailPath))
                .ToList();
        }

        // Raw pages hang off scan sessions rather than documents, so this branch does not depend
        // on docIds.
        var sessionIds = await _context.ScanSessions.IgnoreQueryFilters()
            .Where(s => batchIds.Contains(s.BatchId))
            .Select(s => s.Id)
            .ToListAsync(ct);

        if (sessionIds.Count > 0)
        {
            rawPageRows = (await _context.RawPages.IgnoreQueryFilters()
                .Where(rp => sessionIds.Contains(rp.ScanSessionId))
                .Select(rp => new { rp.OriginalFilePath, rp.ThumbnailPath })
                .ToListAsync(ct))
                .Select(rp => (rp.OriginalFilePath, rp.ThumbnailPath))
                .ToList();
        }

        // Version files are reached through DocumentVersions, so they can exist only when
        // documents were found.
        if (docIds.Count > 0)
        {
            var docVersionIds = await _context.DocumentVersions.IgnoreQueryFilters()
                .Where(dv => docIds.Contains(dv.DocumentId))
                .Select(dv => dv.Id)
                .ToListAsync(ct);

            if (docVersionIds.Count > 0)
            {
                documentVersionFileRows = (await _context.DocumentVersionFiles.IgnoreQueryFilters()
                    .Where(dvf => docVersionIds.Contains(dvf.DocumentVersionId))
                    .Select(vf => new
                    {
                        vf.Id,
                        vf.FilePath
                    }).ToListAsync(ct))
                    .Select(vf => (vf.Id, vf.FilePath))
                    .ToList();
            }
        }

        // Signature records point at version files, so their ids gate the last query.
        var versionFileIds = documentVersionFileRows.Select(vf => vf.Id).ToList();
        var signedFilePathRows = new List<string>();

        if (versionFileIds.Count > 0)
        {
            signedFilePathRows = await _context.SignatureRecords.IgnoreQueryFilters()
                .Where(sr => versionFileIds.Contains(sr.DocumentVersionFileId))
                .Select(sr => sr.SignedFilePath)
                .ToListAsync(ct);
        }

        var roots = new List<string>();
        // Case-insensitive set for de-duplication, while roots keeps first-seen order;
        // "D:\Data\P1" and "d:\data\p1" yield one entry, spelled as first seen.
        var rootCandidates = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Each page contributes up to three paths; null or unmatched ones give no root.
        foreach (var (OriginalFilePath, ProcessedFilePath, ThumbnailPath) in pagePathRows)
        {
            foreach (var path in new[] { OriginalFilePath, ProcessedFilePath, ThumbnailPath })
            {
                var root = ExtractProjectPrefixFromBatchFilePath(path);
                // HashSet.Add returns false for a duplicate, so only new roots reach the list.
                if (!string.IsNullOrEmpty(root) && rootCandidates.Add(root))
                    roots.Add(root);
            }
        }

        foreach (var (OriginalFilePath, ThumbnailPath) in rawPageRows)
        {
            foreach (var path in new[] { OriginalFilePath, ThumbnailPath })
            {
                var root = ExtractProjectPrefixFromBatchFilePath(path);
                if (!string.IsNullOrEmpty(root) && rootCandidates.Add(root))
                    roots.Add(root);
            }
        }

        // The version file id is not needed here, only its path.
        foreach (var (_, FilePath) in documentVersionFileRows)
        {
            var root = ExtractProjectPrefixFromBatchFilePath(FilePath);
            if (!string.IsNullOrEmpty(root) && rootCandidates.Add(root))
                roots.Add(root);
        }

        foreach (var signedPath in signedFilePathRows)
        {
            var root = ExtractProjectPrefixFromBatchFilePath(signedPath);
            if (!string.IsNullOrEmpty(root) && rootCandidates.Add(root))
                roots.Add(root);
        }

        // Order is page paths, then raw pages, then version files, then signed files.
        return roots;
    }

    /// <summary>
    /// Returns the number of rewritten path fields, not entities; a page with three moved paths
    /// counts as three. Returns 0 when the new path normalizes to empty or no old prefix remains.
    /// All edits are saved once at the end.
    /// </summary>
    public async Task<int> MigrateProjectFilePathsAsync(
        Guid projectId,
        IReadOnlyList<string> oldStoragePrefixes,
        string newStoragePath,
        CancellationToken ct = default)
    {
        // An empty normalized target would turn every path into a bare relative path, so migration
        // stops here.
        var normalizedNewPath = StoragePathValidator.NormalizePath(newStoragePath);
        if (string.IsNullOrEmpty(normalizedNewPath))
            return 0;

        // Same walk as GetHistoricalStorageRootsAsync, but full entities are loaded so their path
        // properties can be edited and marked Modified.
        var batchIds = await _context.Batches.IgnoreQueryFilters()
            .Where(b => b.ProjectId == projectId)
            .Select(b => b.Id)
            .ToListAsync(ct);

        var pages = new List<Page>();
        var rawPages = new List<RawPage>();
        var versionFiles = new List<DocumentVersionFile>();
        var signatureRecords = new List<SignatureRecord>();

        if (batchIds.Count > 0)
        {
            var docIds = await _context.Documents.IgnoreQueryFilters()
                .Where(d => batchIds.Contains(d.BatchId))
                .Select(d => d.Id)
                .ToListAsync(ct);

            if (docIds.Count > 0)
            {
                pages = await _context.Pages.IgnoreQueryFilters()
                    .Where(p => docIds.Contains(p.DocumentId))
                    .ToListAsync(ct);
            }

            var sessionIds = await _context.ScanSessions.IgnoreQueryFilters()
                .Where(s => batchIds.Contains(s.BatchId))
                .Select(s => s.Id)
                .ToListAsync(ct);

            if (sessionIds.Count > 0)
            {
                rawPages = await _context.RawPages.IgnoreQueryFilters()
                    .Where(rp => sessionIds.Contains(rp.ScanSessionId))
                    .ToListAsync(ct);
            }

            if (docIds.Count > 0)
            {
                var docVersionIds = await _context.DocumentVersions.IgnoreQueryFilters()
                    .Where(dv => docIds.Contains(dv.DocumentId))
                    .Select(dv => dv.Id)
                    .ToListAsync(ct);

                if (docVersionIds.Count > 0)
                {
                    versionFiles = await _context.DocumentVersionFiles.IgnoreQueryFilters()
                        .Where(dvf => docVersionIds.Contains(dvf.DocumentVersionId))
                        .ToListAsync(ct);
                }
            }
        }

        // Runs even when no batches were found; the list is then empty and the query is skipped.
        var versionFileIds = versionFiles.Select(vf => vf.Id).ToList();
        if (versionFileIds.Count > 0)
        {
            signatureRecords = await _context.SignatureRecords.IgnoreQueryFilters()
                .Where(sr => versionFileIds.Contains(sr.DocumentVersionFileId))
                .ToListAsync(ct);
        }

        // Caller prefixes equal to the new path are dropped, so a path already under the target is
        // not rewritten onto itself.
        var normalizedOldPrefixes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A null list is allowed; only prefixes inferred from stored paths are used then.
        if (oldStoragePrefixes != null)
        {
            foreach (var prefix in oldStoragePrefixes)
            {
                var normalized = StoragePathValidator.NormalizePath(prefix);
                if (!string.IsNullOrEmpty(normalized) && !string.Equals(normalized, normalizedNewPath, StringComparison.OrdinalIgnoreCase))
                    normalizedOldPrefixes.Add(normalized);
            }
        }

        // Also infers roots from the loaded paths themselves, so old locations the caller did not
        // pass are still migrated.
        foreach (var path in
                 pages.SelectMany(p => new[] { p.OriginalFilePath, p.ProcessedFilePath, p.ThumbnailPath })
                     .Concat(rawPages.SelectMany(rp => new[] { rp.OriginalFilePath, rp.ThumbnailPath }))
                     .Concat(versionFiles.Select(vf => vf.FilePath))
                     .Concat(signatureRecords.Select(sr => sr.SignedFilePath)))
        {
            var inferred = ExtractProjectPrefixFromBatchFilePath(path);
            if (!string.IsNullOrEmpty(inferred) && !string.Equals(inferred, normalizedNewPath, StringComparison.OrdinalIgnoreCase))
                normalizedOldPrefixes.Add(inferred!);
        }

        // No old root means nothing can match, so no save is attempted.
        if (normalizedOldPrefixes.Count == 0)
            return 0;

        // Longest first so a nested root wins. With "D:\A" and "D:\A\B", the path
        // "D:\A\B\batches\x" is cut at "D:\A\B" and becomes new\batches\x, not new\B\batches\x.
        var prefixes = normalizedOldPrefixes.OrderByDescending(p => p.Length).ToList();
        var updatedCount = 0;

        foreach (var page in pages)
        {
            var changed = false;
            // Each field is rewritten on its own, and each success adds one to the count.
            if (TryRewritePath(page.OriginalFilePath, prefixes, normalizedNewPath, out var newOriginal))
            {
                page.OriginalFilePath = newOriginal;
                changed = true;
                updatedCount++;
            }

            if (TryRewritePath(page.ProcessedFilePath, prefixes, normalizedNewPath, out var newProcessed))
            {
                page.ProcessedFilePath = newProcessed;
                changed = true;
                updatedCount++;
            }

            if (TryRewritePath(page.ThumbnailPath, prefixes, normalizedNewPath, out var newThumb))
            {
                page.ThumbnailPath = newThumb;
                changed = true;
                updatedCount++;
            }

            // Marking the entry Modified makes the save write the entity even if change tracking
            // was not watching it.
            if (changed)
                _context.Entry(page).State = EntityState.Modified;
        }

        foreach (var rawPage in rawPages)
        {
            var changed = false;
            if (TryRewritePath(rawPage.OriginalFilePath, prefixes, normalizedNewPath, out var newRawOriginal))
            {
                rawPage.OriginalFilePath = newRawOriginal;
                changed = true;
                updatedCount++;
            }

            if (TryRewritePath(rawPage.ThumbnailPath, prefixes, normalizedNewPath, out var newRawThumb))
            {
                rawPage.ThumbnailPath = newRawThumb;
                changed = true;
                updatedCount++;
            }

            if (changed)
                _context.Entry(rawPage).State = EntityState.Modified;
        }

        // Version files and signature records hold one path each, so they are marked as soon as
        // that path changes.
        foreach (var versionFile in versionFiles)
        {
            if (TryRewritePath(versionFile.FilePath, prefixes, normalizedNewPath, out var newVersionPath))
            {
                versionFile.FilePath = newVersionPath;
                _context.Entry(versionFile).State = EntityState.Modified;
                updatedCount++;
            }
        }

        foreach (var signatureRecord in signatureRecords)
        {
            if (TryRewritePath(signatureRecord.SignedFilePath, prefixes, normalizedNewPath, out var newSignedPath))
            {
                signatureRecord.SignedFilePath = newSignedPath;
                _context.Entry(signatureRecord).State = EntityState.Modified;
                updatedCount++;
            }
        }

        // Packages and fixity logs name no project: those under another project's folder are that project's.
        var otherProjectRoots = await _context.Projects.IgnoreQueryFilters()
            .Where(p => p.Id != projectId)
            .Select(p => p.StoragePath)
            .ToListAsync(ct);
        // A path counts as another project's when IsSubPathOf places it under any other project's
        // StoragePath; such rows are skipped even if one of the old prefixes matches.
        bool IsOtherProjects(string path) => otherProjectRoots.Any(root => StoragePathValidator.IsSubPathOf(path, root));

        // Loads every archival package, since packages carry no project link. Only those not under
        // another project and matching an old prefix are rewritten.
        foreach (var package in await _context.ArchivalPackages.IgnoreQueryFilters().ToListAsync(ct))
        {
            if (!IsOtherProjects(package.PackagePath) && TryRewritePath(package.PackagePath, prefixes, normalizedNewPath, out var newPackagePath))
            {
                package.PackagePath = newPackagePath;
                _context.Entry(package).State = EntityState.Modified;
                updatedCount++;
            }
        }

        // Fixity logs are filtered and rewritten the same way as packages.
        foreach (var fixityCheckLog in await _context.FixityCheckLogs.IgnoreQueryFilters().ToListAsync(ct))
        {
            if (!IsOtherProjects(fixityCheckLog.FilePath) && TryRewritePath(fixityCheckLog.FilePath, prefixes, normalizedNewPath, out var newFixityPath))
            {
                fixityCheckLog.FilePath = newFixityPath;
                _context.Entry(fixityCheckLog).State = EntityState.Modified;
                updatedCount++;
            }
        }

        // One save covers all entity kinds; when nothing changed, no database round trip is made.
        if (updatedCount > 0)
            await _context.SaveChangesAsync(ct);

        return updatedCount;
    }

    /// <summary>
    /// Returns the part of a path before its first "\batches\" segment, or before "\exports\" when
    /// there is none. On Windows "D:/Store/P1/batches/B1/p.tif" becomes
    /// "D:\Store\P1\batches\B1\p.tif" and yields NormalizePath("D:\Store\P1"). Returns null when
    /// neither segment exists.
    /// </summary>
    private static string? ExtractProjectPrefixFromBatchFilePath(string? filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            return null;

        // Only the platform's alternate separator is replaced, so on Windows '/' becomes '\'.
        var normalized = filePath.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
        var batchesSegment = $"{Path.DirectorySeparatorChar}batches{Path.DirectorySeparatorChar}";
        var markerIndex = normalized.IndexOf(batchesSegment, StringComparison.OrdinalIgnoreCase);

        // An index of -1 means not found; 0 would leave an empty prefix. Both cases fall through
        // to the exports segment.
        if (markerIndex <= 0)
        {
            var exportsSegment = $"{Path.DirectorySeparatorChar}exports{Path.DirectorySeparatorChar}";
            markerIndex = normalized.IndexOf(exportsSegment, StringComparison.OrdinalIgnoreCase);
        }

        if (markerIndex <= 0)
            return null;

        // Slices everything before the separator that opens the marker segment.
        return StoragePathValidator.NormalizePath(normalized[..(markerIndex)]);
    }

    /// <summary>
    /// Replaces the longest matching old prefix of a path with the new root. Returns true only when
    /// the text actually changes; rewrittenPath always holds a usable value.
    /// </summary>
    private static bool TryRewritePath(
        string? currentPath,
        IReadOnlyList<string> oldPrefixes,
        string normalizedNewPath,
        out string rewrittenPath)
    {
        // Without a match the out value keeps the original path, or empty for null.
        rewrittenPath = currentPath ?? string.Empty;
        if (string.IsNullOrWhiteSpace(currentPath))
            return false;

        // Leading and trailing whitespace are trimmed and separators unified before comparing, so
        // the result may differ from the stored text even when the prefix is unchanged.
        var normalizedCurrent = currentPath.Trim().Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
        foreach (var oldPrefix in oldPrefixes)
        {
            // Trailing separators are stripped so "D:\Old\" and "D:\Old" behave alike.
            var normalizedOldPrefix = oldPrefix.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

            // A path that is exactly the old root maps to the new root itself.
            if (string.Equals(normalizedCurrent, normalizedOldPrefix, StringComparison.OrdinalIgnoreCase))
            {
                rewrittenPath = normalizedNewPath;
                // An ordinal comparison means a change of case or separators alone still counts as
                // an update.
                return !string.Equals(currentPath, rewrittenPath, StringComparison.Ordinal);
            }

            // The separator is appended so root "D:\Data\P1" does not match "D:\Data\P10\file".
            var prefixWithSeparator = normalizedOldPrefix + Path.DirectorySeparatorChar;
            if (!normalizedCurrent.StartsWith(prefixWithSeparator, StringComparison.OrdinalIgnoreCase))
                continue;

            var relative = normalizedCurrent[prefixWithSeparator.Length..];
            // Example: "D:\Old\P1\batches\B1\a.tif" with root "D:\Old\P1" and new path "E:\New\P1"
            // gives "E:\New\P1\batches\B1\a.tif".
            rewrittenPath = Path.Combine(normalizedNewPath, relative);
            return !string.Equals(currentPath, rewrittenPath, StringComparison.Ordinal);
        }

        // No prefix matched; the path stays as it is.
        return false;
    }

    /// <summary>
    /// Soft-deletes the project with its not-yet-deleted batches and their documents, all stamped
    /// with one time. Pages, scans and files are left untouched. An unknown id does nothing.
    /// </summary>
    public override async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        var project = await _dbSet.FindAsync(new object[] { id }, ct);
        if (project != null)
        {
            // One shared timestamp lets RestoreAsync tell the children deleted with the project
            // from those deleted earlier.
            var now = DateTime.UtcNow;
            // Soft delete project
            project.IsDeleted = true;
            project.DeletedAt = now;
            _context.Entry(project).State = EntityState.Modified;

            // Batches already deleted keep their older DeletedAt, so a later restore leaves them
            // deleted.
            var batches = await _context.Batches
                .Where(b => b.ProjectId == id && !b.IsDeleted)
                .ToListAsync(ct);

            var batchIds = batches.Select(b => b.Id).ToList();

            foreach (var batch in batches)
            {
                batch.IsDeleted = true;
                batch.DeletedAt = now;
                _context.Entry(batch).State = EntityState.Modified;
            }

            // Only documents of the batches just deleted are touched, using the ids taken before
            // the flags changed.
            var documents = await _context.Documents
                .Where(d => batchIds.Contains(d.BatchId) && !d.IsDeleted)
                .ToListAsync(ct);

            foreach (var document in documents)
            {
                document.IsDeleted = true;
                document.DeletedAt = now;
                _context.Entry(document).State = EntityState.Modified;
            }

            // The project, batches and documents are written in one save.
            await _context.SaveChangesAsync(ct);
        }
    }

    /// <summary>
    /// Restores a soft-deleted project and the batches and documents deleted with it (up to one second before the project)
    /// so child batches do not stay out of sync. Batch codes and the project code are made unique again where needed.
    /// </summary>
    public async Task<Project?> RestoreAsync(Guid id, CancellationToken ct = default)
    {
        // Only a project that is currently deleted qualifies; otherwise null is returned and
        // nothing changes.
        var project = await _dbSet.IgnoreQueryFilters()
            .FirstOrDefaultAsync(p => p.Id == id && p.IsDeleted, ct);

        if (project == null)
        {
            return null;
        }

        // Captured before DeletedAt is cleared, because the cutoff for children depends on it.
        var deletedAt = project.DeletedAt;
        var now = DateTime.UtcNow;

        // Ensure project code is unique before reactivating (avoid breaking unique index if code was reused).
        if (await _dbSet.AnyAsync(p => p.Id != project.Id && p.Code == project.Code, ct))
        {
            // Another row now holds this code, so a fresh one is derived before the project
            // becomes active again.
            project.Code = await ResolveUniqueProjectCodeAsync(project.Code, project.Id, ct);
        }

        project.IsDeleted = false;
        project.DeletedAt = null;
        project.UpdatedAt = now;
        // Version is raised alongside UpdatedAt to record the restore.
        project.Version++;
        _context.Entry(project).State = EntityState.Modified;

        // Allows one second of slack. A project deleted at 10:00:05 brings back children deleted
        // at or after 10:00:04, while a batch deleted at 09:00 stays deleted. With no DeletedAt,
        // the cutoff is null and every deleted child qualifies.
        var cutoff = deletedAt?.AddSeconds(-1);

        var batches = await _context.Batches.IgnoreQueryFilters()
            .Where(b =>
                b.ProjectId == id &&
                b.IsDeleted &&
                (cutoff == null || (b.DeletedAt != null && b.DeletedAt >= cutoff)))
            .ToListAsync(ct);

        // Codes of batches visible through the default query, compared case-insensitively;
        // restored batches must avoid all of them.
        var usedBatchCodes = new HashSet<string>(
            await _context.Batches.Select(b => b.Code).ToListAsync(ct),
            StringComparer.OrdinalIgnoreCase);

        var batchIds = batches.Select(b => b.Id).ToList();
        foreach (var batch in batches)
        {
            // Each chosen code is added to the set, so two restored batches with the same code do
            // not end up sharing a new one.
            if (usedBatchCodes.Contains(batch.Code))
                batch.Code = ResolveUniqueBatchCode(batch.Code, usedBatchCodes);

            usedBatchCodes.Add(batch.Code);

            batch.IsDeleted = false;
            batch.DeletedAt = null;
            batch.UpdatedAt = now;
            _context.Entry(batch).State = EntityState.Modified;
        }

        if (batchIds.Count > 0)
        {
            // Documents are restored only inside the batches restored here and within the same
            // cutoff; their codes are not checked.
            var documents = await _context.Documents.IgnoreQueryFilters()
                .Where(d =>
                    batchIds.Contains(d.BatchId) &&
                    d.IsDeleted &&
                    (cutoff == null || (d.DeletedAt != null && d.DeletedAt >= cutoff)))
                .ToListAsync(ct);

            foreach (var document in documents)
            {
                document.IsDeleted = false;
                document.DeletedAt = null;
                document.UpdatedAt = now;
                _context.Entry(document).State = EntityState.Modified;
            }
        }

        // Project, batches and documents are written in one save.
        await _context.SaveChangesAsync(ct);
        return project;
    }

    /// <summary>
    /// Permanently deletes a soft-deleted project.
    /// </summary>
    public async Task<bool> HardDeleteAsync(Guid id, CancellationToken ct = default)
    {
        // Hard deletion is allowed only for projects already soft-deleted; otherwise false is
        // returned.
        var project = await _dbSet.IgnoreQueryFilters().FirstOrDefaultAsync(p => p.Id == id && p.IsDeleted, ct);
        if (project == null)
        {
            return false;
        }

        // Page boundaries and tentative document pages are removed explicitly here; everything
        // else goes with the removal of the project in the same save.
        var batchIds = await _context.Batches.IgnoreQueryFilters()
            .Where(b => b.ProjectId == id)
            .Select(b => b.Id)
            .ToListAsync(ct);

        if (batchIds.Count > 0)
        {
            var sessionIds = await _context.ScanSessions.IgnoreQueryFilters()
                .Where(s => batchIds.Contains(s.BatchId))
                .Select(s => s.Id)
                .ToListAsync(ct);

            if (sessionIds.Count > 0)
            {
                var boundaries = await _context.PageBoundaries.IgnoreQueryFilters()
                    .Where(pb => sessionIds.Contains(pb.ScanSessionId))
                    .ToListAsync(ct);
                // Boundaries are loaded so they can be removed as tracked entities.
                _context.PageBoundaries.RemoveRange(boundaries);

                var tentativeDocIds = await _context.TentativeDocuments.IgnoreQueryFilters()
                    .Where(td => sessionIds.Contains(td.ScanSessionId))
                    .Select(td => td.Id)
                    .ToListAsync(ct);

                if (tentativeDocIds.Count > 0)
                {
                    // Tentative pages are found through the tentative documents of the project's
                    // scan sessions.
                    var tentativePages = await _context.TentativeDocumentPages.IgnoreQueryFilters()
                        .Where(tp => tentativeDocIds.Contains(tp.TentativeDocumentId))
                        .ToListAsync(ct);
                    _context.TentativeDocumentPages.RemoveRange(tentativePages);
                }
            }
        }

        // All removals are sent in one save.
        _dbSet.Remove(project);
        await _context.SaveChangesAsync(ct);
        return true;
    }

    /// <summary>
    /// Builds a project code not used by any other project. "PRJ-007" becomes "PRJ-008", or
    /// "PRJ-009" if that is taken. A code without a numeric suffix gets "-R1", "-R2" and so on.
    /// </summary>
    private async Task<string> ResolveUniqueProjectCodeAsync(
        string baseCode,
        Guid excludeId,
        CancellationToken ct)
    {
        // The project's own row is excluded so its current code does not block itself; the
        // comparison ignores case.
        var usedCodes = new HashSet<string>(
            await _dbSet.Where(p => p.Id != excludeId).Select(p => p.Code).ToListAsync(ct),
            StringComparer.OrdinalIgnoreCase);

        var hyphenIndex = baseCode.LastIndexOf('-');
        // hyphenIndex > 0 keeps a leading hyphen from counting as a separator; the text after the
        // last hyphen must parse as an int.
        if (hyphenIndex > 0 && int.TryParse(baseCode[(hyphenIndex + 1)..], out var suffixNumber))
        {
            var prefix = baseCode[..(hyphenIndex + 1)];
            var next = suffixNumber + 1;
            // D3 pads to at least three digits, so "X-1" yields "X-002" while "X-1234" yields
            // "X-1235".
            var candidate = $"{prefix}{next:D3}";
            while (usedCodes.Contains(candidate))
            {
                next++;
                candidate = $"{prefix}{next:D3}";
            }

            return candidate;
        }

        var suffix = 1;
        var fallback = $"{baseCode}-R{suffix}";
        while (usedCodes.Contains(fallback))
        {
            suffix++;
            fallback = $"{baseCode}-R{suffix}";
        }

        return fallback;
    }

    /// <summary>
    /// Same scheme for batches, but only the literal "BATCH-" prefix is recognized. "batch-012"
    /// becomes "BATCH-013", always upper case. The caller records the result in usedBatchCodes.
    /// </summary>
    private static string ResolveUniqueBatchCode(string baseCode, HashSet<string> usedBatchCodes)
    {
        if (baseCode.StartsWith("BATCH-", StringComparison.OrdinalIgnoreCase) &&
            int.TryParse(baseCode["BATCH-".Length..], out var seqNumber))
        {
            var next = seqNumber + 1;
            var candidate = $"BATCH-{next:D3}";
            while (usedBatchCodes.Contains(candidate))
            {
                next++;
                candidate = $"BATCH-{next:D3}";
            }

            return candidate;
        }

        // Codes that do not fit the BATCH-number form get an "-R" counter, the first being "-R1".
        var suffix = 1;
        var fallback = $"{baseCode}-R{suffix}";
        while (usedBatchCodes.Contains(fallback))
        {
            suffix++;
            fallback = $"{baseCode}-R{suffix}";
        }

        return fallback;
    }
}
