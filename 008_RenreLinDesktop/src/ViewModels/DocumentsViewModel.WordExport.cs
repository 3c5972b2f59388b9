/*
 * Exports the chosen documents to Word .docx files in a folder the user picks, one file per
 * document named after its code. Each document is first built from its page images, taken in
 * page-number order with any stored OCR text attached. If that produces no non-empty file, the
 * newest version's PDF is converted instead. An error on one document is logged and the loop moves
 * on, so the final status reports successes out of the total attempted.
 */
using System.Diagnostics;
using System.IO;
using System.Linq.Expressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using RenreLin.Application.Services;
using RenreLin.Domain.Common;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;
using RenreLin.License;
using RenreLin.Ocr.Abstractions;
using RenreLin.Persistence.Repositories;
using RenreLin.Shared;

namespace RenreLin.ViewModels;

public partial class DocumentsViewModel : ObservableObject, IDisposable
{
    private async Task ExportBatchToWordAsync()
    {
        // The licence check runs before anything else, so nothing is shown or written when the
        // feature is locked.
        if (!_licenseManager.IsFeatureAllowed("ExportData"))
        {
            System.Windows.MessageBox.Show(_licenseManager.GetFeatureLockReason("ExportData"),
                LocalizationService.Instance["Dv.S052"],
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        // Checked rows take precedence, and the current selection is used alone only when nothing
        // is checked. For example, two checked rows plus a different selected row export just the
        // two checked ones.
        var docsToConvert = Documents.Where(d => d.IsSelected).ToList();
        if (docsToConvert.Count == 0 && SelectedDocument != null)
        {
            docsToConvert.Add(SelectedDocument);
        }

        if (docsToConvert.Count == 0)
        {
            System.Windows.MessageBox.Show(LocalizationService.Instance["Dv.S075"], LocalizationService.Instance["Dv.S052"], System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }

        // Both conversion paths need the generator, so there is no point asking for a folder
        // without it.
        if (_wordGenerator == null)
        {
            System.Windows.MessageBox.Show(LocalizationService.Instance["Dv.S018"],
                LocalizationService.Instance["Dv.S041"], System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            return;
        }

        var dialog = new OpenFolderDialog { Title = LocalizationService.Instance["Dv.S009"] };
        if (dialog.ShowDialog() != true) return;

        var destFolder = dialog.FolderName;
        IsConvertingToWord = true;
        StatusText = LocalizationService.Instance.Format("DvI.T082", docsToConvert.Count);

        var successCount = 0;
        var storagePath = await _settingsService.GetDefaultStoragePathAsync();

        try
        {
            foreach (var docViewModel in docsToConvert)
            {
                var doc = docViewModel.Document;
                var fileName = Path.Combine(destFolder, $"{docViewModel.DocumentCode}.docx");

                try
                {
                    var converted = false;
                    var pages = await _pageRepository.GetByDocumentIdAsync(doc.Id);
                    if (pages != null && pages.Count > 0)
                    {
                        var imagePages = new List<(string path, OcrResult? ocr, string? preOcrText, int rotation)>();
                        foreach (var p in pages.OrderBy(x => x.PageNumber))
                        {
                            // The processed image is preferred over the original. A relative path
                            // is resolved against the storage root, and if that file is missing
                            // the stored path is used unchanged, relative to the working
                            // directory.
                            var sourcePath = !string.IsNullOrEmpty(p.ProcessedFilePath) ? p.ProcessedFilePath : p.OriginalFilePath;
                            var pagePath = Path.IsPathRooted(sourcePath) ? sourcePath! : Path.Combine(storagePath, sourcePath!);
                            if (!File.Exists(pagePath))
                                pagePath = sourcePath!;

                            string? sharedOcrText = null;
                            // A failed OCR lookup is swallowed so the page is still exported, just
                            // without text.
                            try
                            {
                                sharedOcrText = await _searchService.GetPageOcrTextAsync(p.Id);
                            }
                            catch { /* ignore */ }

                            OcrResult? ocr = null;
                            // An OcrResult is built only for non-empty text; otherwise the page
                            // carries a null result.
                            if (!string.IsNullOrEmpty(sharedOcrText))
                            {
                                ocr = new OcrResult { Success = true, FullText = sharedOcrText };
                            }

                            imagePages.Add((pagePath, ocr, sharedOcrText, p.Rotation));
                        }

                        if (imagePages.Count > 0)
                        {
                            await _wordGenerator.GenerateDocxFromPdfWorkflowAsync(imagePages, fileName, doc.Title ?? doc.Code, includeOriginalImages: false);
                            // Success is judged by the output file existing with a non-zero
                            // length, not by anything the generator returns.
                            converted = File.Exists(fileName) && new FileInfo(fileName).Length > 0;
                        }
                    }

                    if (!converted)
                    {
                        // Only the highest VersionNumber is used, and Include loads its Files so
                        // the PDF lookup below has data.
                        var version = await _context.DocumentVersions
                            .Include(v => v.Files)
                            .Where(v => v.DocumentId == doc.Id)
                            .OrderByDescending(v => v.VersionNumber)
                            .FirstOrDefaultAsync();

                        var pdfFile = version?.Files.FirstOrDefault(f => f.FileType == "PDF");
                        // A document with no PDF, or a missing PDF file, is skipped silently and
                        // is not counted as a success.
                        if (pdfFile == null) continue;

                        var pdfPath = Path.Combine(storagePath, pdfFile.FilePath);
                        if (!File.Exists(pdfPath)) continue;

                        await _wordGenerator.ConvertPdfFileToDocxAsync(pdfPath, fileName);
                        converted = File.Exists(fileName) && new FileInfo(fileName).Length > 0;
                    }

                    if (converted) successCount++;
                }
                catch (Exception ex)
                {
                    // Per-document failures are only logged, so one bad document does not stop the
                    // rest.
                    ExceptionDiagnostics.Log("Chuyển đổi Word " + docViewModel.DocumentCode, ex);
                }
            }

            StatusText = LocalizationService.Instance.Format("DvI.T083", successCount, docsToConvert.Count);
            if (successCount > 0)
            {
                // The destination folder is opened in the shell only when at least one file was
                // produced, and a failure to open it is ignored.
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = destFolder, UseShellExecute = true }); } catch { /* ignore */ }
            }
        }
        catch (Exception ex)
        {
            // This handler catches errors raised outside the per-document handler, such as while
            // formatting the final status.
            ExceptionDiagnostics.Log("Chuyển đổi hàng loạt sang Word", ex);
            System.Windows.MessageBox.Show(LocalizationService.Instance.Format("DvI.T084", ExceptionDiagnostics.GetInnermostMessage(ex)), LocalizationService.Instance["Dv.S038"], System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
        finally
        {
            IsConvertingToWord = false;
        }
    }
}
