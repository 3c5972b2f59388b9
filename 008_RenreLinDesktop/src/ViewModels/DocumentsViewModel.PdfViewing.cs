/*
 * Opens stored version files, the selected PDF or its folder in the system's default handlers,
 * converts the selected PDF into a Word document, refreshes language-dependent text, and detaches
 * event handlers on disposal. Each command checks a license feature first, then validates the
 * path, and only then launches a process or writes a file, reporting failures through message
 * boxes. ConvertCurrentPdfToWordAsync prefers rebuilding the Word file from the document's stored
 * page images and OCR text, and falls back to converting the PDF directly. OnLanguageChanged
 * re-raises change notifications and rewrites the "All" placeholder items so bound controls show
 * the new language. Dispose removes the handlers subscribed to the OCR queue service and the
 * localization service.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Collections.Generic;
using RenreLin.Application.Services;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using RenreLin.Ocr.Tesseract;
using RenreLin.License;
using WpfApplication = System.Windows.Application;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using RenreLin.Ocr.Abstractions;
using RenreLin.Shared;

namespace RenreLin.ViewModels
{
    public partial class DocumentsViewModel : ObservableObject, IDisposable
    {

        [RelayCommand]
        private async Task PreviewVersionFileAsync(object parameter)
        {
            // Any other parameter type, including null, makes the command do nothing.
            if (parameter is not DocumentVersionFile file) return;

            // FileName is preferred over FilePath for the extension, and an empty string keeps ext
            // non-null, so the Equals calls below cannot throw.
            var ext = Path.GetExtension(file.FileName ?? file.FilePath ?? string.Empty);
            // A file counts as PDF by either its FileType label or its extension, so a mislabelled
            // ".pdf" still falls under the PDF license check.
            var isPdf = string.Equals(file.FileType, "PDF", StringComparison.OrdinalIgnoreCase)
                || string.Equals(ext, ".pdf", StringComparison.OrdinalIgnoreCase);
            // A file that matches neither group skips both license checks and goes straight to the
            // path validation.
            var isData = string.Equals(file.FileType, "Word", StringComparison.OrdinalIgnoreCase)
                || string.Equals(file.FileType, "Excel", StringComparison.OrdinalIgnoreCase)
                || string.Equals(file.FileType, "Metadata", StringComparison.OrdinalIgnoreCase)
                || ext.Equals(".docx", StringComparison.OrdinalIgnoreCase)
                || ext.Equals(".doc", StringComparison.OrdinalIgnoreCase)
                || ext.Equals(".xlsx", StringComparison.OrdinalIgnoreCase)
                || ext.Equals(".xls", StringComparison.OrdinalIgnoreCase)
                || ext.Equals(".json", StringComparison.OrdinalIgnoreCase)
                || ext.Equals(".csv", StringComparison.OrdinalIgnoreCase);

            // A locked feature stores the lock reason in StatusText as well as showing it, so the
            // reason stays visible after the dialog closes.
            if (isPdf && !_licenseManager.IsFeatureAllowed("ExportPdf"))
            {
                StatusText = _licenseManager.GetFeatureLockReason("ExportPdf");
                MessageBox.Show(StatusText, LocalizationService.Instance["Dv.S012"], MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (isData && !_licenseManager.IsFeatureAllowed("ExportData"))
            {
                StatusText = _licenseManager.GetFeatureLockReason("ExportData");
                MessageBox.Show(StatusText, LocalizationService.Instance["Dv.S012"], MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                var storagePath = await _settingsService.GetDefaultStoragePathAsync();
                // If FilePath is rooted, Path.Combine returns it unchanged, so the prefix test
                // below is what ties the result to the storage root. A null FilePath makes
                // Path.Combine throw, which lands in the catch block.
                var filePath = Path.GetFullPath(Path.Combine(storagePath, file.FilePath));
                // The trailing separator stops a sibling folder from passing the prefix test: with
                // root C:\store, the path C:\storeX\a.pdf does not start with C:\store\.
                var basePath = Path.GetFullPath(storagePath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                // Because GetFullPath resolves ".." segments first, a FilePath such as
                // ..\other\a.pdf resolves outside the root and fails this test.
                var isSafePath = filePath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
                var isSafeExt = SafeExternalDocumentExtensions.Contains(Path.GetExtension(filePath));
                // All three failures (outside the root, extension not listed, missing file) show
                // the same message, so the user cannot tell which one failed.
                if (!isSafePath || !isSafeExt || !File.Exists(filePath))
                {
                    MessageBox.Show(LocalizationService.Instance["Dv.S067"], LocalizationService.Instance["Dv.S013"], MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // UseShellExecute hands the file to whichever application the operating system
                // associates with its extension.
                Process.Start(new ProcessStartInfo
                {
                    FileName = filePath,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(LocalizationService.Instance.Format("DvI.T077", ex.Message), LocalizationService.Instance["Dv.S052"], MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        [RelayCommand]
        private void OpenPdfFolder()
        {
            // Opening the folder is gated by the ExportPdf feature, not by a separate one.
            if (!_licenseManager.IsFeatureAllowed("ExportPdf"))
            {
                StatusText = _licenseManager.GetFeatureLockReason("ExportPdf");
                MessageBox.Show(StatusText, LocalizationService.Instance["Dv.S012"], MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // SelectedPdfPath is not checked against the storage root here, only for emptiness, a
            // listed extension and existence.
            if (string.IsNullOrEmpty(SelectedPdfPath) || !SafeExternalDocumentExtensions.Contains(Path.GetExtension(SelectedPdfPath)) || !File.Exists(SelectedPdfPath))
            {
                MessageBox.Show(LocalizationService.Instance["Dv.S027"], LocalizationService.Instance["Dv.S013"], MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // GetDirectoryName returns null for a root path, and Directory.Exists(null) is
                // false, so that case ends silently without a message.
                var dir = Path.GetDirectoryName(SelectedPdfPath);
                if (Directory.Exists(dir))
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = dir,
                        UseShellExecute = true
                    });
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(LocalizationService.Instance.Format("DvI.T078", ex.Message), LocalizationService.Instance["Dv.S052"], MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        [RelayCommand]
        private void OpenCurrentPdfInExternalViewer()
        {
            if (!_licenseManager.IsFeatureAllowed("ExportPdf"))
            {
                StatusText = _licenseManager.GetFeatureLockReason("ExportPdf");
                MessageBox.Show(StatusText, LocalizationService.Instance["Dv.S012"], MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (string.IsNullOrEmpty(SelectedPdfPath) || !SafeExternalDocumentExtensions.Contains(Path.GetExtension(SelectedPdfPath)) || !File.Exists(SelectedPdfPath))
            {
                MessageBox.Show(LocalizationService.Instance["Dv.S027"], LocalizationService.Instance["Dv.S013"], MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = SelectedPdfPath,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(LocalizationService.Instance.Format("DvI.T079", ex.Message), LocalizationService.Instance["Dv.S052"], MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        [RelayCommand]
        private async Task ConvertCurrentPdfToWordAsync()
        {
            // Word conversion is gated by ExportData, not ExportPdf. Unlike the other commands, it
            // shows the lock reason without writing it to StatusText.
            if (!_licenseManager.IsFeatureAllowed("ExportData"))
            {
                MessageBox.Show(_licenseManager.GetFeatureLockReason("ExportData"), LocalizationService.Instance["Dv.S052"], MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The extension list is not checked here, because the path is only read by the
            // converter and is never handed to the shell.
            if (string.IsNullOrEmpty(SelectedPdfPath) || !File.Exists(SelectedPdfPath))
            {
                MessageBox.Show(LocalizationService.Instance["Dv.S028"], LocalizationService.Instance["Dv.S052"], MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (_wordGenerator == null)
            {
                MessageBox.Show(LocalizationService.Instance["Dv.S018"], LocalizationService.Instance["Dv.S041"], MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            var defaultName = Path.GetFileNameWithoutExtension(SelectedPdfPath) + ".docx";
            var saveFileDialog = new SaveFileDialog
            {
                FileName = defaultName,
                Filter = "Microsoft Word Document (*.docx)|*.docx",
                Title = LocalizationService.Instance["Dv.S036"]
            };

            // Cancelling the dialog leaves IsConvertingToWord and StatusText untouched.
            if (saveFileDialog.ShowDialog() == true)
            {
                var savePath = saveFileDialog.FileName;

                // The busy flag is set only after a target is chosen, and the finally block clears
                // it on every outcome.
                IsConvertingToWord = true;
                StatusText = LocalizationService.Instance["Dv.S086"];

                try
                {
                    // The flag records whether the page-based export produced a usable file, and
                    // it decides whether the direct PDF conversion runs.
                    var converted = false;
                    if (SelectedDocument != null)
                    {
                        var doc = SelectedDocument.Document;
                        // Pages from the repository win. When it returns null or an empty list,
                        // the in-memory SelectedDocumentPages are used instead, so unsaved page
                        // state is exported only as a fallback.
                        var pages = await _pageRepository.GetByDocumentIdAsync(doc.Id);
                        var pagesToExport = pages?.Count > 0
                            ? pages.OrderBy(p => p.PageNumber).ToList()
                            : SelectedDocumentPages.OrderBy(p => p.PageNumber).ToList();

                        if (pagesToExport.Count > 0)
                        {
                            var baseDir = await _settingsService.GetDefaultStoragePathAsync();
                            var wordPages = new List<(string ImgPath, OcrResult? Ocr, string? OcrText, int Rotation)>();
                            foreach (var p in pagesToExport)
                            {
                                // The processed image is used when one exists, otherwise the
                                // original scan.
                                var imgPath = !string.IsNullOrEmpty(p.ProcessedFilePath) ? p.ProcessedFilePath : p.OriginalFilePath;
                                // A relative path is resolved against the storage root, for
                                // example root D:\data and img\p1.png become D:\data\img\p1.png.
                                var fullImgPath = Path.IsPathRooted(imgPath) ? imgPath : Path.Combine(baseDir, imgPath);
                                if (!File.Exists(fullImgPath))
                                {
                                    // If the resolved file is missing, the raw stored path is
                                    // passed on as-is, so a relative value then resolves against
                                    // the process's working directory.
                                    fullImgPath = imgPath;
                                }

                                string? ocrText = null;
                                try
                                {
                                    // A failed OCR lookup only drops that page's text. The page
                                    // still goes into the export with its image.
                                    ocrText = await _searchService.GetPageOcrTextAsync(p.Id);
                                }
                                catch { /* ignore OCR fetch errors */ }

                                // The generator takes an OcrResult, so one is built from the
                                // stored full text. A page with no text gets null rather than an
                                // empty result.
                                var ocr = !string.IsNullOrEmpty(ocrText)
                                    ? new OcrResult { Success = true, FullText = ocrText }
                                    : null;

                                // Rotation is passed through per page so the generator can orient
                                // each image.
                                wordPages.Add((fullImgPath, ocr, ocrText, p.Rotation));
                            }

                            if (wordPages.Count > 0)
                            {
                                await _wordGenerator.GenerateDocxFromPdfWorkflowAsync(
                                    wordPages,
                                    savePath,
                                    doc.Title ?? doc.Code,
                                    includeOriginalImages: false);
                                // Success is judged by the output file alone: it must exist and be
                                // non-empty. A missing or zero-length file triggers the direct PDF
                                // conversion below.
                                converted = File.Exists(savePath) && new FileInfo(savePath).Length > 0;
                            }
                        }
                    }

                    // This path also runs when no document is selected or it has no pages. An
                    // exception from the page-based generator skips it and goes to the catch
                    // blocks instead.
                    if (!converted)
                    {
                        await _wordGenerator.ConvertPdfFileToDocxAsync(SelectedPdfPath, savePath, includeOriginalImages: false);
                    }

                    StatusText = LocalizationService.Instance["Dv.S003"];
                    var res = MessageBox.Show(
                        LocalizationService.Instance["Dv.S004"],
                        LocalizationService.Instance["Dv.S002"],
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Information);

                    // Only an explicit Yes opens the new file in its associated application.
                    if (res == MessageBoxResult.Yes)
                    {
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = savePath,
                            UseShellExecute = true
                        });
                    }
                }
                catch (IOException)
                {
                    // Any IOException, such as the target being held by another process, gets its
                    // own warning instead of the logged error path below.
                    MessageBox.Show(LocalizationService.Instance["Dv.S066"], LocalizationService.Instance["Dv.S068"], MessageBoxButton.OK, MessageBoxImage.Warning);
                    StatusText = LocalizationService.Instance["Dv.S065"];
                }
                catch (Exception ex)
                {
                    // Only this generic path writes a diagnostic log entry. It reports the
                    // innermost exception message, which is usually more specific than a
                    // wrapper's.
                    RenreLin.Shared.ExceptionDiagnostics.Log("Chuyển đổi PDF sang Word", ex, null);
                    StatusText = LocalizationService.Instance.Format("DvI.T080", RenreLin.Shared.ExceptionDiagnostics.GetInnermostMessage(ex));
                    MessageBox.Show(LocalizationService.Instance.Format("DvI.T081", RenreLin.Shared.ExceptionDiagnostics.GetInnermostMessage(ex)), LocalizationService.Instance["Dv.S040"], MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally
                {
                    IsConvertingToWord = false;
                }
            }
        }

        /// <summary>
        /// Runs when the localization service raises LanguageChanged and is unsubscribed in
        /// Dispose. The notifications that follow make bindings re-read computed label properties
        /// that return localized text.
        /// </summary>
        private void OnLanguageChanged(object? sender, EventArgs e)
        {
            // Notify compiled UI strings and captions
            OnPropertyChanged(nameof(QuickFilterOptions));
            OnPropertyChanged(nameof(OcrStatusFilterItems));
            OnPropertyChanged(nameof(QcStatusFilterItems));
            OnPropertyChanged(nameof(RepoStatusFilterItems));
            OnPropertyChanged(nameof(FormatFilterItems));
            OnPropertyChanged(nameof(SelectedPageConfidenceLabel));
            OnPropertyChanged(nameof(BulkLabelReset));
            OnPropertyChanged(nameof(BulkLabelOcr));
            OnPropertyChanged(nameof(BulkLabelPublish));
            OnPropertyChanged(nameof(BulkLabelQc));
            OnPropertyChanged(nameof(BulkLabelExport));
            OnPropertyChanged(nameof(BulkLabelDelete));
            OnPropertyChanged(nameof(SelectedCountSummary));

            // Update default 'All' items in ComboBoxes
            if (Projects.Count > 0 && Projects[0].Id == Guid.Empty)
            {
                // The placeholder project is renamed in place rather than replaced.
                Projects[0].Name = AllProjectsPrompt;
                var selected = SelectedProjectFilter;
                // The selection is cleared and then restored as two distinct assignments, so the
                // bound ComboBox sees a change even though the same object ends up selected, and
                // it redraws the new name.
                SelectedProjectFilter = null;
                SelectedProjectFilter = selected;
            }

            if (Batches.Count > 0 && Batches[0].Id == Guid.Empty)
            {
                Batches[0].Code = AllBatchesPrompt;
                var selected = SelectedBatchFilter;
                SelectedBatchFilter = null;
                SelectedBatchFilter = selected;
            }

            // The placeholder is recognised by containing either the localized "all" text or the
            // English "All", because the previous language could have been either.
            if (DocTypeFilterItems.Count > 0 && (DocTypeFilterItems[0].Contains(LocalizationService.Instance["Dv.S061"]) || DocTypeFilterItems[0].Contains("All")))
            {
                // The string item is replaced, so a selection that pointed at the old string must
                // be moved to the new one, or it would match no item.
                bool wasSelected = SelectedDocTypeFilter == DocTypeFilterItems[0];
                DocTypeFilterItems[0] = AllDocTypesPrompt;
                if (wasSelected) SelectedDocTypeFilter = AllDocTypesPrompt;
            }

            // Update status text if idle
            if (StatusText == LocalizationService.Instance["Dv.S049"] || StatusText == "Ready")
            {
                // Both the localized and the English idle text are recognised, so switching in
                // either direction retranslates it. Any other status is left as it is.
                StatusText = LocalizationService.Instance.IsEnglish ? "Ready" : LocalizationService.Instance["Dv.S049"];
            }
            else if (StatusText == LocalizationService.Instance["Dv.S091"] || StatusText == "Loading documents..." ||
                     StatusText == LocalizationService.Instance["Dv.S092"] || StatusText == "Loading published repository...")
            {
                // All four loading texts, whichever list they came from, become the published
                // repository loading text.
                StatusText = LocalizationService.Instance.IsEnglish ? "Loading published repository..." : LocalizationService.Instance["Dv.S092"];
            }

            // Update default 'All' items in format filter ComboBox
            if (SelectedFormatFilter != null)
            {
                // Only a selected "All" value is retranslated. The format item list itself is
                // refreshed through the FormatFilterItems notification above.
                if (SelectedFormatFilter.Contains(LocalizationService.Instance["Dv.S061"]) || SelectedFormatFilter.Contains("All"))
                {
                    SelectedFormatFilter = AllFormatsPrompt;
                }
            }

            // Update pagination summary and document status items
            if (Documents != null)
            {
                // A page size of 0 or less means no paging. Example: page size 20, page 3 and 15
                // rows on screen give offset 40, so the summary reads 41 - 55 of
                // TotalFilteredCount.
                var offset = SelectedPageSize > 0 ? (CurrentPage - 1) * SelectedPageSize : 0;
                PaginationSummary = SelectedPageSize > 0
                    ? (LocalizationService.Instance.IsEnglish ? $"Showing {offset + 1} - {offset + Documents.Count} of {TotalFilteredCount} published documents" : LocalizationService.Instance.Format("DvI.T085", offset + 1, offset + Documents.Count, TotalFilteredCount))
                    : (LocalizationService.Instance.IsEnglish ? $"Showing all {TotalFilteredCount} published documents" : LocalizationService.Instance.Format("DvI.T086", TotalFilteredCount));

                foreach (var doc in Documents)
                {
                    // Each row view model rebuilds its own language-dependent text.
                    doc.RefreshLanguage();
                }
            }
        }

        public void Dispose()
        {
            // Removing these handlers stops the long-lived services from keeping this view model
            // alive and from calling into it after disposal.
            _ocrQueueService.ProgressChanged -= OnOcrQueueProgressChanged;
            _ocrQueueService.JobCompleted -= OnOcrQueueJobCompleted;
            _ocrQueueService.JobCancelled -= OnOcrQueueJobCancelled;
            LocalizationService.Instance.LanguageChanged -= OnLanguageChanged;
            
            // The call tells the runtime that no finalizer needs to run for this object once
            // Dispose has completed.
            GC.SuppressFinalize(this);
        }
    }
}
