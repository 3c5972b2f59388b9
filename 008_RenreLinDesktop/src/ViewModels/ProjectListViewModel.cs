/*
 * A WPF view model for a project and batch list screen. It keeps the injected services, the
 * observable state behind the project and batch create/edit dialogs, the filter and sort settings,
 * the page sizes and the deleted-project list, using CommunityToolkit source generators to create
 * the bindable properties and their change notifications. The constructor stores its dependencies,
 * fills the localized lists once, and subscribes to language changes so those lists and any
 * language-dependent texts are rebuilt and re-announced to bindings. It also offers a display form
 * of the storage path that long paths can wrap at.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;
using RenreLin.Application.Services;
using RenreLin.Domain.Interfaces;
using RenreLin.Persistence;
using RenreLin.Services;
using RenreLin.Shared;
using Wpf.Ui.Controls;
using Notify = System.Windows.MessageBox;
using Wpf.Ui;

namespace RenreLin.ViewModels
{
    public partial class ProjectListViewModel : ObservableObject
    {
        /// <summary>
        /// Every service field is readonly and is assigned exactly once in the constructor from the
        /// injected arguments.
        /// </summary>
        private readonly AppDbContext _context;
        private readonly ProjectService _projectService;
        private readonly BatchService _batchService;
        private readonly IAppSettingsService _appSettingsService;
        private readonly ActiveSessionService _activeSessionService;
        private readonly INavigationService _navigationService;
        private readonly LocalizationService _localizationService;

        /// <summary>
        /// The summary strings start empty rather than null, so bound text shows nothing until they
        /// are filled.
        /// </summary>
        [ObservableProperty] private string _selectedProjectBatchesSummary = string.Empty;
        [ObservableProperty] private string _selectedProjectDocumentsSummary = string.Empty;
        [ObservableProperty] private string _selectedProjectPagesSummary = string.Empty;
        [ObservableProperty] private string _selectedProjectProgressSummary = string.Empty;
        /// <summary>
        /// The collection instance is fixed by a getter-only property, so bindings keep one
        /// reference and see item changes through ObservableCollection notifications.
        /// </summary>
        public ObservableCollection<Project> DeletedProjects { get; } = new();

        /// <summary>
        /// The generated IsNewProjectMode setter raises PropertyChanged for each dependent listed
        /// here; a new property derived from this flag needs its own attribute, or the dialog will
        /// not refresh it. Starting at true means the dialog is in create mode until something sets
        /// it otherwise.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ProjectDialogIcon))]
        [NotifyPropertyChangedFor(nameof(ProjectDialogSubtitle))]
        [NotifyPropertyChangedFor(nameof(ProjectDialogCodeEnabled))]
        [NotifyPropertyChangedFor(nameof(ProjectStatusFieldVisibility))]
        [NotifyPropertyChangedFor(nameof(CreateProjectModeVisibility))]
        [NotifyPropertyChangedFor(nameof(EditProjectModeVisibility))]
        [NotifyPropertyChangedFor(nameof(IsProjectStoragePathChanged))]
        [NotifyPropertyChangedFor(nameof(IsUsingCustomStoragePath))]
        [NotifyPropertyChangedFor(nameof(ProjectStorageModeBadgeText))]
        private bool _isNewProjectMode = true;

        [ObservableProperty] private string _projectDialogTitle = string.Empty;

        [ObservableProperty]
        private bool _isDeletedProjectsDialogOpen;

        /// <summary>
        /// Both flags are read from the count, so they must be re-raised whenever it changes: a
        /// count of 0 gives HasDeletedProjects false and HasNoDeletedProjects true, and a count of
        /// 3 gives the reverse.
        /// </summary>
        [NotifyPropertyChangedFor(nameof(HasDeletedProjects))]
        [NotifyPropertyChangedFor(nameof(HasNoDeletedProjects))]
        [ObservableProperty]
        private int _deletedProjectsCount;

        /// <summary>
        /// Changes to the dialog code also re-raise the storage path indicators, so any badge bound
        /// to them updates as the code is typed.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsProjectStoragePathChanged))]
        [NotifyPropertyChangedFor(nameof(IsUsingCustomStoragePath))]
        [NotifyPropertyChangedFor(nameof(ProjectStorageModeBadgeText))]
        private string _projectDialogCode = string.Empty;

        /// <summary>
        /// The custom base path starts null, while the default root starts from AppPaths.DataRoot.
        /// </summary>
        private string? _customStorageBasePath;
        private string _defaultStorageRoot = AppPaths.DataRoot;

        [ObservableProperty]
        private bool _projectDialogMoveExistingData = true;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasProjectDialogStorageError))]
        private string? _projectDialogStorageError;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(BatchDialogIcon))]
        [NotifyPropertyChangedFor(nameof(BatchDialogCodeEnabled))]
        [NotifyPropertyChangedFor(nameof(BatchStatusFieldVisibility))]
        [NotifyPropertyChangedFor(nameof(CreateBatchButtonVisibility))]
        [NotifyPropertyChangedFor(nameof(SaveBatchButtonVisibility))]
        private bool _isNewBatchMode = true;

        [ObservableProperty] private string _batchDialogTitle = string.Empty;
        [ObservableProperty] private string _batchDialogCode = string.Empty;

        private List<Project> _allProjects = new();
        private List<Batch> _allBatches = new();
        private List<Project> _filteredProjects = new();
        private List<Batch> _filteredBatches = new();

        /// <summary>
        /// Page sizes are compile-time constants: 15 projects and 20 batches per page.
        /// </summary>
        private const int ProjectPageSize = 15;
        private const int BatchPageSize = 20;

        /// <summary>
        /// Each project filter property re-raises HasActiveProjectFilters, so a clear-filters
        /// indicator stays in step with every filter input.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasActiveProjectFilters))]
        private string _projectSearchText = string.Empty;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasActiveProjectFilters))]
        private ProjectStatus? _selectedProjectStatusFilter;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasActiveProjectFilters))]
        private string? _selectedClientFilter;

        /// <summary>
        /// The date bounds are nullable; each one re-raises both HasProjectDateFilter and the
        /// overall active-filter flag.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasProjectDateFilter))]
        [NotifyPropertyChangedFor(nameof(HasActiveProjectFilters))]
        private DateTime? _projectDateFrom;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasProjectDateFilter))]
        [NotifyPropertyChangedFor(nameof(HasActiveProjectFilters))]
        private DateTime? _projectDateTo;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasActiveBatchFilters))]
        private string _batchSearchText = string.Empty;

        public ObservableCollection<ProjectStatusFilterItem> ProjectStatusFilterItems { get; } = new();

        public ObservableCollection<BatchStatusFilterItem> BatchStatusFilterItems { get; } = new();

        public ObservableCollection<ProjectStatusItem> ProjectStatusItems { get; } = new();

        public ObservableCollection<BatchStatusItem> BatchStatusItems { get; } = new();

        /// <summary>
        /// Sorting starts descending, and each flip re-raises the sort symbol, text and tooltip.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(BatchSortSymbol))]
        [NotifyPropertyChangedFor(nameof(BatchSortText))]
        [NotifyPropertyChangedFor(nameof(BatchSortTooltip))]
        private bool _isBatchSortDescending = true;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasActiveBatchFilters))]
        private BatchStatus? _selectedBatchStatusFilter;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasActiveBatchFilters))]
        private bool _filterOnlyRescanNeeded;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasBatchDateFilter))]
        [NotifyPropertyChangedFor(nameof(HasActiveBatchFilters))]
        private DateTime? _batchDateFrom;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasBatchDateFilter))]
        [NotifyPropertyChangedFor(nameof(HasActiveBatchFilters))]
        private DateTime? _batchDateTo;

        private Task? _loadBatchesTask;
        private bool _isAdjustingDate;
        private bool _isResettingProjectFilters;

        /// <summary>
        /// The constructor does no database or service work beyond storing references, subscribing
        /// to language changes and building the localized lists.
        /// </summary>
        public ProjectListViewModel(
            ProjectService projectService,
            BatchService batchService,
            IAppSettingsService appSettingsService,
            ActiveSessionService activeSessionService,
            INavigationService navigationService,
            LocalizationService localizationService,
            AppDbContext context)
        {
            _projectService = projectService;
            _batchService = batchService;
            _appSettingsService = appSettingsService;
            _activeSessionService = activeSessionService;
            _navigationService = navigationService;
            _localizationService = localizationService;
            _context = context;

            // The handler ignores sender and arguments. It rebuilds the localized lists first and
            // recomputes the KPI summaries second, then re-raises the properties whose text
            // depends on the current language.
            _localizationService.LanguageChanged += (_, _) =>
            {
                RefreshLocalizedLists();
                UpdateProjectKpis();
                // Loc returns the same service instance, so raising its change is what makes
                // bindings through Loc read their strings again.
                OnPropertyChanged(nameof(Loc));
                OnPropertyChanged(nameof(BatchSortText));
                OnPropertyChanged(nameof(BatchSortTooltip));
                OnPropertyChanged(nameof(HasActiveProjectFilters));
                OnPropertyChanged(nameof(HasActiveBatchFilters));
                OnPropertyChanged(nameof(ProjectDialogSubtitle));
                OnPropertyChanged(nameof(ProjectStorageModeBadgeText));
            };

            // This initial call fills the localized lists before any language change occurs, so
            // they are not empty when the view first binds.
            RefreshLocalizedLists();
        }

        /// <summary>
        /// Exposes the localization service so the view can bind to its strings through this view
        /// model.
        /// </summary>
        public LocalizationService Loc => _localizationService;

        public bool HasDeletedProjects => DeletedProjectsCount > 0;

        public bool HasNoDeletedProjects => DeletedProjectsCount == 0;

        /// <summary>
        /// Setting the path also re-raises ProjectDialogStoragePathDisplay, because that display
        /// value is computed from this field on every read.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsProjectStoragePathChanged))]
        [NotifyPropertyChangedFor(nameof(IsUsingCustomStoragePath))]
        [NotifyPropertyChangedFor(nameof(ProjectStorageModeBadgeText))]
        [NotifyPropertyChangedFor(nameof(ProjectDialogStoragePathDisplay))]
        private string _projectDialogStoragePath = string.Empty;

        public string ProjectDialogStoragePathDisplay
        {
            get
            {
                // A null or empty path yields an empty string, never null.
                if (!string.IsNullOrEmpty(ProjectDialogStoragePath))
                {
                    // A zero-width space is inserted after each separator so the text layout can
                    // break long paths at folder boundaries. For example, C:\Data\P1 becomes C:\
                    // Data\ P1 with an invisible break point after each backslash. Only the
                    // displayed copy changes; ProjectDialogStoragePath itself keeps the real path.
                    // The inserted character is not a separator, so the second Replace adds
                    // nothing after the characters inserted by the first.
                    var separated = ProjectDialogStoragePath
                        .Replace("\\", "\\\u200B")
                        .Replace("/", "/\u200B");

                    return separated;
                }
                return string.Empty;
            }
        }
    }
}
