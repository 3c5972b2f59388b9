/*
 * Declares contracts for file storage, storage-folder layout, scan statistics persistence,
 * key-value settings and audit logging, with no behavior of their own. Every IFileStorage member
 * except BasePath works from a relative path, and GetAbsolutePath maps one to an absolute path.
 * IStorageService methods take a project path plus a batch code to name each per-batch location.
 */
using RenreLin.Domain.Entities;
using RenreLin.Domain.ValueObjects;

namespace RenreLin.Domain.Interfaces;

/// <summary>File storage abstraction for platform-level file operations.</summary>
public interface IFileStorage
{
    /// <summary>
    /// This overload and the byte-array one below both return a string, so callers handle the
    /// result the same whichever form of content they hold.
    /// </summary>
    Task<string> SaveFileAsync(string relativePath, Stream content, CancellationToken ct = default);
    Task<string> SaveFileAsync(string relativePath, byte[] content, CancellationToken ct = default);
    Task<Stream> ReadFileAsync(string relativePath, CancellationToken ct = default);
    Task<bool> DeleteFileAsync(string relativePath, CancellationToken ct = default);
    Task<bool> ExistsAsync(string relativePath, CancellationToken ct = default);
    Task CopyFileAsync(string sourceRelativePath, string destRelativePath, CancellationToken ct = default);
    string GetAbsolutePath(string relativePath);
    string BasePath { get; }
}

/// <summary>Storage directory management contract.</summary>
public interface IStorageService
{
    Task InitializeStorageAsync(string basePath, CancellationToken ct = default);
    /// <summary>
    /// CreateProjectStorageAsync returns a string, while CreateBatchStorageAsync and the Get*Path
    /// methods take a project path, so a batch location needs both the project path and the batch
    /// code.
    /// </summary>
    Task<string> CreateProjectStorageAsync(string basePath, string projectCode, CancellationToken ct = default);
    Task<string> CreateBatchStorageAsync(string projectPath, string batchCode, CancellationToken ct = default);
    string GetOriginalsPath(string projectPath, string batchCode);
    string GetProcessedPath(string projectPath, string batchCode);
    string GetThumbnailsPath(string projectPath, string batchCode);
    string GetOcrPath(string projectPath, string batchCode);
    /// <summary>
    /// Unlike the per-batch getters, the temp path comes from the base path alone and needs no
    /// project or batch.
    /// </summary>
    string GetTempPath(string basePath);
}

/// <summary>Scan statistics recorder contract.</summary>
public interface IScanStatisticsService
{
    Task<Guid> SaveAsync(ScanStatisticsSnapshot snapshot, CancellationToken ct = default);
    Task<ScanStatisticsSnapshot?> GetSessionAsync(Guid id, CancellationToken ct = default);
    /// <summary>
    /// Both this and GetAggregateAsync accept a null filter; a supplied ScanStatisticsFilter
    /// carries a default Limit of 100.
    /// </summary>
    Task<IReadOnlyList<ScanStatisticsSummary>> GetRecentSessionsAsync(ScanStatisticsFilter? filter = null, CancellationToken ct = default);
    /// <summary>
    /// Both ids are nullable, so a caller can narrow the lookup by document, by batch, by both, or
    /// by neither.
    /// </summary>
    Task<ScanStatisticsSnapshot?> GetLatestAsync(Guid? documentId, Guid? batchId, CancellationToken ct = default);
    Task<ScanStatisticsAggregate> GetAggregateAsync(ScanStatisticsFilter? filter = null, CancellationToken ct = default);
}

/// <summary>Application settings key-value store contract.</summary>
public interface IAppSettingsService
{
    Task<string?> GetDefaultStoragePathAsync(CancellationToken ct = default);
    Task SetDefaultStoragePathAsync(string path, CancellationToken ct = default);
    Task<string?> GetValueAsync(string key, CancellationToken ct = default);
    Task SetValueAsync(string key, string value, string? category = null, string? description = null, CancellationToken ct = default);
}

/// <summary>Activity/audit log service contract.</summary>
public interface IAuditService
{
    /// <summary>
    /// Only category and action are required; level defaults to "Info", and additionalData is typed
    /// as object, so any payload shape can be passed.
    /// </summary>
    Task<ActivityLog> LogAsync(
        string category,
        string action,
        string? description = null,
        Guid? entityId = null,
        string? entityType = null,
        object? additionalData = null,
        string level = "Info",
        string? actor = null,
        string? ipAddress = null,
        string? userRole = null,
        string? deviceName = null,
        CancellationToken ct = default);
    /// <summary>
    /// Synchronous and string-to-string, so it can run over text before that text reaches LogAsync.
    /// </summary>
    string RedactSecrets(string input);
}
