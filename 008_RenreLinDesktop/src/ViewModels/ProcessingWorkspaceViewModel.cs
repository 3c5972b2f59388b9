/*
 * Drives the processing workspace screen through a cascade of selection handlers: picking a
 * project loads its batches, and picking a batch loads documents, pages and metadata templates.
 * Picking a document builds its metadata form, and picking a page loads that page's OCR text after
 * a short debounce. Selections are written into ActiveSessionService, whose one-shot target tab,
 * page and document ids are read once on load and then cleared. Relay commands rotate, delete and
 * step through pages, run OCR on one page or a whole document, and extract, validate and save
 * metadata. Other commands approve or reject a document for QC and export the batch, and every OCR
 * path reads and writes one in-memory per-page result cache.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenreLin.Application.Services;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Interfaces;
using RenreLin.Ocr.Abstractions;
using RenreLin.Barcode;
using RenreLin.Pdf;
using RenreLin.License;
using RenreLin.Services;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Media.Imaging;

using RenreLin.Domain.Common;

namespace RenreLin.ViewModels;

public partial class ProcessingWorkspaceViewModel : ObservableObject
{
    /// <summary>
    /// Injected services; the repository fields serve the reads in loading and export, while page
    /// and document updates go through repositories resolved from a fresh scope.
    /// </summary>
    private readonly ProjectService _projectService;
    private readonly BatchService _batchService;
    private readonly OcrService _ocrService;
    private readonly MetadataService _metadataService;
    private readonly ExportService _exportService;
    private readonly IPageRepository _pageRepository;
    private readonly IDocumentRepository _documentRepository;
    private readonly IStorageService _storageService;
    private readonly ActiveSessionService _activeSessionService;
    private readonly SearchService _searchService;
    /// <summary>
    /// Each write below creates its own scope with using and disposes it when the method ends, so
    /// the resolved repositories live for that one operation only.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly PdfGenerator _pdfGenerator;
    private readonly LicenseManager _licenseManager;

    public ProcessingWorkspaceViewModel(
        ProjectService projectService,
        BatchService batchService,
        OcrService ocrService,
        MetadataService metadataService,
        ExportService exportService,
        IPageRepository pageRepository,
        IDocumentRepository documentRepository,
        IStorageService storageService,
        ActiveSessionService activeSessionService,
        SearchService searchService,
        IServiceScopeFactory scopeFactory,
        PdfGenerator pdfGenerator,
        LicenseManager licenseManager)
    {
        _projectService = projectService;
        _batchService = batchService;
        _ocrService = ocrService;
        _metadataService = metadataService;
        _exportService = exportService;
        _pageRepository = pageRepository;
        _documentRepository = documentRepository;
        _storageService = storageService;
        _activeSessionService = activeSessionService;
        _searchService = searchService;
        _scopeFactory = scopeFactory;
        _pdfGenerator = pdfGenerator;
        _licenseManager = licenseManager;

        // The lambda holds this view model, so every language switch of the shared
        // LocalizationService reaches OnLanguageChanged.
        LocalizationService.Instance.LanguageChanged += (_, __) => OnLanguageChanged();
    }

    /// <summary>
    /// Exposes the localization singleton under one short name for bindings and for the string
    /// lookups throughout this class.
    /// </summary>
    public LocalizationService Loc => LocalizationService.Instance;
    /// <summary>
    /// Computed on each read from ValidationErrors.Count and has no backing field, so
    /// ValidateMetadata and OnLanguageChanged raise its change notification by hand.
    /// </summary>
    public string ValidationErrorsSummary => LocalizationService.Instance.Format("Processing.ValidationErrorsSummary", ValidationErrors.Count);

    /// <summary>
    /// Refreshes text that was built in the previous language. Computed labels get a change
    /// notification, and StatusText is swapped only when it equals one of three idle messages,
    /// checked against both the current resource and a fixed English literal. Only the selected
    /// page's status label is rebuilt, and each document and page node re-renders its own text. Any
    /// other status message keeps its old wording until the next action overwrites it.
    /// </summary>
    private void OnLanguageChanged()
    {
        OnPropertyChanged(nameof(ValidationErrorsSummary));
        OnPropertyChanged(nameof(ImageViewModeText));

        // Re-translate static strings
        if (StatusText == LocalizationService.Instance["procw.S004"] || StatusText == "Ready")
            StatusText = Loc["Processing.StatusReady"];
        else if (StatusText == LocalizationService.Instance["procw.S001"] || StatusText == "No batch selected")
            StatusText = Loc["Processing.StatusNoBatchSelected"];
        else if (StatusText == LocalizationService.Instance["procw.S002"] || StatusText == "Data is valid!")
            StatusText = Loc["Processing.DataValid"];

        // Re-format dynamic strings that are visible
        if (SelectedPage != null)
            SelectedPageOcrStatusText = FormatOcrStatus(SelectedPage.OcrStatus);

        // Nodes build their own localized labels, so each document and each of its pages is asked
        // to refresh them.
        foreach (var doc in Documents)
        {
            doc.RefreshLocalizedText();
            foreach (var p in doc.Pages)
                p.RefreshLocalizedText();
        }
    }

    /// <summary>
    /// Maps each OcrStatus to its localized label; a value outside the five listed cases shows the
    /// dash that the OCR panel also uses as its empty placeholder.
    /// </summary>
    private string FormatOcrStatus(RenreLin.Domain.Enums.OcrStatus status) => status switch
    {
        RenreLin.Domain.Enums.OcrStatus.None => Loc["Processing.OcrStatusNone"],
        RenreLin.Domain.Enums.OcrStatus.Pending => Loc["Processing.OcrStatusPending"],
        RenreLin.Domain.Enums.OcrStatus.Processing => Loc["Processing.OcrStatusProcessing"],
        RenreLin.Domain.Enums.OcrStatus.Completed => Loc["Processing.OcrStatusCompleted"],
        RenreLin.Domain.Enums.OcrStatus.Failed => Loc["Processing.OcrStatusFailed"],
        _ => "—"
    };


    /// <summary>
    /// These collections form a cascade. Setting SelectedProject reloads Batches, setting
    /// SelectedBatch reloads Documents and MetadataTemplates, and setting SelectedDocument rebuilds
    /// MetadataFields, each through the generated setter calling its partial On...Changed handler
    /// below.
    /// </summary>
    [ObservableProperty] private ObservableCollection<Project> _projects = new();
    [ObservableProperty] private Project? _selectedProject;

    [ObservableProperty] private ObservableCollection<Batch> _batches = new();
    [ObservableProperty] private Batch? _selectedBatch;

    /// <summary>
    /// Documents holds DocumentNode wrappers while SelectedDocument holds the bare entity, so code
    /// finds the node for the current selection by matching Document.Id.
    /// </summary>
    [ObservableProperty] private ObservableCollection<DocumentNode> _documents = new();
    [ObservableProperty] private Document? _selectedDocument;

    /// <summary>
    /// SelectedPage changes at once on a click, but the preview and OCR panel only follow it after
    /// the debounced load in OnSelectedPageChanged.
    /// </summary>
    [ObservableProperty] private PageViewModel? _selectedPage;
    /// <summary>
    /// ZoomLevel is a scale factor where 1.0 means 100%; the zoom commands keep it within 0.1 to
    /// 5.0.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(ZoomPercentText))] private double _zoomLevel = 1.0;
    [ObservableProperty] private bool _isFitToView = true;

    /// <summary>
    /// The cast to int drops the fraction instead of rounding, so a level of 0.999 would display as
    /// 99%.
    /// </summary>
    public string ZoomPercentText => $"{(int)(ZoomLevel * 100)}%";

    /// <summary>
    /// Flipped by ToggleImageView; ImageViewModeText turns it into the localized original or
    /// processed label.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(ImageViewModeText))] private bool _isShowingOriginal;

    public string ImageViewModeText => IsShowingOriginal ? Loc["Processing.Original"] : Loc["Processing.Processed"];

    /// <summary>
    /// Describe whichever page the OCR panel currently shows. The debounced loader, the OCR
    /// commands and LoadOcrDataForPageAsync set them, and the dash is the empty placeholder for
    /// status and duration.
    /// </summary>
    [ObservableProperty] private string _ocrResultText = string.Empty;
    [ObservableProperty] private string _selectedPageOcrStatusText = "—";
    [ObservableProperty] private double _selectedPageOcrConfidence;
    [ObservableProperty] private string _selectedPageOcrDuration = "—";
    /// <summary>
    /// Only OcrDocumentAsync advances these, and its finally block resets them to zero and empty
    /// text.
    /// </summary>
    [ObservableProperty] private int _ocrProgressCurrent;
    [ObservableProperty] private int _ocrProgressTotal;
    [ObservableProperty] private string _ocrProgressText = string.Empty;

    // Cache to store OCR results in memory per page and avoid running OCR multiple times
    private readonly Dictionary<Guid, OcrResult> _ocrResultsCache = new();

    /// <summary>
    /// Overwrites any earlier entry for the same page, so the latest recognition or edited text
    /// wins. The lock is needed because the debounced loader in OnSelectedPageChanged reads and
    /// writes this dictionary from a thread-pool thread while commands use it on the UI thread.
    /// </summary>
    private void AddToOcrCache(Guid pageId, OcrResult result)
    {
        lock (_ocrResultsCache)
        {
            _ocrResultsCache[pageId] = result;
        }
    }

    /// <summary>
    /// NotNullWhen(true) lets callers use result without a null check after a true return.
    /// </summary>
    private bool TryGetFromOcrCache(Guid pageId, [NotNullWhen(true)] out OcrResult? result)
    {
        lock (_ocrResultsCache)
        {
            return _ocrResultsCache.TryGetValue(pageId, out result);
        }
    }

    /// <summary>
    /// LoadBatchDataAsync reads this index to decide which document is selected by default after a
    /// batch loads.
    /// </summary>
    [ObservableProperty] private int _selectedTabIndex = 0; // 0: OCR, 1: Metadata, 2: Validation

    /// <summary>
    /// MetadataTemplates is refilled once per batch. A user change of SelectedMetadataTemplate
    /// writes that template's DocumentType onto the selected document and rebuilds the form.
    /// </summary>
    [ObservableProperty] private ObservableCollection<MetadataTemplate> _metadataTemplates = new();
    [ObservableProperty] private MetadataTemplate? _selectedMetadataTemplate;
    /// <summary>
    /// One editable field per field definition of the active template, prefilled from stored
    /// values; ValidateMetadata and SaveDataAsync read their Value.
    /// </summary>
    [ObservableProperty] private ObservableCollection<DynamicMetadataField> _metadataFields = new();

    /// <summary>
    /// Starts with the ready message; OnLanguageChanged compares against a few known idle messages
    /// to re-translate it.
    /// </summary>
    [ObservableProperty] private string _statusText = LocalizationService.Instance["Processing.StatusReady"];
    /// <summary>
    /// The busy flags are set at the start of their command and cleared in finally, so they drop
    /// back even when the command throws.
    /// </summary>
    [ObservableProperty] private bool _isOcrRunning;
    [ObservableProperty] private bool _isSaving;
    [ObservableProperty] private bool _isValid;
    [ObservableProperty] private ObservableCollection<string> _validationErrors = new();
    [ObservableProperty] private bool _hasValidationErrors;
    [ObservableProperty] private bool _isExporting;
    [ObservableProperty] private string _exportFormat = "Excel/CSV";

    /// <summary>
    /// Written through the dispatcher callback in OnSelectedPageChanged or directly when the
    /// selection is cleared; SetProperty raises a change only when a different page is assigned.
    /// </summary>
    private PageViewModel? _selectedPageForPreview;

    public PageViewModel? SelectedPageForPreview
    {
        get => _selectedPageForPreview;
        set => SetProperty(ref _selectedPageForPreview, value);
    }

    /// <summary>
    /// Source for the newest page-selection load. Each new selection cancels the previous one, so a
    /// slower earlier load cannot overwrite the panel for the page now selected.
    /// </summary>
    private CancellationTokenSource? _selectionCancellationSource;

    /// <summary>
    /// Set while LoadMetadataForDocumentAsync pushes its chosen template into
    /// SelectedMetadataTemplate. OnSelectedMetadataTemplateChanged then ignores that change instead
    /// of writing DocumentType back and reloading the form a second time.
    /// </summary>
    private bool _isSynchronizingTemplate;

    /// <summary>
    /// The batch load starts without being awaited, so this handler returns before Batches is
    /// replaced. Clearing the project empties Batches and clears SelectedBatch, which in turn
    /// clears the document tree.
    /// </summary>
    partial void OnSelectedProjectChanged(Project? value)
    {
        if (value != null)
        {
            _activeSessionService.CurrentProject = value;
            _ = LoadBatchesAsync(value.Id);
        }
        else
        {
            _activeSessionService.CurrentProject = null;
            Batches = new ObservableCollection<Batch>();
            SelectedBatch = null;
        }
    }

    /// <summary>
    /// Document and page selection are cleared before the reload starts, so nothing keeps pointing
    /// at a node from the previous batch; LoadBatchDataAsync then picks new ones. With no batch,
    /// documents and templates are emptied and the status shows the no-batch message.
    /// </summary>
    partial void OnSelectedBatchChanged(Batch? value)
    {
        if (value != null)
        {
            _activeSessionService.CurrentBatch = value;
            SelectedDocument = null;
            SelectedPage = null;
            _ = LoadBatchDataAsync(value);
        }
        else
        {
            _activeSessionService.CurrentBatch = null;
            Documents.Clear();
            MetadataTemplates.Clear();
            SelectedDocument = null;
            SelectedPage = null;
            StatusText = Loc["Processing.StatusNoBatchSelected"];
        }
    }

    /// <summary>
    /// A new document rebuilds its form from the template matched to its DocumentType. Clearing the
    /// document wipes the fields and validation state, so errors from the previous document do not
    /// stay on screen.
    /// </summary>
    partial void OnSelectedDocumentChanged(Document? value)
    {
        if (value != null)
        {
            _ = LoadMetadataForDocumentAsync(value);
        }
        else
        {
            SelectedMetadataTemplate = null;
            MetadataFields.Clear();
            ValidationErrors.Clear();
            HasValidationErrors = false;
        }
    }

    /// <summary>
    /// Debounces page selection. Each change cancels the previous token and waits 150 ms on a
    /// thread-pool thread, then fetches OCR data only for a Completed page that is not cached, and
    /// finally hands the panel update to the UI dispatcher. Scrolling through five pages within 150
    /// ms cancels four delays, so only the last page loads. Cancellation is rechecked after the
    /// delay, after the fetch and inside the dispatcher callback, because a newer selection may
    /// arrive at any of those points.
    /// </summary>
    partial void OnSelectedPageChanged(PageViewModel? value)
    {
        // Cancel previous load
        _selectionCancellationSource?.Cancel();
        _selectionCancellationSource = new CancellationTokenSource();
        var ct = _selectionCancellationSource.Token;

        if (value != null)
        {
            // Runs on the thread pool so the delay and database reads do not block the UI thread;
            // only the dispatcher callback below touches bound properties.
            _ = Task.Run(async () =>
            {
                try
                {
                    // Task.Delay throws OperationCanceledException when cancelled during the wait,
                    // and the outer catch absorbs it.
                    await Task.Delay(150, ct);
                    if (ct.IsCancellationRequested) return;

                    OcrResult? ocrResult = null;
                    string? rawOcrText = null;
                    // A Completed page missing from the cache is fetched from the OCR service and
                    // cached. When the service has no structured result, the plain text held by
                    // SearchService is used instead, and pages in any other status skip the fetch
                    // entirely.
                    if (value.OcrStatus == RenreLin.Domain.Enums.OcrStatus.Completed && !TryGetFromOcrCache(value.Id, out ocrResult))
                    {
                        // A failed fetch leaves both ocrResult and rawOcrText null, so the panel
                        // shows the no-text message for a Completed page.
                        try
                        {
                            ocrResult = await _ocrService.GetPageOcrResultAsync(value.Page);
                            if (ocrResult != null)
                            {
                                AddToOcrCache(value.Id, ocrResult);
                            }
                            else
                            {
                                rawOcrText = await _searchService.GetPageOcrTextAsync(value.Id, ct);
                            }
                        }
                        catch (Exception)
                        {
                            // Background load failed
                        }
                    }

                    if (ct.IsCancellationRequested) return;

                    // Safely update UI properties on the UI thread
                    await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        // Rechecked on the UI thread because a newer selection may have been made
                        // while this callback waited in the dispatcher queue.
                        if (ct.IsCancellationRequested) return;

                        // The preview switches only here, after the debounce, so the image and the
                        // OCR text change together.
                        SelectedPageForPreview = value;

                        SelectedPageOcrStatusText = FormatOcrStatus(value.OcrStatus);
                        // Three outcomes are possible. A page without completed OCR gets an empty
                        // panel, and a structured result shows its text, mean confidence and
                        // duration to one decimal (2.34 seconds prints as 2.3s with a dot
                        // separator). Otherwise the panel shows the raw text or the no-text
                        // message with zero confidence.
                        if (value.OcrStatus != RenreLin.Domain.Enums.OcrStatus.Completed)
                        {
                            OcrResultText = string.Empty;
                            SelectedPageOcrConfidence = 0.0;
                            SelectedPageOcrDuration = "—";
                        }
                        else if (ocrResult != null)
                        {
                            OcrResultText = ocrResult.FullText;
                            SelectedPageOcrConfidence = ocrResult.MeanConfidence;
                            SelectedPageOcrDuration = $"{ocrResult.Duration.TotalSeconds:F1}s";
                        }
                        else
                        {
                            OcrResultText = rawOcrText ?? Loc["Processing.NoTextData"];
                            SelectedPageOcrConfidence = 0.0;
                            SelectedPageOcrDuration = "—";
                        }
                    });
                }
                catch (OperationCanceledException)
                {
                    // Expected at high scroll speed
                }
                catch (Exception)
                {
                }
            });
        }
        else
        {
            // The previous load was already cancelled above, so this synchronous reset cannot be
            // overwritten by it.
            SelectedPageForPreview = null;
            OcrResultText = string.Empty;
            SelectedPageOcrStatusText = "—";
            SelectedPageOcrConfidence = 0.0;
            SelectedPageOcrDuration = "—";
        }
    }

    /// <summary>
    /// Handles a pick in the template dropdown. The document's DocumentType is changed and saved
    /// only when it differs, then the form is rebuilt from the chosen template. Choosing no
    /// template sets DocumentType to null, saves it and empties the form. Nothing happens during
    /// synchronization or when no document is selected.
    /// </summary>
    partial void OnSelectedMetadataTemplateChanged(MetadataTemplate? value)
    {
        if (_isSynchronizingTemplate) return;

        if (SelectedDocument != null)
        {
            if (value != null)
            {
                if (SelectedDocument.DocumentType != value.DocumentType)
                {
                    SelectedDocument.DocumentType = value.DocumentType;
                    _ = UpdateDocumentTypeInDbAsync(SelectedDocument);
                }
                // Passing value as the target makes the form use exactly this template, even if
                // another template shares the same document type.
                _ = LoadMetadataForDocumentAsync(SelectedDocument, value);
            }
            else
            {
                SelectedDocument.DocumentType = null;
                _ = UpdateDocumentTypeInDbAsync(SelectedDocument);
                MetadataFields.Clear();
            }
        }
    }

    // ========================================
    // LOADING DATA
    // ========================================

    public async Task InitializeAsync()
    {
        // Restores the session's project when it is still in the freshly loaded list, and picks
        // the first project only when the session had none. A session project that no longer
        // exists leaves nothing selected.
        var projectsList = await _projectService.GetAllProjectsAsync();
        Projects = new ObservableCollection<Project>(projectsList);

        if (_activeSessionService.CurrentProject != null)
        {
            var selectedProj = Projects.FirstOrDefault(p => p.Id == _activeSessionService.CurrentProject.Id);
            if (selectedProj != null)
            {
                SelectedProject = selectedProj;
            }
        }
        else if (Projects.Count > 0)
        {
            SelectedProject = Projects[0];
        }

        // Handle navigation deep-linking: target tab index
        if (_activeSessionService.TargetWorkspaceTab.HasValue)
        {
            // The target tab is applied once and then cleared on the session, so a later visit
            // does not jump to the same tab again.
            SelectedTabIndex = _activeSessionService.TargetWorkspaceTab.Value;
            _activeSessionService.TargetWorkspaceTab = null; // Clear it after applying
        }
    }

    /// <summary>
    /// Replaces Batches with a new collection, then reselects the session's batch when it belongs
    /// to this project and is present. Otherwise it selects the first batch, or none for an empty
    /// list. Setting SelectedBatch triggers OnSelectedBatchChanged and the document load.
    /// </summary>
    private async Task LoadBatchesAsync(Guid projectId)
    {
        var batchesList = await _batchService.GetBatchesByProjectAsync(projectId);
        Batches = new ObservableCollection<Batch>(batchesList);

        // Keep selection if it is valid for the newly loaded project
        if (_activeSessionService.CurrentBatch != null && _activeSessionService.CurrentProject?.Id == projectId)
        {
            var selectedBatch = Batches.FirstOrDefault(b => b.Id == _activeSessionService.CurrentBatch.Id);
            if (selectedBatch != null)
            {
                SelectedBatch = selectedBatch;
                return;
            }
        }

        if (Batches.Count > 0)
            SelectedBatch = Batches[0];
        else
            SelectedBatch = null;
    }

    /// <summary>
    /// Documents are loaded before the deep-link search because both the page and the document
    /// lookup scan Documents. A target page takes priority over a target document, and each target
    /// id is cleared after one use even when nothing in this batch matches it.
    /// </summary>
    private async Task LoadBatchDataAsync(Batch batch)
    {
        await LoadDocumentsAndPagesAsync();
        await LoadMetadataTemplatesAsync();
        StatusText = string.Format(Loc["Processing.StatusBatchLoaded"], batch.Code);

        // Deep linking deep page selection over tab assignment
        if (_activeSessionService.TargetPageId.HasValue)
        {
            Guid targetPageId = _activeSessionService.TargetPageId.Value;
            _activeSessionService.TargetPageId = null; // clear

            PageViewModel? foundPage = null;
            DocumentNode? foundDocNode = null;
            // Linear search through every document's pages. The first match selects its document
            // before the page, and setting the document starts that document's form load.
            foreach (var docNode in Documents)
            {
                var page = docNode.Pages.FirstOrDefault(p => p.Id == targetPageId);
                if (page != null)
                {
                    foundPage = page;
                    foundDocNode = docNode;
                    break;
                }
            }

            if (foundDocNode != null && foundPage != null)
            {
                SelectedDocument = foundDocNode.Document;
                SelectedPage = foundPage;
            }
        }
        else if (_activeSessionService.TargetDocumentId.HasValue)
        {
            Guid targetDocId = _activeSessionService.TargetDocumentId.Value;
            _activeSessionService.TargetDocumentId = null; // clear

            var docNode = Documents.FirstOrDefault(node => node.Document.Id == targetDocId);
            if (docNode != null)
            {
                SelectedDocument = docNode.Document;
                if (docNode.Pages.Any())
                    SelectedPage = docNode.Pages.First();
            }
        }

        // Used when no deep link selected a document, including a target id that matched nothing.
        // On the Metadata tab the first document needing review or pending QC is preferred, and on
        // other tabs the first document with a page whose OCR is completed or pending. Either way
        // the first document is the fallback, and its first page is selected only if it has pages.
        if (SelectedDocument == null && Documents.Count > 0)
        {
            DocumentNode? defaultNode = null;
            if (SelectedTabIndex == 1) // Metadata
            {
                defaultNode = Documents.FirstOrDefault(n => n.Document.QcStatus == RenreLin.Domain.Enums.QcStatus.NeedsReview ||
                                                             n.Document.QcStatus == RenreLin.Domain.Enums.QcStatus.Pending) ?? Documents[0];
            }
            else // OCR / General
            {
                defaultNode = Documents.FirstOrDefault(n => n.Pages.Any(p => p.OcrStatus == RenreLin.Domain.Enums.OcrStatus.Completed ||
                                                                            p.OcrStatus == RenreLin.Domain.Enums.OcrStatus.Pending)) ?? Documents[0];
            }

            SelectedDocument = defaultNode.Document;
            if (defaultNode.Pages.Count > 0)
            {
                SelectedPage = defaultNode.Pages[0];
            }
        }
    }

    /// <summary>
    /// Rebuilds the tree for the selected batch. Documents are sorted by SortOrder, pages for all
    /// of them come from one repository call grouped by DocumentId, and each node's pages are
    /// sorted by PageNumber. Approve and reject call it again to show new statuses.
    /// </summary>
    public async Task LoadDocumentsAndPagesAsync()
    {
        if (SelectedBatch == null) return;

        // Save previous expanded states
        var prevExpandedStates = Documents.ToDictionary(d => d.Document.Id, d => d.IsExpanded);

        // Expanded state was captured by document id before clearing, so a refresh keeps each node
        // open or closed as it was; ToDictionary throws if two nodes share a document id.
        Documents.Clear();

        var docsList = await _documentRepository.GetByBatchIdAsync(SelectedBatch.Id);
        var orderedDocs = docsList.OrderBy(d => d.SortOrder).ToList();
        var docIds = orderedDocs.Select(d => d.Id).ToList();

        // Indexing the lookup with an id that has no pages yields an empty sequence, so a document
        // without pages still gets a node.
        var pagesList = await _pageRepository.GetByDocumentIdsAsync(docIds);
        var pagesLookup = pagesList.ToLookup(p => p.DocumentId);

        foreach (var doc in orderedDocs)
        {
            var docPages = pagesLookup[doc.Id];

            // A document seen before keeps its stored flag, and a new one defaults to expanded: a
            // node collapsed before the refresh stays collapsed, while a newly added document
            // opens.
            bool isExpanded = !prevExpandedStates.TryGetValue(doc.Id, out var expanded) || expanded;
            var docNode = new DocumentNode(doc, docPages.OrderBy(p => p.PageNumber))
            {
                IsExpanded = isExpanded
            };
            Documents.Add(docNode);
        }
    }

    /// <summary>
    /// Cleared and refilled in place. The templates carry their field definitions, which
    /// LoadMetadataForDocumentAsync turns into form fields.
    /// </summary>
    private async Task LoadMetadataTemplatesAsync()
    {
        MetadataTemplates.Clear();
        var templates = await _metadataService.GetAllTemplatesWithFieldsAsync();
        foreach (var t in templates)
        {
            MetadataTemplates.Add(t);
        }
    }

    // ========================================
    // INTERACTIONS
    // ========================================

    [RelayCommand]
    private void ZoomIn() { IsFitToView = false; ZoomLevel = Math.Min(ZoomLevel + 0.1, 5.0); }
    /// <summary>
    /// Zoom steps are 0.1 and are clamped to 0.1 and 5.0. Any manual step turns off fit-to-view,
    /// while ZoomFit turns it back on and resets the scale to 1.0.
    /// </summary>
    [RelayCommand]
    private void ZoomOut() { IsFitToView = false; ZoomLevel = Math.Max(ZoomLevel - 0.1, 0.1); }
    [RelayCommand]
    private void ZoomFit() { IsFitToView = true; ZoomLevel = 1.0; }

    /// <summary>
    /// The command parameter can be a page from the tree; anything else, including null, falls back
    /// to the selected page. Adding 360 before the modulo keeps the angle non-negative, because C#
    /// % keeps the sign of a negative left operand: 0 - 90 + 360 = 270.
    /// </summary>
    [RelayCommand]
    private async Task RotateLeftAsync(object? parameter)
    {
        var pageVm = parameter as PageViewModel ?? SelectedPage;
        if (pageVm == null) return;

        pageVm.Rotation = (pageVm.Rotation - 90 + 360) % 360;
        await SavePageRotationAsync(pageVm);
        StatusText = string.Format(Loc["Processing.RotatedLeft"], pageVm.PageNumber, pageVm.Rotation);
    }

    [RelayCommand]
    private async Task RotateRightAsync(object? parameter)
    {
        var pageVm = parameter as PageViewModel ?? SelectedPage;
        if (pageVm == null) return;

        // From a multiple of 90 the angle cycles 0, 90, 180, 270 and wraps: 270 + 90 = 360, and
        // 360 % 360 = 0.
        pageVm.Rotation = (pageVm.Rotation + 90) % 360;
        await SavePageRotationAsync(pageVm);
        StatusText = string.Format(Loc["Processing.RotatedRight"], pageVm.PageNumber, pageVm.Rotation);
    }

    /// <summary>
    /// Copies the view model's angle onto the underlying Page entity before saving it through a
    /// repository from a new scope. The view model already holds the new angle before this await
    /// begins.
    /// </summary>
    private async Task SavePageRotationAsync(PageViewModel pageVm)
    {
        using var scope = _scopeFactory.CreateScope();
        var pageRepo = scope.ServiceProvider.GetRequiredService<IPageRepository>();

        pageVm.Page.Rotation = pageVm.Rotation;
        await pageRepo.UpdateAsync(pageVm.Page);
    }

    /// <summary>
    /// Soft delete: the view model and its Page entity both get IsDeleted set and the page is
    /// saved, but the node stays in its document's page list. Nothing happens without a selected
    /// document. If the deleted page was selected, NextPage moves on, and it leaves the selection
    /// in place on the last page of the last document.
    /// </summary>
    [RelayCommand]
    private async Task DeletePageAsync(object? parameter)
    {
        var pageVm = parameter as PageViewModel ?? SelectedPage;
        if (pageVm == null || SelectedDocument == null) return;

        var deletedPage = pageVm;
        deletedPage.IsDeleted = true;

        using var scope = _scopeFactory.CreateScope();
        var pageRepo = scope.ServiceProvider.GetRequiredService<IPageRepository>();

        deletedPage.Page.IsDeleted = true;
        await pageRepo.UpdateAsync(deletedPage.Page);

        StatusText = string.Format(Loc["Processing.PageMarkedDeleted"], deletedPage.PageNumber);

        if (pageVm == SelectedPage)
        {
            NextPage();
        }
    }

    /// <summary>
    /// Steps back within the selected document's node. From its first page it jumps to the last
    /// page of the preceding document, but only when that document has pages, so an empty neighbour
    /// stops navigation rather than being skipped. IndexOf returns -1 for a page missing from the
    /// node, which is treated like the first page.
    /// </summary>
    [RelayCommand]
    private void PreviousPage()
    {
        if (SelectedPage == null || SelectedDocument == null) return;
        var node = Documents.FirstOrDefault(n => n.Document.Id == SelectedDocument.Id);
        if (node == null) return;

        int idx = node.Pages.IndexOf(SelectedPage);
        if (idx > 0)
        {
            SelectedPage = node.Pages[idx - 1];
        }
        else
        {
            // Navigate to previous document
            int docIdx = Documents.IndexOf(node);
            if (docIdx > 0 && Documents[docIdx - 1].Pages.Count > 0)
            {
                var prevNode = Documents[docIdx - 1];
                SelectedDocument = prevNode.Document;
                SelectedPage = prevNode.Pages.Last();
            }
        }
    }

    /// <summary>
    /// Mirror of PreviousPage. A page missing from the node gives -1, which is below Count - 1
    /// whenever the node has pages, so selection moves to the node's first page.
    /// </summary>
    [RelayCommand]
    private void NextPage()
    {
        if (SelectedPage == null || SelectedDocument == null) return;
        var node = Documents.FirstOrDefault(n => n.Document.Id == SelectedDocument.Id);
        if (node == null) return;

        int idx = node.Pages.IndexOf(SelectedPage);
        if (idx < node.Pages.Count - 1)
        {
            SelectedPage = node.Pages[idx + 1];
        }
        else
        {
            // Navigate to next document
            int docIdx = Documents.IndexOf(node);
            if (docIdx < Documents.Count - 1 && Documents[docIdx + 1].Pages.Count > 0)
            {
                var nextNode = Documents[docIdx + 1];
                SelectedDocument = nextNode.Document;
                SelectedPage = nextNode.Pages.First();
            }
        }
    }

    /// <summary>
    /// The preview object itself does not change, so its notification is raised by hand to make
    /// bindings on SelectedPageForPreview re-evaluate with the new IsShowingOriginal.
    /// </summary>
    [RelayCommand]
    private void ToggleImageView()
    {
        IsShowingOriginal = !IsShowingOriginal;
        if (SelectedPage != null)
        {
            // Trigger property change on current selected page preview
            OnPropertyChanged(nameof(SelectedPageForPreview));
        }
        StatusText = IsShowingOriginal ? Loc["Processing.ViewingRaw"] : Loc["Processing.ViewingProcessed"];
    }


    /// <summary>
    /// OCR runs when either OCR feature is licensed. With neither licensed, the lock reason of the
    /// basic feature goes to the status bar and a warning box. The page falls back to the selected
    /// page, and a selected project is required for its code while the document code may be null.
    /// </summary>
    [RelayCommand]
    private async Task OcrPageAsync(object? parameter)
    {
        if (!_licenseManager.IsFeatureAllowed("OcrBasic") && !_licenseManager.IsFeatureAllowed("OcrPaddle"))
        {
            StatusText = _licenseManager.GetFeatureLockReason("OcrBasic");
            MessageBox.Show(StatusText, Loc["Processing.OcrLockTitle"], MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var pageVm = parameter as PageViewModel ?? SelectedPage;
        if (pageVm == null || SelectedProject == null) return;

        IsOcrRunning = true;
        StatusText = Loc["Processing.RunningOcr"];
        try
        {
            // Fixed profile, the same as in OcrDocumentAsync: confidence threshold 80 with
            // preprocessing enabled.
            var profile = new RenreLin.Ocr.Abstractions.OcrProfile
            {
                Languages = "vie+eng", // Vietnamese and English combined
                ConfidenceThreshold = 80,
                EnablePreprocessing = true
            };

            var result = await _ocrService.RecognizePageAsync(
                pageVm.Page,
                profile,
                SelectedProject.Code,
                SelectedDocument?.Code
            );

            // A successful result is cached before anything else. The panel is updated only when
            // this page is still the selected one, because selection can change while recognition
            // is awaited.
            if (result.Success)
            {
                AddToOcrCache(pageVm.Id, result);

                if (pageVm == SelectedPage)
                {
                    OcrResultText = result.FullText;
                    SelectedPageOcrStatusText = Loc["Processing.OcrStatusCompleted"];
                    SelectedPageOcrConfidence = result.MeanConfidence;
                    SelectedPageOcrDuration = $"{result.Duration.TotalSeconds:F1}s";
                }

                pageVm.OcrStatus = RenreLin.Domain.Enums.OcrStatus.Completed;
                StatusText = Loc["Processing.OcrCompleted"];

                // Auto-extract if requested/applicable
                if (SelectedDocument != null && !string.IsNullOrEmpty(SelectedDocument.DocumentType))
                {
                    // Extraction follows only when the document already has a DocumentType, and
                    // its own status message replaces the OCR-completed one.
                    await AutoExtractAsync();
                }
            }
            else
            {
                // On a failed result, the text already in the panel is left as it was and only the
                // status label changes.
                if (pageVm == SelectedPage)
                {
                    SelectedPageOcrStatusText = Loc["Processing.OcrStatusFailed"];
                }

                pageVm.OcrStatus = RenreLin.Domain.Enums.OcrStatus.Failed;
                StatusText = string.Format(Loc["Processing.OcrError"], result.ErrorMessage);
            }
        }
        catch (Exception ex)
        {
            // An exception leaves the page's OcrStatus unchanged, whereas a failed result marks it
            // Failed.
            StatusText = string.Format(Loc["Processing.OcrError"], ex.Message);
        }
        finally
        {
            IsOcrRunning = false;
        }
    }

    /// <summary>
    /// Recognizes the pages of the selected document's node one after another, awaiting each. A
    /// failed page is marked Failed and the loop continues, but an exception from any page stops
    /// the loop and the remaining pages keep their status. The same license check and selection
    /// rules as OcrPageAsync apply.
    /// </summary>
    [RelayCommand]
    private async Task OcrDocumentAsync()
    {
        if (!_licenseManager.IsFeatureAllowed("OcrBasic") && !_licenseManager.IsFeatureAllowed("OcrPaddle"))
        {
            StatusText = _licenseManager.GetFeatureLockReason("OcrBasic");
            MessageBox.Show(StatusText, Loc["Processing.OcrLockTitle"], MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (SelectedDocument == null || SelectedProject == null) return;
        var node = Documents.FirstOrDefault(n => n.Document.Id == SelectedDocument.Id);
        if (node == null || node.Pages.Count == 0) return;

        IsOcrRunning = true;
        OcrProgressTotal = node.Pages.Count;
        OcrProgressCurrent = 0;
        // The counter advances before each call, so a four-page document starts at 0/4 and shows
        // 1/4 while its first page is being recognized.
        OcrProgressText = $"0/{node.Pages.Count}";

        StatusText = string.Format(Loc["Processing.RunningOcrPages"], node.Pages.Count);

        try
        {
            var profile = new RenreLin.Ocr.Abstractions.OcrProfile
            {
                Languages = "vie+eng",
                ConfidenceThreshold = 80,
                EnablePreprocessing = true
            };

            int successCount = 0;
            for (int i = 0; i < node.Pages.Count; i++)
            {
                var page = node.Pages[i];
                OcrProgressCurrent = i + 1;
                OcrProgressText = $"{i + 1}/{node.Pages.Count}";
                StatusText = string.Format(Loc["Processing.OcrProgress"], page.PageNumber, (i + 1), node.Pages.Count);
                // Unlike OcrPageAsync, no panel fields are set inside the loop; only statuses and
                // the cache change here.
                var result = await _ocrService.RecognizePageAsync(page.Page, profile, SelectedProject.Code, SelectedDocument.Code);
                if (result.Success)
                {
                    AddToOcrCache(page.Id, result);
                    page.OcrStatus = RenreLin.Domain.Enums.OcrStatus.Completed;
                    successCount++;
                }
                else
                {
                    page.OcrStatus = RenreLin.Domain.Enums.OcrStatus.Failed;
                }
            }

            // After the summary, the selected page's panel is refilled through
            // LoadOcrDataForPageAsync, which finds the results the loop just cached. Metadata is
            // then auto-extracted when the document has a type.
            StatusText = string.Format(Loc["Processing.OcrFinishedPages"], successCount, node.Pages.Count);

            // Reload selected page's OCR result to notify UI
            if (SelectedPage != null)
            {
                // Force refresh of SelectedPage properties
                await LoadOcrDataForPageAsync(SelectedPage);
            }

            // Auto-extract if requested/applicable
            if (!string.IsNullOrEmpty(SelectedDocument.DocumentType))
            {
                await AutoExtractAsync();
            }
        }
        catch (Exception ex)
        {
            // An exception from a page also skips the panel refresh and the extraction that follow
            // the loop.
            StatusText = string.Format(Loc["Processing.OcrDocError"], ex.Message);
        }
        finally
        {
            // Progress is cleared on every exit so the progress display drops away after success,
            // failure or an exception.
            IsOcrRunning = false;
            OcrProgressText = string.Empty;
            OcrProgressCurrent = 0;
            OcrProgressTotal = 0;
        }
    }

    /// <summary>
    /// Non-debounced counterpart to the loader in OnSelectedPageChanged, running on the caller's
    /// thread. It tries the cache, then the OCR service, then the stored plain text. The token lets
    /// a caller stop before panel fields are written, and with the default token nothing cancels. A
    /// fetch exception leaves every panel field except the status label as it was.
    /// </summary>
    private async Task LoadOcrDataForPageAsync(PageViewModel pageVm, CancellationToken ct = default)
    {
        SelectedPageOcrStatusText = FormatOcrStatus(pageVm.OcrStatus);
        if (pageVm.OcrStatus == RenreLin.Domain.Enums.OcrStatus.Completed)
        {
            if (TryGetFromOcrCache(pageVm.Id, out var cachedResult))
            {
                if (ct.IsCancellationRequested) return;
                OcrResultText = cachedResult.FullText;
                SelectedPageOcrConfidence = cachedResult.MeanConfidence;
                SelectedPageOcrDuration = $"{cachedResult.Duration.TotalSeconds:F1}s";
            }
            else
            {
                try
                {
                    var result = await _ocrService.GetPageOcrResultAsync(pageVm.Page);
                    if (ct.IsCancellationRequested) return;

                    if (result != null)
                    {
                        AddToOcrCache(pageVm.Id, result);
                        OcrResultText = result.FullText;
                        SelectedPageOcrConfidence = result.MeanConfidence;
                        SelectedPageOcrDuration = $"{result.Duration.TotalSeconds:F1}s";
                    }
                    else
                    {
                        string? text = await _searchService.GetPageOcrTextAsync(pageVm.Id, ct);
                        if (ct.IsCancellationRequested) return;
                        OcrResultText = text ?? Loc["Processing.NoTextData"];
                        SelectedPageOcrConfidence = 0.0;
                        SelectedPageOcrDuration = "—";
                    }
                }
                catch (Exception)
                {
                    if (ct.IsCancellationRequested) return;
                }
            }
        }
        else
        {
            OcrResultText = string.Empty;
            SelectedPageOcrConfidence = 0.0;
            SelectedPageOcrDuration = "—";
        }
    }

    /// <summary>
    /// Chooses a template in three steps: the requested one if it is still in MetadataTemplates,
    /// else the first whose DocumentType matches the document's ignoring case, else, for a document
    /// with no type, the first template. When a typed document matches no template, the form is
    /// built from the template already selected in the dropdown, or stays empty if none is
    /// selected.
    /// </summary>
    private async Task LoadMetadataForDocumentAsync(Document doc, MetadataTemplate? targetTemplate = null)
    {
        Guid docId = doc.Id;
        MetadataFields.Clear();
        ValidationErrors.Clear();
        HasValidationErrors = false;

        MetadataTemplate? template = null;
        if (targetTemplate != null && MetadataTemplates.Any(t => t.Id == targetTemplate.Id))
        {
            template = targetTemplate;
        }
        else if (!string.IsNullOrEmpty(doc.DocumentType))
        {
            template = MetadataTemplates.FirstOrDefault(t => t.DocumentType.Equals(doc.DocumentType, StringComparison.OrdinalIgnoreCase));
        }
        else
        {
            template = MetadataTemplates.FirstOrDefault();
        }

        if (template != null)
        {
            // Synchronize top dropdown if it doesn't match
            if (SelectedMetadataTemplate?.Id != template.Id)
            {
                // The flag is reset in finally so an exception raised during the assignment cannot
                // leave later user picks ignored.
                _isSynchronizingTemplate = true;
                try
                {
                    SelectedMetadataTemplate = template;
                }
                finally
                {
                    _isSynchronizingTemplate = false;
                }
            }
        }

        var activeTemplate = template ?? SelectedMetadataTemplate;
        if (activeTemplate == null) return;

        // Stored values come from a repository in a fresh scope. docId was captured before the
        // await so the check below can tell whether the selection moved on meanwhile.
        using var scope = _scopeFactory.CreateScope();
        var mvRepo = scope.ServiceProvider.GetRequiredService<IDocumentMetadataValueRepository>();
        var existingValues = await mvRepo.GetByDocumentIdAsync(doc.Id);

        if (SelectedDocument?.Id != docId) return;   // Document changed while DB was loading

        // Values are keyed by field definition id, and a later entry for the same field overwrites
        // an earlier one. Fields with no stored value are passed null from TryGetValue.
        var valueDict = new Dictionary<Guid, string>();
        foreach (var v in existingValues)
            valueDict[v.FieldDefinitionId] = v.Value;

        // Form fields are added in SortOrder, which fixes the order they appear in.
        foreach (var f in activeTemplate.Fields.OrderBy(f => f.SortOrder))
        {
            valueDict.TryGetValue(f.Id, out var existing);
            var dynamicField = new DynamicMetadataField(f, existing);
            MetadataFields.Add(dynamicField);
        }
    }

    /// <summary>
    /// Saves the whole document entity, not only its type, through a repository from its own scope;
    /// the callers start it without awaiting.
    /// </summary>
    private async Task UpdateDocumentTypeInDbAsync(Document doc)
    {
        using var scope = _scopeFactory.CreateScope();
        var docRepo = scope.ServiceProvider.GetRequiredService<IDocumentRepository>();
        await docRepo.UpdateAsync(doc);
    }

    /// <summary>
    /// Gathers input for the metadata service. This includes the stored OCR text of every page in
    /// the selected document, joined by line breaks with empty pages skipped, and the file name of
    /// the first page's original path. It also includes the cached OCR result, image path and size
    /// of the selected page only, and the barcode list is always empty. The form is then reloaded
    /// from the database, so extracted values appear through the normal load path.
    /// </summary>
    [RelayCommand]
    private async Task AutoExtractAsync()
    {
        if (SelectedDocument == null || SelectedProject == null) return;

        StatusText = Loc["Processing.ExtractingMetadata"];

        try
        {
            var node = Documents.FirstOrDefault(n => n.Document.Id == SelectedDocument.Id);
            if (node == null) return;

            var fullTextBuilder = new StringBuilder();
            foreach (var page in node.Pages)
            {
                string? t = await _searchService.GetPageOcrTextAsync(page.Id);
                if (!string.IsNullOrEmpty(t)) fullTextBuilder.AppendLine(t);
            }

            // For a document without pages this stays empty, and Path.GetFileName of an empty
            // string returns an empty string.
            string firstFileName = node.Pages.FirstOrDefault()?.OriginalFilePath ?? "";

            using var scope = _scopeFactory.CreateScope();
            var metaService = scope.ServiceProvider.GetRequiredService<MetadataService>();

            OcrResult? ocrResult = null;
            // Only the selected page's result is passed, and only if it is cached. Its image path
            // prefers the processed file over the original, and a missing page gives a size of 0
            // by 0.
            if (SelectedPage != null && TryGetFromOcrCache(SelectedPage.Id, out var cachedRes))
            {
                ocrResult = cachedRes;
            }

            var extracted = await metaService.AutoExtractMetadataAsync(
                SelectedDocument,
                new List<BarcodeResult>(),
                fullTextBuilder.ToString(),
                Path.GetFileName(firstFileName),
                ocrResult,
                SelectedPage?.Page?.ProcessedFilePath ?? SelectedPage?.Page?.OriginalFilePath,
                null,
                SelectedPage?.Page?.Width ?? 0,
                SelectedPage?.Page?.Height ?? 0,
                SelectedMetadataTemplate
            );

            await LoadMetadataForDocumentAsync(SelectedDocument, SelectedMetadataTemplate);
            // The number of extracted values is appended to the message, giving for instance "
            // (3)". A count of zero shows a separate message.
            if (extracted.Count > 0)
            {
                StatusText = Loc["Processing.ExtractionCompleted"] + $" ({extracted.Count})";
            }
            else
            {
                StatusText = LocalizationService.Instance["procw.S003"];
            }
        }
        catch (Exception ex)
        {
            StatusText = string.Format(Loc["Processing.ExtractionError"], ex.Message);
        }
    }

    /// <summary>
    /// Checks each field in form order and collects every message into ValidationErrors. A blank
    /// required field fails and skips the other checks, while a non-blank value is matched against
    /// its regex, if any, and then range-checked. One field can add several messages, but its
    /// ErrorMessage keeps only the last.
    /// </summary>
    [RelayCommand]
    private void ValidateMetadata()
    {
        if (SelectedDocument == null) return;

        ValidationErrors.Clear();
        HasValidationErrors = false;

        foreach (var field in MetadataFields)
        {
            field.HasError = false;
            field.ErrorMessage = string.Empty;

            if (field.Definition.IsRequired && string.IsNullOrWhiteSpace(field.Value))
            {
                field.HasError = true;
                field.ErrorMessage = string.Format(Loc["Processing.FieldRequired"], field.Definition.Label);
                ValidationErrors.Add(field.ErrorMessage);
                continue;
            }

            if (!string.IsNullOrWhiteSpace(field.Value))
            {
                // Check Regex
                if (!string.IsNullOrEmpty(field.Definition.RegexValidation))
                {
                    // Regex.IsMatch searches rather than matching the whole value, so a pattern of
                    // four digits accepts "x1234y" unless it is anchored. A pattern that fails to
                    // parse throws, and the empty catch lets the field pass.
                    try
                    {
                        if (!Regex.IsMatch(field.Value, field.Definition.RegexValidation))
                        {
                            field.HasError = true;
                            field.ErrorMessage = string.Format(Loc["Processing.FieldRegexInvalid"], field.Definition.Label);
                            ValidationErrors.Add(field.ErrorMessage);
                        }
                    }
                    catch { }
                }

                // Check Date/Number ranges
                if (field.Definition.DataType == RenreLin.Domain.Enums.MetadataFieldType.Number ||
                    (field.Definition.DataType == RenreLin.Domain.Enums.MetadataFieldType.Date && !DateTime.TryParse(field.Value, out _) && !DateTime.TryParseExact(field.Value, "dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out _)))
                {
                    // The range check runs for Number fields, and also for Date fields whose value
                    // is neither a date in the current culture nor in dd/MM/yyyy form. Such a date
                    // passes only if it parses as a number within range. A Date value in
                    // dd/MM/yyyy form skips this block, while "abc" fails both date parses and
                    // gets the must-be-number message.
                    if (double.TryParse(field.Value, out double val))
                    {
                        // Bounds are inclusive and checked independently: with a minimum of 1 and
                        // a maximum of 10, a value of 0 adds the minimum message, 11 adds the
                        // maximum message, and 1 and 10 pass.
                        if (field.Definition.MinValue.HasValue && val < field.Definition.MinValue.Value)
                        {
                            field.HasError = true;
                            field.ErrorMessage = string.Format(Loc["Processing.FieldMinVal"], field.Definition.Label, field.Definition.MinValue.Value);
                            ValidationErrors.Add(field.ErrorMessage);
                        }
                        if (field.Definition.MaxValue.HasValue && val > field.Definition.MaxValue.Value)
                        {
                            field.HasError = true;
                            field.ErrorMessage = string.Format(Loc["Processing.FieldMaxVal"], field.Definition.Label, field.Definition.MaxValue.Value);
                            ValidationErrors.Add(field.ErrorMessage);
                        }
                    }
                    else
                    {
                        field.HasError = true;
                        field.ErrorMessage = string.Format(Loc["Processing.FieldMustBeNumber"], field.Definition.Label);
                        ValidationErrors.Add(field.ErrorMessage);
                    }
                }
            }
        }

        // Derived from the message count after the loop, so ApproveProcessingAsync can read
        // HasValidationErrors right after calling this method.
        HasValidationErrors = ValidationErrors.Count > 0;
        OnPropertyChanged(nameof(ValidationErrorsSummary));

        if (HasValidationErrors)
        {
            StatusText = string.Format(Loc["Processing.ValidationDetectedErrors"], ValidationErrors.Count);
        }
        else
        {
            StatusText = Loc["Processing.DataValid"];
        }
    }

    /// <summary>
    /// Saves three things in order. First the OCR panel text becomes the selected page's OCR result
    /// when it is not blank, then every metadata field value is saved, then the document and all
    /// its pages are set to pending QC. An exception stops the remaining steps and shows the error,
    /// and the steps already finished are not undone here.
    /// </summary>
    [RelayCommand]
    private async Task SaveDataAsync()
    {
        if (SelectedDocument == null || SelectedProject == null) return;

        IsSaving = true;
        StatusText = Loc["Processing.Saving"];
        try
        {
            // Save OCR result if edited
            if (SelectedPage != null && !string.IsNullOrWhiteSpace(OcrResultText))
            {
                // The edited text is applied to the cached result, else the stored one, else a new
                // result marked successful. Properties other than text and blocks, such as
                // confidence and duration, keep their existing values.
                OcrResult? ocrResult = null;
                if (TryGetFromOcrCache(SelectedPage.Id, out var cachedRes))
                {
                    ocrResult = cachedRes;
                }
                else
                {
                    ocrResult = await _ocrService.GetPageOcrResultAsync(SelectedPage.Page);
                }

                if (ocrResult == null)
                {
                    ocrResult = new OcrResult { Success = true };
                }

                UpdateOcrResultFromText(ocrResult, OcrResultText);
                AddToOcrCache(SelectedPage.Id, ocrResult);

                await _ocrService.SavePageOcrResultAsync(SelectedPage.Page, ocrResult, SelectedProject.Code, SelectedDocument.Code);
            }

            // Save metadata fields
            var valuesDict = new Dictionary<Guid, string>();
            // Every field is sent, empty ones included, keyed by its field definition id.
            foreach (var field in MetadataFields)
            {
                valuesDict[field.Definition.Id] = field.Value;
            }
            await _metadataService.SaveMetadataValuesAsync(SelectedDocument.Id, valuesDict);

            // Save Document Status
            SelectedDocument.ProcessingStatus = RenreLin.Domain.Enums.ProcessingStatus.PendingQC;
            SelectedDocument.QcStatus = RenreLin.Domain.Enums.QcStatus.Pending;
            using var scope = _scopeFactory.CreateScope();
            var docRepo = scope.ServiceProvider.GetRequiredService<IDocumentRepository>();
            var pageRepo = scope.ServiceProvider.GetRequiredService<IPageRepository>();

            // Pages are read again through the scoped repository rather than taken from the tree,
            // and each is updated one by one before the document itself.
            var pages = await pageRepo.GetByDocumentIdAsync(SelectedDocument.Id);
            foreach (var p in pages)
            {
                p.QcStatus = RenreLin.Domain.Enums.QcStatus.Pending;
                await pageRepo.UpdateAsync(p);
            }
            await docRepo.UpdateAsync(SelectedDocument);

            StatusText = Loc["Processing.SaveSuccess"];
        }
        catch (Exception ex)
        {
            StatusText = string.Format(Loc["Processing.SaveError"], ex.Message);
        }
        finally
        {
            IsSaving = false;
        }
    }

    /// <summary>
    /// Replaces FullText and rebuilds Blocks as one block holding one line per text line, every
    /// line and word at confidence 100, with words split on single spaces. The \r\n separator comes
    /// first so a Windows line end is not split into two breaks. For example "A B\r\nC" gives lines
    /// "A B" and "C" with words A, B and C, and an empty line stays as a line with no words.
    /// </summary>
    private void UpdateOcrResultFromText(OcrResult ocrResult, string newText)
    {
        ocrResult.FullText = newText;
        var lines = newText.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
        var blocks = new List<OcrBlock>();
        var lineElements = new List<OcrLine>();

        for (int i = 0; i < lines.Length; i++)
        {
            var t = lines[i];
            var line = new OcrLine
            {
                Index = i,
                Text = t,
                Confidence = 100.0,
                Words = t.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                           .Select((w, idx) => new OcrWord { Text = w, Confidence = 100.0, NeedsReview = false })
                           .ToList()
            };
            lineElements.Add(line);
        }

        blocks.Add(new OcrBlock
        {
            Index = 0,
            Lines = lineElements
        });
        ocrResult.Blocks = blocks;
    }

    /// <summary>
    /// Runs ValidateMetadata first and stops on any error. It then marks the document and its pages
    /// pending QC, as SaveDataAsync does but without saving the form values, and tries to publish
    /// the document. A publish exception is caught and ignored, so the success message shows either
    /// way and RepositoryStatus changes only after a successful publish. The tree is reloaded last.
    /// </summary>
    [RelayCommand]
    private async Task ApproveProcessingAsync()
    {
        if (SelectedDocument == null) return;
        ValidateMetadata();
        if (HasValidationErrors)
        {
            StatusText = Loc["Processing.CannotApproveInvalid"];
            return;
        }

        SelectedDocument.ProcessingStatus = RenreLin.Domain.Enums.ProcessingStatus.PendingQC;
        SelectedDocument.QcStatus = RenreLin.Domain.Enums.QcStatus.Pending;
        using var scope = _scopeFactory.CreateScope();
        var docRepo = scope.ServiceProvider.GetRequiredService<IDocumentRepository>();
        var pageRepo = scope.ServiceProvider.GetRequiredService<IPageRepository>();

        var pages = await pageRepo.GetByDocumentIdAsync(SelectedDocument.Id);
        foreach (var p in pages)
        {
            p.QcStatus = RenreLin.Domain.Enums.QcStatus.Pending;
            await pageRepo.UpdateAsync(p);
        }
        await docRepo.UpdateAsync(SelectedDocument);

        // Auto-publish
        var repoService = scope.ServiceProvider.GetRequiredService<RepositoryService>();
        try
        {
            await repoService.PublishDocumentAsync(SelectedDocument.Id, Loc["Processing.AutoPublishNote"], "Hệ thống");
            SelectedDocument.RepositoryStatus = RenreLin.Domain.Enums.RepositoryStatus.Published;
        }
        catch (Exception) { }

        StatusText = Loc["Processing.ApproveSuccess"];
        await LoadDocumentsAndPagesAsync(); // Refresh tree status
    }

    /// <summary>
    /// Sets the document's processing and QC status, and every page's QC status, to Rejected
    /// without any validation, then rebuilds the tree to show it.
    /// </summary>
    [RelayCommand]
    private async Task RejectProcessingAsync()
    {
        if (SelectedDocument == null) return;
        SelectedDocument.ProcessingStatus = RenreLin.Domain.Enums.ProcessingStatus.Rejected;
        SelectedDocument.QcStatus = RenreLin.Domain.Enums.QcStatus.Rejected;
        using var scope = _scopeFactory.CreateScope();
        var docRepo = scope.ServiceProvider.GetRequiredService<IDocumentRepository>();
        var pageRepo = scope.ServiceProvider.GetRequiredService<IPageRepository>();

        var pages = await pageRepo.GetByDocumentIdAsync(SelectedDocument.Id);
        foreach (var p in pages)
        {
            p.QcStatus = RenreLin.Domain.Enums.QcStatus.Rejected;
            await pageRepo.UpdateAsync(p);
        }
        await docRepo.UpdateAsync(SelectedDocument);
        StatusText = Loc["Processing.QcRejected"];
        await LoadDocumentsAndPagesAsync();
    }

    /// <summary>
    /// Exports each document of the selected batch with a fixed quick profile: searchable PDF, JSON
    /// metadata, text files, no images, and files named by document code. The gate is the PDF
    /// export license. Afterwards the batch is marked exported and the folder opens in Explorer.
    /// </summary>
    [RelayCommand]
    private async Task ExportDataAsync()
    {
        if (SelectedBatch == null || SelectedProject == null) return;

        if (!_licenseManager.IsFeatureAllowed("ExportPdf"))
        {
            StatusText = _licenseManager.GetFeatureLockReason("ExportPdf");
            MessageBox.Show(StatusText, Loc["Processing.ExportLockTitle"], MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        IsExporting = true;
        StatusText = Loc["Processing.ExportingData"];

        try
        {
            var defaultProfile = new ExportProfile
            {
                Name = "QuickExport",
                DocumentFormat = "SearchablePDF",
                ImageFormat = "None",
                MetadataFormat = "JSON",
                NamingTemplate = "{DocumentCode}",
                ExportTxtFiles = true
            };

            var docs = await _documentRepository.GetByBatchIdAsync(SelectedBatch.Id);

            string localPath;
            // The default folder is exports, then project code, then batch code under the
            // project's storage path, or under a folder in My Documents when the project has no
            // path. It is created before the dialog so the dialog can start there.
            if (!string.IsNullOrWhiteSpace(SelectedProject.StoragePath))
            {
                localPath = Path.Combine(SelectedProject.StoragePath, "exports", SelectedProject.Code, SelectedBatch.Code);
            }
            else
            {
                localPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "MimeRio_Exports", SelectedProject.Code, SelectedBatch.Code);
            }
            Directory.CreateDirectory(localPath);

            // The folder picker appears only when an application object exists. Cancelling it or
            // returning an empty name keeps the default folder.
            if (System.Windows.Application.Current != null)
            {
                var dialog = new Microsoft.Win32.OpenFolderDialog
                {
                    Title = Loc["ExportConfig.SelectExportFolderTitle"],
                    Multiselect = false,
                    InitialDirectory = localPath
                };

                if (dialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(dialog.FolderName))
                {
                    localPath = dialog.FolderName;
                    Directory.CreateDirectory(localPath);
                }
            }

            // Each document's pages are read and their OCR results fetched one at a time, in the
            // order the repository returns the pages. A page without a stored result adds null at
            // its position.
            foreach (var doc in docs)
            {
                var pages = await _pageRepository.GetByDocumentIdAsync(doc.Id);

                var docOcrResults = new List<OcrResult>();
                foreach (var page in pages)
                {
                    var res = await _ocrService.GetPageOcrResultAsync(page);
                    docOcrResults.Add(res);
                }

                await _exportService.ExportDocumentAsync(
                    doc.Id,
                    defaultProfile,
                    SelectedProject.Code,
                    SelectedBatch.Code,
                    localPath,
                    docOcrResults
                );
            }

            // Update batch export status if all documents are exported/published
            try
            {
                if (SelectedBatch != null)
                {
                    // ExportStatus is always set to Exported, while Status is raised to Exported
                    // only when it is lower in enum order, so a later status is not moved back. A
                    // failed batch update is ignored and the export still reports completion.
                    SelectedBatch.ExportStatus = RenreLin.Domain.Enums.BatchStatus.Exported;
                    if (SelectedBatch.Status < RenreLin.Domain.Enums.BatchStatus.Exported)
                    {
                        SelectedBatch.Status = RenreLin.Domain.Enums.BatchStatus.Exported;
                    }
                    await _batchService.UpdateBatchAsync(SelectedBatch);
                }
            }
            catch (Exception) { }

            StatusText = Loc["Processing.ExportCompleted"];

            try
            {
                // ArgumentList passes the path as one argument, so spaces in the folder name need
                // no quoting; a failure to launch Explorer is ignored.
                var startInfo = new ProcessStartInfo("explorer.exe");
                startInfo.ArgumentList.Add(localPath);
                Process.Start(startInfo);
            }
            catch { }
        }
        catch (Exception ex)
        {
            // An exception ends the export loop at the failing document. Documents before it were
            // already exported, and the batch status is left unchanged.
            StatusText = string.Format(Loc["Processing.ExportError"], ex.Message);
        }
        finally
        {
            IsExporting = false;
        }
    }
}
