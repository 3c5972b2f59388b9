/*
 * Plain data passed around backup and restore: a progress snapshot (stage, percent, current item)
 * carried inside event args, the target folders and optional password for a restore, and the
 * restore's outcome with its manifest, error text and elapsed time.
 */
namespace RenreLin.Application.Services;

/// <summary>Progress of a backup or restore, raised by BackupService.ProgressChanged.</summary>
public class BackupProgress
{
    public string Stage { get; set; } = string.Empty;
    public int PercentComplete { get; set; }
    public string CurrentItem { get; set; } = string.Empty;
}

public class BackupProgressEventArgs : EventArgs
{
    public BackupProgress Progress { get; init; } = new();
}

public record RestoreOptions
{
    public string DatabaseTargetDirectory { get; init; } = string.Empty;
    public string ProjectStorageTargetDirectory { get; init; } = string.Empty;
    public string? Password { get; init; }
}

public record RestoreResult
{
    public bool Success { get; init; }
    public BackupManifest? Manifest { get; init; }
    public string? ErrorMessage { get; init; }
    public TimeSpan Duration { get; init; }
}
