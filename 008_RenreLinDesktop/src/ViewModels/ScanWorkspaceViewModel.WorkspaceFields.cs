/*
 * Holds the scan workspace's bindable state: project, batch, document and page collections with
 * their selections, processing-page counts, scanner error display and scan options. Each field
 * uses the toolkit's ObservableProperty attribute, so a generated public property raises
 * PropertyChanged when a different value is assigned. The project and batch selections also raise
 * change notifications for the derived scope and quick-create properties named in their
 * attributes.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using RenreLin.Domain.Entities;

namespace RenreLin.ViewModels;

/// <summary>Hosts the scan workspace (Project→Batch→Document means scan/OCR into recycle-capable pages).</summary>
public partial class ScanWorkspaceViewModel : ObservableObject
{
    /// <summary>
    /// Assigning a new collection raises a notification only for the swap; adding or removing items
    /// is reported by the ObservableCollection's own CollectionChanged event.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<Project> _projects;

    /// <summary>
    /// A project change re-notifies eight dependent properties: the four scope properties shared
    /// with the batch selection plus the quick-create ones.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(WorkspaceScopeDisplayText))]
    [NotifyPropertyChangedFor(nameof(WorkspaceScopeToolTipText))]
    [NotifyPropertyChangedFor(nameof(HasProjectAndBatch))]
    [NotifyPropertyChangedFor(nameof(HasNoProjectOrBatch))]
    [NotifyPropertyChangedFor(nameof(IsQuickCreateBatchOnly))]
    [NotifyPropertyChangedFor(nameof(QuickCreateTitle))]
    [NotifyPropertyChangedFor(nameof(QuickCreateDescription))]
    [NotifyPropertyChangedFor(nameof(QuickCreateActionText))]
    private Project? _selectedProject;

    [ObservableProperty]
    private ObservableCollection<Batch> _batches;

    /// <summary>
    /// A batch change re-notifies only the four scope properties; the quick-create notifications
    /// are raised from the project selection, not from here.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(WorkspaceScopeDisplayText))]
    [NotifyPropertyChangedFor(nameof(WorkspaceScopeToolTipText))]
    [NotifyPropertyChangedFor(nameof(HasProjectAndBatch))]
    [NotifyPropertyChangedFor(nameof(HasNoProjectOrBatch))]
    private Batch? _selectedBatch;

    [ObservableProperty]
    private ObservableCollection<PageViewModel> _pages;

    [ObservableProperty]
    private ObservableCollection<DocumentNode> _documents;

    [ObservableProperty]
    private Document? _selectedDocument;

    [ObservableProperty]
    private DocumentNode? _selectedDocumentNode;

    [ObservableProperty]
    private int _selectedProcessingPagesCount;

    [ObservableProperty]
    private int _selectedActiveProcessingPagesCount;

    [ObservableProperty]
    private int _selectedDeletedProcessingPagesCount;

    [ObservableProperty]
    private string _selectedProcessingSummaryText;

    [ObservableProperty]
    private bool _hasSelectedDeletedPages;

    [ObservableProperty]
    private bool _isScannerDeviceErrorVisible;

    [ObservableProperty]
    private string _scannerDeviceErrorText;

    [ObservableProperty]
    private bool _showDeletedPages;

    [ObservableProperty]
    private ObservableCollection<ScanProfile> _scanProfiles;

    [ObservableProperty]
    private ScanProfile? _selectedScanProfile;

    [ObservableProperty]
    private string _selectedScanSourceOption;

    [ObservableProperty]
    private string _selectedPageLimitOption;

    /// <summary>
    /// Each change to the custom page count also re-notifies IsCustomPageLimitVisible, so bindings
    /// on that visibility refresh with it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCustomPageLimitVisible))]
    private int _customMaxPages;

    [ObservableProperty]
    private bool _isAutoRotateEnabled;

    [ObservableProperty]
    private bool _isAutoDespeckleEnabled;

    [ObservableProperty]
    private bool _isAutoHolePunchRemovalEnabled;

    [ObservableProperty]
    private bool _isAutoCornerHoleRemovalEnabled;

    [ObservableProperty]
    private bool _isAutoTearRemovalEnabled;

    [ObservableProperty]
    private bool _isAutoBlankPageRemovalEnabled;
}
