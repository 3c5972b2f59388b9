/*
 * Creates files of known sizes under the shared data root and matching project rows, then drives
 * the storage analyzer in sequence. The order is overview, per-project and deleted-project
 * listings, suggestions built from those three results, and then the cleaners for temp files, old
 * logs and deleted project folders. The second test checks that a folder under projects with no
 * project row is reported as orphan. Both classes in the DataRoot collection run one at a time,
 * and random codes keep each test's folders apart from other files in the root.
 */
using Microsoft.Extensions.DependencyInjection;
using RenreLin.Application.Services;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;
using RenreLin.Persistence;

namespace RenreLin.Application.Tests;

[Collection("DataRoot")]
public class StorageAnalyzerTests : IDisposable
{
    private readonly StorageTestHost _host = new();

    public void Dispose() => _host.Dispose();

    [Fact]
    public async Task Analyzes_and_cleans_temp_logs_and_deleted_project_folders()
    {
        // An 8-hex-digit random suffix keeps codes and paths unique in the shared data root, where
        // other files may already exist; that is also why overview sizes are checked with >=
        // rather than equality.
        var code = "SA" + Guid.NewGuid().ToString("N")[..8];
        var activePath = Path.Combine(StorageTestHost.DataRoot, "projects", code);
        var deletedPath = Path.Combine(StorageTestHost.DataRoot, "projects", code + "-OLD");
        // Sizes make the totals traceable: the active project has 1000 in originals and 500 in
        // processed, 1500 in all, and the deleted one has 700, so projects total at least 2200.
        StorageTestHost.WriteFile(Path.Combine(activePath, "batches", "B1", "originals", "p1.png"), 1000);
        StorageTestHost.WriteFile(Path.Combine(activePath, "batches", "B1", "processed", "p1.png"), 500);
        StorageTestHost.WriteFile(Path.Combine(deletedPath, "batches", "B1", "originals", "p1.png"), 700);
        var tempFile = Path.Combine(StorageTestHost.DataRoot, "temp", code, "scan.tmp");
        StorageTestHost.WriteFile(tempFile, 2000);
        var oldLog = Path.Combine(StorageTestHost.DataRoot, "logs", code + "-old.log");
        var newLog = Path.Combine(StorageTestHost.DataRoot, "logs", code + "-new.log");
        StorageTestHost.WriteFile(oldLog, 300);
        StorageTestHost.WriteFile(newLog, 100);
        // The old log is dated 30 days back, past the 7-day retention used below, while the new
        // log keeps its current write time.
        File.SetLastWriteTimeUtc(oldLog, DateTime.UtcNow.AddDays(-30));

        using var scope = _host.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        // Only the active project has a batch row, giving BatchCount 1; the second project is
        // soft-deleted through IsDeleted and DeletedAt, so its folder is listed as deleted but not
        // orphan.
        var project = new Project { Code = code, Name = "Active", StoragePath = activePath, Status = ProjectStatus.Active };
        db.Projects.Add(project);
        db.Batches.Add(new Batch { ProjectId = project.Id, Code = "B1" });
        db.Projects.Add(new Project { Code = code + "-OLD", Name = "Old", StoragePath = deletedPath, IsDeleted = true, DeletedAt = DateTime.UtcNow });
        await db.SaveChangesAsync();
        var analyzer = scope.ServiceProvider.GetRequiredService<StorageAnalyzerService>();

        var overview = await analyzer.GetStorageOverviewAsync();
        var projects = await analyzer.GetProjectStorageInfosAsync();
        var deleted = await analyzer.GetDeletedProjectStorageInfosAsync();
        // Suggestions are computed from the three earlier results passed in.
        var suggestions = await analyzer.GetSuggestionsAsync(overview, projects, deleted);

        Assert.True(overview.ProjectsSizeBytes >= 2200);
        Assert.True(overview.TempSizeBytes >= 2000);
        var info = Assert.Single(projects, p => p.ProjectCode == code);
        Assert.Equal((2, 1500L, 1000L, 500L, 1), (info.FileCount, info.TotalSizeBytes, info.OriginalsSizeBytes, info.ProcessedSizeBytes, info.BatchCount));
        var old = Assert.Single(deleted, d => d.ProjectCode == code + "-OLD");
        Assert.False(old.IsOrphan);
        Assert.Equal(700, old.TotalSizeBytes);
        Assert.DoesNotContain(deleted, d => d.StoragePath == activePath);
        Assert.Contains(suggestions, s => s.Action == StorageSuggestionAction.CleanTemp);
        Assert.Contains(suggestions, s => s.Action == StorageSuggestionAction.CleanDeletedProjects);

        // The cleaners return freed bytes; >= allows for other files in the shared temp and logs
        // folders.
        Assert.True(await analyzer.CleanTempAsync() >= 2000);
        Assert.False(File.Exists(tempFile));
        Assert.True(await analyzer.CleanOldLogsAsync(retentionDays: 7) >= 300);
        Assert.False(File.Exists(oldLog));
        Assert.True(File.Exists(newLog));

        // The active project's folder is refused, the deleted one's removed.
        var result = await analyzer.CleanDeletedProjectStorageAsync([deletedPath, activePath]);
        // Of the two folders, one is deleted and one is refused, which counts as a failure and
        // sets HasErrors; only the deleted project's 700 bytes are freed.
        Assert.Equal((1, 1, true, 700L), (result.FoldersDeleted, result.FoldersFailed, result.HasErrors, result.FreedBytes));
        Assert.False(Directory.Exists(deletedPath));
        Assert.True(Directory.Exists(activePath));
    }

    [Fact]
    public async Task Lists_a_folder_of_no_project_as_orphan()
    {
        // No project row is added for this folder, so no project matches it.
        var orphan = Path.Combine(StorageTestHost.DataRoot, "projects", "ORPHAN-" + Guid.NewGuid().ToString("N")[..8]);
        StorageTestHost.WriteFile(Path.Combine(orphan, "exports", "a.pdf"), 10);

        using var scope = _host.Services.CreateScope();
        var deleted = await scope.ServiceProvider.GetRequiredService<StorageAnalyzerService>().GetDeletedProjectStorageInfosAsync();

        var item = Assert.Single(deleted, d => d.StoragePath == orphan);
        Assert.True(item.IsOrphan);
        // The folder sits in the shared data root, so the test removes it itself.
        Directory.Delete(orphan, true);
    }
}
