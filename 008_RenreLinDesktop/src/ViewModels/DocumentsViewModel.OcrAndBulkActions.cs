/*
 * Runs OCR, bulk document actions, filter reset and OCR text editing for the documents screen.
 * Single-document OCR runs the selected document's pages one by one in this view model and then
 * sets a summary status on the stored document. Batch OCR only hands document ids to a queue
 * service; that service's progress, completion and cancellation events are moved onto the UI
 * dispatcher by the handlers here. IsOcrRunning guards the single-document run, IsOcrQueueRunning
 * guards the queue, and _originalOcrText holds the text snapshot that toggling, cancelling and
 * saving an edit share. Most bulk commands act on checked rows and fall back to SelectedDocument
 * when none are checked.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using RenreLin.Application.Services;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Interfaces;
using RenreLin.Domain.Enums;
using RenreLin.License;
using RenreLin.Ocr.Abstractions;
using RenreLin.Persistence;
using RenreLin.Shared;
using System.Linq;
using Microsoft.Win32;
using System.Diagnostics;

namespace RenreLin.ViewModels;

public partial class DocumentsViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// OCRs every loaded page of the selected document, in order, with a fixed profile, and reports
    /// the success count through BatchOcrCompleted.
    /// </summary>
    [RelayCommand]
    private async Task OcrCurrentDocumentAsync()
    {
        // Guards against re-entry while a run is in progress; the flag is set below and cleared
        // only in the finally block.
        if (IsOcrRunning) return;

        // Either OCR licence feature is enough, but the lock reason shown is always the one for
        // OcrBasic.
        if (!_licenseManager.IsFeatureAllowed("OcrBasic") && !_licenseManager.IsFeatureAllowed("OcrPaddle"))
        {
            System.Windows.MessageBox.Show(_licenseManager.GetFeatureLockReason("OcrBasic"), LocalizationService.Instance["Dv.S052"], MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Also ensures total is at least 1, so the status rollup below never sees zero pages.
        if (SelectedDocument == null || SelectedDocumentPages.Count == 0)
        {
            System.Windows.MessageBox.Show(LocalizationService.Instance["Dv.S022"], LocalizationService.Instance["Dv.S052"], MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Set before the first await so a second click returns at the guard above.
        IsOcrRunning = true;
        int total = SelectedDocumentPages.Count;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        StatusText = LocalizationService.Instance.Format("DvI.T019", total, SelectedDocument.DocumentCode);

        try
        {
            // Same language, threshold and preprocessing settings as the batch command uses.
            var profile = new OcrProfile
            {
                Languages = "vie+eng",
                ConfidenceThreshold = 80,
                EnablePreprocessing = true
            };

            // References taken before the first await, so the loop and rollup use the document and
            // page list selected when the command started.
            var targetDocument = SelectedDocument;
            var targetPages = SelectedDocumentPages;
            var cleanKDocCode = targetDocument.DocumentCode;
            var projectShortCode = SelectedDocument.ProjectCode;

            int successCount = 0;
            // A page whose result has Success false is marked Failed and the loop continues; an
            // exception thrown by the service ends the loop and jumps to the catch.
            for (int i = 0; i < total; i++)
            {
                var page = targetPages[i];
                StatusText = LocalizationService.Instance.Format("DvI.T020", i + 1, total, page.PageNumber);

                var ocrResult = await _ocrService.RecognizePageAsync(
                    page,
                    profile,
                    projectShortCode,
                    cleanKDocCode);

                // The status is set on the in-memory page object shown in the page list.
                if (ocrResult.Success)
                {
                    page.OcrStatus = OcrStatus.Completed;
                    successCount++;

                    // Only the page currently shown in the detail panel gets its text refreshed;
                    // empty or whitespace text shows the Dv.S001 placeholder instead.
                    if (SelectedPage != null && page.Id == SelectedPage.Id)
                    {
                        SelectedPageOcrText = !string.IsNullOrWhiteSpace(ocrResult.FullText)
                            ? ocrResult.FullText
                            : LocalizationService.Instance["Dv.S001"];
                        // Confidence is read from the page, not from ocrResult, so it shows
                        // whatever the recognize call left on the page.
                        SelectedPageOcrConfidence = page.OcrConfidence;
                    }
                }
                else
                {
                    page.OcrStatus = OcrStatus.Failed;
                    if (SelectedPage != null && page.Id == SelectedPage.Id)
                    {
                        // The panel shows the service's error message in place of text for the
                        // displayed page.
                        SelectedPageOcrText = LocalizationService.Instance.Format("DvI.T021", ocrResult.ErrorMessage);
                    }
                }
            }

            // Cập nhật trạng thái cho tài liệu gốc
            var doc = await _context.Documents
                .Include(d => d.Pages)
                .FirstOrDefaultAsync(d => d.Id == targetDocument.Id);

            // Rollup example: 5 of 5 pages succeeded gives Completed, 3 of 5 gives Partial, 0 of 5
            // gives Failed. If the document is no longer in the database, no status is written.
            if (doc != null)
            {
                doc.OcrStatus = successCount == total ? OcrStatus.Completed
                               : successCount > 0 ? OcrStatus.Partial
                               : OcrStatus.Failed;
                // Copies the status onto the list item so the grid shows it without a reload.
                targetDocument.OcrStatus = doc.OcrStatus;
                await _documentRepository.UpdateAsync(doc);
            }

            // The KPI is recounted from the database after the update rather than incremented.
            KpiOcrCompletedCount = await _context.Documents.CountAsync(d => d.OcrStatus == OcrStatus.Completed);
            sw.Stop();
            StatusText = LocalizationService.Instance.Format("DvI.T022", cleanKDocCode, successCount, total);

            // Raised only when the loop and save finish without an exception; the arguments are
            // successes, total pages and elapsed seconds.
            BatchOcrCompleted?.Invoke(successCount, total, sw.Elapsed.TotalSeconds);
        }
        catch (Exception ex)
        {
            // After an exception, pages already processed keep their new statuses, but the
            // document rollup and the KPI are skipped.
            StatusText = LocalizationService.Instance.Format("DvI.T023", ex.Message);
        }
        finally
        {
            IsOcrRunning = false;
        }
    }

    /// <summary>
    /// Queue progress may be raised off the UI thread, so bound properties are set through the
    /// dispatcher; nothing happens if there is no current Application.
    /// </summary>
    private void OnOcrQueueProgressChanged(object? sender, OcrProgressEventArgs e)
    {
        System.Windows.Application.Current?.Dispatcher.InvokeAsync(() =>
        {
            IsOcrQueueRunning = e.IsRunning;
            OcrQueueProgressPercent = e.ProgressPercentage;
            // The failed-pages suffix is appended only when at least one page failed.
            OcrQueueProgressText = LocalizationService.Instance.Format("DvI.T024", e.ProcessedPages, e.TotalPages)
                                   + (e.FailedPages > 0 ? LocalizationService.Instance.Format("DvI.T025", e.FailedPages) : "");
            // When no document code is present, the detail line is the bare status message.
            OcrQueueDetailText = !string.IsNullOrEmpty(e.CurrentDocumentCode)
                ? LocalizationService.Instance.Format("DvI.T026", e.CurrentDocumentCode, e.CurrentPageNumber, e.StatusMessage)
                : e.StatusMessage;
        });
    }

    /// <summary>
    /// On completion the bar is forced to 100, the list is reloaded, and then the open page's
    /// details are reloaded so its OCR panel reflects the queue's results.
    /// </summary>
    private void OnOcrQueueJobCompleted(object? sender, string message)
    {
        System.Windows.Application.Current?.Dispatcher.InvokeAsync(async () =>
        {
            IsOcrQueueRunning = false;
            OcrQueueProgressPercent = 100;
            StatusText = message;
            await LoadDocumentsAsync();
            if (SelectedPage != null)
            {
                await LoadPageDetailsAsync(SelectedPage);
            }
        });
    }

    /// <summary>
    /// Unlike completion, cancellation leaves the progress percentage where it stopped and does not
    /// reload page details.
    /// </summary>
    private void OnOcrQueueJobCancelled(object? sender, string message)
    {
        System.Windows.Application.Current?.Dispatcher.InvokeAsync(async () =>
        {
            IsOcrQueueRunning = false;
            StatusText = message;
            await LoadDocumentsAsync();
        });
    }

    /// <summary>
    /// Checks, in order: the batch licence, then an OCR licence, then that the queue is idle; each
    /// failure shows a message and stops.
    /// </summary>
    [RelayCommand]
    private async Task BatchOcrDocumentsAsync()
    {
        if (!_licenseManager.IsFeatureAllowed("BatchProcessing"))
        {
            System.Windows.MessageBox.Show(_licenseManager.GetFeatureLockReason("BatchProcessing"),
                LocalizationService.Instance["Dv.S052"], MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (!_licenseManager.IsFeatureAllowed("OcrBasic") && !_licenseManager.IsFeatureAllowed("OcrPaddle"))
        {
            System.Windows.MessageBox.Show(_licenseManager.GetFeatureLockReason("OcrBasic"),
                LocalizationService.Instance["Dv.S052"], MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (IsOcrQueueRunning)
        {
            System.Windows.MessageBox.Show(LocalizationService.Instance["Dv.S053"], LocalizationService.Instance["Dv.S052"], MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Checked rows win; the selected document is used only when nothing is checked.
        var selectedItems = Documents.Where(d => d.IsSelected).ToList();
        if (selectedItems.Count == 0 && SelectedDocument != null)
        {
            selectedItems.Add(SelectedDocument);
        }

        if (selectedItems.Count == 0)
        {
            System.Windows.MessageBox.Show(LocalizationService.Instance["Dv.S079"], LocalizationService.Instance["Dv.S052"], MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The page total comes from each item's PageCount and is used only in the confirmation
        // text.
        var totalPages = selectedItems.Sum(d => d.PageCount);
        if (System.Windows.MessageBox.Show(
            LocalizationService.Instance.Format("DvI.T027", selectedItems.Count, totalPages),
            LocalizationService.Instance["Dv.S080"],
            MessageBoxButton.YesNo,
            MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        var profile = new OcrProfile
        {
            Languages = "vie+eng",
            ConfidenceThreshold = 80,
            EnablePreprocessing = true
        };

        // Only ids are handed to the queue. This method does not set IsOcrQueueRunning; that flag
        // changes only in the queue event handlers above.
        var docIds = selectedItems.Select(d => d.Id).ToList();
        await _ocrQueueService.EnqueueDocumentsAsync(docIds, profile);
    }

    [RelayCommand]
    private void CancelOcrQueue()
    {
        // No-op when the queue is idle, so no confirmation is shown.
        if (!IsOcrQueueRunning) return;

        if (System.Windows.MessageBox.Show(LocalizationService.Instance["doc2.X01"],
            LocalizationService.Instance["Dv.S082"],
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning) == MessageBoxResult.Yes)
        {
            // UI state is not reset here; the flag is cleared by the cancellation handler.
            _ocrQueueService.Cancel();
        }
    }

    /// <summary>
    /// Entering edit mode snapshots the current text; leaving through the toggle restores that
    /// snapshot, discarding edits just like CancelOcrEditing.
    /// </summary>
    [RelayCommand]
    private void ToggleOcrEditing()
    {
        if (!IsOcrEditingMode)
        {
            _originalOcrText = SelectedPageOcrText ?? string.Empty;
            // The Dv.S026 and Dv.S042 placeholder texts are cleared so editing starts empty, while
            // the snapshot keeps the placeholder for restoring.
            if (_originalOcrText == LocalizationService.Instance["Dv.S026"] || _originalOcrText == LocalizationService.Instance["Dv.S042"])
            {
                SelectedPageOcrText = string.Empty;
            }
            IsOcrEditingMode = true;
        }
        else
        {
            SelectedPageOcrText = _originalOcrText;
            IsOcrEditingMode = false;
        }
    }

    [RelayCommand]
    private void CancelOcrEditing()
    {
        SelectedPageOcrText = _originalOcrText;
        IsOcrEditingMode = false;
    }

    [RelayCommand]
    private async Task SaveEditedOcrTextAsync()
    {
        // Needs both a document and a page because the save uses the document's project and
        // document codes.
        if (SelectedDocument == null || SelectedPage == null) return;

        try
        {
            IsLoading = true;
            StatusText = LocalizationService.Instance.Format("DvI.T028", SelectedPage.PageNumber);

            // Loads the existing result so its other fields are kept and only FullText is
            // replaced; when none exists a new successful result is created.
            var result = await _ocrService.GetPageOcrResultAsync(SelectedPage) ?? new OcrResult { Success = true };
            
            result.FullText = SelectedPageOcrText ?? string.Empty;
            result.Success = true;

            await _ocrService.SavePageOcrResultAsync(
                SelectedPage,
                result,
                SelectedDocument.ProjectCode,
                SelectedDocument.DocumentCode);

            IsOcrEditingMode = false;
            // The snapshot becomes the saved text, so a later cancel or toggle restores what was
            // saved, not the earlier text.
            _originalOcrText = SelectedPageOcrText ?? string.Empty;
            StatusText = LocalizationService.Instance.Format("DvI.T029", SelectedPage.PageNumber);

            System.Windows.MessageBox.Show(LocalizationService.Instance.Format("DvI.T030", SelectedPage.PageNumber),
                LocalizationService.Instance["Dv.S051"], MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // Edit mode stays on after a failure so the user can retry without losing the edited
            // text.
            ExceptionDiagnostics.Log("Lưu nội dung OCR", ex);
            StatusText = LocalizationService.Instance.Format("DvI.T031", ExceptionDiagnostics.GetInnermostMessage(ex));
            System.Windows.MessageBox.Show(
                LocalizationService.Instance.Format("DvI.T032", ExceptionDiagnostics.GetInnermostMessage(ex)),
                LocalizationService.Instance["Dv.S038"],
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Resets every filter to its neutral value and returns to the first page before reloading.
    /// </summary>
    [RelayCommand]
    private async Task ClearFiltersAsync()
    {
        SearchText = string.Empty;
        SelectedFormatFilter = AllFormatsPrompt;
        SelectedDocTypeFilter = AllDocTypesPrompt;
        SelectedRepoStatusFilter = null;
        SelectedQcStatusFilter = null;
        SelectedOcrStatusFilter = null;
        SearchTagText = string.Empty;
        DateFromFilter = null;
        DateToFilter = null;
        CurrentQuickFilter = "All";
        CurrentPage = 1;

        // The "all projects" entry is the one whose Id is Guid.Empty; without it the project
        // filter becomes null.
        var allProject = Projects.FirstOrDefault(p => p.Id == Guid.Empty);
        if (allProject != null)
        {
            SelectedProjectFilter = allProject;
        }
        else
        {
            SelectedProjectFilter = null;
        }

        // The batch list is replaced by a single "all batches" sentinel with an empty Guid,
        // dropping batches of any previously filtered project.
        var allBatch = new Batch { Id = Guid.Empty, Code = AllBatchesPrompt };
        Batches = new ObservableCollection<Batch> { allBatch };
        SelectedBatchFilter = allBatch;

        await LoadDocumentsAsync();
    }

    [RelayCommand]
    private async Task PublishSelectedAsync()
    {
        // Checked rows are used, falling back to the selected document when none are checked.
        var targetItems = Documents.Where(d => d.IsSelected).ToList();
        if (targetItems.Count == 0 && SelectedDocument != null)
        {
            targetItems.Add(SelectedDocument);
        }

        if (targetItems.Count == 0)
        {
            System.Windows.MessageBox.Show(LocalizationService.Instance["Dv.S074"], LocalizationService.Instance["Dv.S052"], MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var confirm = System.Windows.MessageBox.Show(
            LocalizationService.Instance.Format("DvI.T033", targetItems.Count),
            LocalizationService.Instance["Dv.S083"],
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (confirm != MessageBoxResult.Yes)
            return;

        IsLoading = true;
        StatusText = LocalizationService.Instance.Format("DvI.T034", targetItems.Count);

        int success = 0, failed = 0;
        try
        {
            // Each publish has its own try, so one failure is counted and the rest continue;
            // exception details are not shown.
            foreach (var item in targetItems)
            {
                try
                {
                    // The publish call passes item.Document.Id, a Dv.S103 text and a fixed "Hệ
                    // thống" string.
                    await _repositoryService.PublishDocumentAsync(item.Document.Id, LocalizationService.Instance["Dv.S103"], "Hệ thống");
                    success++;
                }
                catch (Exception)
                {
                    failed++;
                }
            }

            // Example: 4 published, 1 failed gives the success text plus the failure suffix; with
            // no failures a period is appended instead.
            StatusText = LocalizationService.Instance.Format("DvI.T035", success)
                         + (failed > 0 ? LocalizationService.Instance.Format("DvI.T036", failed) : ".");
            // Reloads through LoadDataAsync, unlike the QC approval, which reloads only the
            // documents.
            await LoadDataAsync();
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Marks each target document Approved and Exported, then marks every one of its pages
    /// Approved.
    /// </summary>
    [RelayCommand]
    private async Task ApproveSelectedQcAsync()
    {
        var items = Documents.Where(d => d.IsSelected).ToList();
        if (items.Count == 0 && SelectedDocument != null)
        {
            items.Add(SelectedDocument);
        }

        if (items.Count == 0)
        {
            System.Windows.MessageBox.Show(LocalizationService.Instance["Dv.S076"], LocalizationService.Instance["Dv.S052"], MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var confirm = System.Windows.MessageBox.Show(
            LocalizationService.Instance.Format("DvI.T037", items.Count),
            LocalizationService.Instance["Dv.S081"],
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (confirm != MessageBoxResult.Yes)
            return;

        IsLoading = true;
        try
        {
            // Documents are saved one at a time; an exception stops the remaining ones, while
            // those already saved stay approved, and the list is not reloaded.
            foreach (var item in items)
            {
                item.Document.QcStatus = QcStatus.Approved;
                item.Document.ProcessingStatus = ProcessingStatus.Exported;
                await _documentRepository.UpdateAsync(item.Document);

                var pages = await _pageRepository.GetByDocumentIdAsync(item.Document.Id);
                foreach (var page in pages)
                {
                    page.QcStatus = QcStatus.Approved;
                    await _pageRepository.UpdateAsync(page);
                }
            }

            StatusText = LocalizationService.Instance.Format("DvI.T038", items.Count);
            await LoadDocumentsAsync();
        }
        catch (Exception ex)
        {
            StatusText = LocalizationService.Instance.Format("DvI.T039", ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Exports the target documents into a package in a folder the user picks, then highlights the
    /// result in Explorer.
    /// </summary>
    [RelayCommand]
    private async Task ExportSelectedAsync()
    {
        if (!_licenseManager.IsFeatureAllowed("ExportPdf"))
        {
            System.Windows.MessageBox.Show(_licenseManager.GetFeatureLockReason("ExportPdf"),
                LocalizationService.Instance["Dv.S052"], MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Targets come from GetTargetDocuments rather than the inline checked-or-selected pattern
        // the other commands use.
        var selectedItems = GetTargetDocuments();
        if (selectedItems.Count == 0)
        {
            System.Windows.MessageBox.Show(LocalizationService.Instance["Dv.S077"], LocalizationService.Instance["Dv.S052"], MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var dialog = new OpenFolderDialog
        {
            Title = LocalizationService.Instance["Dv.S010"]
        };

        if (dialog.ShowDialog() != true) return;

        IsExporting = true;
        StatusText = LocalizationService.Instance.Format("DvI.T040", selectedItems.Count);

        try
        {
            var exportResult = await ExportDocumentsToPackageAsync(selectedItems, dialog.FolderName);

            // A null result is treated as a cancelled export and reported as such.
            if (exportResult == null)
            {
                var cancelledMsg = LocalizationService.Instance.Format("DvI.T089", selectedItems.Count);
                StatusText = cancelledMsg;
                System.Windows.MessageBox.Show(cancelledMsg, LocalizationService.Instance["Dv.S052"], MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            StatusText = LocalizationService.Instance.Format("DvI.T041", exportResult.DocumentCount, exportResult.ZipPath);

            try
            {
                // The /select switch opens Explorer with the package file highlighted; any failure
                // to start it is ignored, since the export already succeeded.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = $"/select,\"{exportResult.ZipPath}\"",
                    UseShellExecute = true
                });
            }
            catch
            {
                // Bỏ qua nếu không mở được Explorer
            }
        }
        catch (Exception ex)
        {
            ExceptionDiagnostics.Log("Xuất bản tài liệu", ex);
            StatusText = LocalizationService.Instance.Format("DvI.T042", ExceptionDiagnostics.GetInnermostMessage(ex));
            System.Windows.MessageBox.Show(
                LocalizationService.Instance.Format("DvI.T043", ExceptionDiagnostics.GetInnermostMessage(ex)),
                LocalizationService.Instance["Dv.S038"],
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            // Cleared on every path, including the cancelled-export early return inside the try.
            IsExporting = false;
        }
    }
}
