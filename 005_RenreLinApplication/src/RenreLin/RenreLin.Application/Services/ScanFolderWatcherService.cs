namespace RenreLin.Application.Services;

public enum ScanFolderAfterImport
{
    Keep,
    MoveToProcessed,
    Delete
}

public enum ScanFolderGrouping
{
    PerFile,
    PerJob,
    PerSession
}
