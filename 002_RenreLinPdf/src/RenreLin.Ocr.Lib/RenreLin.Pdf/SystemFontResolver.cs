using PdfSharp.Fonts;

namespace RenreLin.Pdf;

/// <summary>
/// Font resolver trỏ tới Windows Fonts để PdfSharp tìm được Arial.
/// </summary>
public class SystemFontResolver : IFontResolver, IFontResolverMarker
{
    public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
    {
        var name = familyName.ToLowerInvariant();

        // Map font names to available Windows TTF
        if (name.Contains("times"))
        {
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
            if (File.Exists(arialPath))
                return File.ReadAllBytes(arialPath);
        }
        catch { }

        return null;
    }
}
