/*
 * Warning levels rise in value from Normal to Critical, so comparisons order them by severity;
 * eight cleanup or upgrade suggestions follow.
 */
namespace RenreLin.Application.Services;

public enum StorageWarningLevel
{
    Normal,
    Low,
    Warning,
    Critical
}

public enum StorageSuggestionAction
{
    CleanTemp,
    CleanBackup,
    CleanLogs,
    CleanThumbnails,
    CleanDeletedProjects,
    MoveStorage,
    CompressExports,
    UpgradeDisk
}
