/*
 * Deletes a file as best effort: blank or missing paths are skipped and any exception is
 * swallowed.
 */
using System.IO;

namespace RenreLin.ViewModels;

public partial class ScanWorkspaceViewModel
{
    private static void SafeDeleteFile(string? path)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                File.Delete(path);
        }
        catch
        {
            // best effort
        }
    }
}
