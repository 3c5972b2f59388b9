/*
 * Holds the scan workspace's export, naming, page-selection, status and OCR display state as
 * private fields that the toolkit's source generator turns into public properties that raise
 * change notifications. Some fields also raise notifications for other named properties, so bound
 * views re-read those whenever the field changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using RenreLin.Shared;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using RenreLin.Application.Scanners;
using RenreLin.Domain;
using RenreLin.License;
using RenreLin.Persistence;
using RenreLin.Shared.Collections;

namespace RenreLin.ViewModels;

public partial class ScanWorkspaceViewModel : ObservableObject
{
    /// <summary>
    /// Created with new() so bindings see an object, not null, before any naming mode is chosen.
    /// </summary>
    [ObservableProperty]
    private NamingModeOption _workspaceNamingModeOption = new();

    [ObservableProperty]
    private ExportScope _selectedExportScope = ExportScope.MergedPdfOnly;

    [ObservableProperty]
    private ExportPackagingMode _selectedExportPackagingMode = ExportPackagingMode.ByDocument;

    [ObservableProperty]
    private string _selectedExportPresetKey = "Universal";

    [ObservableProperty]
    private int _totalPagesCount;

    [ObservableProperty]
    private int _totalDocumentsCount;

    [ObservableProperty]
    private int _selectedPagesCount;

    /// <summary>
    /// Starts empty, so a bound text box shows no range until the user types one.
    /// </summary>
    [ObservableProperty]
    private string _exportCustomPageRange = string.Empty;

    [ObservableProperty]
    private string _exportMergedFileName = "merged_scan";

    [ObservableProperty]
    private NamingRuleOption _selectedPageNamingRuleOption = new();

    [ObservableProperty]
    private NamingRuleOption _selectedDocumentNamingRuleOption = new();

    /// <summary>
    /// The document and metadata formats are plain lowercase strings, so any value compared against
    /// them must match these exact spellings.
    /// </summary>
    [ObservableProperty]
    private string _selectedExportDocumentFormat = "pdf";

    [ObservableProperty]
    private string _selectedExportMetadataFormat = "none";

    [ObservableProperty]
    private int _selectedExportDpi = 300;

    [ObservableProperty]
    private bool _autoOpenExportFolder = true;

    [ObservableProperty]
    private bool _publishToRepository;

    [ObservableProperty]
    private bool _exportOcrTextFiles;

    [ObservableProperty]
    private string _customExportDirectory = string.Empty;

    [ObservableProperty]
    private bool _enablePdfSecurity;

    [ObservableProperty]
    private string _pdfUserPassword = string.Empty;

    [ObservableProperty]
    private string _exportDocumentDisplayText = string.Empty;

    [ObservableProperty]
    private string _selectedPageCustomName = string.Empty;

    [ObservableProperty]
    private string _selectedPageNotes = string.Empty;

    /// <summary>
    /// Nullable, because no page may be selected. Setting it also raises notifications for
    /// CombinedPreviewRotation, SelectedPageDisplayName and ActivePageDisplayName, so those
    /// bindings refresh with the selection.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CombinedPreviewRotation))]
    [NotifyPropertyChangedFor(nameof(SelectedPageDisplayName))]
    [NotifyPropertyChangedFor(nameof(ActivePageDisplayName))]
    private PageViewModel? _selectedPage;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusToolTipText))]
    private string _statusText = "Combine scan and file input into one unified workspace.";

    /// <summary>
    /// A change here also notifies IsIdleStatusVisible, so that binding re-reads it whenever the
    /// toast shows or hides.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsIdleStatusVisible))]
    private bool _isStatusToastVisible = false;

    [ObservableProperty]
    private string _ocrResultText = "OCR results will appear for the active page.";

    [ObservableProperty]
    private bool _isOcrFormattedTabSelected;

    /// <summary>
    /// Built from an empty string so the bound viewer has a document before any OCR result arrives.
    /// </summary>
    [ObservableProperty]
    private FlowDocument _ocrFormattedDocument = OcrRichTextFormatter.BuildDocument(string.Empty);

    /// <summary>
    /// A change to this count also notifies HasOcrLowConfidenceWords and OcrLowConfidenceText.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasOcrLowConfidenceWords))]
    [NotifyPropertyChangedFor(nameof(OcrLowConfidenceText))]
    private int _ocrLowConfidenceWordCount;

    /// <summary>
    /// Separate from _totalPagesCount; each field has its own generated property and notifications.
    /// </summary>
    [ObservableProperty]
    private int _totalPages;
}
