/*
 * Merges the OCR of a page's header and footer bands into one page-sized OcrResult. Compose passes
 * each successful band to AddBlock, which drops blank lines, shifts footer lines down, clamps them
 * inside the page, and appends one block plus trimmed text. Afterwards FullText is joined with
 * newlines and MeanConfidence is computed.
 */
using RenreLin.Ocr.Abstractions;

namespace RenreLin.Application.Services;

/// <summary>
/// Folds the OCR results of the page's top (header) and bottom (footer) bands into one
/// <see cref="OcrResult"/> shaped like a full-page OCR, so the number-detection pipeline
/// runs unchanged. Footer-band coordinates are shifted down by the band's vertical offset
/// so co-location with table borders stays inside the real page.
/// </summary>
public static class PageNumberRegionComposer
{
    public static OcrResult Compose(
        OcrResult? header, OcrResult? footer, int pageWidth, int pageHeight, int bandHeight)
    {
        // Success is true if either band succeeded, even when no lines survive filtering.
        var combined = new OcrResult { Success = header?.Success == true || (footer?.Success ?? false) };
        var fullTextParts = new List<string>();
        var blockIndex = 0;

        if (header is not null && header.Success)
        {
            AddBlock(combined, header, yOffset: 0, ref blockIndex, fullTextParts, pageHeight);
        }

        if (footer is not null && footer.Success)
        {
            // For example, pageHeight 1000 and bandHeight 150 move a footer line at y 20 to 870; a
            // band taller than the page gives offset 0.
            var offset = Math.Max(0, pageHeight - bandHeight);
            AddBlock(combined, footer, yOffset: offset, ref blockIndex, fullTextParts, pageHeight);
        }

        combined.FullText = string.Join("\n", fullTextParts);
        var confidences = combined.Blocks.SelectMany(b => b.Lines)
            .Where(l => l.Confidence > 0)
            .Select(l => l.Confidence)
            .ToList();
        // Only lines with positive confidence count; with none, the mean is 0.
        combined.MeanConfidence = confidences.Count > 0 ? confidences.Average() : 0;
        return combined;
    }

    private static void AddBlock(
        OcrResult target, OcrResult source, int yOffset, ref int blockIndex,
        List<string> fullTextParts, int pageHeight)
    {
        var lines = new List<OcrLine>();
        foreach (var block in source.Blocks)
        {
            foreach (var line in block.Lines)
            {
                if (string.IsNullOrWhiteSpace(line.Text))
                {
                    continue;
                }

                var height = Math.Max(1, line.Height);
                // Keeps the line's bottom inside the page: y 990 with height 30 on a 1000-high
                // page becomes 970.
                var y = Math.Clamp(line.Y + yOffset, 0, Math.Max(0, pageHeight - height));
                lines.Add(new OcrLine
                {
                    Index = lines.Count,
                    Text = line.Text,
                    Confidence = line.Confidence,
                    X = Math.Max(0, line.X),
                    Y = y,
                    Width = Math.Max(0, line.Width),
                    Height = height,
                    Words = line.Words,
                });
            }
        }

        // A band with no non-blank lines adds neither a block nor text.
        if (lines.Count == 0)
        {
            return;
        }

        // blockIndex is shared by ref, so blocks are numbered consecutively across bands.
        target.Blocks.Add(new OcrBlock { Index = blockIndex++, Lines = lines });
        if (!string.IsNullOrWhiteSpace(source.FullText))
        {
            fullTextParts.Add(source.FullText.Trim());
        }
    }
}
