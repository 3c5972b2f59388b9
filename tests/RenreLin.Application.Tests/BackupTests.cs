/*
 * Exercises backup, restore and SQLite maintenance against a StorageTestHost, which supplies a
 * temporary directory, a database path and a service provider. The backup test seeds one project,
 * batch, document and page whose image sits under the project's storage folder. It then writes a
 * password-protected full backup and shows that a wrong password is refused. Finally it restores
 * into an empty folder and compares both the copied image and the rows read back through a fresh
 * context. The maintenance test runs startup maintenance, then reads a copy of the bare database
 * file to show the committed row reached it.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RenreLin.Application.Services;
using RenreLin.Domain.Entities;
using RenreLin.Persistence;

namespace RenreLin.Application.Tests;

public class BackupTests : IDisposable
{
    private readonly StorageTestHost _host = new();

    public void Dispose() => _host.Dispose();

    [Fact]
    public async Task Encrypted_backup_of_a_project_restores_into_an_empty_data_root()
    {
        var projectPath = Path.Combine(_host.Dir, "projects", "BK1");
        var pageFile = Path.Combine(projectPath, "batches", "B1", "originals", "page1.png");
        // Creates the page image on disk before any row refers to it, so the backup has a real
        // file to carry and the restore has a file to compare.
        StorageTestHost.WriteFile(pageFile, 4096);
        var project = new Project { Code = "BK1", Name = "Backup", StoragePath = projectPath };
        var batch = new Batch { ProjectId = project.Id, Code = "B1" };
        var document = new Document { BatchId = batch.Id, Code = "DOC-1", PageCount = 1 };
        using (var scope = _host.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            db.AddRange(project, batch, document, new Page { DocumentId = document.Id, PageNumber = 1, OriginalFilePath = pageFile });
            await db.SaveChangesAsync();
        }

        var backup = _host.Services.GetRequiredService<BackupService>();
        var backupFile = Path.Combine(_host.Dir, "out", "full.vhbackup");
        var result = await backup.CreateBackupAsync(_host.DatabasePath, _host.Dir, backupFile,
            new BackupOptions { BackupType = BackupType.Full, EncryptionPassword = "s3cret!" },
            [new BackupProjectInfo { Id = project.Id, Code = project.Code, Name = project.Name, StoragePath = projectPath }]);
        Assert.True(result.Success, result.ErrorMessage);
        Assert.True(BackupService.IsEncryptedBackup(backupFile));

        var target = Path.Combine(_host.Dir, "restored");
        // The wrong password must fail with InvalidDataException before the right one is tried
        // against the same still-empty target.
        await Assert.ThrowsAsync<InvalidDataException>(() => backup.RestoreBackupAsync(backupFile, Path.Combine(target, "database"), target, "wrong"));
        await backup.RestoreBackupAsync(backupFile, Path.Combine(target, "database"), target, "s3cret!");

        Assert.Equal(File.ReadAllBytes(pageFile), File.ReadAllBytes(Path.Combine(target, "projects", "BK1", "batches", "B1", "originals", "page1.png")));
        // Pooling=False makes the connection close the restored database file when it is disposed,
        // instead of keeping it open in the pool.
        var options = new DbContextOptionsBuilder<AppDbContext>()
            .UseSqlite($"Data Source={Path.Combine(target, "database", "digitization.db")};Pooling=False").Options;
        using var restored = new AppDbContext(options);
        Assert.Equal("BK1", (await restored.Projects.SingleAsync()).Code);
        // The restored page still holds the path it had before the backup, not a path under the
        // restore target.
        Assert.Equal(pageFile, (await restored.Pages.SingleAsync()).OriginalFilePath);
    }

    [Fact]
    public async Task Startup_maintenance_checkpoints_the_wal_into_the_database_file()
    {
        using (var scope = _host.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            db.Projects.Add(new Project { Code = "WAL1", Name = "Wal" });
            await db.SaveChangesAsync();
            await scope.ServiceProvider.GetRequiredService<SqliteMaintenanceService>().RunStartupMaintenanceAsync();
        }

        // A copy of the main file alone (no -wal) holds the row only once the WAL was checkpointed.
        var copy = Path.Combine(_host.Dir, "copy.db");
        File.Copy(_host.DatabasePath, copy);
        using var connection = new SqliteConnection($"Data Source={copy};Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM Projects WHERE Code = 'WAL1'";
        Assert.Equal(1L, (long)command.ExecuteScalar()!);
    }
}
