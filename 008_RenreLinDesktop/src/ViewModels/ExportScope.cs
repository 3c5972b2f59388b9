/*
 * Four export scopes, from all pages down to a custom range.
 */
namespace RenreLin.ViewModels
{
    public enum ExportScope
    {
        AllPages,
        SelectedPages,
        CurrentDocument,
        CustomRange,
    }
}
