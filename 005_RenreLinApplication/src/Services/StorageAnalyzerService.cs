/*
 * Measures disk use under the application data root and the project storage folders, and removes
 * reclaimable parts of it. The three Get…Info and overview methods read projects from the database
 * and walk folders on disk. GetSuggestionsAsync turns their three results into ranked suggestions
 * without touching the disk or database. The cleaning methods delete temp files, old logs, or
 * whole folders the caller passes in; that last path rechecks each folder against active projects
 * first. Every folder walk goes through EnumerateFilesSafe, and every project folder location
 * comes from ResolveStoragePath, so listing, measuring and overlap checks agree.
 */
using Microsoft.EntityFrameworkCore;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Interfaces;
using RenreLin.Persistence;
using RenreLin.Shared;
using RenreLin.Shared.Helpers;

namespace RenreLin.Application.Services;

/// <summary>
/// Snapshot built by GetStorageOverviewAsync. Sizes are sums of file lengths, and the warning level
/// comes from free space as a share of the disk's total.
/// </summary>
public class StorageOverview
{
    public string DataRoot { get; init; } = string.Empty;
    public long DatabaseSizeBytes { get; init; }
    public long ProjectsSizeBytes { get; init; }
    public long TempSizeBytes { get; init; }
    public long LogsSizeBytes { get; init; }
    public long BackupSizeBytes { get; init; }
    /// <summary>
    /// Sum of the five measured parts only; files in other folders of the data root are not
    /// included.
    /// </summary>
    public long TotalUsedBytes => DatabaseSizeBytes + ProjectsSizeBytes + TempSizeBytes + LogsSizeBytes + BackupSizeBytes;
    /// <summary>
    /// Stays -1 when not set. GetStorageOverviewAsync treats a non-positive total or a negative
    /// free value as unknown.
    /// </summary>
    public long DiskFreeBytes { get; init; } = -1;
    public long DiskTotalBytes { get; init; } = -1;
    public StorageWarningLevel WarningLevel { get; init; }

    public string TotalUsedFormatted => StorageAnalyzerService.FormatBytes(TotalUsedBytes);
    public string DiskFreeFormatted => StorageAnalyzerService.FormatBytes(DiskFreeBytes);
}

/// <summary>Thư mục dữ liệu của dự án đã xóa (IsOrphan = false) hoặc thư mục không thuộc dự án nào (IsOrphan = true).</summary>
public record DeletedProjectStorageInfo(
    Guid? ProjectId,
    string? ProjectCode,
    string? ProjectName,
    string StoragePath,
    DateTime? DeletedAt,
    long TotalSizeBytes,
    int FileCount,
    bool IsOrphan)
{
    public string TotalSizeFormatted => StorageAnalyzerService.FormatBytes(TotalSizeBytes);
}

public record StorageSuggestion(
    StorageWarningLevel Level,
    StorageSuggestionAction Action,
    string Message,
    long PotentialSavingsBytes)
{
    public string PotentialSavingsFormatted => StorageAnalyzerService.FormatBytes(PotentialSavingsBytes);
}

/// <summary>
/// Tally from CleanDeletedProjectStorageAsync. FreedBytes counts only folders whose delete
/// completed, using sizes measured before deletion.
/// </summary>
public class StorageCleanupResult
{
    public int FoldersDeleted { get; set; }
    public int FoldersFailed { get; set; }
    public long FreedBytes { get; set; }
    public List<string> Errors { get; } = new();
    /// <summary>
    /// Each failure increment is paired with an entry in Errors, so HasErrors matches a non-empty
    /// list.
    /// </summary>
    public bool HasErrors => FoldersFailed > 0;
    public string FreedFormatted => StorageAnalyzerService.FormatBytes(FreedBytes);
}

/// <summary>
/// Phân tích dung lượng thư mục dữ liệu (AppPaths.DataRoot) và thư mục lưu trữ của từng dự án,
/// đưa ra gợi ý và dọn dẹp temp, log cũ, thư mục của dự án đã xóa.
/// </summary>
public class StorageAnalyzerService
{
    private readonly AppDbContext _dbContext;
    private readonly IAppSettingsService _appSettingsService;

    public StorageAnalyzerService(AppDbContext dbContext, IAppSettingsService appSettingsService)
    {
        _dbContext = dbContext;
        _appSettingsService = appSettingsService;
    }

    /// <summary>
    /// Sizes each area by walking its files on every call, so the cost grows with the size of the
    /// folder trees.
    /// </summary>
    public async Task<StorageOverview> GetStorageOverviewAsync(CancellationToken ct = default)
    {
        var root = AppPaths.DataRoot;
        var projects = await _dbContext.Projects.AsNoTracking().ToListAsync(ct);
        // Combines the projects roots with every project's resolved folder, normalizes them, drops
        // paths that failed to normalize, and removes duplicates that differ only in case.
        var projectPaths = (await GetProjectsRootsAsync(ct))
            .Concat(projects.Select(ResolveStoragePath))
            .Select(StoragePathValidator.NormalizePath)
            .Where(p => p != null)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Thư mục con của một thư mục đã đếm thì không đếm lại.
        var projectsSize = projectPaths
            .Where(p => !projectPaths.Any(o => StoragePathValidator.IsSubPathOf(p, o)))
            .Sum(p => MeasureDirectory(p!).Bytes);

        var freeBytes = StoragePathValidator.GetAvailableFreeSpace(root);
        long totalBytes = -1;
        try
        {
            // The drive holding the data root is queried. Any failure, or a drive that is not
            // ready, leaves the total at -1.
            var drive = new DriveInfo(Path.GetPathRoot(root)!);
            if (drive.IsReady) totalBytes = drive.TotalSize;
        }
        catch
        {
        }

        // With an unknown total or free value the share is taken as 100 percent, which gives
        // Normal. Example: 40 GB free of 500 GB is 8 percent, which is below 10 but not below 5,
        // so the level is Warning.
        var freePercent = totalBytes > 0 && freeBytes >= 0 ? freeBytes * 100.0 / totalBytes : 100;
        return new StorageOverview
        {
            DataRoot = root,
            DatabaseSizeBytes = MeasureDirectory(AppPaths.DatabaseDirectory).Bytes,
            ProjectsSizeBytes = projectsSize,
            TempSizeBytes = MeasureDirectory(AppPaths.TempRoot).Bytes,
            LogsSizeBytes = MeasureDirectory(AppPaths.LogsRoot).Bytes,
            BackupSizeBytes = MeasureDirectory(Path.Combine(root, "backup")).Bytes,
            DiskFreeBytes = freeBytes,
            DiskTotalBytes = totalBytes,
            WarningLevel = freePercent < 5 ? StorageWarningLevel.Critical
                : freePercent < 10 ? StorageWarningLevel.Warning
                : freePercent < 20 ? StorageWarningLevel.Low
                : StorageWarningLevel.Normal
        };
    }

    /// <summary>
    /// Walks each project's folder once and sorts every file into a category by a folder name
    /// anywhere in its relative path. The names are checked in the order originals, processed,
    /// thumbnails, ocr, exports, and a file under none of them counts only toward the total.
    /// Example: processed/originals/a.tif counts as originals.
    /// </summary>
    public async Task<IReadOnlyList<ProjectStorageInfo>> GetProjectStorageInfosAsync(CancellationToken ct = default)
    {
        var projects = await _dbContext.Projects.AsNoTracking().OrderBy(p => p.Code).ToListAsync(ct);
        // Batch counts come from one grouped query; projects without batches get 0 through
        // GetValueOrDefault.
        var batchCounts = await _dbContext.Batches.AsNoTracking()
            .GroupBy(b => b.ProjectId)
            .Select(g => new { ProjectId = g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.ProjectId, x => x.Count, ct);

        var infos = new List<ProjectStorageInfo>();
        foreach (var project in projects)
        {
            ct.ThrowIfCancellationRequested();
            var path = ResolveStoragePath(project);
            long originals = 0, processed = 0, thumbnails = 0, ocr = 0, exports = 0, total = 0;
            int fileCount = 0;
            // A missing folder gives zero sizes, but the project is still listed.
            if (Directory.Exists(path))
            {
                foreach (var file in EnumerateFilesSafe(path))
                {
                    var size = file.Length;
                    total += size;
                    fileCount++;
                    var segments = Path.GetRelativePath(path, file.FullName)
                        .Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    if (segments.Contains("originals", StringComparer.OrdinalIgnoreCase)) originals += size;
                    else if (segments.Contains("processed", StringComparer.OrdinalIgnoreCase)) processed += size;
                    else if (segments.Contains("thumbnails", StringComparer.OrdinalIgnoreCase)) thumbnails += size;
                    else if (segments.Contains("ocr", StringComparer.OrdinalIgnoreCase)) ocr += size;
                    else if (segments.Contains("exports", StringComparer.OrdinalIgnoreCase)) exports += size;
                }
            }

            infos.Add(new ProjectStorageInfo(
                project.Id, project.Code, project.Name, path,
                total, originals, processed, thumbnails, ocr, exports,
                batchCounts.GetValueOrDefault(project.Id), fileCount, project.Status));
        }

        // Each percentage is a share of the sum over all projects, or 0 when that sum is 0. The
        // final sort by size keeps code order among equal sizes because the sort is stable.
        var sum = infos.Sum(i => i.TotalSizeBytes);
        return infos
            .Select(i => i with { PercentOfTotal = sum > 0 ? i.TotalSizeBytes * 100.0 / sum : 0 })
            .OrderByDescending(i => i.TotalSizeBytes)
            .ToList();
    }

    /// <summary>
    /// Lists reclaimable folders. First come the folders of deleted projects, then subfolders of
    /// the projects roots that no project claims. A path is listed once even when several deleted
    /// projects point to it.
    /// </summary>
    public async Task<IReadOnlyList<DeletedProjectStorageInfo>> GetDeletedProjectStorageInfosAsync(CancellationToken ct = default)
    {
        // IgnoreQueryFilters loads deleted rows whatever filters the context defines; active
        // projects are then separated in memory.
        var allProjects = await _dbContext.Projects.IgnoreQueryFilters().AsNoTracking().ToListAsync(ct);
        var activeProjects = allProjects.Where(p => !p.IsDeleted).ToList();
        var result = new List<DeletedProjectStorageInfo>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var project in allProjects.Where(p => p.IsDeleted))
        {
            var path = StoragePathValidator.NormalizePath(ResolveStoragePath(project));
            // Skips folders that are missing, or that equal, contain or sit inside an active
            // project's folder. seen.Add runs last, so a skipped path is not marked as seen.
            if (path == null || !Directory.Exists(path) || OverlapsActiveProject(path, activeProjects) || !seen.Add(path))
            {
                continue;
            }

            var (bytes, files) = MeasureDirectory(path);
            result.Add(new DeletedProjectStorageInfo(project.Id, project.Code, project.Name, path, project.DeletedAt, bytes, files, false));
        }

        // Thư mục trong projects\ không thuộc dự án nào (kể cả dự án đã xóa) là thư mục mồ côi.
        foreach (var projectsRoot in await GetProjectsRootsAsync(ct))
        {
            if (!Directory.Exists(projectsRoot)) continue;
            // Only the immediate subfolders of each root are checked, not deeper levels.
            foreach (var dir in Directory.EnumerateDirectories(projectsRoot))
            {
                var path = StoragePathValidator.NormalizePath(dir)!;
                // Skips a subfolder that is already listed, that matches any project's folder
                // whether deleted or not, or that overlaps an active project. A deleted project's
                // folder skipped above for overlap is therefore not re-added as an orphan.
                if (seen.Contains(path) ||
                    allProjects.Any(p => StoragePathValidator.NormalizedEquals(ResolveStoragePath(p), path)) ||
                    OverlapsActiveProject(path, activeProjects))
                {
                    continue;
                }

                seen.Add(path);
                var (bytes, files) = MeasureDirectory(path);
                result.Add(new DeletedProjectStorageInfo(null, null, null, path, null, bytes, files, true));
            }
        }

        return result;
    }

    /// <summary>
    /// Ranks results gathered earlier, with no disk or database access. The list is sorted by
    /// level, highest enum value first, then by potential savings.
    /// </summary>
    public Task<IReadOnlyList<StorageSuggestion>> GetSuggestionsAsync(
        StorageOverview overview,
        IReadOnlyList<ProjectStorageInfo> projects,
        IReadOnlyList<DeletedProjectStorageInfo> deletedProjects)
    {
        var suggestions = new List<StorageSuggestion>();

        if (overview.TempSizeBytes > 0)
        {
            suggestions.Add(new StorageSuggestion(StorageWarningLevel.Low, StorageSuggestionAction.CleanTemp,
                $"Thư mục tạm đang chiếm {FormatBytes(overview.TempSizeBytes)}, có thể dọn.", overview.TempSizeBytes));
        }

        if (overview.LogsSizeBytes > 0)
        {
            suggestions.Add(new StorageSuggestion(StorageWarningLevel.Low, StorageSuggestionAction.CleanLogs,
                $"Nhật ký đang chiếm {FormatBytes(overview.LogsSizeBytes)}; có thể xóa nhật ký cũ.", overview.LogsSizeBytes));
        }

        var deletedBytes = deletedProjects.Sum(d => d.TotalSizeBytes);
        if (deletedProjects.Count > 0)
        {
            suggestions.Add(new StorageSuggestion(StorageWarningLevel.Warning, StorageSuggestionAction.CleanDeletedProjects,
                $"{deletedProjects.Count} thư mục của dự án đã xóa/không thuộc dự án nào chiếm {FormatBytes(deletedBytes)}.", deletedBytes));
        }

        var thumbnailsBytes = projects.Sum(p => p.ThumbnailsSizeBytes);
        // Thumbnail and backup suggestions appear only when the overview's level compares at or
        // above the named level by enum value.
        if (thumbnailsBytes > 0 && overview.WarningLevel >= StorageWarningLevel.Low)
        {
            suggestions.Add(new StorageSuggestion(StorageWarningLevel.Low, StorageSuggestionAction.CleanThumbnails,
                $"Ảnh thu nhỏ chiếm {FormatBytes(thumbnailsBytes)} và có thể tạo lại.", thumbnailsBytes));
        }

        if (overview.BackupSizeBytes > 0 && overview.WarningLevel >= StorageWarningLevel.Warning)
        {
            suggestions.Add(new StorageSuggestion(StorageWarningLevel.Warning, StorageSuggestionAction.CleanBackup,
                $"Bản sao lưu chiếm {FormatBytes(overview.BackupSizeBytes)}; hãy xóa bản cũ hoặc chuyển sang ổ khác.", overview.BackupSizeBytes));
        }

        if (overview.WarningLevel >= StorageWarningLevel.Warning)
        {
            // Moving or upgrading frees nothing by itself, so these suggestions carry 0 savings
            // and sort after others of the same level.
            suggestions.Add(new StorageSuggestion(overview.WarningLevel, StorageSuggestionAction.MoveStorage,
                $"Ổ đĩa chỉ còn {overview.DiskFreeFormatted} trống; hãy chuyển thư mục lưu trữ dự án sang ổ khác.", 0));
        }

        if (overview.WarningLevel == StorageWarningLevel.Critical)
        {
            suggestions.Add(new StorageSuggestion(StorageWarningLevel.Critical, StorageSuggestionAction.UpgradeDisk,
                "Dung lượng ổ đĩa gần cạn; cần nâng cấp hoặc bổ sung ổ đĩa.", 0));
        }

        return Task.FromResult<IReadOnlyList<StorageSuggestion>>(suggestions
            .OrderByDescending(s => s.Level)
            .ThenByDescending(s => s.PotentialSavingsBytes)
            .ToList());
    }

    /// <summary>
    /// Deletes every file under the temp root and then its empty subfolders, on a worker thread.
    /// Returns the bytes actually freed; locked files are left in place.
    /// </summary>
    public Task<long> CleanTempAsync(CancellationToken ct = default)
        => Task.Run(() => DeleteFiles(EnumerateFilesSafe(AppPaths.TempRoot), AppPaths.TempRoot, ct), ct);

    public Task<long> CleanOldLogsAsync(int retentionDays = 7, CancellationToken ct = default)
    {
        // Example: with 7 days, files last written more than 7 days before the current UTC time
        // are deleted. A retention of 0 selects every file written before now.
        var cutoff = DateTime.UtcNow.AddDays(-retentionDays);
        return Task.Run(() => DeleteFiles(
            EnumerateFilesSafe(AppPaths.LogsRoot).Where(f => f.LastWriteTimeUtc < cutoff),
            AppPaths.LogsRoot, ct), ct);
    }

    /// <summary>
    /// Deletes whole folders named by the caller after rechecking each one against the projects
    /// currently in the database.
    /// </summary>
    public async Task<StorageCleanupResult> CleanDeletedProjectStorageAsync(IEnumerable<string> storagePaths, CancellationToken ct = default)
    {
        // Default query filters apply here, and OverlapsActiveProject also checks IsDeleted, so
        // only non-deleted projects protect a folder.
        var activeProjects = await _dbContext.Projects.AsNoTracking().ToListAsync(ct);
        var result = new StorageCleanupResult();

        foreach (var storagePath in storagePaths)
        {
            ct.ThrowIfCancellationRequested();
            var path = StoragePathValidator.NormalizePath(storagePath);
            // Missing paths, and paths that fail to normalize, are skipped silently and count as
            // neither deleted nor failed.
            if (path == null || !Directory.Exists(path))
            {
                continue;
            }

            // Refuses the data root itself and any folder that equals, lies inside or contains an
            // active project's folder, recording it as failed.
            if (StoragePathValidator.NormalizedEquals(path, AppPaths.DataRoot) || OverlapsActiveProject(path, activeProjects))
            {
                result.FoldersFailed++;
                result.Errors.Add($"{path}: thư mục thuộc dự án đang hoạt động hoặc là thư mục dữ liệu gốc.");
                continue;
            }

            // Size is measured before deleting and added only if the delete completes, so a delete
            // that fails part-way frees bytes that are not counted.
            var (bytes, _) = MeasureDirectory(path);
            try
            {
                Directory.Delete(path, recursive: true);
                result.FoldersDeleted++;
                result.FreedBytes += bytes;
            }
            catch (Exception ex)
            {
                result.FoldersFailed++;
                result.Errors.Add($"{path}: {ex.Message}");
            }
        }

        return result;
    }

    /// <summary>
    /// Delegates to ProjectStorageInfo, so every size in this file is formatted the same way.
    /// </summary>
    public static string FormatBytes(long bytes) => ProjectStorageInfo.FormatBytes(bytes);

    /// <summary>
    /// Always includes the projects folder under DataRoot. When a default storage path is
    /// configured, its projects folder is added too: a path ending in a folder named projects is
    /// used unchanged, and any other path gets projects appended. A custom root equal to the
    /// built-in one is not added twice.
    /// </summary>
    private async Task<IReadOnlyList<string>> GetProjectsRootsAsync(CancellationToken ct)
    {
        var roots = new List<string> { Path.Combine(AppPaths.DataRoot, "projects") };
        var defaultRoot = await _appSettingsService.GetDefaultStoragePathAsync(ct);
        if (!string.IsNullOrWhiteSpace(defaultRoot))
        {
            var custom = Path.GetFileName(StoragePathValidator.NormalizePath(defaultRoot)) is { } last &&
                         string.Equals(last, "projects", StringComparison.OrdinalIgnoreCase)
                ? defaultRoot
                : Path.Combine(defaultRoot, "projects");
            if (!roots.Any(r => StoragePathValidator.NormalizedEquals(r, custom)))
            {
                roots.Add(custom);
            }
        }
        return roots;
    }

    /// <summary>
    /// Projects without a stored path use the location that StoragePathValidator derives from their
    /// code.
    /// </summary>
    private static string ResolveStoragePath(Project project)
        => string.IsNullOrWhiteSpace(project.StoragePath)
            ? StoragePathValidator.ResolveProjectStoragePath(null, project.Code)
            : project.StoragePath;

    /// <summary>
    /// True when the path equals, lies inside or contains the folder of any non-deleted project;
    /// IsSubPathOf is tested in both directions.
    /// </summary>
    private static bool OverlapsActiveProject(string path, IEnumerable<Project> activeProjects)
        => activeProjects.Any(p =>
            !p.IsDeleted &&
            (StoragePathValidator.NormalizedEquals(ResolveStoragePath(p), path) ||
             StoragePathValidator.IsSubPathOf(ResolveStoragePath(p), path) ||
             StoragePathValidator.IsSubPathOf(path, ResolveStoragePath(p))));

    private static long DeleteFiles(IEnumerable<FileInfo> files, string root, CancellationToken ct)
    {
        long freed = 0;
        // The file list is materialized first, so deletion does not run while the enumeration is
        // still walking the tree. Files that fail to delete are skipped and not added to freed.
        foreach (var file in files.ToList())
        {
            // Cancellation throws part-way through, and the bytes freed so far are not returned.
            ct.ThrowIfCancellationRequested();
            try
            {
                var size = file.Length;
                file.Delete();
                freed += size;
            }
            catch
            {
                // File đang bị khóa: bỏ qua.
            }
        }

        if (Directory.Exists(root))
        {
            // Ordering by longest path first puts children before their parents, so a parent
            // emptied by removing its children goes in the same pass. The root itself is not
            // enumerated and is kept.
            foreach (var dir in Directory.EnumerateDirectories(root, "*", SearchOption.AllDirectories).OrderByDescending(d => d.Length))
            {
                try
                {
                    if (!Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir);
                }
                catch
                {
                }
            }
        }

        return freed;
    }

    /// <summary>
    /// Files that vanish or cannot be read while being measured are skipped rather than failing the
    /// whole measurement.
    /// </summary>
    private static (long Bytes, int Files) MeasureDirectory(string path)
    {
        long bytes = 0;
        int files = 0;
        foreach (var file in EnumerateFilesSafe(path))
        {
            try
            {
                bytes += file.Length;
                files++;
            }
            catch
            {
            }
        }
        return (bytes, files);
    }

    /// <summary>
    /// Walks the tree recursively, skipping inaccessible entries and reparse points, so links and
    /// junctions are not followed into other trees. A missing folder yields an empty sequence.
    /// </summary>
    private static IEnumerable<FileInfo> EnumerateFilesSafe(string path)
    {
        if (!Directory.Exists(path))
        {
            return [];
        }

        return new DirectoryInfo(path).EnumerateFiles("*", new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.ReparsePoint
        });
    }
}
