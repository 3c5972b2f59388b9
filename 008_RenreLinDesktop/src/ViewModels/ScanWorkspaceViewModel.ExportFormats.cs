/*
 * Writes the scan workspace's export files: it turns the target pages and a parallel list of
 * (image path, OCR result, rotation) tuples into PDF, DOCX, XLSX, TIFF, single-image or plain-text
 * files under one export folder. Each format method branches on SelectedExportPackagingMode. It
 * writes one merged file named from cleanFileName, or one file per document through
 * GroupPagesByDocumentForExportAsync, or one file per page named by ResolvePageFileName. Document
 * groups get their names from ResolveDocumentFileName and EnsureUniqueFileName. Generator calls
 * run inside Task.Run, while StatusText gets localized progress messages before each step. The two
 * input lists are paired by index, so they must stay in the same order and targetPages must not be
 * longer than pageOcrResults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenreLin.Application.Services;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;
using RenreLin.Domain.Interfaces;
using RenreLin.Ocr.Abstractions;
using RenreLin.Pdf;

namespace RenreLin.ViewModels;

public partial class ScanWorkspaceViewModel : ObservableObject
{
    /// <summary>
    /// Buckets pages by DocumentId in order of first appearance, keeping each page's OCR tuple
    /// beside it, then resolves each group's Document and a file name unique within this export.
    /// Example: pages from documents A, B, A become group A (pages 1 and 3) followed by group B
    /// (page 2).
    /// </summary>
    private async Task<List<(Document Doc, string FileName, List<Page> Pages, List<(string Path, OcrResult? Result, int Rotation)> Ocr)>>
        GroupPagesByDocumentForExportAsync(
            List<Page> targetPages,
            List<(string Path, OcrResult? Result, int Rotation)> pageOcrResults)
    {
        var result = new List<(Document, string, List<Page>, List<(string, OcrResult?, int)>)>();

        // The list keeps the first-appearance order of documents, and docIdIndex maps each id to
        // its position in that list so later pages of the same document find their group directly.
        var groupedByDocId = new List<(Guid DocumentId, List<Page> Pages, List<(string Path, OcrResult? Result, int Rotation)> Ocr)>();
        var docIdIndex     = new Dictionary<Guid, int>();

        for (int i = 0; i < targetPages.Count; i++)
        {
            var page = targetPages[i];
            var ocr  = pageOcrResults[i];
            // The first page seen for a document opens a new empty group at the end of the list,
            // and its index is recorded before the page is added below.
            if (!docIdIndex.TryGetValue(page.DocumentId, out var gIdx))
            {
                gIdx = groupedByDocId.Count;
                docIdIndex[page.DocumentId] = gIdx;
                groupedByDocId.Add((page.DocumentId, new List<Page>(), new List<(string, OcrResult?, int)>()));
            }
            groupedByDocId[gIdx].Pages.Add(page);
            groupedByDocId[gIdx].Ocr.Add(ocr);
        }

        // Names are compared ignoring case, so "HS_001" and "hs_001" count as the same file name.
        var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int idx = 0; idx < groupedByDocId.Count; idx++)
        {
            var (docId, pages, ocrTuples) = groupedByDocId[idx];

            // The Documents collection already in the view model is checked first, and the
            // repository is only queried for documents not found there.
            var doc = Documents.FirstOrDefault(d => d.Document.Id == docId)?.Document
                      ?? await _documentRepository.GetByIdAsync(docId);

            // idx is the group's position, so a document with no usable code falls back to a name
            // such as HS_001 for the first group.
            string fileName = ResolveDocumentFileName(doc!, idx);

            string uniqueName = EnsureUniqueFileName(fileName, usedNames);

            result.Add((doc!, uniqueName, pages, ocrTuples));
        }

        return result;
    }

    /// <summary>
    /// Registers a name in usedNames and returns it, or on a clash tries _2, _3 and so on until one
    /// is free. Example: a second "HS_001" becomes "HS_001_2", a third becomes "HS_001_3". A blank
    /// base is replaced by "HoSo" first. Suffixed names are added to the set too, so a later base
    /// that is literally "HS_001_2" would become "HS_001_2_2".
    /// </summary>
    private static string EnsureUniqueFileName(string baseName, HashSet<string> usedNames)
    {
        string candidate = string.IsNullOrWhiteSpace(baseName) ? "HoSo" : baseName;
        if (usedNames.Add(candidate))
            return candidate;

        int suffix = 2;
        while (!usedNames.Add($"{candidate}_{suffix}"))
            suffix++;
        return $"{candidate}_{suffix}";
    }

    /// <summary>
    /// The merged mode uses only pageOcrResults. The default branch handles PerPage and any other
    /// mode value, writing one PDF per page.
    /// </summary>
    private async Task ExportAsPdfAsync(
        List<(string Path, OcrResult? Result, int Rotation)> pageOcrResults,
        List<Page> targetPages,
        string exportPath,
        string cleanFileName)
    {
        switch (SelectedExportPackagingMode)
        {
            case ExportPackagingMode.MergedSingleFile:
                {
                    string pdfOutPath = Path.Combine(exportPath, cleanFileName + ".pdf");
                    StatusText = LocalizationService.Instance["export.S010"];
                    // StatusText is set on the calling context before the PDF is built on a
                    // thread-pool thread.
                    await Task.Run(() => WritePdfFile(pageOcrResults, pdfOutPath, cleanFileName));
                    break;
                }
            case ExportPackagingMode.PerDocument:
                {
                    var docGroups = await GroupPagesByDocumentForExportAsync(targetPages, pageOcrResults);
                    for (int d = 0; d < docGroups.Count; d++)
                    {
                        // docFileName was already made unique across the groups of this export, so
                        // each group writes its own .pdf path.
                        var (doc, docFileName, _, docOcrResults) = docGroups[d];
                        StatusText = LocalizationService.Instance.Format("sexpI.T009", d + 1, docGroups.Count);
                        string pdfOutPath = Path.Combine(exportPath, docFileName + ".pdf");
                        await Task.Run(() => WritePdfFile(docOcrResults, pdfOutPath, docFileName));
                    }
                    break;
                }
            default:
                {
                    for (int i = 0; i < targetPages.Count; i++)
                    {
                        var page = targetPages[i];
                        StatusText = LocalizationService.Instance.Format("sexpI.T009", i + 1, targetPages.Count);
                        string pageFileName = ResolvePageFileName(page, i, targetPages.Count);
                        string pdfOutPath = Path.Combine(exportPath, pageFileName + ".pdf");
                        // Wraps the page's single tuple so WritePdfFile receives a one-page list.
                        var singlePageOcrData = new List<(string Path, OcrResult? Result, int Rotation)> { pageOcrResults[i] };
                        await Task.Run(() => WritePdfFile(singlePageOcrData, pdfOutPath, pageFileName));
                    }
                    break;
                }
        }
    }

    /// <summary>
    /// Chooses the generator by substring in the format label. "PDF/A" is tested first, so a label
    /// containing both "PDF/A" and "Searchable" produces PDF/A. The plain image branch drops the
    /// OCR results and passes only path and rotation.
    /// </summary>
    private void WritePdfFile(
        List<(string Path, OcrResult? Result, int Rotation)> ocrData,
        string pdfOutPath,
        string documentTitle)
    {
        if (SelectedExportDocumentFormat.Contains("PDF/A"))
        {
            _pdfGenerator.GeneratePdfA1b(ocrData, pdfOutPath, documentTitle);
        }
        else if (SelectedExportDocumentFormat.Contains("Searchable"))
        {
            _pdfGenerator.GenerateSearchablePdf(ocrData, pdfOutPath);
        }
        else
        {
            var rawImages = ocrData.Select(p => (p.Path, p.Rotation)).ToList();
            _pdfGenerator.GenerateImagePdf(rawImages, pdfOutPath);
        }

        // The password is applied afterwards by reopening the written file with PdfSharp in modify
        // mode and saving it back over the same path. It is skipped for PDF/A output, when
        // security is off, or when the password is null or empty.
        if (!SelectedExportDocumentFormat.Contains("PDF/A") && EnablePdfSecurity && !string.IsNullOrEmpty(PdfUserPassword))
        {
            using var document = PdfSharp.Pdf.IO.PdfReader.Open(pdfOutPath, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Modify);
            document.SecuritySettings.UserPassword = PdfUserPassword;
            document.Save(pdfOutPath);
        }
    }

    /// <summary>
    /// Returns a map from page Id to the written .docx path: keyed by the first target page when
    /// merged, by each group's first page per document, and by every page per page. There is no
    /// default branch, so any other packaging mode writes no file and returns an empty map.
    /// </summary>
    private async Task<Dictionary<Guid, string>> ExportAsWordAsync(
        List<(string Path, OcrResult? Result, int Rotation)> pageOcrResults,
        List<Page> targetPages,
        string exportPath,
        string cleanFileName)
    {
        var outputPaths = new Dictionary<Guid, string>();

        switch (SelectedExportPackagingMode)
        {
            case ExportPackagingMode.MergedSingleFile:
                {
                    string docxOutPath = Path.Combine(exportPath, cleanFileName + ".docx");
                    StatusText = LocalizationService.Instance["export.S008"];
                    // Each tuple is reshaped to add the OCR FullText as a third item, which is
                    // null when the page has no OCR result.
                    await Task.Run(() => _wordGenerator.GenerateDocxFromPdfWorkflowAsync(pageOcrResults.Select(p => (p.Path, p.Result, p.Result?.FullText, p.Rotation)).ToList(), docxOutPath, cleanFileName));
                    // With no target pages there is no first page, so the file is written but no
                    // entry is recorded.
                    if (targetPages.Any()) outputPaths[targetPages[0].Id] = docxOutPath;
                    break;
                }
            case ExportPackagingMode.PerDocument:
                {
                    var docGroups = await GroupPagesByDocumentForExportAsync(targetPages, pageOcrResults);
                    for (int d = 0; d < docGroups.Count; d++)
                    {
                        var (doc, docFileName, docPages, docOcrResults) = docGroups[d];
                        string docxOutPath = Path.Combine(exportPath, docFileName + ".docx");
                        StatusText = LocalizationService.Instance.Format("sexpI.T010", d + 1, docGroups.Count);
                        await Task.Run(() => _wordGenerator.GenerateDocxFromPdfWorkflowAsync(docOcrResults.Select(p => (p.Path, p.Result, p.Result?.FullText, p.Rotation)).ToList(), docxOutPath, docFileName));
                        // docPages comes from a group that was created by adding a page, so it
                        // holds at least one page in practice.
                        if (docPages.Any()) outputPaths[docPages[0].Id] = docxOutPath;
                    }
                    break;
                }
            case ExportPackagingMode.PerPage:
                {
                    for (int i = 0; i < targetPages.Count; i++)
                    {
                        var page = targetPages[i];
                        StatusText = LocalizationService.Instance.Format("sexpI.T010", i + 1, targetPages.Count);
                        string pageFileName = ResolvePageFileName(page, i, targetPages.Count);
                        string docxOutPath = Path.Combine(exportPath, pageFileName + ".docx");
                        var singlePageOcrData = new List<(string Path, OcrResult? Result, int Rotation)> { pageOcrResults[i] };
                        await Task.Run(() => _wordGenerator.GenerateDocxFromPdfWorkflowAsync(singlePageOcrData.Select(p => (p.Path, p.Result, p.Result?.FullText, p.Rotation)).ToList(), docxOutPath, pageFileName));
                        outputPaths[page.Id] = docxOutPath;
                    }
                    break;
                }
        }
        return outputPaths;
    }

    /// <summary>
    /// Builds OCR workbooks. PerDocument writes one per group, PerPage one per page, and every
    /// other mode writes a single merged workbook named from cleanFileName. StatusText is set once
    /// here, and the branches below do not update it per file.
    /// </summary>
    private async Task ExportAsExcelAsync(
        List<(string Path, OcrResult? Result, int Rotation)> pageOcrResults,
        List<Page> targetPages,
        string exportPath,
        string cleanFileName)
    {
        StatusText = LocalizationService.Instance["export.S008"];

        if (SelectedExportPackagingMode == ExportPackagingMode.PerDocument)
        {
            var docGroups = await GroupPagesByDocumentForExportAsync(targetPages, pageOcrResults);
            for (int d = 0; d < docGroups.Count; d++)
            {
                var (doc, docFileName, docPages, docOcrResults) = docGroups[d];
                string xlsxOutPath = Path.Combine(exportPath, docFileName + ".xlsx");
                var excelPages = new List<(int PageNumber, OcrResult? OcrResult, string? RawText)>();
                for (int pIdx = 0; pIdx < docPages.Count; pIdx++)
                {
                    var page = docPages[pIdx];
                    var ocrResult = docOcrResults[pIdx].Result;
                    // If the tuple carries no OCR result but the page's OCR is Completed, the
                    // result is loaded from the OCR service. Pages not Completed keep a null
                    // result.
                    if (ocrResult == null && page.OcrStatus == OcrStatus.Completed)
                        ocrResult = await _ocrService.GetPageOcrResultAsync(page);
                    var text = ocrResult?.FullText;
                    // If text is still empty and the page's OCR is Completed, the search service's
                    // stored text is tried as a second source.
                    if (string.IsNullOrEmpty(text) && page.OcrStatus == OcrStatus.Completed)
                        text = await _searchService.GetPageOcrTextAsync(page.Id);
                    // Each row keeps the page's own PageNumber rather than its position in the
                    // group.
                    excelPages.Add((page.PageNumber, ocrResult, text));
                }

                await Task.Run(() => _excelDocumentGenerator.GenerateOcrExcel(excelPages, xlsxOutPath, docFileName));
            }
        }
        else if (SelectedExportPackagingMode == ExportPackagingMode.PerPage)
        {
            for (int i = 0; i < targetPages.Count; i++)
            {
                var page = targetPages[i];
                string pageFileName = ResolvePageFileName(page, i, targetPages.Count);
                string xlsxOutPath = Path.Combine(exportPath, pageFileName + ".xlsx");
                var ocrResult = pageOcrResults[i].Result;
                if (ocrResult == null && page.OcrStatus == OcrStatus.Completed)
                    ocrResult = await _ocrService.GetPageOcrResultAsync(page);
                var text = ocrResult?.FullText;
                if (string.IsNullOrEmpty(text) && page.OcrStatus == OcrStatus.Completed)
                    text = await _searchService.GetPageOcrTextAsync(page.Id);
                var singleExcelPage = new List<(int PageNumber, OcrResult? OcrResult, string? RawText)>
                {
                    (page.PageNumber, ocrResult, text)
                };
                await Task.Run(() => _excelDocumentGenerator.GenerateOcrExcel(singleExcelPage, xlsxOutPath, pageFileName));
            }
        }
        else
        {
            // Merged workbook: every target page goes into one file, in targetPages order.
            string xlsxOutPath = Path.Combine(exportPath, cleanFileName + ".xlsx");
            var excelPages = new List<(int PageNumber, OcrResult? OcrResult, string? RawText)>();
            for (int i = 0; i < targetPages.Count; i++)
            {
                var page = targetPages[i];
                var ocrResult = pageOcrResults[i].Result;
                // Same two-step fallback as the other branches, applied page by page in
                // targetPages order.
                if (ocrResult == null && page.OcrStatus == OcrStatus.Completed)
                    ocrResult = await _ocrService.GetPageOcrResultAsync(page);
                var text = ocrResult?.FullText;
                if (string.IsNullOrEmpty(text) && page.OcrStatus == OcrStatus.Completed)
                    text = await _searchService.GetPageOcrTextAsync(page.Id);
                excelPages.Add((page.PageNumber, ocrResult, text));
            }

            await Task.Run(() => _excelDocumentGenerator.GenerateOcrExcel(excelPages, xlsxOutPath, cleanFileName));
        }
    }

    /// <summary>
    /// TIFF export uses only path and rotation from each tuple. Every mode goes through
    /// GenerateMultiPageTiff, so per-page output is a one-frame list, and the default branch covers
    /// PerPage and any other mode.
    /// </summary>
    private async Task ExportAsTiffAsync(
        List<(string Path, OcrResult? Result, int Rotation)> pageOcrResults,
        List<Page> targetPages,
        string exportPath,
        string cleanFileName)
    {
        switch (SelectedExportPackagingMode)
        {
            case ExportPackagingMode.MergedSingleFile:
                {
                    string tiffOutPath = Path.Combine(exportPath, cleanFileName + ".tiff");
                    StatusText = LocalizationService.Instance["export.S009"];
                    // The merged TIFF takes its frames from pageOcrResults in list order, without
                    // consulting targetPages.
                    var tiffPages = pageOcrResults.Select(p => (p.Path, p.Rotation)).ToList();
                    await Task.Run(() => _tiffGenerator.GenerateMultiPageTiff(tiffPages, tiffOutPath));
                    break;
                }
            case ExportPackagingMode.PerDocument:
                {
                    var docGroups = await GroupPagesByDocumentForExportAsync(targetPages, pageOcrResults);
                    for (int d = 0; d < docGroups.Count; d++)
                    {
                        var (doc, docFileName, docPages, docOcrResults) = docGroups[d];
                        StatusText = LocalizationService.Instance.Format("sexpI.T011", d + 1, docGroups.Count);
                        string tiffOutPath = Path.Combine(exportPath, docFileName + ".tiff");
                        var tiffPages = docOcrResults.Select(p => (p.Path, p.Rotation)).ToList();
                        await Task.Run(() => _tiffGenerator.GenerateMultiPageTiff(tiffPages, tiffOutPath));
                    }
                    break;
                }
            default:
                {
                    for (int i = 0; i < targetPages.Count; i++)
                    {
                        var page = targetPages[i];
                        StatusText = LocalizationService.Instance.Format("sexpI.T011", i + 1, targetPages.Count);
                        string pageFileName = ResolvePageFileName(page, i, targetPages.Count);
                        string tiffOutPath = Path.Combine(exportPath, pageFileName + ".tiff");
                        // Builds the one-frame list directly from the page's tuple, leaving out
                        // the OCR result.
                        var singlePage = new List<(string Path, int Rotation)> { (pageOcrResults[i].Path, pageOcrResults[i].Rotation) };
                        await Task.Run(() => _tiffGenerator.GenerateMultiPageTiff(singlePage, tiffOutPath));
                    }
                    break;
                }
        }
    }

    /// <summary>
    /// Writes one image per target page in a single generator call, whatever the packaging mode.
    /// The format string is forwarded unchanged and only upper-cased for the status message.
    /// </summary>
    private async Task ExportAsSingleImagesAsync(
        List<(string Path, OcrResult? Result, int Rotation)> pageOcrResults,
        List<Page> targetPages,
        string exportPath,
        string format)
    {
        StatusText = LocalizationService.Instance.Format("sexpI.T012", targetPages.Count, format.ToUpperInvariant());

        var imgPages = new List<(string Path, int Rotation, string FileName)>();
        for (int i = 0; i < targetPages.Count; i++)
        {
            var page = targetPages[i];
            // Names follow the page naming rule and are not passed through EnsureUniqueFileName.
            string imgFileName = ResolvePageFileName(page, i, targetPages.Count);
            imgPages.Add((pageOcrResults[i].Path, pageOcrResults[i].Rotation, imgFileName));
        }

        await Task.Run(() => _tiffGenerator.ExportSingleImages(imgPages, exportPath, format, 95));
    }

    /// <summary>
    /// Writes UTF-8 text files. It is the only exporter here that takes a cancellation token,
    /// checked once per page in the merged and per-page branches and once per document group in the
    /// per-document branch. Unlike the Excel path, a missing or empty FullText always falls back to
    /// the search service, whatever the page's OcrStatus.
    /// </summary>
    private async Task ExportOcrTextFilesAsync(
        List<(string Path, OcrResult? Result, int Rotation)> pageOcrResults,
        List<Page> targetPages,
        string exportPath,
        string cleanFileName,
        System.Threading.CancellationToken ct = default)
    {
        if (SelectedExportPackagingMode == ExportPackagingMode.MergedSingleFile)
        {
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < targetPages.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var page  = targetPages[i];
                var text  = pageOcrResults[i].Result?.FullText;
                if (string.IsNullOrEmpty(text))
                    text = await _searchService.GetPageOcrTextAsync(page.Id, ct);

                // Headers and separating blank lines appear only when there are several pages.
                // Example with three pages: header, text, blank line, header, text, blank line,
                // header, text, with no blank line after the last.
                if (targetPages.Count > 1)
                    sb.AppendLine($"=== {page.DisplayName} (Trang {page.PageNumber}) ===");

                // Whitespace-only or missing text adds no line, so such a page shows just its
                // header.
                if (!string.IsNullOrWhiteSpace(text))
                    sb.AppendLine(text.Trim());

                if (targetPages.Count > 1 && i < targetPages.Count - 1)
                    sb.AppendLine();
            }
            // The token is also passed to the write, so cancellation can stop the file write
            // itself.
            await File.WriteAllTextAsync(Path.Combine(exportPath, cleanFileName + ".txt"), sb.ToString(), System.Text.Encoding.UTF8, ct);
        }
        else if (SelectedExportPackagingMode == ExportPackagingMode.PerDocument)
        {
            var docGroups = await GroupPagesByDocumentForExportAsync(targetPages, pageOcrResults);
            // One .txt per document group, with the same header and spacing rules applied within
            // the group's pages.
            foreach (var (doc, docFileName, docPages, docOcrResults) in docGroups)
            {
                ct.ThrowIfCancellationRequested();
                var sb = new System.Text.StringBuilder();
                for (int i = 0; i < docPages.Count; i++)
                {
                    var page = docPages[i];
                    var text = docOcrResults[i].Result?.FullText;
                    if (string.IsNullOrEmpty(text))
                        text = await _searchService.GetPageOcrTextAsync(page.Id, ct);

                    // A one-page document gets just its text, with no header.
                    if (docPages.Count > 1)
                        sb.AppendLine($"=== {page.DisplayName} (Trang {page.PageNumber}) ===");

                    if (!string.IsNullOrWhiteSpace(text))
                        sb.AppendLine(text.Trim());

                    if (docPages.Count > 1 && i < docPages.Count - 1)
                        sb.AppendLine();
                }
                await File.WriteAllTextAsync(Path.Combine(exportPath, docFileName + ".txt"), sb.ToString(), System.Text.Encoding.UTF8, ct);
            }
        }
        else
        {
            for (int i = 0; i < targetPages.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var page = targetPages[i];
                string docFileName = ResolvePageFileName(page, i, targetPages.Count);
                var text = pageOcrResults[i].Result?.FullText;
                if (string.IsNullOrEmpty(text))
                    text = await _searchService.GetPageOcrTextAsync(page.Id, ct);
                // When no text is found anywhere, an empty file is still written for the page.
                await File.WriteAllTextAsync(Path.Combine(exportPath, docFileName + ".txt"), text ?? string.Empty, System.Text.Encoding.UTF8, ct);
            }
        }
    }

    /// <summary>
    /// Builds a document's base file name from its code, title and the batch code according to the
    /// selected naming rule. A blank code becomes HS_ plus the 1-based index in three digits, so
    /// index 0 gives HS_001 and index 11 gives HS_012. A blank batch code falls back to
    /// PageOrderScopeBatch.
    /// </summary>
    private string ResolveDocumentFileName(Document doc, int index)
    {
        // The null-conditional checks let a null document still get the HS_ fallback code and an
        // empty title.
        string code  = !string.IsNullOrWhiteSpace(doc?.Code)  ? doc.Code.Trim()  : $"HS_{index + 1:D3}";
        string title = !string.IsNullOrWhiteSpace(doc?.Title) ? doc.Title.Trim() : string.Empty;
        string batchCode = !string.IsNullOrWhiteSpace(SelectedBatch?.Code) ? SelectedBatch.Code.Trim() : PageOrderScopeBatch;


        // With no option selected the rule is "CodeAndTitle", and any unrecognized rule string
        // takes the same default arm below.
        var rule = SelectedDocumentNamingRuleOption?.Rule ?? "CodeAndTitle";

        // The default arm joins code and title with "_" only when the title is present and differs
        // from the code ignoring case. Example: code "A1" with title "a1" gives "A1", while code
        // "A1" with title "Invoice" gives "A1_Invoice".
        string candidateName = rule switch
        {
            "CodeOnly"     => code,
            "TitleOnly"    => string.IsNullOrWhiteSpace(title) ? code : title,
            "BatchAndCode" => batchCode + "_" + code,
            _              => !string.IsNullOrWhiteSpace(title) && !string.Equals(code, title, StringComparison.OrdinalIgnoreCase)
                                ? code + "_" + title
                                : code
        };

        // Invalid file-name characters act as separators, empty pieces are dropped, and the rest
        // is joined with "_". Example: "HS/01::Ke" becomes "HS_01_Ke". If nothing is left, the
        // index-based fallback is used.
        string cleanName = string.Join("_", candidateName.Split(Path.GetInvalidFileNameChars(), StringSplitOptions.RemoveEmptyEntries)).Trim();
        return !string.IsNullOrWhiteSpace(cleanName) ? cleanName : $"HS_{index + 1:D3}";
    }

    /// <summary>
    /// Builds a page's base file name from the page naming rule. It defaults to "KeepConfigured",
    /// which uses the page's DisplayName.
    /// </summary>
    private string ResolvePageFileName(Page page, int index, int totalCount)
    {
        string candidateName = "";
        var rule = SelectedPageNamingRuleOption?.Rule ?? "KeepConfigured";
        if (rule == "KeepConfigured")
        {
            candidateName = page.DisplayName;
        }
        else if (rule == "Sequential")
        {
            // index is the page's position among the target pages, 1-based and three digits: index
            // 4 gives Trang_005.
            candidateName = $"Trang_{index + 1:D3}";
        }
        else if (rule == "MetadataOcr")
        {
            // Uses the page's CustomName when it is set, and otherwise the same sequential name as
            // the "Sequential" rule.
            candidateName = !string.IsNullOrWhiteSpace(page.CustomName) ? page.CustomName : $"Trang_{index + 1:D3}";
        }

        // Unlike document names, empty pieces are kept, so each invalid character becomes its own
        // underscore: "a/b" gives "a_b" and "a//b" gives "a__b". The result is neither trimmed nor
        // given a fallback when blank.
        return string.Join("_", candidateName.Split(Path.GetInvalidFileNameChars()));
    }
}
