/*
 * Splits an ordered list of scanned page files into groups of zero-based page indexes, using the
 * method set in a ProcessingProfile. Separate passes each method to its own strategy. The barcode
 * and patch-code strategies read every page file through the injected readers. The blank-page and
 * OCR strategies use only the scores or texts passed in, matched to pages by position. In the
 * marker-based strategies, a marker page closes the open group and starts a new one, other pages
 * join the open group, and the last non-empty group is added after the loop.
 */
using RenreLin.Barcode;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;

namespace RenreLin.Application.Services;

/// <summary>
/// Holds the groups in page order, and no page index appears in more than one group.
/// </summary>
public class SeparationResult
{
    public List<DocumentGroup> Groups { get; set; } = new();
}

public class DocumentGroup
{
    public string? Code { get; set; }
    public string? DocumentType { get; set; }
    /// <summary>
    /// Positions in the pageFiles list passed to Separate, kept in ascending order.
    /// </summary>
    public List<int> PageIndexes { get; set; } = new();
}

[Obsolete("Dùng BreakPointPipeline + SeparationRuleEngine + DocumentStructureService. Service này không hỗ trợ chạy nền, không có van an toàn và không hoàn tác được.")]
public class DocumentSeparationService
{
    private readonly BarcodeReader _barcodeReader;
    private readonly PatchCodeReader _patchCodeReader;

    public DocumentSeparationService(BarcodeReader barcodeReader, PatchCodeReader? patchCodeReader = null)
    {
        _barcodeReader = barcodeReader;
        // Without an explicit patch reader, one is built on the same barcode reader.
        _patchCodeReader = patchCodeReader ?? new PatchCodeReader(barcodeReader);
    }

    public SeparationResult Separate(
        IReadOnlyList<string> pageFiles,
        ProcessingProfile profile,
        IReadOnlyList<double>? blankScores = null,
        IReadOnlyList<string>? pageOcrTexts = null)
    {
        // Any method not listed here falls to NoSeparation, which puts every page in one group.
        return profile.SeparationMethod switch
        {
            DocumentSeparationMethod.BlankPage => SeparateByBlankPage(pageFiles, blankScores, profile.BlankPageThreshold),
            DocumentSeparationMethod.Barcode => SeparateByBarcode(pageFiles, profile.BarcodePattern),
            DocumentSeparationMethod.PatchCode => SeparateByPatchCode(pageFiles),
            DocumentSeparationMethod.OcrRule => SeparateByOcrRule(pageFiles, pageOcrTexts, profile.OcrRulePattern),
            DocumentSeparationMethod.FixedPageCount => SeparateByFixedCount(pageFiles, profile.FixedPageCount),
            _ => NoSeparation(pageFiles)
        };
    }

    private SeparationResult SeparateByPatchCode(IReadOnlyList<string> pageFiles)
    {
        var result = new SeparationResult();
        var currentGroup = new DocumentGroup();

        for (int i = 0; i < pageFiles.Count; i++)
        {
            var patches = _patchCodeReader.ReadFromFile(pageFiles[i]);
            // Only a recognised patch type starts a document, so a page with only Unknown patches
            // is treated as having none.
            var docStart = patches.FirstOrDefault(p => p.Type != PatchCodeType.Unknown);

            if (docStart != null)
            {
                // Nếu đang có nhóm dở, lưu lại
                if (currentGroup.PageIndexes.Count > 0)
                {
                    result.Groups.Add(currentGroup);
                }

                // The code uses the one-based page number padded to three digits, so a patch on
                // index 3 gives PATCH_{name}_004. Pages before the first patch stay in a group
                // with no Code or DocumentType.
                currentGroup = new DocumentGroup
                {
                    Code = $"PATCH_{docStart.Name}_{i+1:D3}",
                    DocumentType = docStart.Name,
                    PageIndexes = new List<int> { i }
                };
            }
            else
            {
                currentGroup.PageIndexes.Add(i);
            }
        }

        if (currentGroup.PageIndexes.Count > 0)
            result.Groups.Add(currentGroup);

        return result;
    }

    private SeparationResult SeparateByOcrRule(IReadOnlyList<string> pageFiles, IReadOnlyList<string>? pageOcrTexts, string? pattern)
    {
        var result = new SeparationResult();
        var currentGroup = new DocumentGroup();

        // A null or whitespace pattern turns off OCR splitting, and all pages come back as one
        // group.
        if (string.IsNullOrWhiteSpace(pattern))
        {
            return NoSeparation(pageFiles);
        }

        System.Text.RegularExpressions.Regex? regex = null;
        try
        {
            regex = new System.Text.RegularExpressions.Regex(pattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        }
        catch
        {
            // Nếu lỗi regex, fallback về tìm kiếm chuỗi
        }

        for (int i = 0; i < pageFiles.Count; i++)
        {
            // A missing OCR text, or a list shorter than pageFiles, counts as empty text, which
            // never matches, so that page joins the open group.
            string text = (pageOcrTexts != null && i < pageOcrTexts.Count) ? pageOcrTexts[i] : string.Empty;
            bool isMatch = false;
            if (!string.IsNullOrEmpty(text))
            {
                if (regex != null)
                {
                    isMatch = regex.IsMatch(text);
                }
                else
                {
                    // This runs only when the pattern failed to compile as a regex, and the raw
                    // pattern is then matched as a case-insensitive substring.
                    isMatch = text.Contains(pattern, StringComparison.OrdinalIgnoreCase);
                }
            }

            if (isMatch)
            {
                if (currentGroup.PageIndexes.Count > 0)
                    result.Groups.Add(currentGroup);

                currentGroup = new DocumentGroup
                {
                    Code = $"DOC_OCR_{i+1:D3}",
                    PageIndexes = new List<int> { i }
                };
            }
            else
            {
                currentGroup.PageIndexes.Add(i);
            }
        }

        if (currentGroup.PageIndexes.Count > 0)
            result.Groups.Add(currentGroup);

        return result;
    }

    private SeparationResult SeparateByBlankPage(IReadOnlyList<string> pageFiles, IReadOnlyList<double>? blankScores, int threshold)
    {
        var result = new SeparationResult();
        var currentGroup = new DocumentGroup();

        for (int i = 0; i < pageFiles.Count; i++)
        {
            // A page is blank only when it has a score that reaches the threshold, so with null
            // scores nothing splits. Blank pages are left out of every group. For example, scores
            // [0, 90, 95, 10] with threshold 80 give groups [0] and [3], because the second blank
            // finds the group already empty.
            var isBlank = blankScores != null && i < blankScores.Count && blankScores[i] >= threshold;
            if (isBlank)
            {
                if (currentGroup.PageIndexes.Count > 0)
                {
                    result.Groups.Add(currentGroup);
                    currentGroup = new DocumentGroup();
                }
            }
            else
            {
                currentGroup.PageIndexes.Add(i);
            }
        }

        if (currentGroup.PageIndexes.Count > 0)
            result.Groups.Add(currentGroup);

        return result;
    }

    private SeparationResult SeparateByBarcode(IReadOnlyList<string> pageFiles, string? barcodePattern)
    {
        var result = new SeparationResult();
        var currentGroup = new DocumentGroup();

        for (int i = 0; i < pageFiles.Count; i++)
        {
            var barcodes = _barcodeReader.ReadFromFile(pageFiles[i]);
            // An empty pattern accepts any barcode; otherwise the value must contain the pattern
            // as an ordinal, case-sensitive substring. The first accepted value becomes the group
            // Code.
            var hasMatch = barcodes.FirstOrDefault(b =>
                string.IsNullOrEmpty(barcodePattern) || b.Value.Contains(barcodePattern));

            if (hasMatch != null)
            {
                if (currentGroup.PageIndexes.Count > 0)
                    result.Groups.Add(currentGroup);

                currentGroup = new DocumentGroup
                {
                    Code = hasMatch.Value,
                    PageIndexes = new List<int> { i }
                };
            }
            else
            {
                currentGroup.PageIndexes.Add(i);
            }
        }

        if (currentGroup.PageIndexes.Count > 0)
            result.Groups.Add(currentGroup);

        return result;
    }

    private SeparationResult SeparateByFixedCount(IReadOnlyList<string> pageFiles, int count)
    {
        // A count of zero or less is treated as 1, so each page becomes its own group.
        if (count <= 0) count = 1;
        var result = new SeparationResult();
        for (int i = 0; i < pageFiles.Count; i += count)
        {
            var group = new DocumentGroup();
            // Math.Min cuts the last group short: 7 pages with count 3 give [0,1,2], [3,4,5] and
            // [6].
            for (int j = i; j < Math.Min(i + count, pageFiles.Count); j++)
                group.PageIndexes.Add(j);
            result.Groups.Add(group);
        }
        return result;
    }

    private SeparationResult NoSeparation(IReadOnlyList<string> pageFiles)
    {
        var result = new SeparationResult();
        var group = new DocumentGroup();
        for (int i = 0; i < pageFiles.Count; i++)
            group.PageIndexes.Add(i);
        // Unlike the other strategies, this adds the group even when it has no pages, so empty
        // input gives one empty group.
        result.Groups.Add(group);
        return result;
    }
}
