/*
 * Keeps the workspace's derived, UI-facing state in step with language, page selection, processing
 * progress, the document tree and the viewport. Many of the properties here are computed getters
 * with no backing field, so bindings see new values only when a method raises OnPropertyChanged
 * for them. UpdateSelectedProcessingPagesState, NotifySelectedDocumentPagesChanged,
 * UpdateScanProcessingSummary, UpdateViewportDimensions and the localization handlers raise those
 * notifications. The selected document's page collection is watched page by page, so ticking,
 * deleting or re-checking a page recounts the selection. Expanding a tree node makes it the
 * selected document, and the view-mode logic pairs the selected page with a neighbour for two-page
 * spreads.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.Linq;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using RenreLin.Application.Services;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;
using RenreLin.Imaging;
using RenreLin.Shared;

namespace RenreLin.ViewModels;

public partial class ScanWorkspaceViewModel : ObservableObject
{
    /// <summary>
    /// The two handlers are kept in fields so that the same delegate instances can later be
    /// removed, because event removal only matches a delegate equal to the one that was added. A
    /// lambda built anew on each call would never unsubscribe.
    /// </summary>
    public void AttachToSingletonEvents()
    {
        var localizationSvc = LocalizationService.Instance;
        // Detaching first means repeated calls leave exactly one subscription per event rather
        // than stacking duplicates that would fire several times.
        DetachFromSingletonEvents();

        if (_localizationPropertyChangedHandler == null)
        {
            // These getters read localized strings on every access and have no backing fields.
            // Without these notifications their bindings would keep showing the old language until
            // something else raised them.
            _localizationPropertyChangedHandler = (_, _) =>
            {
                OnPropertyChanged(nameof(WorkspaceScopeDisplayText));
                OnPropertyChanged(nameof(WorkspaceScopeToolTipText));
                OnPropertyChanged(nameof(StatusToolTipText));
                OnPropertyChanged(nameof(MarginSummaryText));
                OnPropertyChanged(nameof(AvailableContentWidthText));
                OnPropertyChanged(nameof(SelectedPageDisplayName));
                OnPropertyChanged(nameof(ActivePageDisplayName));
                OnPropertyChanged(nameof(CompanionPageDisplayName));
            };
        }

        if (_localizationLanguageChangedHandler == null)
        {
            // LanguageChanged re-localizes the page and document-node objects themselves, whereas
            // PropertyChanged above only re-notifies this view model's computed text.
            _localizationLanguageChangedHandler = (_, _) => RefreshAllLocalizedText();
        }

        localizationSvc.PropertyChanged += _localizationPropertyChangedHandler;
        localizationSvc.LanguageChanged += _localizationLanguageChangedHandler;
    }

    /// <summary>
    /// Does nothing for a handler that was never created, so it can be called before
    /// AttachToSingletonEvents or several times in a row.
    /// </summary>
    public void DetachFromSingletonEvents()
    {
        var localizationSvc = LocalizationService.Instance;
        if (_localizationPropertyChangedHandler != null)
        {
            localizationSvc.PropertyChanged -= _localizationPropertyChangedHandler;
        }
        if (_localizationLanguageChangedHandler != null)
        {
            localizationSvc.LanguageChanged -= _localizationLanguageChangedHandler;
        }
    }

    /// <summary>
    /// Re-applies all page, document-node and computed-property localised text after a
    /// runtime language change. Safe to call from any thread.
    /// </summary>
    private void RefreshAllLocalizedText()
    {
        // Covers the flat Pages list, every document node, and each node's own page list.
        void Apply()
        {
            foreach (var page in Pages) page.RefreshLocalizedText();
            foreach (var node in Documents)
            {
                node.RefreshLocalizedText();
                foreach (var page in node.Pages) page.RefreshLocalizedText();
            }
        }

        // With no WPF application, or when already on the UI thread, Apply runs inline. Otherwise
        // BeginInvoke queues it without blocking the calling thread, so the refresh happens after
        // this method returns.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher == null || dispatcher.CheckAccess())
            Apply();
        else
            dispatcher.BeginInvoke(Apply);
    }

	    /// <summary>
	    /// Each half falls back to its own placeholder. For example, project name "Alpha" with no
	    /// batch gives "Alpha › " followed by the no-batch text.
	    /// </summary>
	    public string WorkspaceScopeDisplayText
	    {
	        get
	        {
            var projectText = string.IsNullOrWhiteSpace(SelectedProject?.Name)
                ? LocalizationService.Instance.GetString("ScanWorkspace.NoProjectSelected")
                : SelectedProject!.Name;
            var batchText = string.IsNullOrWhiteSpace(SelectedBatch?.Code)
                ? LocalizationService.Instance.GetString("ScanWorkspace.NoBatchSelected")
                : SelectedBatch!.Code;
            return $"{projectText} › {batchText}";
	        }
	    }

	    /// <summary>
	    /// The localized template receives WorkspaceScopeDisplayText as its only format argument.
	    /// </summary>
	    public string WorkspaceScopeToolTipText
	        => string.Format(LocalizationService.Instance.GetString("ScanWorkspace.WorkspaceScopeTooltipFormat"), WorkspaceScopeDisplayText);

    public bool HasSelectedProcessingPages => SelectedProcessingPagesCount > 0;
    /// <summary>
    /// True only when exactly two pages are ticked. The count includes ticked pages that are
    /// deleted, because SelectedProcessingPagesCount is the total of all ticked pages.
    /// </summary>
    public bool CanMergeSelectedDuplex => SelectedProcessingPagesCount == 2;

    /// <summary>
    /// Moves the watch from the previously observed page collection to the new one. The collection
    /// handler and each page's PropertyChanged hook are removed first, so pages of the old document
    /// stop driving the counts. Passing null only unsubscribes. The counts are always recomputed at
    /// the end.
    /// </summary>
    private void UpdateSelectedDocPagesSubscription(ObservableCollection<PageViewModel>? pages)
    {
        if (_subscribedPages != null && _pagesCollectionChangedHandler != null)
        {
            _subscribedPages.CollectionChanged -= _pagesCollectionChangedHandler;
            foreach (var p in _subscribedPages) p.PropertyChanged -= Page_PropertyChanged;
        }

        _subscribedPages = pages;

        if (_subscribedPages != null)
        {
            // The collection handler is created once and then reused, so the removal at the top of
            // this method matches the instance that was added.
            if (_pagesCollectionChangedHandler == null)
            {
                _pagesCollectionChangedHandler = (_, e) =>
                {
                    // Keeps the per-page hooks in step with additions and removals. Every
                    // collection change then re-notifies all bindings that depend on the selected
                    // document's pages.
                    if (e.OldItems != null) foreach (PageViewModel p in e.OldItems) p.PropertyChanged -= Page_PropertyChanged;
                    if (e.NewItems != null) foreach (PageViewModel p in e.NewItems) p.PropertyChanged += Page_PropertyChanged;
                    NotifySelectedDocumentPagesChanged();
                };
            }
            _subscribedPages.CollectionChanged += _pagesCollectionChangedHandler;
            foreach (var p in _subscribedPages) p.PropertyChanged += Page_PropertyChanged;
        }

        UpdateSelectedProcessingPagesState();
    }

    private void Page_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only these three page properties trigger a recount. Any other page change is ignored
        // here.
        if (e.PropertyName == nameof(PageViewModel.IsSelectedForProcessing) || 
            e.PropertyName == nameof(PageViewModel.IsDeleted) ||
            e.PropertyName == nameof(PageViewModel.QcStatus))
        {
            UpdateSelectedProcessingPagesState();
        }
    }

    public void UpdateSelectedProcessingPagesState()
    {
        // A null SelectedDocumentPages counts as an empty selection. ToList takes one snapshot, so
        // all three counts are computed from the same set of pages.
        var selected = SelectedDocumentPages?.Where(p => p.IsSelectedForProcessing).ToList()
            ?? Enumerable.Empty<PageViewModel>().ToList();

        // Worked example: 5 ticked pages, 2 of them deleted, gives total 5, active 3, deleted 2
        // and HasSelectedDeletedPages true. The summary then uses ScvI.T001 with the arguments (5,
        // 2).
        var allCount = selected.Count;
        var activeCount = selected.Count(p => !p.IsDeleted);
        var deletedCount = allCount - activeCount;

        SelectedProcessingPagesCount = allCount;
        SelectedActiveProcessingPagesCount = activeCount;
        SelectedDeletedProcessingPagesCount = deletedCount;
        HasSelectedDeletedPages = deletedCount > 0;

        // The summary has three cases: nothing ticked, ticked pages that include deleted ones, and
        // only live ticked pages.
        if (allCount == 0)
        {
            SelectedProcessingSummaryText = LocalizationService.Instance["Scv.S016"];
        }
        else if (deletedCount > 0)
        {
            SelectedProcessingSummaryText = LocalizationService.Instance.Format("ScvI.T001", allCount, deletedCount);
        }
        else
        {
            SelectedProcessingSummaryText = LocalizationService.Instance.Format("ScvI.T002", allCount);
        }

        // These properties are computed from the counts and have no setters, so they must be
        // notified explicitly after each recount.
        OnPropertyChanged(nameof(HasSelectedProcessingPages));
        OnPropertyChanged(nameof(CanMergeSelectedDuplex));
        OnPropertyChanged(nameof(IsBatchSelectionBarVisible));
        OnPropertyChanged(nameof(IsDefaultToolbarVisible));
    }

    /// <summary>
    /// Called when the selected document or its pages change — notifies the dependent bindings.
    /// </summary>
    public void NotifySelectedDocumentPagesChanged()
    {
        // Raises a notification for the collection property itself as well as its dependents, then
        // recomputes the processing counts.
        OnPropertyChanged(nameof(SelectedDocumentPages));
        OnPropertyChanged(nameof(SelectedDocumentTitle));
        OnPropertyChanged(nameof(HasSelectedDocumentPages));
        OnPropertyChanged(nameof(IsSelectedDocumentEmpty));
        UpdateSelectedProcessingPagesState();
    }

    public string SelectedDocumentTitle
        => SelectedDocumentNode?.Document.Title ?? SelectedDocument?.Title ?? LocalizationService.Instance["Scv.S017"];

    public bool HasSelectedDocumentPages
        => SelectedDocumentPages is { Count: > 0 };

    public bool IsSelectedDocumentEmpty
        => !HasSelectedDocumentPages;

    /// <summary>
    /// Each read walks every page of every document, and ScanSummaryText reads all three counts.
    /// One summary read therefore makes three full passes.
    /// </summary>
    public int ProcessingPagesCount =>
        Documents.SelectMany(d => d.Pages).Count(p => p.IsProcessing);

    /// <summary>
    /// A page is ready when it is not processing, has no error and is not deleted. A page that is
    /// both processing and in error counts toward both ProcessingPagesCount and FailedPagesCount.
    /// </summary>
    public int ReadyPagesCount =>
        Documents.SelectMany(d => d.Pages).Count(p => !p.IsProcessing && !p.HasProcessingError && !p.IsDeleted);

    public int FailedPagesCount =>
        Documents.SelectMany(d => d.Pages).Count(p => p.HasProcessingError);

    public bool IsScanSummaryVisible =>
        Documents.SelectMany(d => d.Pages).Any();

    public string ScanSummaryText
    {
        // Checks run in priority order: any processing page, then failures with nothing ready,
        // then nothing ready, then ready pages with or without errors. Examples: 3 ready and 1
        // failed gives StatusReadyWithErrors(3, 1); 0 ready and 2 failed gives StatusFailed(2);
        // only deleted pages gives an empty string.
        get
        {
            var loc = LocalizationService.Instance;
            int processing = ProcessingPagesCount;
            int ready = ReadyPagesCount;
            int failed = FailedPagesCount;

            if (processing > 0)
                return loc.Format("ScanWorkspace.StatusProcessing", ready, processing);

            if (failed > 0 && ready == 0)
                return loc.Format("ScanWorkspace.StatusFailed", failed);

            if (ready == 0)
                return string.Empty;

            return failed > 0
                ? loc.Format("ScanWorkspace.StatusReadyWithErrors", ready, failed)
                : loc.Format("ScanWorkspace.StatusReady", ready);
        }
    }

    public bool HasProcessingPages => ProcessingPagesCount > 0;
    /// <summary>
    /// True only when at least one page exists and none is processing or failed.
    /// </summary>
    public bool IsScanProcessingComplete => IsScanSummaryVisible && ProcessingPagesCount == 0 && FailedPagesCount == 0;

    /// <summary>
    /// Must be called whenever page processing state changes, because none of these computed
    /// properties notifies on its own.
    /// </summary>
    public void UpdateScanProcessingSummary()
    {
        OnPropertyChanged(nameof(ProcessingPagesCount));
        OnPropertyChanged(nameof(ReadyPagesCount));
        OnPropertyChanged(nameof(FailedPagesCount));
        OnPropertyChanged(nameof(IsScanSummaryVisible));
        OnPropertyChanged(nameof(ScanSummaryText));
        OnPropertyChanged(nameof(HasProcessingPages));
        OnPropertyChanged(nameof(IsScanProcessingComplete));
    }

    /// <summary>
    /// Document pages are searched first, then the flat Pages list. Returns null when the id
    /// appears in neither.
    /// </summary>
    public PageViewModel? FindPageViewModel(Guid pageId)
        => Documents.SelectMany(d => d.Pages).FirstOrDefault(p => p.Id == pageId)
           ?? Pages.FirstOrDefault(p => p.Id == pageId);

    public void ShowScannerDeviceError(string message)
    {
        // The text is set before the banner becomes visible, so the banner never shows the
        // previous message.
        ScannerDeviceErrorText = message;
        IsScannerDeviceErrorVisible = true;
    }

    public void ClearScannerDeviceError()
    {
        // The banner is hidden before its text is cleared, so it never shows up empty.
        IsScannerDeviceErrorVisible = false;
        ScannerDeviceErrorText = string.Empty;
    }

    [RelayCommand]
    private void DismissScannerDeviceError() => ClearScannerDeviceError();

    /// <summary>
    /// Presents a user-facing dialog and inline banner for a scanner failure, with concrete
    /// recovery advice. Classifies the exception; when the exception carries nothing specific the
    /// driver's own message is used to classify instead, so recognizable driver errors
    /// (device busy, missing drivers, …) still get their tailored advice.
    /// </summary>
    public string HandleScannerDeviceError(Exception exception, string? driverMessage = null)
    {
        var localizationSvc = RenreLin.Application.Services.LocalizationService.Instance;
        var kind = RenreLin.Application.Services.ScannerErrorClassifier.Classify(exception);
        // The exception's classification wins. The driver message is consulted only when the
        // exception yields Unknown, and it replaces the result only when it is recognized itself.
        if (kind == ScannerErrorKind.Unknown)
        {
            var fromDriver = RenreLin.Application.Services.ScannerErrorClassifier.FromMessage(driverMessage);
            if (fromDriver != ScannerErrorKind.Unknown)
            {
                kind = fromDriver;
            }
        }

        // Kinds that need device attention show localized advice for that kind. All other kinds
        // show the driver's raw text, or the generic unknown-error text when there is none.
        var message = RenreLin.Application.Services.ScannerErrorClassifier.RequiresDeviceAttention(kind)
            ? localizationSvc[RenreLin.Application.Services.ScannerErrorClassifier.GetAdviceKey(kind)]
            : (driverMessage ?? localizationSvc["Scanner.Error.Unknown"]);

        StatusText = message;
        // Auto-scan is switched off as part of reporting the failure.
        IsAutoScanEnabled = false;
        ShowScannerDeviceError(message);
        // MessageBox.Show is modal, so this method returns the message only after the user closes
        // the dialog.
        System.Windows.MessageBox.Show(
            message,
            localizationSvc["scanpipe.S008"],
            System.Windows.MessageBoxButton.OK,
            System.Windows.MessageBoxImage.Warning);
        return message;
    }

    /// <summary>
    /// Accepts null despite the non-nullable parameter type and does nothing in that case.
    /// </summary>
    private void AttachDocumentNodeHandlers(IEnumerable<DocumentNode> nodes)
    {
        if (nodes == null)
        {
            return;
        }

        foreach (var node in nodes)
        {
            AttachDocumentNodeHandler(node);
        }
    }

    private void AttachDocumentNodeHandler(DocumentNode node)
    {
        if (node == null)
        {
            return;
        }

        // Removing before adding keeps at most one subscription per node, however often a node is
        // attached.
        node.PropertyChanged -= OnDocumentNodePropertyChanged;
        node.PropertyChanged += OnDocumentNodePropertyChanged;
    }

    private void DetachDocumentNodeHandlers(IEnumerable<DocumentNode>? nodes)
    {
        if (nodes == null)
        {
            return;
        }

        foreach (var node in nodes)
        {
            node.PropertyChanged -= OnDocumentNodePropertyChanged;
        }
    }

    private void OnDocumentNodePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only expansion matters. Changes made while pages are loading or during a bulk expand are
        // ignored, so programmatic expand-all does not move the selection. Collapsing a node, or a
        // node no longer in Documents, is also ignored.
        if (e.PropertyName != nameof(DocumentNode.IsExpanded))
        {
            return;
        }

        if (_isLoadingPages || _isBulkExpandingDocuments)
        {
            return;
        }

        if (sender is not DocumentNode node || !node.IsExpanded)
        {
            return;
        }

        if (!Documents.Contains(node))
        {
            return;
        }

        SelectedDocument = node.Document;
        SelectedDocumentNode = node;

        NotifySelectedDocumentPagesChanged();

        // The current page is kept when it belongs to the expanded node. Otherwise the first
        // non-deleted page is chosen, then any first page, or null for an empty node.
        if (SelectedPage == null || !node.Pages.Any(p => p.Id == SelectedPage.Id))
        {
            SelectedPage = node.Pages.FirstOrDefault(p => !p.IsDeleted) ?? node.Pages.FirstOrDefault();
        }
    }

    /// <summary>
    /// Visible when the chosen option equals the localized text of Scv.S110, which is the third
    /// entry of PageLimitOptions.
    /// </summary>
    public bool IsCustomPageLimitVisible => SelectedPageLimitOption == LocalizationService.Instance["Scv.S110"];
    public bool CanConfigureCornerHoleRemoval => IsAutoProcessEnabled && IsAutoHolePunchRemovalEnabled;
    public bool CanConfigureTearRemoval => IsAutoProcessEnabled && IsAutoHolePunchRemovalEnabled;
    // Window-owned behaviors (dialog owners, storyboard timelines, commands) wire themselves to
    // these VM events so ScanWorkspace.xaml.cs doesn't have to hold the logic.
    public event EventHandler? RequestShowPageDetailsDialog;
    public event Action? RequestEnsureThumbnailStripVisible;
    public event Action? RequestEnsureDocumentTreeVisible;
    public event Action<double, Action>? RequestPlayRotateAnimation;
    public event Action? RequestFlushRotateAnimation;
    public event EventHandler? RequestShowExportDialog;
    public event EventHandler? RequestShowMergeDuplexDialog;
    public event EventHandler<DocumentNode>? RequestShowRenameDocumentDialog;
    public event EventHandler<DocumentNode>? RequestConfirmDeleteDocument;

    // Export config panel model
    public bool IsExportPreparedByContextCommand { get; set; }

    /// <summary>
    /// These radio-style properties project one enum value. Setting false is ignored, so unchecking
    /// a button never clears the scope; only checking another button changes it.
    /// </summary>
    public bool ExportAllPages
    {
        get => SelectedExportScope == ExportScope.AllPages;
        set { if (value) SelectedExportScope = ExportScope.AllPages; }
    }

    public bool ExportOnlySelectedPages
    {
        get => SelectedExportScope == ExportScope.SelectedPages;
        set { if (value) SelectedExportScope = ExportScope.SelectedPages; }
    }

    public bool ExportCurrentDocument
    {
        get => SelectedExportScope == ExportScope.CurrentDocument;
        set { if (value) SelectedExportScope = ExportScope.CurrentDocument; }
    }

    public bool ExportCustomPageRangeScope
    {
        get => SelectedExportScope == ExportScope.CustomRange;
        set { if (value) SelectedExportScope = ExportScope.CustomRange; }
    }

    /// <summary>
    /// The same radio pattern applied to the packaging mode.
    /// </summary>
    public bool ExportMergedAsSingleFile
    {
        get => SelectedExportPackagingMode == ExportPackagingMode.MergedSingleFile;
        set { if (value) SelectedExportPackagingMode = ExportPackagingMode.MergedSingleFile; }
    }

    public bool ExportEachDocumentAsFile
    {
        get => SelectedExportPackagingMode == ExportPackagingMode.PerDocument;
        set { if (value) SelectedExportPackagingMode = ExportPackagingMode.PerDocument; }
    }

    public bool ExportEachPageAsIndividualFile
    {
        get => SelectedExportPackagingMode == ExportPackagingMode.PerPage;
        set { if (value) SelectedExportPackagingMode = ExportPackagingMode.PerPage; }
    }

    // Purpose-preset selection state.
    public bool IsPresetStandardSelected        => SelectedExportPresetKey == "StandardArchive";
    public bool IsPresetPdfASelected            => SelectedExportPresetKey == "PdfAArchive";
    public bool IsPresetSingleMergedSelected    => SelectedExportPresetKey == "MergedBatchPdf";
    public bool IsPresetOfficeSelected          => SelectedExportPresetKey == "EditableOffice";
    public bool IsPresetImagesSelected          => SelectedExportPresetKey == "SeparateImages";

    public bool CanExportOnlySelectedPages => SelectedPagesCount > 0;
    public bool CanExportCurrentDocument => _exportDocumentNode != null;

    /// <summary>
    /// Exactly one naming input is visible for each packaging mode: the file name for merged
    /// output, the document rule per document, and the page rule per page.
    /// </summary>
    public bool IsFilenameInputVisible => SelectedExportPackagingMode == ExportPackagingMode.MergedSingleFile;
    public bool IsDocumentNamingRuleVisible => SelectedExportPackagingMode == ExportPackagingMode.PerDocument;
    public bool IsNamingRuleVisible => SelectedExportPackagingMode == ExportPackagingMode.PerPage;

    public bool IsPdfSecurityEnabled => EnablePdfSecurity;
    public bool HasCustomExportDirectory => !string.IsNullOrWhiteSpace(CustomExportDirectory);
    /// <summary>
    /// Example: StoragePath "root", project code "P1" and batch "B7" give root/exports/P1/B7 with
    /// the platform separator. The hint is shown when the project, the batch or the storage path is
    /// missing.
    /// </summary>
    public string DefaultExportDirectoryDisplayText
        => SelectedProject != null && SelectedBatch != null && !string.IsNullOrWhiteSpace(SelectedProject.StoragePath)
            ? Path.Combine(SelectedProject.StoragePath!, "exports", SelectedProject.Code, SelectedBatch.Code)
            : LocalizationService.Instance["ExportConfig.DestinationDefaultHint"];

    public string EffectiveExportDirectoryDisplayText
        => !string.IsNullOrWhiteSpace(CustomExportDirectory)
            ? CustomExportDirectory!
            : DefaultExportDirectoryDisplayText;

    /// <summary>
    /// Case-sensitive substring tests on the format's display text, checked in order, with the
    /// first match winning. Any format matching none of them, including the PDF variants, yields
    /// ".pdf".
    /// </summary>
    public string ExportFileExtensionLabel
    {
        get
        {
            var fmt = SelectedExportDocumentFormat;
            if (fmt.Contains("Word")) return ".docx";
            if (fmt.Contains("Excel")) return ".xlsx";
            if (fmt.Contains("TIFF")) return ".tiff";
            if (fmt.Contains("JPEG")) return ".jpg";
            if (fmt.Contains("PNG")) return ".png";
            return ".pdf";
        }
    }

    public bool IsPdfFormatSelected => SelectedExportDocumentFormat.Contains("PDF");
    /// <summary>
    /// Merging is unavailable for JPEG, for PNG, and for any format whose text contains the
    /// localized Scv.S217 string.
    /// </summary>
    public bool IsMergeOptionAvailable => !SelectedExportDocumentFormat.Contains(RenreLin.Application.Services.LocalizationService.Instance["Scv.S217"]) && !SelectedExportDocumentFormat.Contains("JPEG") && !SelectedExportDocumentFormat.Contains("PNG");

    /// <summary>
    /// The document count is floored at 1, so a workspace with no documents reads as one document
    /// in this text.
    /// </summary>
    public string ExportAllPagesDisplayText => LocalizationService.Instance.Format("ExportConfig.AllPagesFormat", TotalPagesCount, Math.Max(1, TotalDocumentsCount));
    public string ExportSelectedPagesDisplayText => LocalizationService.Instance.Format("ExportConfig.SelectedPagesFormat", SelectedPagesCount);

    public string CustomRangeMatchedText
    {
        get
        {
            // Blank or whitespace input shows a hint. Otherwise the shown count is the number of
            // pages ResolveCustomRangePages returns.
            if (string.IsNullOrWhiteSpace(ExportCustomPageRange))
            {
                return LocalizationService.Instance["ExportConfig.CustomRangeEmptyHint"];
            }

            var count = ResolveCustomRangePages().Count;
            return LocalizationService.Instance.Format("ExportConfig.CustomRangeMatchedFormat", count);
        }
    }

    public string ExportSummaryPreviewText => BuildExportSummaryPreviewText();

    public string StatusToolTipText => string.Format(LocalizationService.Instance.GetString("ScanWorkspace.StatusTooltipFormat"), StatusText);

    public string SelectedPageDisplayName => SelectedPage?.DisplayName ?? LocalizationService.Instance.GetString("ScanWorkspace.DefaultPageDisplayName");
    public string ActivePageDisplayName => SelectedPage?.DisplayName ?? LocalizationService.Instance.GetString("ScanWorkspace.ProcessingPageFallback");

    public bool IsIdleStatusVisible => !IsStatusToastVisible;

    [RelayCommand]
    private void DismissStatusToast()
    {
        // Stopping the timer keeps a pending tick from firing after the toast has already been
        // dismissed.
        _statusToastTimer?.Stop();
        IsStatusToastVisible = false;
    }

    public void SetTemporaryStatus(string message, int durationSeconds = 5)
    {
        StatusText = message;
        IsStatusToastVisible = true;
        // The DispatcherTimer is created through the UI dispatcher so that it ticks on that
        // thread. Each call stops and replaces the previous timer, so the latest message always
        // gets its full duration. Without a running Application no timer is made, and the toast
        // stays up until it is dismissed.
        System.Windows.Application.Current?.Dispatcher?.Invoke(() =>
        {
            _statusToastTimer?.Stop();
            _statusToastTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(durationSeconds)
            };
            _statusToastTimer.Tick += (s, e) =>
            {
                // Stopping the timer inside Tick makes it fire only once.
                _statusToastTimer.Stop();
                IsStatusToastVisible = false;
            };
            _statusToastTimer.Start();
        });
    }

    public bool HasOcrLowConfidenceWords => OcrLowConfidenceWordCount > 0;

    public string OcrLowConfidenceText
    {
        get
        {
            // Zero or negative counts produce an empty hint.
            if (OcrLowConfidenceWordCount <= 0)
            {
                return string.Empty;
            }

            return LocalizationService.Instance.Format("OcrDrawer.LowConfidenceHint", OcrLowConfidenceWordCount);
        }
    }

    public bool HasDeletedPages => DeletedPagesCount > 0;

    public string DeletedPagesDisplayText
        => LocalizationService.Instance.Format("ScanWorkspace.TrashButtonFormat", DeletedPagesCount);

    /// <summary>
    /// The cast truncates the value: 1.25 gives "125%", while 0.999 gives "99%".
    /// </summary>
    public string ZoomPercentText => $"{(int)(ZoomLevel * 100)}%";

    public bool IsSinglePageView => EffectiveViewMode == DocumentViewMode.SinglePage;
    public bool IsTwoPagesView => EffectiveViewMode == DocumentViewMode.TwoPages;
    public bool IsContinuousFlowView => EffectiveViewMode == DocumentViewMode.ContinuousFlow;
    public bool IsSingleOrTwoPagesView => EffectiveViewMode != DocumentViewMode.ContinuousFlow;

    /// <summary>
    /// In a two-page view with the selected page on the right, the selected page takes column 2 and
    /// its companion column 0. In every other case the selected page takes column 0 and the
    /// companion column 2.
    /// </summary>
    public int SelectedPageColumn => IsTwoPagesView && !IsSelectedPageOnLeft ? 2 : 0;
    public int CompanionPageColumn => IsTwoPagesView && !IsSelectedPageOnLeft ? 0 : 2;

    public string CompanionPageDisplayName => CompanionPage?.DisplayName ?? LocalizationService.Instance.GetString("ScanWorkspace.CompanionPageFallback");

    public double PageViewWidth
    {
        get
        {
            // Example: a viewport 1200 wide gives (1200 − 48) / 2 = 576 per page in two-page view,
            // or 1200 − 32 = 1168 in single view. Neither value drops below 120.
            if (IsTwoPagesView)
            {
                return Math.Max(120, (_lastViewportWidth - 48) / 2.0);
            }
            return Math.Max(120, _lastViewportWidth - 32);
        }
    }

    public double PageViewHeight
    {
        get
        {
            return Math.Max(120, _lastViewportHeight - 32);
        }
    }

    public void UpdateViewportDimensions(double width, double height)
    {
        // Changes of 1 unit or less in both dimensions are ignored, which avoids recomputing on
        // tiny resize jitter. When either dimension moves further, both are stored together.
        if (Math.Abs(_lastViewportWidth - width) > 1 || Math.Abs(_lastViewportHeight - height) > 1)
        {
            _lastViewportWidth = width;
            _lastViewportHeight = height;
            RefreshEffectiveViewMode();
            OnPropertyChanged(nameof(PageViewWidth));
            OnPropertyChanged(nameof(PageViewHeight));
        }
    }

    private void RefreshEffectiveViewMode()
    {
        // Auto mode shows two pages only when the viewport is at least 1150 wide and the document
        // has at least two pages. For example, a width of 1100 always gives a single page.
        if (ViewMode == DocumentViewMode.AutoResponsive)
        {
            if (_lastViewportWidth >= 1150)
            {
                if ((SelectedDocumentPages?.Count ?? 0) >= 2)
                {
                    EffectiveViewMode = DocumentViewMode.TwoPages;
                }
                else
                {
                    EffectiveViewMode = DocumentViewMode.SinglePage;
                }
            }
            else
            {
                EffectiveViewMode = DocumentViewMode.SinglePage;
            }
        }
        else
        {
            EffectiveViewMode = ViewMode;
        }

        UpdateCompanionPage();

        // The companion image loads only when none is loaded yet, and the load is not awaited.
        // Leaving two-page view clears it.
        if (IsTwoPagesView && CompanionPage != null)
        {
            if (CompanionImageSource == null)
            {
                _ = LoadCompanionImageAsync(CompanionPage.BestImagePath);
            }
        }
        else if (!IsTwoPagesView)
        {
            CompanionImageSource = null;
        }

        OnPropertyChanged(nameof(PageViewWidth));
        OnPropertyChanged(nameof(PageViewHeight));
    }

    public void UpdateCompanionPage()
    {
        // A document with fewer than two pages, no selected page, or a selected page outside the
        // list has no companion and is laid out on the left.
        if (SelectedDocumentPages == null || SelectedDocumentPages.Count <= 1 || SelectedPage == null)
        {
            CompanionPage = null;
            IsSelectedPageOnLeft = true;
            return;
        }

        var index = SelectedDocumentPages.IndexOf(SelectedPage);
        if (index < 0)
        {
            CompanionPage = null;
            IsSelectedPageOnLeft = true;
            return;
        }

        // Spreads pair indexes 0–1, 2–3 and so on. With 5 pages, index 3 pairs with 2 on the left,
        // while index 4 has no index 5 and so gets no companion.
        if (index % 2 == 0)
        {
            // Spread starts at even index (left page)
            IsSelectedPageOnLeft = true;
            var rightIndex = index + 1;
            CompanionPage = rightIndex < SelectedDocumentPages.Count ? SelectedDocumentPages[rightIndex] : null;
        }
        else
        {
            // Spread starts at odd index (right page)
            IsSelectedPageOnLeft = false;
            var leftIndex = index - 1;
            CompanionPage = leftIndex >= 0 ? SelectedDocumentPages[leftIndex] : null;
        }
    }

    [RelayCommand]
    public void SetDocumentViewMode(string? modeStr)
    {
        // Parsing is case-insensitive. A null or unrecognized string leaves ViewMode unchanged.
        if (Enum.TryParse<DocumentViewMode>(modeStr, true, out var mode))
        {
            ViewMode = mode;
        }
    }

    [RelayCommand]
    public void SelectCompanionPage()
    {
        if (CompanionPage != null)
        {
            SelectedPage = CompanionPage;
        }
    }

    [RelayCommand]
    public void SelectDocumentPage(PageViewModel? page)
    {
        // Reselecting the current page, or passing null, changes nothing.
        if (page != null && SelectedPage != page)
        {
            SelectedPage = page;
        }
    }

    public string? PagePreviewSource
    {
        get
        {
            if (SelectedPage == null) 
                return null;

            bool useOriginal = IsShowingOriginal;
            var path = useOriginal 
                ? SelectedPage.OriginalFilePath 
                : SelectedPage.ProcessedFilePath;
                
            // The version stamp produces a different source string for the same file path, which
            // is what lets a binding see a change. A null or empty path yields null.
            return string.IsNullOrEmpty(path) ? null : $"{path}?v={_previewVersionStamp}";
        }
    }
}
