/*
 * Exports the selected project's scanned pages for the selected batch. It first checks the license
 * feature that matches the chosen format, then resolves the target pages and an output folder.
 * Next it builds, in page order, an image path, OCR result and rotation for each page. That list
 * feeds one format-specific writer, optional OCR text files and metadata. When publishing to the
 * repository is on, each document's file is reused or regenerated and published as a version, and
 * document and batch statuses are updated. IsExporting brackets the run, and StatusText reports
 * progress, cancellation and failure.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Wpf.Ui.Controls;
using RenreLin.Application;
using RenreLin.Application.Services;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;
using RenreLin.Domain.Interfaces;
using RenreLin.Ocr.Abstractions;
using RenreLin.Pdf;

namespace RenreLin.ViewModels
{
    public partial class ScanWorkspaceViewModel : ObservableObject
    {
        [RelayCommand]
        public async Task ExecuteExportAsync()
        {
            // Needs both a project and a batch, because the export folder, file names and batch
            // status updates all read from them.
            if (SelectedProject == null || SelectedBatch == null) return;

            // Word, Excel, TIFF, JPEG, PNG and the localized image-pack label count as data
            // formats and need the ExportData feature. Everything else is treated as PDF and needs
            // ExportPdf.
            bool isDataFormat = SelectedExportDocumentFormat.Contains("Word") || SelectedExportDocumentFormat.Contains("Excel") || SelectedExportDocumentFormat.Contains("TIFF") || SelectedExportDocumentFormat.Contains(RenreLin.Application.Services.LocalizationService.Instance["export.S013"]) || SelectedExportDocumentFormat.Contains("JPEG") || SelectedExportDocumentFormat.Contains("PNG");
            string featureCode = isDataFormat ? "ExportData" : "ExportPdf";

            // When the feature is locked, the lock reason goes to StatusText and a warning box
            // before any state changes, so IsExporting is never set.
            if (!_licenseManager.IsFeatureAllowed(featureCode))
            {
                StatusText = _licenseManager.GetFeatureLockReason(featureCode);
                string formatType = isDataFormat ? RenreLin.Application.Services.LocalizationService.Instance["export.S003"] : RenreLin.Application.Services.LocalizationService.Instance["export.S004"];
                System.Windows.MessageBox.Show(StatusText, RenreLin.Application.Services.LocalizationService.Instance.Format("sexpI.T001", formatType), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            // LastExportPath is cleared up front and set again only after a full success. A failed
            // or cancelled run therefore leaves no stale folder to open.
            IsExporting = true;
            LastExportPath = null;
            StatusText = RenreLin.Application.Services.LocalizationService.Instance["export.S006"];

            // Every repository call and ThrowIfCancellationRequested in the run uses the token of
            // the linked source built from this local source. Both sources are disposed when the
            // method exits.
            using var localExportCts = new CancellationTokenSource();
            using var linkedExportCts = CreateLinkedOperationCts(localExportCts);
            var exportCt = linkedExportCts.Token;

            // Lấy danh sách trang cần export (theo phạm vi lựa chọn)
            var targetPages = ResolveTargetPagesForCurrentScope();
            // This return comes before the try block, so IsExporting has to be reset here by hand;
            // the finally block does not cover it.
            if (targetPages.Count == 0) { StatusText = RenreLin.Application.Services.LocalizationService.Instance["export.S001"]; IsExporting = false; return; }

            // Xác định thư mục xuất
            string exportPath = !string.IsNullOrWhiteSpace(CustomExportDirectory)
                ? CustomExportDirectory.Trim()
                : Path.Combine(SelectedProject.StoragePath, "exports", SelectedProject.Code, SelectedBatch.Code);

            // CreateDirectory succeeds when the folder already exists. Any failure, such as a bad
            // custom path, stops the export with the exception message and resets IsExporting by
            // hand because the try block has not started yet.
            try { Directory.CreateDirectory(exportPath); }
            catch (Exception ex) { StatusText = RenreLin.Application.Services.LocalizationService.Instance.Format("sexpI.T002", ex.Message); IsExporting = false; return; }

            try
            {
                StatusText = RenreLin.Application.Services.LocalizationService.Instance["export.S007"];

                // Chuẩn bị dữ liệu cho generator
                var docsToExtract = targetPages.Select(p => p.DocumentId).Distinct().ToList();
                // Metadata is extracted once per distinct document, not once per page. Documents
                // the repository no longer returns are skipped.
                for (int di = 0; di < docsToExtract.Count; di++)
                {
                    exportCt.ThrowIfCancellationRequested();
                    var doc = await _documentRepository.GetByIdAsync(docsToExtract[di], exportCt);
                    if (doc != null) await ExtractMetadataForDocumentAsync(doc, exportCt);
                }

                var pageOcrResults = new List<(string FilePath, OcrResult? OcrResult, int Rotation)>();
                // Only searchable PDF, PDF/A, Word, Excel and OCR text files use recognized text.
                // For image-only PDF, TIFF and image exports every page carries a null OCR result
                // and no OCR lookups run.
                bool needsOcrData = ExportOcrTextFiles || SelectedExportDocumentFormat.Contains("Searchable") || SelectedExportDocumentFormat.Contains("PDF/A") || SelectedExportDocumentFormat.Contains("Word") || SelectedExportDocumentFormat.Contains("Excel");

                // Exactly one tuple is appended per target page, in targetPages order, or the
                // method returns. Later code pairs pageOcrResults[i] with targetPages[i] by index
                // and relies on this.
                for (int i = 0; i < targetPages.Count; i++)
                {
                    exportCt.ThrowIfCancellationRequested();
                    var page = targetPages[i];
                    // Prefers the processed image when it exists on disk and falls back to the
                    // original file otherwise.
                    var imgPath = !string.IsNullOrWhiteSpace(page.ProcessedFilePath) && File.Exists(page.ProcessedFilePath) ? page.ProcessedFilePath : page.OriginalFilePath;

                    // A single missing image aborts the whole export with that page's number. The
                    // finally block still runs after this return.
                    if (string.IsNullOrWhiteSpace(imgPath) || !File.Exists(imgPath))
                    { StatusText = RenreLin.Application.Services.LocalizationService.Instance.Format("sexpI.T003", page.PageNumber); IsExporting = false; return; }

                    OcrResult? ocrResult = null;
                    if (needsOcrData)
                    {
                        // Ưu tiên dùng kết quả OCR hiện tại từ bộ nhớ đệm
                        var cachedOcr = TryGetFromOcrCache(page.Id, out var oResult);
                        
                        // A cache hit is used as is and never written back. Only results found
                        // through the slower paths below are added to the cache.
                        if (cachedOcr)
                        {
                            ocrResult = oResult;
                        }
                        else
                        {
                            // Lấy OCR từ DB và fallback qua SearchService nếu thiếu
                            ocrResult = await _ocrService.GetPageOcrResultAsync(page, exportCt);

                            // When no structured result is stored, the page's indexed plain text
                            // is turned into a synthetic OCR result so text-based formats still
                            // get content.
                            if (ocrResult == null)
                            {
                                var ocrText = await _searchService.GetPageOcrTextAsync(page.Id, exportCt);
                                if (!string.IsNullOrEmpty(ocrText))
                                {
                                    // These defaults stand in when the image cannot be read.
                                    // IdentifyAsync reads only the header, and FileShare.ReadWrite
                                    // lets another writer keep the file open.
                                    int imgWidth = 800;
                                    int imgHeight = 1100;
                                    try
                                    {
                                        using var fs = new FileStream(imgPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                                        var info = await SixLabors.ImageSharp.Image.IdentifyAsync(fs);
                                        if (info != null) { imgWidth = info.Width; imgHeight = info.Height; }
                                    }
                                    catch { }

                                    // The synthetic layout has one block covering the whole image.
                                    // Each non-empty text line becomes a line at X 20 and Y 20 +
                                    // 30 × index, with confidence 90. For example, the third line
                                    // (index 2) lands at Y 80. Words are split on single spaces,
                                    // so repeated spaces produce empty words.
                                    ocrResult = new OcrResult
                                    {
                                        Success = true,
                                        FullText = ocrText,
                                        Blocks = new List<OcrBlock>
                                        {
                                            new OcrBlock
                                            {
                                                X = 0, Y = 0, Width = imgWidth, Height = imgHeight,
                                                Lines = ocrText.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                                                    .Select((lineText, lineIdx) => new OcrLine
                                                    {
                                                        Index = lineIdx,
                                                        Text = lineText,
                                                        X = 20, Y = 20 + (lineIdx * 30), Confidence = 90.0,
                                                        Words = lineText.Split(' ', StringSplitOptions.None).Select((wordText, wordIdx) => new OcrWord { Text = wordText, Confidence = 90.0 }).ToList()
                                                    }).ToList()
                                            }
                                        }
                                    };
                                }
                            }

                            // Dynamically run OCR in real-time (e.g. for Word OCR searchability or Excel row extraction) if still missing and not cached
                            if (ocrResult == null && (SelectedExportDocumentFormat.Contains("Word") || SelectedExportDocumentFormat.Contains("Excel")))
                            {
                                // Live recognition runs only for Word or Excel exports and only
                                // with the OcrBasic feature. Without it the page continues with a
                                // null OCR result.
                                if (_licenseManager.IsFeatureAllowed("OcrBasic"))
                                {
                                    StatusText = LocalizationService.Instance.Format("sexpI.T004", i + 1, targetPages.Count);
                                    try
                                    {
                                        exportCt.ThrowIfCancellationRequested();
                                        var ocrProfile = GetOcrProfileForSelectedScanProfile();
                                        var ocrDoc = await _documentRepository.GetByIdAsync(page.DocumentId, exportCt);
                                        var dynamicOcr = await _ocrService.RecognizePageAsync(
                                            page,
                                            ocrProfile,
                                            SelectedProject.Code,
                                            ocrDoc?.Code ?? "",
                                            exportCt);
                                        // Only a successful recognition is kept. Cancellation is
                                        // rethrown to end the export, while any other error is
                                        // logged and the page goes on without OCR.
                                        if (dynamicOcr != null && dynamicOcr.Success) ocrResult = dynamicOcr;
                                    }
                                    catch (OperationCanceledException) { throw; }
                                    catch (Exception ex) { Debug.WriteLine($"[Export] Dynamic OCR skip page {page.PageNumber}: {ex.Message}"); }
                                }
                            }
                            
                            // Stored, synthetic and live results are all cached, so a later export
                            // of the same page skips these lookups.
                            if (ocrResult != null)
                            {
                                AddToOcrCache(page.Id, ocrResult);
                            }
                        }
                    }

                    pageOcrResults.Add((imgPath, ocrResult, page.Rotation));
                    // Releases the local reference; the result stays reachable through
                    // pageOcrResults.
                    ocrResult = null; // Free up per-loop memory
                }

                // Xác định tên file xuất merged
                string cleanFileName = string.Join("_", ExportMergedFileName.Split(Path.GetInvalidFileNameChars()));
                if (string.IsNullOrWhiteSpace(cleanFileName))
                    cleanFileName = $"Export_{SelectedBatch.Code}_{DateTime.UtcNow:yyyyMMdd_HHmmss}_{Guid.NewGuid().ToString("N")[..6]}";

                // Thực hiện xuất tài liệu theo định dạng (PDF, DOCX, XLSX, TIFF, Image)
                string format = SelectedExportDocumentFormat;
                exportCt.ThrowIfCancellationRequested();
                var exportedWordPathsByDocId = new Dictionary<Guid, string>();
                // The first matching branch wins, in the order Word, Excel, TIFF, localized image
                // pack, then PDF as the catch-all. Only the Word writer returns paths, keyed by
                // document id, for reuse when publishing.
                if (format.Contains("Word"))
                {
                    exportedWordPathsByDocId = await ExportAsWordAsync(
                        pageOcrResults,
                        targetPages,
                        exportPath,
                        cleanFileName);
                }
                else if (format.Contains("Excel"))
                {
                    await ExportAsExcelAsync(pageOcrResults, targetPages, exportPath, cleanFileName);
                }
                else if (format.Contains("TIFF"))
                {
                    await ExportAsTiffAsync(pageOcrResults, targetPages, exportPath, cleanFileName);
                }
                else if (format.Contains(RenreLin.Application.Services.LocalizationService.Instance["export.S013"]))
                {
                    // Any image-pack format that does not mention PNG is written as JPEG.
                    string imgFormat = format.Contains("PNG") ? "png" : "jpeg";
                    await ExportAsSingleImagesAsync(pageOcrResults, targetPages, exportPath, imgFormat);
                }
                else
                {
                    // Xuất PDF (PDF Searchable, Image-only PDF, PDF/A)
                    await ExportAsPdfAsync(pageOcrResults, targetPages, exportPath, cleanFileName);
                }

                if (ExportOcrTextFiles)
                {
                    exportCt.ThrowIfCancellationRequested();
                    await ExportOcrTextFilesAsync(pageOcrResults, targetPages, exportPath, cleanFileName, exportCt);
                }
                // An Excel or CSV metadata format without the ExportData feature is skipped
                // silently. Other metadata formats are always written.
                if (SelectedExportMetadataFormat != "None")
                {
                    if ((SelectedExportMetadataFormat.Contains("Excel", StringComparison.OrdinalIgnoreCase) ||
                        SelectedExportMetadataFormat.Contains("CSV", StringComparison.OrdinalIgnoreCase)) &&
                        !_licenseManager.IsFeatureAllowed("ExportData"))
                    {
                        // Pro-gate: Không export Excel/CSV metadata nếu không có bản quyền ExportData
                    }
                    else
                    {
                        exportCt.ThrowIfCancellationRequested();
                        await SaveMetadataAsync(
                            targetPages,
                            exportPath,
                            cleanFileName,
                            SelectedExportMetadataFormat,
                            exportCt);
                    }
                }

                int publishedDocCount = 0;
                int latestVersionNum = 1;
                // Deleted pages are excluded here, so a document whose target pages are all
                // deleted is neither published nor marked Published.
                var targetDocIds = targetPages.Where(p => !p.IsDeleted).Select(p => p.DocumentId).Distinct().ToList();

                // Nạp sẵn Page → (FilePath, OCR, Rotation) để không truy vấn OCR nặng nhiều lần trong vòng lặp xuất bản
                var pageOcrMap = new Dictionary<Guid, (string FilePath, OcrResult? OcrResult, int Rotation)>();
                // The index pairing is valid because the OCR loop appended one tuple per target
                // page in the same order. The bound on both counts keeps the lookup inside either
                // list.
                for (int mi = 0; mi < targetPages.Count && mi < pageOcrResults.Count; mi++)
                {
                    pageOcrMap[targetPages[mi].Id] = pageOcrResults[mi];
                }

                if (PublishToRepository)
                {
                    try
                    {
                        var targetDocIdSet = targetDocIds.ToHashSet();
                        // RepositoryService is resolved from a fresh DI scope that lasts for the
                        // whole publishing pass and is disposed at the end of the try block.
                        using var scope = _scopeFactory.CreateScope();
                        var repoService = scope.ServiceProvider.GetRequiredService<RepositoryService>();
                        // The set is case-insensitive, so per-document names that differ only in
                        // letter case are still made unique.
                        var usedDocNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                    for (int i = 0; i < targetDocIds.Count; i++)
                    {
                        exportCt.ThrowIfCancellationRequested();
                        var docId = targetDocIds[i];
                        var doc = await _documentRepository.GetByIdAsync(docId, exportCt);
                        if (doc == null) continue;

                        var docPages = targetPages.Where(p => p.DocumentId == docId && !p.IsDeleted).OrderBy(p => p.PageNumber).ToList();
                        if (docPages.Count == 0) continue;

                        string docBaseName;
                        // Per-document packaging uses resolved, de-duplicated names. Merged
                        // packaging uses the user's file name when only one document is published.
                        // Otherwise it uses the document code, or "Doc_" plus six hex digits of
                        // the id when the code is blank, with invalid characters replaced.
                        if (SelectedExportPackagingMode == ExportPackagingMode.PerDocument)
                        {
                            docBaseName = EnsureUniqueFileName(ResolveDocumentFileName(doc, i), usedDocNames);
                        }
                        else
                        {
                            if (targetDocIds.Count == 1)
                            {
                                // Khớp chính xác tên file người dùng nhập khi xuất Merged 1 tài liệu
                                docBaseName = cleanFileName;
                            }
                            else
                            {
                                string rawName = string.IsNullOrWhiteSpace(doc.Code) ? "Doc_" + docId.ToString("N")[..6] : doc.Code;
                                docBaseName = string.Join("_", rawName.Split(Path.GetInvalidFileNameChars()));
                            }
                        }

                        var docExportedFiles = new List<(string fileName, string filePath, string format)>();
                        bool isImgPackMerged = format.Contains(RenreLin.Application.Services.LocalizationService.Instance["export.S013"]);
                        // The extension and the format label follow the same precedence as the
                        // export dispatch. Image-pack formats fall through to ".pdf" and "PDF"
                        // here.
                        string exportExt = format.Contains("Word") ? ".docx" : (format.Contains("Excel") ? ".xlsx" : (format.Contains("TIFF") ? ".tiff" : ".pdf"));
                        string exportFmt = format.Contains("Word") ? "Word" : (format.Contains("Excel") ? "Excel" : (format.Contains("TIFF") ? "TIFF" : "PDF"));
                        // A Word file recorded for this document by the main export is preferred
                        // when it still exists. Otherwise the expected path is derived from the
                        // base name.
                        string savedPath = (exportedWordPathsByDocId.TryGetValue(docId, out var savedWordPath) && File.Exists(savedWordPath))
                            ? savedWordPath
                            : Path.Combine(exportPath, docBaseName + exportExt);

                        // The file written by the main export is reused only when it belongs to
                        // this document alone: a single document exported as one merged file, or
                        // per-document packaging. Image packs and multi-document merges always
                        // regenerate a file for each document.
                        bool reuseExportedFile = !isImgPackMerged
                            && ((targetDocIds.Count == 1 && ExportMergedAsSingleFile) || SelectedExportPackagingMode == ExportPackagingMode.PerDocument)
                            && File.Exists(savedPath);

                        if (reuseExportedFile)
                        {
                            docExportedFiles.Add((Path.GetFileName(savedPath), savedPath, exportFmt));
                        }
                        else
                        {
                            // Sinh lại file riêng cho từng tài liệu dựa trên các trang của tài liệu đó
                            var docOcrTuples = docPages.Select(p => 
                                pageOcrMap.TryGetValue(p.Id, out var oMatch) ? oMatch : 
                                ((!string.IsNullOrWhiteSpace(p.ProcessedFilePath) && File.Exists(p.ProcessedFilePath) ? p.ProcessedFilePath : p.OriginalFilePath), null, p.Rotation)
                            ).ToList();

                            if (format.Contains("Word"))
                            {
                                string docxPath = Path.Combine(exportPath, docBaseName + ".docx");
                                var wordPages = docOcrTuples.Select((t, idx) => (t.FilePath, t.OcrResult, (string?)t.OcrResult?.FullText, t.Rotation)).ToList();
                                var docxPathSaved = await _wordGenerator.GenerateDocxFromPdfWorkflowAsync(
                                    wordPages,
                                    docxPath,
                                    docBaseName,
                                    false,
                                    default);
                                if (File.Exists(docxPathSaved))
                                {
                                    docExportedFiles.Add((Path.GetFileName(docxPathSaved), docxPathSaved, "Word"));
                                }
                            }
                            else if (format.Contains("Excel"))
                            {
                                string xlsxPath = Path.Combine(exportPath, docBaseName + ".xlsx");
                                // Index idx into docOcrTuples matches p because both lists come
                                // from docPages in the same order.
                                var excelPages = docPages.Select((p, idx) => (p.PageNumber, docOcrTuples[idx].OcrResult, (string?)docOcrTuples[idx].OcrResult?.FullText)).ToList();
                                await Task.Run(() => _excelDocumentGenerator.GenerateOcrExcel(excelPages, xlsxPath, docBaseName), exportCt);
                                if (File.Exists(xlsxPath)) docExportedFiles.Add((docBaseName + ".xlsx", xlsxPath, "Excel"));
                            }
                            else if (format.Contains("TIFF"))
                            {
                                string tiffPath = Path.Combine(exportPath, docBaseName + ".tiff");
                                var tiffPages = docOcrTuples.Select(t => (t.FilePath, t.Rotation)).ToList();
                                await Task.Run(() => _tiffGenerator.GenerateMultiPageTiff(tiffPages, tiffPath), exportCt);
                                if (File.Exists(tiffPath)) docExportedFiles.Add((docBaseName + ".tiff", tiffPath, "TIFF"));
                            }
                            else
                            {
                                // Sinh PDF riêng cho repository
                                string pdfPath = Path.Combine(exportPath, docBaseName + ".pdf");
                                // The PDF variant is chosen again from the selected format: PDF/A
                                // first, then searchable, then image-only, which drops OCR and
                                // passes only paths and rotations.
                                await Task.Run(() =>
                                {
                                    if (SelectedExportDocumentFormat.Contains("PDF/A"))
                                        _pdfGenerator.GeneratePdfA1b(docOcrTuples, pdfPath, docBaseName, null);
                                    else if (SelectedExportDocumentFormat.Contains("Searchable"))
                                        _pdfGenerator.GenerateSearchablePdf(docOcrTuples, pdfPath);
                                    else
                                        _pdfGenerator.GenerateImagePdf(docOcrTuples.Select(t => (t.FilePath, t.Rotation)).ToList(), pdfPath);
                                }, exportCt);
                                // Each generator's output is attached only if the file exists on
                                // disk, so a document can be published with an empty file list.
                                if (File.Exists(pdfPath)) docExportedFiles.Add((docBaseName + ".pdf", pdfPath, "PDF"));
                            }
                        }

                        var version = await repoService.PublishExportedDocumentAsync(
                            docId,
                            docExportedFiles,
                            LocalizationService.Instance.Format("sexpI.T005", format),
                            Environment.UserName,
                            exportCt);

                        // Only the last published version number is kept. It is shown in the
                        // status only when exactly one document was published.
                        latestVersionNum = version.VersionNumber;
                        publishedDocCount++;
                    }

                    // Đồng bộ PageCount (số trang chưa xóa) và RepositoryStatus → Đã phát hành
                    foreach (var d in Documents)
                    {
                        var doc = d.Document;
                        // Every loaded document has PageCount recalculated from its non-deleted
                        // pages, but only the published ones change status and refresh their view.
                        var actualCount = d.Pages.Count(p => !p.IsDeleted);
                        doc.PageCount = actualCount;
                        if (targetDocIdSet.Contains(doc.Id))
                        {
                            doc.RepositoryStatus = RepositoryStatus.Published;
                            d.RefreshDocument();
                        }
                    }
                    if (SelectedBatch != null)
                    {
                            SelectedBatch.ExportStatus = BatchStatus.Exported;
                            SelectedBatch.ActualPages = Pages.Count(p => !p.IsDeleted);
                            // The status is only raised to Exported and never lowered. This relies
                            // on the numeric order of BatchStatus values.
                            if (SelectedBatch.Status < BatchStatus.Exported)
                                SelectedBatch.Status = BatchStatus.Exported;
                            await _batchService.UpdateBatchAsync(SelectedBatch);
                        }
                    }
                    catch (Exception ex)
                    {
                        RenreLin.Shared.ExceptionDiagnostics.Log(
                            "Xuất bản - đồng bộ Kho tài liệu",
                            ex,
                            $"batch={SelectedBatch?.Code ?? "?"}; format={SelectedExportDocumentFormat}");
                        // Any publishing failure is logged with batch and format context, then
                        // rethrown so the outer handler reports it and skips the success message.
                        throw;
                    }
                }
                else if (SelectedBatch != null)
                {
                    // Without publishing, the batch is still marked exported, with the same status
                    // rules as the publishing path.
                    SelectedBatch.ExportStatus = BatchStatus.Exported;
                    SelectedBatch.ActualPages = Pages.Count(p => !p.IsDeleted);
                    if (SelectedBatch.Status < BatchStatus.Exported)
                        SelectedBatch.Status = BatchStatus.Exported;
                    await _batchService.UpdateBatchAsync(SelectedBatch);
                }
                LastExportPath = exportPath;
                // The status message shows the extension label without its leading dot, in upper
                // case.
                string ext = ExportFileExtensionLabel.TrimStart('.').ToUpperInvariant();
                if (!PublishToRepository)
                {
                    StatusText = RenreLin.Application.Services.LocalizationService.Instance.Format(
                        "ExportConfig.ExportSuccessFilesOnlyFormat",
                        targetPages.Count, ext, exportPath);
                }
                else
                {
                    // With publishing, a single document shows its version number, and several
                    // documents show the document and page counts.
                    StatusText = publishedDocCount == 1
                        ? RenreLin.Application.Services.LocalizationService.Instance.Format("sexpI.T006", latestVersionNum, ext)
                        : RenreLin.Application.Services.LocalizationService.Instance.Format("sexpI.T007", publishedDocCount, targetPages.Count, ext);
                }

                // Tự mở thư mục nếu bật
                if (AutoOpenExportFolder) OpenExportFolder();
            }
            catch (OperationCanceledException)
            {
                // Cancellation from any await or token check lands here with its own localized
                // status and no diagnostics log.
                StatusText = RenreLin.Application.Services.LocalizationService.Instance["export.S012"];
            }
            catch (Exception ex)
            {
                // Other failures are logged with batch, project and format context, and the status
                // shows the exception message.
                RenreLin.Shared.ExceptionDiagnostics.Log(
                    "Xuất bản Scan & OCR",
                    ex,
                    $"batch={SelectedBatch?.Code ?? "?"}; project={SelectedProject?.Code ?? "?"}; format={SelectedExportDocumentFormat}");
                StatusText = RenreLin.Application.Services.LocalizationService.Instance.Format("sexpI.T008", ex.Message);
            }
            finally
            {
                // Runs on every path inside the try block, including the early return for a
                // missing page image and both catch handlers.
                IsExporting = false;
            }
        }
    }
}
