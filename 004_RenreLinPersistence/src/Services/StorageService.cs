using RenreLin.Domain.Interfaces;
using RenreLin.Shared.Helpers;

namespace RenreLin.Persistence.Services;

/// <summary>
/// Filesystem-based storage service for organizing scanned images, thumbnails, and OCR data.
/// Implements the directory layout: basePath/projects/&lt;code&gt;/batches/&lt;code&gt;/originals|processed|thumbnails|ocr
/// </summary>
public class StorageService : IStorageService
{
    /// <summary>
    /// Safe to call repeatedly, because CreateDirectory does nothing for folders that already
    /// exist.
    /// </summary>
    public Task InitializeStorageAsync(string basePath, CancellationToken ct = default)
    {
        // basePath == AppPaths.DataRoot (MimeRio). The database must live here so it lasts across
        // updates regardless of where the installer puts the app.
        Directory.CreateDirectory(Path.Combine(basePath, "database")); // SQLite mimerio.db
        Directory.CreateDirectory(Path.Combine(basePath, "projects"));
        Directory.CreateDirectory(Path.Combine(basePath, "temp"));
        Directory.CreateDirectory(Path.Combine(basePath, "backup"));
        Directory.CreateDirectory(Path.Combine(basePath, "logs"));
        return Task.CompletedTask;
    }

    public Task<string> CreateProjectStorageAsync(string basePath, string projectCode, CancellationToken ct = default)
    {
        // Normalize projectCode to remove invalid chars and prevent traversal attacks
        string safeCode = StoragePathValidator.ResolveProjectStoragePath(basePath, projectCode, null);
        Directory.CreateDirectory(Path.Combine(safeCode, "batches"));
        Directory.CreateDirectory(Path.Combine(safeCode, "exports"));
        return Task.FromResult(safeCode);
    }

    public Task<string> CreateBatchStorageAsync(string projectPath, string batchCode, CancellationToken ct = default)
    {
        // The subfolder names here must match the Get*Path helpers below, which only build paths
        // and create nothing.
        var batchPath = Path.Combine(projectPath, "batches", batchCode);
        Directory.CreateDirectory(batchPath);
        Directory.CreateDirectory(Path.Combine(batchPath, "originals"));
        Directory.CreateDirectory(Path.Combine(batchPath, "processed"));
        Directory.CreateDirectory(Path.Combine(batchPath, "thumbnails"));
        Directory.CreateDirectory(Path.Combine(batchPath, "ocr"));
        return Task.FromResult(batchPath);
    }

    public string GetOriginalsPath(string projectPath, string batchCode)
        => Path.Combine(projectPath, "batches", batchCode, "originals");

    public string GetProcessedPath(string projectPath, string batchCode)
        => Path.Combine(projectPath, "batches", batchCode, "processed");

    public string GetThumbnailsPath(string projectPath, string batchCode)
        => Path.Combine(projectPath, "batches", batchCode, "thumbnails");

    public string GetOcrPath(string projectPath, string batchCode)
        => Path.Combine(projectPath, "batches", batchCode, "ocr");

    /// <summary>
    /// Matches the "temp" folder created in InitializeStorageAsync, and does not create it.
    /// </summary>
    public string GetTempPath(string basePath)
        => Path.Combine(basePath, "temp");
}
