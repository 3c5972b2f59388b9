/*
 * Three backup scopes; Full is zero, so an unset value means a full backup.
 */
namespace RenreLin.Application.Services;

public enum BackupType
{
    Full,
    SelectedProjects,
    DatabaseOnly
}
