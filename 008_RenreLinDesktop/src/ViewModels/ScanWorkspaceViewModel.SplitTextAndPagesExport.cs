/*
 * Two steps of the scan workspace's split and Word export flow. The first loads the pages of a
 * batch's documents that are not archived by a resplit and still need text or barcode analysis,
 * then passes them to AnalyzeAndSplitImportedPagesAsync. The second writes .docx files from
 * per-page OCR rows in the selected packaging mode and returns the written path for each source
 * document. Both report progress through localized StatusText, and the export assumes
 * pageOcrResults and targetPages are aligned by index.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using System.Data.Common;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using RenreLin.Application.Services;
using RenreLin.Domain.Common;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;
using RenreLin.Ocr.Abstractions;
using RenreLin.Persistence;
using RenreLin.Scanner.Abstractions;
using RenreLin.Shared.DTOs;
using RenreLin.Shared.Enums;
using Wpf.Ui.Controls;
using Button = Wpf.Ui.Controls.Button;
using MessageBox = Wpf.Ui.Controls.MessageBox;
using StackPanel = Wpf.Ui.Controls.StackPanel;
using TextBox = Wpf.Ui.Controls.TextBox;

namespace RenreLin.ViewModels;

public partial class ScanWorkspaceViewModel : ObservableObject
{
    private async Task ExtractImportedPageTextForSplitAsync(Guid batchId, CancellationToken ct)
    {
        // If the active break profile needs barcode evidence, pages whose raw page was never
        // barcode-scanned also qualify. Otherwise only pages with no raw page at all are picked.
        var isCurrentBreakProfile = _activeBreakProfile != null && ProfileNeedsBarcodeEvidence(_activeBreakProfile);

        List<RenreLin.Domain.Entities.Page> targetPages;
        try
        {
            // A separate DI scope gives a short-lived AppDbContext. It is disposed when the try
            // block ends, before the long-running analysis starts.
            using var extractionScope = _scopeFactory.CreateScope();
            var extractionDb = extractionScope.ServiceProvider.GetRequiredService<AppDbContext>();

            // documentIds stays an IQueryable, so Contains becomes a subquery inside one SQL
            // statement instead of loading the ids first.
            var documentIds = extractionDb.Documents
                .Where(d => d.BatchId == batchId && !d.IsArchivedByResplit)
                .Select(d => d.Id);
            var query = extractionDb.Pages
                .Where(p => documentIds.Contains(p.DocumentId));

            query = isCurrentBreakProfile
                ? query.Where(p => p.RawPageId == null || !extractionDb.RawPages.Any(r => r.Id == p.RawPageId && r.BarcodeScanPerformed))
                : query.Where(p => p.RawPageId == null);

            targetPages = await query.ToListAsync(ct);
        }
        catch (Exception)
        {
            // Any failure ends the method quietly with no split, including cancellation during
            // ToListAsync.
            return;
        }

        if (targetPages.Count == 0)
        {
            return;
        }

        StatusText = LocalizationService.Instance.Format("BpI.T044", targetPages.Count);

        await AnalyzeAndSplitImportedPagesAsync(targetPages, ct, false);
    }

    /// <summary>
    /// Returns a map from source document id to the generated .docx path. Per-page mode adds no
    /// entries, so it returns an empty dictionary.
    /// </summary>
    private async Task<Dictionary<Guid, string>> ExportPagesForDocumentsAsync(
        string exportPath,
        string cleanFileName,
        List<(string Page, OcrResult? Result, int UiIndex)> pageOcrResults,
        List<RenreLin.Domain.Entities.Page> targetPages)
    {
        var finalExportPaths = new Dictionary<Guid, string>();

        if (SelectedExportPackagingMode == ExportPackagingMode.MergedSingleFile)
        {
            var outputPath = Path.Combine(exportPath, $"{cleanFileName}.docx");
            StatusText = LocalizationService.Instance["export.S011"];

            var allPages = new List<(string fileName, OcrResult? ocrResult, string ocrText, int imageIndex)>();
            for (int i = 0; i < pageOcrResults.Count; i++)
            {
                var (page, ocrResult, uiIndex) = pageOcrResults[i];
                var fullText = ocrResult?.FullText;
                if (string.IsNullOrEmpty(fullText))
                {
                    // Missing or empty OCR text falls back to the stored text for the page at the
                    // same index. This only works while both lists stay aligned.
                    fullText = await _searchService.GetPageOcrTextAsync(targetPages[i].Id);
                }
                allPages.Add((page, ocrResult, fullText, uiIndex));
            }

            StatusText = LocalizationService.Instance["export.S005"];
            var singleWordOutputPath = await _wordGenerator.GenerateDocxFromPdfWorkflowAsync(allPages, outputPath, cleanFileName);
            var sourceDocumentIds = targetPages.Select(p => p.DocumentId).Distinct().ToList();
            // The merged file is recorded only when every page comes from a single document and
            // the generator returned a non-blank path. Pages from two documents leave the
            // dictionary empty.
            if (sourceDocumentIds.Count == 1 && !string.IsNullOrWhiteSpace(singleWordOutputPath))
            {
                finalExportPaths[sourceDocumentIds[0]] = singleWordOutputPath;
            }
        }
        else if (SelectedExportPackagingMode == ExportPackagingMode.PerDocument)
        {
            // Each group carries its pages and OCR rows. The loop below reads ocrRowsInDocument up
            // to pagesInDocument.Count, so both lists must have the same length.
            var documentGroups = await GroupPagesByDocumentForExportAsync(targetPages, pageOcrResults);

            for (int groupIndex = 0; groupIndex < documentGroups.Count; groupIndex++)
            {
                var (document, documentFileName, pagesInDocument, ocrRowsInDocument) = documentGroups[groupIndex];
                // Progress is 1-based, so the first of three groups reports 1 and 3.
                StatusText = LocalizationService.Instance.Format("sexpI.T010", groupIndex + 1, documentGroups.Count);

                var outputPath = Path.Combine(exportPath, $"{documentFileName}.docx");
                var allPages = new List<(string fileName, OcrResult? ocrResult, string ocrText, int imageIndex)>();
                for (int i = 0; i < pagesInDocument.Count; i++)
                {
                    var (page, ocrResult, uiIndex) = ocrRowsInDocument[i];
                    var fullText = ocrResult?.FullText;
                    if (string.IsNullOrEmpty(fullText))
                    {
                        fullText = await _searchService.GetPageOcrTextAsync(pagesInDocument[i].Id);
                    }
                    allPages.Add((page, ocrResult, fullText, uiIndex));
                }

                var groupedWordOutputPath = await _wordGenerator.GenerateDocxFromPdfWorkflowAsync(allPages, outputPath, documentFileName);
                // When the group has no document, the id falls back to the first page's
                // DocumentId. If there is no document and no pages, the result is Guid.Empty and
                // nothing is recorded.
                var documentId = document?.Id ?? pagesInDocument.FirstOrDefault()?.DocumentId ?? Guid.Empty;
                if (documentId != Guid.Empty && !string.IsNullOrWhiteSpace(groupedWordOutputPath))
                {
                    finalExportPaths[documentId] = groupedWordOutputPath;
                }
            }
        }
        else
        {
            for (int i = 0; i < targetPages.Count; i++)
            {
                var page = targetPages[i];
                StatusText = LocalizationService.Instance.Format("sexpI.T010", i + 1, targetPages.Count);

                // The file name comes from the page, its index and the total count.
                var fileName = ResolvePageFileName(page, i, targetPages.Count);
                var outputPath = Path.Combine(exportPath, $"{fileName}.docx");

                var (pageImage, ocrResult, uiIndex) = pageOcrResults[i];
                var fullText = ocrResult?.FullText;
                if (string.IsNullOrEmpty(fullText))
                {
                    fullText = await _searchService.GetPageOcrTextAsync(page.Id);
                }
                var singlePage = new List<(string fileName, OcrResult? ocrResult, string ocrText, int imageIndex)>
                {
                    (pageImage, ocrResult, fullText, uiIndex)
                };

                // The returned path is discarded, which is why per-page exports add nothing to the
                // result.
                await _wordGenerator.GenerateDocxFromPdfWorkflowAsync(singlePage, outputPath, fileName);
            }
        }

        return finalExportPaths;
    }
}
