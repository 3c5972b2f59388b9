/*
 * Post-import file handling choices, and grouping choices for the watched scan folder.
 */
namespace RenreLin.Application.Services;

public enum ScanFolderAfterImport
{
    Keep,
    MoveToProcessed,
    Delete,
    Ignore
}

public enum ScanFolderGrouping
{
    PerFile,
    PerJob,
    PerSession
}
