using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Documents;
using System.Text.RegularExpressions;

namespace RenreLin.Services;

/// <summary>
/// Serializes a WPF <see cref="FlowDocument"/> to RTF while preserving its
/// physical page geometry. WPF serializes paragraph/table/list markup but does
/// not serialize <see cref="FlowDocument.PageWidth"/>,
/// <see cref="FlowDocument.PageHeight"/>, or <see cref="FlowDocument.PagePadding"/>.
/// Word therefore needs document-level RTF section controls to preserve the
/// per-page OCR PDF layout instead of falling back to Letter/Normal defaults.
/// </summary>
public static class OcrRichClipboardFormatter
{
    private const double TwipsPerDip = 15.0; // 1440 twips per inch / 96 DIP per inch.
    private static readonly Regex ExistingPageControls = new(@"\\(?:paperw|paperh|margl|margr|margt|margb)\d+", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static string CreateRtf(FlowDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);

        var range = new TextRange(document.ContentStart, document.ContentEnd);
        using var stream = new MemoryStream();
        range.Save(stream, DataFormats.Rtf);
        stream.Position = 0;

        using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        // Remove any page-size or margin controls WPF may have emitted, so the ones inserted below
        // are the only ones in the output.
        var rtf = ExistingPageControls.Replace(reader.ReadToEnd(), string.Empty);
        var rtf1 = rtf.IndexOf(@"\rtf1", StringComparison.Ordinal);
        if (rtf1 < 0)
            throw new InvalidDataException("The FlowDocument serializer did not produce a valid RTF header.");

        // The section controls go directly after the \rtf1 header word.
        var insertAt = rtf1 + @"\rtf1".Length;
        var layout = document.Tag as OcrPageLayoutOptions;
        // A layout size of zero or less is ignored and the document's own size is used instead.
        var pageWidth = layout is not null && layout.PageWidthDip > 0 ? layout.PageWidthDip : document.PageWidth;
        var pageHeight = layout is not null && layout.PageHeightDip > 0 ? layout.PageHeightDip : document.PageHeight;
        // With a layout present, its margins are used as they are, even when zero.
        var marginLeft = layout is null ? document.PagePadding.Left : layout.MarginLeftDip;
        var marginRight = layout is null ? document.PagePadding.Right : layout.MarginRightDip;
        var marginTop = layout is null ? document.PagePadding.Top : layout.MarginTopDip;
        var marginBottom = layout is null ? document.PagePadding.Bottom : layout.MarginBottomDip;
        var sectionControls = string.Create(CultureInfo.InvariantCulture, $@"\paperw{ToTwips(pageWidth)}\paperh{ToTwips(pageHeight)}\margl{ToTwips(marginLeft)}\margr{ToTwips(marginRight)}\margt{ToTwips(marginTop)}\margb{ToTwips(marginBottom)}");
        return rtf.Insert(insertAt, sectionControls);
    }

    /// <summary>
    /// Negative values become 0. For example, 793.7 DIP × 15 = 11905.5, which rounds away from zero
    /// to 11906 twips.
    /// </summary>
    private static int ToTwips(double dips) => (int)Math.Round(Math.Max(0, dips) * TwipsPerDip, MidpointRounding.AwayFromZero);
}
