/*
 * Manages project records and their storage folders: creating a project with a validated storage
 * root, moving a project's root along with its files, soft deletion, restore, hard deletion and
 * generating sequential codes for the current day. Each mutating method writes through the project
 * repository first and then enqueues a serialized snapshot with the sync service, using one shared
 * set of JSON options. A storage path change runs in a fixed order: validate, create the new
 * folder tree, copy files from every old root, rewrite stored paths, save the project, queue sync,
 * and only then delete old folders. A failure before the database update therefore leaves the old
 * files in place. Folder deletion goes through one guarded helper, which refuses paths that do not
 * look like project roots or that are shared with active projects.
 */
using System.Text.Json;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;
using RenreLin.Domain.Interfaces;
using RenreLin.Shared;
using RenreLin.Shared.Helpers;
using RenreLin.Sync.Interfaces;

namespace RenreLin.Application.Services;

/// <summary>
/// Application service for project management, queuing change logs for sync tracking.
/// </summary>
public class ProjectService
{
    private readonly IProjectRepository _projectRepository;
    private readonly IStorageService _storageService;
    private readonly ISyncService _syncService;
    /// <summary>
    /// Optional. When absent, ChangeProjectStoragePathAsync reads batches through the project
    /// repository's batch-including query instead.
    /// </summary>
    private readonly IBatchRepository? _batchRepository;
    /// <summary>
    /// Optional. When absent, storage path changes are not audit-logged.
    /// </summary>
    private readonly IAuditService? _auditService;

    public ProjectService(
        IProjectRepository projectRepository,
        IStorageService storageService,
        ISyncService syncService,
        IBatchRepository? batchRepository = null,
        IAuditService? auditService = null)
    {
        _projectRepository = projectRepository;
        _storageService = storageService;
        _syncService = syncService;
        _batchRepository = batchRepository;
        _auditService = auditService;
    }

    /// <summary>
    /// Creates a new project and initializes its file storage structure.
    /// </summary>
    public async Task<Project> CreateProjectAsync(
        string code,
        string name,
        string storagePath,
        string? client = null,
        string? description = null,
        CancellationToken ct = default)
    {
        // Code uniqueness is checked before any path work, so a duplicate code fails without
        // touching disk.
        var existing = await _projectRepository.GetByCodeAsync(code, ct);
        if (existing is not null)
        {
            throw new InvalidOperationException($"Project code '{code}' already exists.");
        }

        var resolvedPath = StoragePathValidator.ResolveProjectStoragePath(storagePath, code);

        // Soft-deleted projects are included, so their folders still count as taken paths for the
        // new project.
        var existingProjects = await _projectRepository.GetAllIncludingDeletedAsync(ct);
        var pathValidation = StoragePathValidator.ValidateProjectStoragePath(
            resolvedPath,
            AppPaths.DataRoot,
            excludeProjectPath: null,
            existingProjectStoragePaths: existingProjects.Select(p => p.StoragePath),
            requireProjectRootPath: true);
        if (!pathValidation.IsValid)
        {
            throw new InvalidOperationException(pathValidation.Message);
        }

        // The storage service returns the path it actually created, and that value, not
        // resolvedPath, is stored on the project.
        var createdPath = await _storageService.CreateProjectStorageAsync(resolvedPath, code, ct);

        var project = new Project
        {
            Code = code,
            Name = name,
            Client = client,
            Description = description,
            StoragePath = createdPath,
            Status = ProjectStatus.Setup,
            StartDate = DateTime.UtcNow
        };

        // The entity returned by AddAsync supplies the Id for the sync entry. If the insert fails,
        // nothing is queued, but the folder just created stays on disk.
        var created = await _projectRepository.AddAsync(project, ct);

        // Track change for offline sync
        if (_syncService is not null)
        {
            await _syncService.EnqueueChangeAsync(
                created.Id,
                "Project",
                "Create",
                JsonSerializer.Serialize(created, _jsonOptions),
                ct);
        }

        return created;
    }

    /// <summary>
    /// Changes the project root storage path, migrates all existing files,
    /// and updates every stored file path in the database.
    /// </summary>
    public async Task<Project> ChangeProjectStoragePathAsync(
        Guid projectId,
        string newStoragePath,
        bool moveExistingData = true,
        CancellationToken ct = default)
    {
        var project = await _projectRepository.GetByIdAsync(projectId, ct)
            ?? throw new InvalidOperationException("Project not found.");

        var oldStoragePath = project.StoragePath;
        var resolvedNewPath = StoragePathValidator.ResolveProjectStoragePath(newStoragePath, project.Code);

        // Requesting the same root after normalization is a no-op: nothing is validated, copied or
        // versioned, and the unchanged project is returned.
        if (StoragePathValidator.NormalizedEquals(oldStoragePath, resolvedNewPath))
        {
            return project;
        }

        // This list is reused later to build the active-project list for cleanup, so it reflects
        // the state before this change.
        var allProjects = await _projectRepository.GetAllIncludingDeletedAsync(ct);
        // The project's own entry is filtered out, so its current path does not conflict with its
        // new one. Other deleted projects still count.
        var pathValidation = StoragePathValidator.ValidateProjectStoragePath(
            resolvedNewPath,
            AppPaths.DataRoot,
            excludeProjectPath: null,
            existingProjectStoragePaths: allProjects
                .Where(p => p.Id != projectId)
                .Select(p => p.StoragePath),
            requireProjectRootPath: true);
        if (!pathValidation.IsValid)
        {
            throw new InvalidOperationException(pathValidation.Message);
        }

        // Storage creation may return a different path. That path replaces resolvedNewPath for
        // copying, path rewriting and the saved project.
        resolvedNewPath = await _storageService.CreateProjectStorageAsync(resolvedNewPath, project.Code, ct);

        IReadOnlyList<Batch> batches = Array.Empty<Batch>();
        if (_batchRepository is not null)
        {
            batches = await _batchRepository.GetByProjectIdAsync(projectId, ct);
        }
        else
        {
            var projectWithBatches = await _projectRepository.GetWithBatchesAsync(projectId, ct);
            if (projectWithBatches?.Batches is not null)
            {
                batches = projectWithBatches.Batches.ToList();
            }
        }

        foreach (var batch in batches)
        {
            // Batch folders are created under the new root even when moveExistingData is false, so
            // the new root has the batch layout without any files copied.
            await _storageService.CreateBatchStorageAsync(resolvedNewPath, batch.Code, ct);
        }

        // The roots in this list are the copy sources, the prefixes rewritten in stored paths, and
        // later the folders offered for deletion.
        var sourceRootsToMigrate = new List<string>();
        if (moveExistingData)
        {
            // Case-insensitive set, so roots differing only in letter case are copied once.
            var seenRoots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var historicalRoots = await _projectRepository.GetHistoricalStorageRootsAsync(projectId, ct);
            foreach (var root in historicalRoots)
            {
                var normalized = StoragePathValidator.NormalizePath(root);
                if (string.IsNullOrEmpty(normalized)) continue;
                if (StoragePathValidator.NormalizedEquals(normalized, resolvedNewPath)) continue;
                // The current root is skipped here and appended after the loop, so it is copied
                // last. Example: with history [A, B, current] and new root C, the list becomes A,
                // B, current, and files in current overwrite same-named files copied from A or B.
                if (StoragePathValidator.NormalizedEquals(normalized, oldStoragePath)) continue;
                if (seenRoots.Add(normalized))
                {
                    sourceRootsToMigrate.Add(normalized);
                }
            }

            var normalizedCurrentRoot = StoragePathValidator.NormalizePath(oldStoragePath);
            if (!string.IsNullOrEmpty(normalizedCurrentRoot)
                && !StoragePathValidator.NormalizedEquals(normalizedCurrentRoot, resolvedNewPath)
                && seenRoots.Add(normalizedCurrentRoot))
            {
                sourceRootsToMigrate.Add(normalizedCurrentRoot);
            }

            foreach (var sourceRoot in sourceRootsToMigrate)
            {
                // A root missing from disk is skipped for copying but stays in the list, so stored
                // paths under it are still rewritten.
                if (Directory.Exists(sourceRoot))
                {
                    CopyDirectoryRecursive(sourceRoot, resolvedNewPath, ct);
                }
            }

            // Paths are rewritten only after every copy finishes. A copy error or cancellation
            // throws before any database change.
            await _projectRepository.MigrateProjectFilePathsAsync(
                projectId,
                sourceRootsToMigrate,
                resolvedNewPath,
                ct);
        }

        project.StoragePath = resolvedNewPath;
        // Version rises by one on each saved change, as in ActivateProjectAsync and
        // UpdateProjectAsync.
        project.Version++;
        await _projectRepository.UpdateAsync(project, ct);

        if (_syncService is not null)
        {
            await _syncService.EnqueueChangeAsync(
                project.Id,
                "Project",
                "Update",
                JsonSerializer.Serialize(project, _jsonOptions),
                ct);
        }

        // Safe cleanup of old folders after database update is complete.
        if (moveExistingData && sourceRootsToMigrate.Count > 0)
        {
            // Built from the snapshot taken before the update, with this project appended carrying
            // its new path. That way the new root counts as in use, and an old root that contains
            // it or lies inside it is not deleted.
            var activeProjects = allProjects
                .Where(p => !p.IsDeleted && p.Id != projectId)
                .Append(project)
                .ToList();

            foreach (var sourceRoot in sourceRootsToMigrate)
            {
                if (Directory.Exists(sourceRoot))
                {
                    // The helper swallows filesystem errors, so a locked old folder remains but
                    // the path change still succeeds.
                    TryDeleteProjectStorageDirectory(sourceRoot, activeProjects, project.Code);
                }
            }
        }

        // Ghi log truy vết (Track audit log) cho việc thay đổi đường dẫn thư mục dự án
        if (_auditService is not null)
        {
            try
            {
                await _auditService.LogAsync(
                    "Project",
                    "ChangeStoragePath",
                    $"Thay đổi thư mục lưu trữ dự án '{project.Code}' từ '{oldStoragePath}' sang '{resolvedNewPath}' (MoveData={moveExistingData})",
                    project.Id,
                    "Project",
                    null,
                    "Info",
                    null,
                    null,
                    null,
                    null,
                    ct);
            }
            catch
            {
                // Không làm ảnh hưởng đến luồng lưu trữ chính nếu ghi audit log lỗi
            }
        }

        return project;
    }

    /// <summary>
    /// Mirrors a source tree into the destination. It creates every subdirectory first, so empty
    /// ones survive, then copies each file, overwriting existing ones. It returns without work if
    /// either normalized path is empty or both are equal ignoring case. Cancellation is checked per
    /// entry, so a cancelled copy can leave the destination partly filled.
    /// </summary>
    private static void CopyDirectoryRecursive(string sourceDir, string destinationDir, CancellationToken ct)
    {
        var normalizedSource = StoragePathValidator.NormalizePath(sourceDir);
        var normalizedDest = StoragePathValidator.NormalizePath(destinationDir);
        if (string.IsNullOrEmpty(normalizedSource) || string.IsNullOrEmpty(normalizedDest))
        {
            return;
        }

        if (string.Equals(normalizedSource, normalizedDest, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        Directory.CreateDirectory(normalizedDest);
        foreach (var dirPath in Directory.GetDirectories(normalizedSource, "*", SearchOption.AllDirectories))
        {
            ct.ThrowIfCancellationRequested();
            var relativePath = Path.GetRelativePath(normalizedSource, dirPath);
            Directory.CreateDirectory(Path.Combine(normalizedDest, relativePath));
        }

        foreach (var filePath in Directory.GetFiles(normalizedSource, "*", SearchOption.AllDirectories))
        {
            ct.ThrowIfCancellationRequested();
            // Example: a file at old\batches\b1\x.tif under source old gives relative path
            // batches\b1\x.tif, copied to batches\b1\x.tif under the destination.
            var relativePath = Path.GetRelativePath(normalizedSource, filePath);
            var destFile = Path.Combine(normalizedDest, relativePath);
            var destDir = Path.GetDirectoryName(destFile);
            if (!string.IsNullOrEmpty(destDir))
            {
                Directory.CreateDirectory(destDir);
            }

            File.Copy(filePath, destFile, overwrite: true);
        }
    }

    /// <summary>
    /// Gets all active projects.
    /// </summary>
    public async Task<IReadOnlyList<Project>> GetAllProjectsAsync(CancellationToken ct = default)
    {
        return await _projectRepository.GetAllAsync(ct);
    }

    /// <summary>
    /// Gets a project with its associated batches.
    /// </summary>
    public async Task<Project?> GetProjectWithBatchesAsync(Guid id, CancellationToken ct = default)
    {
        return await _projectRepository.GetWithBatchesAsync(id, ct);
    }

    /// <summary>
    /// Marks a project as active and queues change log.
    /// </summary>
    public async Task ActivateProjectAsync(Guid id, CancellationToken ct = default)
    {
        var project = await _projectRepository.GetByIdAsync(id, ct)
            ?? throw new InvalidOperationException("Project not found.");

        project.Status = ProjectStatus.Active;
        project.Version++;

        await _projectRepository.UpdateAsync(project, ct);

        await _syncService.EnqueueChangeAsync(
            project.Id,
            "Project",
            "Update",
            JsonSerializer.Serialize(project, _jsonOptions),
            ct);
    }

    /// <summary>
    /// Updates an existing project and queues change log.
    /// </summary>
    public async Task UpdateProjectAsync(Project project, CancellationToken ct = default)
    {
        // The caller's entity is changed in place: its Version rises by one before saving.
        project.Version++;
        await _projectRepository.UpdateAsync(project, ct);

        await _syncService.EnqueueChangeAsync(
            project.Id,
            "Project",
            "Update",
            JsonSerializer.Serialize(project, _jsonOptions),
            ct);
    }

    /// <summary>
    /// Deletes a project logically and queues change log.
    /// </summary>
    public async Task DeleteProjectAsync(Guid id, CancellationToken ct = default)
    {
        // No folders are touched here; removal from disk happens only in
        // PermanentlyDeleteProjectAsync.
        await _projectRepository.DeleteAsync(id, ct);

        if (_syncService is not null)
        {
            // Delete entries carry only the Id, with a null payload.
            await _syncService.EnqueueChangeAsync(
                id,
                "Project",
                "Delete",
                null,
                ct);
        }
    }

    /// <summary>
    /// Gets all soft-deleted (logically deleted) projects.
    /// </summary>
    public async Task<IReadOnlyList<Project>> GetDeletedProjectsAsync(CancellationToken ct = default)
    {
        return await _projectRepository.GetDeletedProjectsAsync(ct);
    }

    /// <summary>
    /// Restores a soft-deleted project and queues change log.
    /// </summary>
    public async Task<Project> RestoreProjectAsync(Guid id, CancellationToken ct = default)
    {
        // A null result from RestoreAsync means no deleted project matched, and it becomes an
        // exception here.
        var restored = await _projectRepository.RestoreAsync(id, ct)
            ?? throw new InvalidOperationException("Deleted project not found.");

        if (_syncService is not null)
        {
            await _syncService.EnqueueChangeAsync(
                restored.Id,
                "Project",
                "Update",
                JsonSerializer.Serialize(restored, _jsonOptions),
                ct);
        }

        return restored;
    }

    /// <summary>
    /// Permanently deletes a soft-deleted project from the database and physically deletes its folder and all subfolders/files on disk.
    /// </summary>
    public async Task<bool> PermanentlyDeleteProjectAsync(Guid id, CancellationToken ct = default)
    {
        // 1. Get project details including deleted ones
        var deletedProjects = await _projectRepository.GetDeletedProjectsAsync(ct);
        // Only soft-deleted projects are searched, so an active project's Id returns false and
        // nothing is deleted.
        var target = deletedProjects.FirstOrDefault(p => p.Id == id);
        if (target is null)
        {
            return false;
        }

        var storagePath = target.StoragePath;

        // 2. Get all active projects to perform overlap safety validation
        var activeProjects = await _projectRepository.GetAllAsync(ct);

        // 3. Perform hard delete in database
        var deleted = await _projectRepository.HardDeleteAsync(id, ct);
        // When the database delete fails, the folder is left alone, so disk data is never removed
        // for a record that still exists.
        if (!deleted)
        {
            return false;
        }

        // 4. Safely delete files on disk with overlap protection
        TryDeleteProjectStorageDirectory(storagePath, activeProjects, target.Code);

        return true;
    }

    /// <summary>
    /// Deletes a storage folder only if it survives every guard below. It returns quietly on a
    /// blank path, a missing folder or the data root itself. It also returns when the folder is
    /// neither directly under a folder named projects nor a likely project root, or when it
    /// overlaps any active project's path. All exceptions are swallowed, so callers never fail
    /// because of cleanup.
    /// </summary>
    private static void TryDeleteProjectStorageDirectory(string storagePath, IReadOnlyList<Project> activeProjects, string? projectCode = null)
    {
        if (string.IsNullOrWhiteSpace(storagePath)) return;

        try
        {
            string fullPath = StoragePathValidator.NormalizePath(storagePath);
            if (string.IsNullOrEmpty(fullPath) || !Directory.Exists(fullPath)) return;

            // Restrict deletion to project folders only.
            if (StoragePathValidator.NormalizedEquals(fullPath, AppPaths.DataRoot)) return;
            var parentDir = Path.GetDirectoryName(fullPath);
            if (string.IsNullOrEmpty(parentDir)) return;
            // Example: for a folder at ...\projects\ABC, the parent's name is projects, which
            // alone is enough to pass this check.
            var isProjectsChild = string.Equals(Path.GetFileName(parentDir), "projects", StringComparison.OrdinalIgnoreCase);
            // Otherwise the folder must pass the validator as a project root and also hold a
            // batches or exports folder, or be named after the trimmed project code, compared
            // case-insensitively.
            bool isLikelyProjectRoot = StoragePathValidator.Validate(fullPath, requireProjectRootPath: true).IsValid &&
                                       (Directory.Exists(Path.Combine(fullPath, "batches")) ||
                                        Directory.Exists(Path.Combine(fullPath, "exports")) ||
                                        (!string.IsNullOrWhiteSpace(projectCode) &&
                                         string.Equals(Path.GetFileName(fullPath), projectCode.Trim(), StringComparison.OrdinalIgnoreCase)));
            if (!isProjectsChild && !isLikelyProjectRoot) return;

            // Overlap safety: NEVER delete if any ACTIVE project points to this exact path or a subdirectory of this path
            bool hasOverlap = activeProjects.Any(p =>
                !p.IsDeleted &&
                !string.IsNullOrWhiteSpace(p.StoragePath) &&
                (StoragePathValidator.NormalizedEquals(p.StoragePath, fullPath) ||
                 StoragePathValidator.IsSubPathOf(p.StoragePath, fullPath) ||
                 StoragePathValidator.IsSubPathOf(fullPath, p.StoragePath)));

            // Overlap covers three cases: an equal path, an active root inside this folder, and
            // this folder inside an active root. Any one of them keeps the whole tree.
            if (!hasOverlap)
            {
                Directory.Delete(fullPath, recursive: true);
            }
        }
        catch
        {
            // Suppress filesystem errors, permissions, or race conditions
        }
    }

    /// <summary>
    /// Generates a globally unique project code in format: DA-yyyymmdd-XXX.
    /// </summary>
    public async Task<string> GenerateProjectCodeAsync(CancellationToken ct = default)
    {
        // Only the projects from GetAllAsync are scanned for the highest sequence. Each candidate
        // is then checked with GetByCodeAsync, so a code already held by a project absent from
        // that list is skipped by incrementing.
        var allProjects = await _projectRepository.GetAllAsync(ct);
        // Uses the local date, not UTC. The invariant culture fixes the digits and calendar of the
        // yyyyMMdd part.
        var today = DateTime.Now.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
        var prefix = $"DA-{today}-";

        int maxSeq = 0;
        foreach (var proj in allProjects)
        {
            // Codes whose suffix does not parse as an integer are ignored. Example: codes ending
            // -007 and -012 under today's prefix give maxSeq 12 and a first candidate ending -013.
            if (!string.IsNullOrEmpty(proj.Code) &&
                proj.Code.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) &&
                int.TryParse(proj.Code.Substring(prefix.Length), out int seq))
            {
                if (seq > maxSeq) maxSeq = seq;
            }
        }

        int nextSeq = maxSeq + 1;
        while (true)
        {
            // D3 pads to at least three digits, so sequence 5 becomes 005, while 1000 stays 1000
            // rather than wrapping.
            var candidate = $"{prefix}{nextSeq:D3}";
            var existing = await _projectRepository.GetByCodeAsync(candidate, ct);
            // The loop ends only when a free code is found.
            if (existing is null)
            {
                return candidate;
            }
            nextSeq++;
        }
    }

    /// <summary>
    /// Shared by every sync snapshot. IgnoreCycles writes a cyclic back-reference as null instead
    /// of throwing, and null properties are left out of the payload.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        ReferenceHandler = System.Text.Json.Serialization.ReferenceHandler.IgnoreCycles,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };
}
