/*
 * Integration tests run project, batch and storage operations against a real service container.
 * Each test instance gets its own temporary directory, a database file and data folder inside it,
 * and a schema built with EnsureCreated. Dispose removes all of it. Services are resolved from a
 * new scope on every call, so each check reads stored state through fresh instances instead of
 * instances the test already used.
 */
using Microsoft.Extensions.DependencyInjection;
using RenreLin.Application.Services;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Interfaces;
using RenreLin.Infrastructure;
using RenreLin.Persistence;
using RenreLin.Shared.Enums;

namespace RenreLin.Application.Tests;

// Projects, batches and scan profiles through 017's AddRenreLinServices, as App.xaml.cs builds them.
public sealed class ProjectsTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so every test gets its own unique
    /// temporary directory.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("rl-projects").FullName;
    private readonly ServiceProvider _services;

    /// <summary>
    /// The static constructor runs once, before the first instance is created. It sets the data
    /// directory variable only when it is unset, so a value already in the environment is kept.
    /// </summary>
    static ProjectsTests()
    {
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("VHDOC_DATA_DIR")))
            Environment.SetEnvironmentVariable("VHDOC_DATA_DIR", Path.Combine(Path.GetTempPath(), "rl-app-data"));
    }

    public ProjectsTests()
    {
        var services = new ServiceCollection().AddLogging();
        DependencyInjection.AddRenreLinServices(services, Path.Combine(_dir, "digitization.db"), Path.Combine(_dir, "data"), OperationMode.Local);
        _services = services.BuildServiceProvider();
        using var scope = _services.CreateScope();
        // EnsureCreated builds the schema directly from the model, and the scope is disposed as
        // soon as that is done.
        scope.ServiceProvider.GetRequiredService<AppDbContext>().Database.EnsureCreated();
    }

    public void Dispose()
    {
        _services.Dispose();
        // The provider is disposed first, so scoped services are released before the directory and
        // its database file are deleted recursively.
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// Each call creates a new scope, so scoped services such as the DbContext are never shared
    /// between calls.
    /// </summary>
    private T Get<T>() where T : notnull => _services.CreateScope().ServiceProvider.GetRequiredService<T>();

    [Fact]
    public async Task Project_is_created_with_its_folders_edited_deleted_and_restored()
    {
        var projects = Get<ProjectService>();
        // The storage path is the root plus the code, for example projects/HS-001, and it gets
        // batches and exports subfolders.
        var project = await projects.CreateProjectAsync("HS-001", "Hồ sơ", Path.Combine(_dir, "projects"));

        Assert.Equal(Path.Combine(_dir, "projects", "HS-001"), project.StoragePath);
        Assert.True(Directory.Exists(Path.Combine(project.StoragePath, "batches")));
        Assert.True(Directory.Exists(Path.Combine(project.StoragePath, "exports")));

        project.Name = "Hồ sơ địa chính";
        await projects.UpdateProjectAsync(project);
        Assert.Equal("Hồ sơ địa chính", (await Get<ProjectService>().GetAllProjectsAsync()).Single().Name);

        // Deleting is reversible here: the project leaves GetAllProjectsAsync, appears in
        // GetDeletedProjectsAsync, and comes back after RestoreProjectAsync.
        await Get<ProjectService>().DeleteProjectAsync(project.Id);
        Assert.Empty(await Get<ProjectService>().GetAllProjectsAsync());
        Assert.Equal(project.Id, (await Get<ProjectService>().GetDeletedProjectsAsync()).Single().Id);

        await Get<ProjectService>().RestoreProjectAsync(project.Id);
        Assert.Equal(project.Id, (await Get<ProjectService>().GetAllProjectsAsync()).Single().Id);
    }

    [Fact]
    public async Task Duplicate_code_and_storage_inside_another_project_are_refused()
    {
        var first = await Get<ProjectService>().CreateProjectAsync("HS-001", "Một", Path.Combine(_dir, "projects"));

        // A code that is already taken is refused even under a different root. A root inside the
        // first project's folder is refused as well.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            Get<ProjectService>().CreateProjectAsync("HS-001", "Trùng mã", Path.Combine(_dir, "other")));
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            Get<ProjectService>().CreateProjectAsync("HS-002", "Lồng", Path.Combine(first.StoragePath, "inner")));

        // A new code under the same root is accepted and gets its own sibling folder.
        var second = await Get<ProjectService>().CreateProjectAsync("HS-002", "Hai", Path.Combine(_dir, "projects"));
        Assert.Equal(Path.Combine(_dir, "projects", "HS-002"), second.StoragePath);
    }

    [Fact]
    public async Task Storage_moved_into_a_folder_of_its_old_root_keeps_the_data()
    {
        var project = await Get<ProjectService>().CreateProjectAsync("HS-001", "Hồ sơ", Path.Combine(_dir, "projects"));
        await Get<BatchService>().CreateBatchAsync(project.Id, "BATCH-001");
        // The originals folder already exists because CreateBatchAsync created the batch folders.
        File.WriteAllBytes(Path.Combine(project.StoragePath, "batches", "BATCH-001", "originals", "p1.tif"), [1]);

        // The new location lies inside the old one, and the test expects the batch file to end up
        // at the new location.
        var moved = await Get<ProjectService>().ChangeProjectStoragePathAsync(project.Id, Path.Combine(project.StoragePath, "moved"));

        Assert.True(File.Exists(Path.Combine(moved.StoragePath, "batches", "BATCH-001", "originals", "p1.tif")));
    }

    [Fact]
    public async Task Storage_move_leaves_the_packages_in_another_projects_folder()
    {
        var moving = await Get<ProjectService>().CreateProjectAsync("HS-001", "Một", Path.Combine(_dir, "projects"));
        var other = await Get<ProjectService>().CreateProjectAsync("HS-002", "Hai", Path.Combine(_dir, "projects"));
        var oldRoot = Path.Combine(_dir, "old", "HS-001");
        var db = Get<AppDbContext>();
        db.ArchivalPackages.AddRange(
            new ArchivalPackage { PackageIdentifier = "SIP_1", PackagePath = Path.Combine(oldRoot, "exports", "SIP_1") },
            new ArchivalPackage { PackageIdentifier = "SIP_2", PackagePath = Path.Combine(other.StoragePath, "exports", "SIP_2") });
        await db.SaveChangesAsync();

        // The other project now stands where this one once did, so its folder is among this one's old roots.
        var newRoot = Path.Combine(_dir, "new");
        // Only paths that are actually under this project's old root are rewritten.
        // oldRoot/exports/SIP_1 becomes new/exports/SIP_1, while SIP_2 stays in the other
        // project's folder.
        await Get<IProjectRepository>().MigrateProjectFilePathsAsync(moving.Id, [oldRoot, other.StoragePath], newRoot);

        Assert.Equal([Path.Combine(newRoot, "exports", "SIP_1"), Path.Combine(other.StoragePath, "exports", "SIP_2")],
            Get<AppDbContext>().ArchivalPackages.OrderBy(p => p.PackageIdentifier).Select(p => p.PackagePath).ToList());
    }

    [Fact]
    public async Task Batches_get_generated_codes_folders_and_an_image_count()
    {
        var project = await Get<ProjectService>().CreateProjectAsync("HS-001", "Hồ sơ", Path.Combine(_dir, "projects"));
        var batches = Get<BatchService>();

        var first = await batches.CreateBatchAsync(project.Id, await batches.GenerateBatchCodeAsync(project.Id), "Lô 1", 10, 200);
        var second = await batches.CreateBatchAsync(project.Id, await batches.GenerateBatchCodeAsync(project.Id));
        // Generated codes follow each other: the first call gives BATCH-001 and the next gives
        // BATCH-002.
        Assert.Equal(["BATCH-001", "BATCH-002"], new[] { first.Code, second.Code });
        // Creating a batch with a code that already exists in the project throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => batches.CreateBatchAsync(project.Id, "BATCH-001"));

        var originals = Path.Combine(project.StoragePath, "batches", "BATCH-001", "originals");
        Assert.True(Directory.Exists(originals));
        File.WriteAllBytes(Path.Combine(originals, "p1.tif"), [1]);
        File.WriteAllBytes(Path.Combine(originals, "p2.PNG"), [1]);
        File.WriteAllText(Path.Combine(originals, "notes.txt"), "x");
        // p1.tif and p2.PNG are counted and notes.txt is not, so the count is 2. The upper-case
        // extension still counts.
        Assert.Equal(2, await batches.CountImagesInBatchAsync(first.Id, default));
        Assert.Equal(0, await batches.CountImagesInBatchAsync(second.Id, default));

        // After the second batch is deleted, only the first one is listed.
        await Get<BatchService>().DeleteBatchAsync(second.Id);
        Assert.Equal(first.Id, (await Get<BatchService>().GetBatchesByProjectAsync(project.Id)).Single().Id);
    }
}
