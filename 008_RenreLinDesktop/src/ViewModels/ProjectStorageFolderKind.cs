/*
 * Four storage folder categories: Active, Inactive, Deleted and Orphan.
 */
namespace RenreLin.ViewModels
{
    public enum ProjectStorageFolderKind
    {
        Active,
        Inactive,
        Deleted,
        Orphan
    }
}
