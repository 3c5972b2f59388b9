/*
 * Maps a requested font family and style to one of twelve Windows TrueType file names, then loads
 * that file's bytes for PdfSharp. ResolveTypeface picks the Times, Courier or Arial family by
 * substring match and one of four style variants. GetFont reads the chosen file from the Windows
 * Fonts folder, or arial.ttf from that folder if the chosen one is absent. If neither exists, or
 * the lookup throws, it searches common Linux and macOS font folders for the file or its
 * Liberation equivalent, and returns null only when nothing is found.
 */
using PdfSharp.Fonts;

namespace RenreLin.Pdf;

/// <summary>
/// Font resolver trỏ tới Windows Fonts để PdfSharp tìm được Arial.
/// </summary>
public class SystemFontResolver : IFontResolver, IFontResolverMarker
{
    public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
    {
        // Lowercasing lets the Contains checks match "Times New Roman" or "COURIER NEW" alike; any
        // other family, including unknown ones, falls through to Arial.
        var name = familyName.ToLowerInvariant();

        // Map font names to available Windows TTF
        if (name.Contains("times"))
        {
            // Bold-and-italic must be tested first, since the bold-only and italic-only checks
            // would otherwise catch it; e.g. Times with both flags gives timesbi.ttf.
            if (isBold && isItalic) return new FontResolverInfo("timesbi.ttf");
            if (isBold) return new FontResolverInfo("timesbd.ttf");
            if (isItalic) return new FontResolverInfo("timesi.ttf");
            return new FontResolverInfo("times.ttf");
        }

        if (name.Contains("courier"))
        {
            if (isBold && isItalic) return new FontResolverInfo("courbi.ttf");
            if (isBold) return new FontResolverInfo("courbd.ttf");
            if (isItalic) return new FontResolverInfo("couri.ttf");
            return new FontResolverInfo("cour.ttf");
        }

        // Default: Arial (works with Vietnamese diacritics)
        if (isBold && isItalic) return new FontResolverInfo("arialbi.ttf");
        if (isBold) return new FontResolverInfo("arialbd.ttf");
        if (isItalic) return new FontResolverInfo("ariali.ttf");
        return new FontResolverInfo("arial.ttf");
    }

    /// <summary>
    /// The face name is one of the file names ResolveTypeface produced, so it is joined directly
    /// onto the fonts folder.
    /// </summary>
    public byte[]? GetFont(string faceName)
    {
        // Resolve relative to Windows Fonts folder
        try
        {
            var fontsDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            var fontsPath = Path.Combine(fontsDir, "Fonts");

            // Direct faceName can be a full path or a file name
            var directPath = Path.Combine(fontsPath, faceName);
            if (File.Exists(directPath))
                return File.ReadAllBytes(directPath);

            // Fallback to arial
            var arialPath = Path.Combine(fontsPath, "arial.ttf");
            // This Arial fallback runs before the Linux and macOS search, so when arial.ttf is
            // present here a missing Times or Courier file is replaced by Arial without trying the
            // other folders.
            if (File.Exists(arialPath))
                return File.ReadAllBytes(arialPath);
        }
        catch { }

        // Reached only when neither Windows file was found. It searches for the requested face
        // first, then for arial.ttf, so a missing Courier file still yields Arial or its
        // Liberation Sans equivalent.
        var systemPath = FindInSystemFonts(faceName) ?? FindInSystemFonts("arial.ttf");
        return systemPath != null ? File.ReadAllBytes(systemPath) : null;
    }

    // Metric-compatible twins of the Windows faces, as shipped by Linux distributions (fonts-liberation)
    private static readonly Dictionary<string, string> MetricTwins = new(StringComparer.OrdinalIgnoreCase)
    {
        ["arial.ttf"] = "LiberationSans-Regular.ttf", ["arialbd.ttf"] = "LiberationSans-Bold.ttf",
        ["ariali.ttf"] = "LiberationSans-Italic.ttf", ["arialbi.ttf"] = "LiberationSans-BoldItalic.ttf",
        ["times.ttf"] = "LiberationSerif-Regular.ttf", ["timesbd.ttf"] = "LiberationSerif-Bold.ttf",
        ["timesi.ttf"] = "LiberationSerif-Italic.ttf", ["timesbi.ttf"] = "LiberationSerif-BoldItalic.ttf",
        ["cour.ttf"] = "LiberationMono-Regular.ttf", ["courbd.ttf"] = "LiberationMono-Bold.ttf",
        ["couri.ttf"] = "LiberationMono-Italic.ttf", ["courbi.ttf"] = "LiberationMono-BoldItalic.ttf",
    };

    private static string? FindInSystemFonts(string faceName)
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string[] folders = ["/usr/share/fonts", "/usr/local/share/fonts", Path.Combine(home, ".fonts"), Path.Combine(home, ".local/share/fonts"), "/Library/Fonts", "/System/Library/Fonts"];
        var options = new EnumerationOptions { RecurseSubdirectories = true, MatchCasing = MatchCasing.CaseInsensitive, IgnoreInaccessible = true };
        // For timesbd.ttf this gives [timesbd.ttf, LiberationSerif-Bold.ttf]. The Windows name is
        // tried across every folder before the Liberation name is tried.
        var names = MetricTwins.TryGetValue(faceName, out var twin) ? new[] { faceName, twin } : new[] { faceName };

        foreach (var name in names)
        {
            foreach (var folder in folders.Where(Directory.Exists))
            {
                // The recursive, case-insensitive search returns the first file found, so results
                // depend on folder order and enumeration order.
                var match = Directory.EnumerateFiles(folder, name, options).FirstOrDefault();
                if (match != null)
                    return match;
            }
        }

        return null;
    }
}
