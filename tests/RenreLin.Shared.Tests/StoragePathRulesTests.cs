/*
 * Tests the storage path rules: where a project's storage folder resolves to, which candidate
 * folders are refused, and how legacy app data is migrated into a new data folder. xUnit creates a
 * fresh class instance for each test, so each test gets its own temporary root. The constructor
 * creates that root and Dispose deletes it, and every path the tests use is built under it.
 */
using RenreLin.Shared;
using RenreLin.Shared.Helpers;

namespace RenreLin.Shared.Tests;

public class StoragePathRulesTests : IDisposable
{
    /// <summary>
    /// The Guid in "N" format is 32 hex digits with no dashes, so each instance gets a distinct
    /// root folder.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "rl-shared-" + Guid.NewGuid().ToString("N"));

    public StoragePathRulesTests() => Directory.CreateDirectory(_root);

    public void Dispose()
    {
        // Cleanup errors are swallowed so a folder that is locked or already gone does not turn a
        // passing test into a failure.
        try { Directory.Delete(_root, true); } catch { }
    }

    [Fact]
    public void ResolveProjectStoragePath_places_project_under_projects_folder()
    {
        // A null custom path, or one equal to the app root, falls back to root/projects/P01. Any
        // other folder gets the project code appended. A path already ending in the code, even
        // with a trailing slash, is not doubled: custom/P01/ yields custom/P01, not
        // custom/P01/P01.
        Assert.Equal(Path.Combine(_root, "projects", "P01"), StoragePathValidator.ResolveProjectStoragePath(null, "P01", _root));
        Assert.Equal(Path.Combine(_root, "projects", "P01"), StoragePathValidator.ResolveProjectStoragePath(_root, "P01", _root));
        var custom = Path.Combine(_root, "custom");
        Assert.Equal(Path.Combine(custom, "P01"), StoragePathValidator.ResolveProjectStoragePath(custom, "P01", _root));
        Assert.Equal(Path.Combine(custom, "P01"), StoragePathValidator.ResolveProjectStoragePath(Path.Combine(custom, "P01") + "/", "P01", _root));
    }

    [Fact]
    public void ValidateProjectStoragePath_refuses_root_reserved_and_overlapping_folders()
    {
        var other = Path.Combine(_root, "projects", "A");
        var ok = Path.Combine(_root, "projects", "B");
        // A sibling under projects is accepted while another project occupies projects/A, because
        // neither folder contains the other.
        Assert.True(StoragePathValidator.ValidateProjectStoragePath(ok, _root, null, new[] { other }).IsValid);

        // Refused cases: the root itself, the projects container, anything inside the first
        // reserved subfolder, an exact existing project folder, and a folder nested in one. The
        // projects container is also refused when no root is given, because it contains an
        // existing project. Whitespace-only input rates as Error.
        Assert.False(StoragePathValidator.ValidateProjectStoragePath(_root, _root).IsValid);
        Assert.False(StoragePathValidator.ValidateProjectStoragePath(Path.Combine(_root, "projects"), _root).IsValid);
        Assert.False(StoragePathValidator.ValidateProjectStoragePath(Path.Combine(_root, StoragePathValidator.ReservedAppSubfolders[0], "x"), _root).IsValid);
        Assert.False(StoragePathValidator.ValidateProjectStoragePath(other, _root, null, new[] { other }).IsValid);
        Assert.False(StoragePathValidator.ValidateProjectStoragePath(Path.Combine(other, "inner"), _root, null, new[] { other }).IsValid);
        Assert.False(StoragePathValidator.ValidateProjectStoragePath(Path.Combine(_root, "projects"), null, null, new[] { other }).IsValid);
        Assert.Equal(StoragePathValidationLevel.Error, StoragePathValidator.Validate("  ").Level);
    }

    [Fact]
    public void TryMigrateLegacyData_moves_data_and_never_overwrites_a_filled_target()
    {
        var legacy = Path.Combine(_root, "RenreLin");
        var target = Path.Combine(_root, "VHDoc");
        Directory.CreateDirectory(Path.Combine(legacy, "database"));
        File.WriteAllText(Path.Combine(legacy, "database", "digitization.db"), "db");

        // The out error is passed as the assertion message, so a failed migration reports its
        // reason.
        Assert.True(AppPaths.TryMigrateLegacyData(legacy, target, out var error), error);
        Assert.Equal("db", File.ReadAllText(Path.Combine(target, "database", "digitization.db")));

        // Make sure the legacy folder exists and holds a new file. The target now holds the
        // database, so a second migration must return false and copy nothing.
        Directory.CreateDirectory(legacy);
        File.WriteAllText(Path.Combine(legacy, "other.txt"), "x");
        Assert.False(AppPaths.TryMigrateLegacyData(legacy, target, out _));
        Assert.False(File.Exists(Path.Combine(target, "other.txt")));
    }

    [Fact]
    public void TryMigrateLegacyData_moves_data_into_a_target_holding_only_logs()
    {
        var legacy = Path.Combine(_root, "RenreLin");
        var target = Path.Combine(_root, "VHDoc");
        Directory.CreateDirectory(Path.Combine(legacy, "database"));
        File.WriteAllText(Path.Combine(legacy, "database", "digitization.db"), "db");
        // The target already holds a logs folder, yet the migration still succeeds.
        Directory.CreateDirectory(Path.Combine(target, "logs"));
        File.WriteAllText(Path.Combine(target, "logs", "app.log"), "log");

        Assert.True(AppPaths.TryMigrateLegacyData(legacy, target, out var error), error);
        Assert.Equal("db", File.ReadAllText(Path.Combine(target, "database", "digitization.db")));
    }
}
