/*
 * Runs the long actions on the documents grid: OCR for one document or a batch, editing OCR text,
 * clearing filters, and publishing, QC approval and export of the selection. Batch OCR shares
 * _ocrCancellationSource with CancelOcrQueue. The source exists only while a run is active and is
 * disposed in the finally block. Reports progress through a Progress callback into
 * ApplyOcrProgress. Errors and results land in HasOcrFailed, OcrFailureDetails, toasts and message
 * boxes. Each action that changes document state reloads the current page through
 * LoadDocumentsAsync.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenreLin.Application.Documents;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;
using Wpf.Ui.Controls;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using RenreLin.ViewModels.Utilities;
using CommunityToolkit.Mvvm.Messaging;
using RenreLin.ViewModels.Messages;

namespace RenreLin.ViewModels;

public partial class DocumentsViewModel : ObservableObject, IDisposable
{
    #region OCR Commands

    [RelayCommand]
    private async Task OcrCurrentPageAsync()
    {
        // A missing orchestrator and a missing selection show the same "select a document"
        // message.
        if (_ocrOrchestrator == null || SelectedDocument == null)
        {
            MessageBox.Show((string)_localization.GetString("OCR_SelectDocumentWarning"),
                            (string)_localization.GetString("OCR_InfoTitle"),
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
            return;
        }

        HasOcrFailed = false;
        OcrFailureDetails = string.Empty;

        try
        {
            // The whole selected document is sent as a one-element batch, with default
            // preprocessing and storage settings. No progress reporter or cancellation token is
            // passed.
            var batch = await _ocrOrchestrator.RunAsync(
            new List<Guid> { SelectedDocument.Document.Id },
            OcrPreprocessSettings.Default,
            OcrStorageSettings.Default);

            // A run can finish without throwing and still hold failures. Those are recorded from
            // FirstFailureMessage, and the success toast below is shown anyway.
            HasOcrFailed = batch.FirstFailureMessage != null;
            OcrFailureDetails = BuildOcrFailureDetails(batch);

            await LoadDocumentDetailsAsync(SelectedDocument.Document);

            ShowToast("OCR", "Document OCR completed", Wpf.Ui.Controls.InfoBarSeverity.Success);
        }
        catch (Exception ex)
        {
            HasOcrFailed = true;
            OcrFailureDetails = ex.ToString();
            MessageBox.Show(ex.ToString(), "RenreLin.Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        // This runs after both success and failure, but the early return above skips it.
        RefreshActionState();
    }

    [RelayCommand]
    private async Task OcrCurrentDocumentAsync()
    {
        await OcrCurrentPageAsync();
    }

    [RelayCommand]
    private async Task BatchOcrDocumentsAsync()
    {
        if (_ocrOrchestrator == null || _documentPageRepo == null)
        {
            MessageBox.Show((string)_localization.GetString("OCR_UnavailableWarning"),
                            (string)_localization.GetString("OCR_InfoTitle"),
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
            return;
        }

        List<Guid> documentIds;

        // Ticked rows take priority. With none ticked, every row in Documents is processed, which
        // is only the page currently loaded, not every match of the query.
        var selectedItems = Documents.Where(x => x.IsSelected).ToList();
        if (selectedItems.Any())
        {
            documentIds = selectedItems.Select(x => x.Document.Id).ToList();
        }
        else
        {
            if (!Documents.Any())
            {
                MessageBox.Show((string)_localization.GetString("OCR_NoDocumentsWarning"),
                                (string)_localization.GetString("OCR_InfoTitle"),
                                MessageBoxButton.OK,
                                MessageBoxImage.Information);
                return;
            }

            documentIds = Documents.Select(x => x.Document.Id).ToList();
        }

        HasOcrFailed = false;
        OcrFailureDetails = string.Empty;

        IsBatchOcrRunning = true;

        // Stored in a field so that CancelOcrQueue can cancel the running batch.
        _ocrCancellationSource = new CancellationTokenSource();

        // Progress<T> captures the synchronization context it is created on. When created here on
        // the UI thread, ApplyOcrProgress also runs on the UI thread.
        var progress = new Progress<BatchProcessResult>(result =>
        {
            ApplyOcrProgress(result);
        });

        try
        {
            var batch = await _ocrOrchestrator.RunAsync(
                documentIds,
                OcrPreprocessSettings.Default,
                OcrStorageSettings.Default,
                progress,
                _ocrCancellationSource.Token);

            HasOcrFailed = batch.FirstFailureMessage != null;
            OcrFailureDetails = BuildOcrFailureDetails(batch);

            if (SelectedDocument != null)
            {
                await LoadDocumentDetailsAsync(SelectedDocument.Document);
            }

            ShowToast("OCR", "Batch OCR completed", Wpf.Ui.Controls.InfoBarSeverity.Success);
        }
        catch (OperationCanceledException)
        {
            ShowToast("OCR", "OCR queue cancelled", Wpf.Ui.Controls.InfoBarSeverity.Warning);
        }
        catch (Exception ex)
        {
            HasOcrFailed = true;
            OcrFailureDetails = ex.ToString();
            MessageBox.Show(ex.ToString(), "RenreLin.Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // The field is nulled after disposal, so a later CancelOcrQueue call returns without
            // using a disposed source. _processedCount is reset for the next run.
            IsBatchOcrRunning = false;
            _ocrCancellationSource?.Dispose();
            _ocrCancellationSource = null;
            _processedCount = 0;
        }

        RefreshActionState();
    }

    [RelayCommand]
    private void CancelOcrQueue()
    {
        // Outside a batch run the source is null, and the command does nothing.
        if (_ocrCancellationSource == null)
        {
            return;
        }

        _ocrCancellationSource.Cancel();
    }

    [RelayCommand]
    private void ToggleOcrEditing()
    {
        IsEditingOcrText = !IsEditingOcrText;
    }

    [RelayCommand]
    private void CancelOcrEditing()
    {
        IsEditingOcrText = false;

        if (SelectedOcrJob != null && SelectedPage != null)
        {
            // Rebuilds the preview from the job and page, which discards any text typed into
            // OcrTextPreview.
            UpdateOcrTextPreview(SelectedOcrJob, SelectedPage);
        }
    }

    [RelayCommand]
    private async Task SaveEditedOcrTextAsync()
    {
        if (_ocrResultRepo == null || SelectedOcrJob == null || SelectedPage == null)
        {
            MessageBox.Show((string)_localization.GetString("OCR_NoResultSelectedWarning"),
                            (string)_localization.GetString("OCR_InfoTitle"),
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
            return;
        }
        // The edit is saved against the authoritative result that ResolveForPage selects from the
        // historical results for this page. The selected job itself is not the target. If no
        // result qualifies, nothing is written.
        var resolved = RenreLin.ViewModels.Services.AuthoritativeOcrResult
            .ResolveForPage(Ocr.HistoricalOcrResults, SelectedPage, _ocrAuthoritatively);
        if (resolved.Authoritative is null)
        {
            MessageBox.Show("No authoritative OCR result to save an edit against.",
                            (string)_localization.GetString("OCR_InfoTitle"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        IsSavingOcrText = true;
        try
        {
            // The repository is written first. The in-memory job text and the editing mode change
            // only after the write succeeds, so a failed save leaves the editor open with the
            // typed text.
            await _ocrResultRepo.UpdateEditedTextAsync(resolved.Authoritative.Id, OcrTextPreview ?? string.Empty,
                    _licenseState.CurrentState?.UserId);

            SelectedOcrJob.OcrText = OcrTextPreview ?? string.Empty;

            IsEditingOcrText = false;

            ShowToast("OCR", "OCR text saved", Wpf.Ui.Controls.InfoBarSeverity.Success);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.ToString(), "RenreLin.Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            IsSavingOcrText = false;
        }
    }

    #endregion

    #region Filter Commands

    [RelayCommand]
    private async Task ClearFiltersAsync()
    {
        // Each assignment below still runs its own change handler. For example, the project
        // handler reloads batches, and most others start a document load. The awaited load at the
        // end runs with every filter already cleared.
        _isUpdatingSelection = true;
        try
        {
            SelectedProjectFilter = null;
            SelectedBatchFilter = null;
            SelectedDocTypeFilter = null;
            SelectedOcrStatusFilter = null;
            SelectedQcStatusFilter = null;
            SelectedRepoStatusFilter = null;
            SearchTagText = string.Empty;
            SelectedFormatFilter = null;
            DateFromFilter = null;
            DateToFilter = null;
            CurrentQuickFilter = null;
            _isUpdatingSelection = false;

            await LoadDocumentsAsync();
        }
        finally
        {
            _isUpdatingSelection = false;
        }
    }

    [RelayCommand]
    private async Task PublishSelectedAsync()
    {
        // SelectedItems is read once, and the same set is used for the confirmation and the
        // publish call.
        var selected = SelectedItems;

        if (!selected.Any())
        {
            MessageBox.Show((string)_localization.GetString("Publish_SelectWarning"),
                            (string)_localization.GetString("Publish_InfoTitle"),
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
            return;
        }

        var result = MessageBox.Show((string)_localization.GetString("Publish_ConfirmMessage"),
                                     (string)_localization.GetString("Publish_ConfirmTitle"),
                                     MessageBoxButton.YesNo,
                                     MessageBoxImage.Question);

        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            var documentIds = selected.Select(x => x.Document.Id).ToList();
            await _publishTransaction.PublishAsync(documentIds);
            // The page is reloaded after publishing so the grid shows the new statuses. This also
            // clears SelectedDocument.
            await LoadDocumentsAsync();

            ShowToast("Publish", "Published successfully", Wpf.Ui.Controls.InfoBarSeverity.Success);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.ToString(), "RenreLin.Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private async Task ApproveSelectedQcAsync()
    {
        var selected = SelectedItems;

        if (!selected.Any())
        {
            MessageBox.Show((string)_localization.GetString("QC_SelectWarning"),
                            (string)_localization.GetString("QC_InfoTitle"),
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
            return;
        }

        var result = MessageBox.Show((string)_localization.GetString("QC_ConfirmMessage"),
                                     (string)_localization.GetString("QC_ConfirmTitle"),
                                     MessageBoxButton.YesNo,
                                     MessageBoxImage.Question);

        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            var documentIds = selected.Select(x => x.Document.Id).ToList();
            // If approval throws, the page is not reloaded and the error text is shown.
            await _qcWorkflow.ApproveDocumentsAsync(documentIds);
            await LoadDocumentsAsync();

            ShowToast("QC", "Approved successfully", Wpf.Ui.Controls.InfoBarSeverity.Success);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.ToString(), "RenreLin.Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private async Task ExportSelectedAsync()
    {
        var selected = SelectedItems;

        if (!selected.Any())
        {
            MessageBox.Show((string)_localization.GetString("Export_SelectWarning"),
                            (string)_localization.GetString("Export_InfoTitle"),
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
            return;
        }

        try
        {
            // A timestamp down to the second names the folder, for example "RenreLin_Exports"
            // followed by a yyyyMMdd_HHmmss subfolder under the shared public Documents folder.
            // Two exports within the same second use the same folder.
            var exportFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments),
                "RenreLin_Exports",
                DateTime.Now.ToString("yyyyMMdd_HHmmss"));

            if (_exportService != null)
            {
                var documentIds = selected.Select(x => x.Document.Id).ToList();
                await _exportService.ExportDocumentsAsync(documentIds, exportFolder);
            }
            else
            {
                // Without an export service only the empty folder is created. The completion toast
                // and the folder path are shown in both cases.
                Directory.CreateDirectory(exportFolder);
            }

            ShowToast("Export", "Export completed", Wpf.Ui.Controls.InfoBarSeverity.Success);
            MessageBox.Show($"Export prepared at:{Environment.NewLine}{exportFolder}",
                            (string)_localization.GetString("Export_InfoTitle"),
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.ToString(), "RenreLin.Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    #endregion
}
