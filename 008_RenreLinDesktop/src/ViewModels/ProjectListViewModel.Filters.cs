/*
 * Filters the in-memory project and batch lists into paged observable collections, derives the
 * display state of the project and batch dialogs, and handles choosing and validating a project's
 * storage folder. ApplyProjectFilters and ApplyBatchFilters each rebuild a private filtered list,
 * then copy only the first page into Projects or Batches. LoadMoreProjects and LoadMoreBatches
 * append further slices from those same filtered lists, so the filtered lists must be current
 * before paging. ApplyBatchFilters ends by starting an asynchronous KPI recount that guards
 * against stale results with a version counter. RefreshLocalizedLists rebuilds every status and
 * client option list with current language labels and keeps the user's selections where they still
 * exist.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Linq.Expressions;
using System.IO;
using System.Windows;
using WinForms = System.Windows.Forms;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using RenreLin.Application.Services;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;
using RenreLin.Shared;
using RenreLin.Shared.Helpers;
using Wpf.Ui.Controls;

namespace RenreLin.ViewModels;

public partial class ProjectListViewModel : ObservableObject
{
    public bool HasProjectDialogStorageError => !string.IsNullOrWhiteSpace(ProjectDialogStorageError);
    /// <summary>
    /// True only in edit mode with a project loaded. It compares the saved StoragePath with the
    /// path resolved from the dialog's path, code and default root, so the comparison happens on
    /// resolved paths rather than raw dialog text.
    /// </summary>
    public bool IsProjectStoragePathChanged =>
        !IsNewProjectMode &&
        CurrentEditingProject != null &&
        !StoragePathValidator.NormalizedEquals(
            CurrentEditingProject.StoragePath,
            StoragePathValidator.ResolveProjectStoragePath(ProjectDialogStoragePath, ProjectDialogCode, _defaultStorageRoot));

    /// <summary>
    /// Default versus custom is decided by the validator from the dialog path, project code and
    /// default root, not by whether a folder was browsed.
    /// </summary>
    public bool IsUsingCustomStoragePath =>
        !StoragePathValidator.IsDefaultProjectStoragePath(ProjectDialogStoragePath, ProjectDialogCode, _defaultStorageRoot);

    public string ProjectDialogSubtitle => IsNewProjectMode
        ? _localizationService["Dialog.CreateProject.Subtitle"]
        : _localizationService["Dialog.EditProject.Subtitle"];

    public string ProjectStorageModeBadgeText => IsUsingCustomStoragePath
        ? _localizationService["Dialog.ProjectStorage.CustomBadge"]
        : _localizationService["Dialog.ProjectStorage.DefaultBadge"];

    public SymbolRegular ProjectDialogIcon =>
        IsNewProjectMode ? SymbolRegular.ClipboardAdd24 : SymbolRegular.Edit24;

    public bool ProjectDialogCodeEnabled => IsNewProjectMode;

    /// <summary>
    /// The status field is hidden in create mode, and the create and edit panels below are always
    /// shown in opposite states; the batch properties further down follow the same pattern with
    /// IsNewBatchMode.
    /// </summary>
    public Visibility ProjectStatusFieldVisibility =>
        IsNewProjectMode ? Visibility.Collapsed : Visibility.Visible;

    public Visibility CreateProjectModeVisibility =>
        IsNewProjectMode ? Visibility.Visible : Visibility.Collapsed;

    public Visibility EditProjectModeVisibility =>
        IsNewProjectMode ? Visibility.Collapsed : Visibility.Visible;

    public SymbolRegular BatchDialogIcon =>
        IsNewBatchMode ? SymbolRegular.Add24 : SymbolRegular.Edit24;

    public bool BatchDialogCodeEnabled => IsNewBatchMode;

    public Visibility BatchStatusFieldVisibility =>
        IsNewBatchMode ? Visibility.Collapsed : Visibility.Visible;

    public Visibility CreateBatchButtonVisibility =>
        IsNewBatchMode ? Visibility.Visible : Visibility.Collapsed;

    public Visibility SaveBatchButtonVisibility =>
        IsNewBatchMode ? Visibility.Collapsed : Visibility.Visible;

    public bool HasProjectDateFilter => ProjectDateFrom.HasValue || ProjectDateTo.HasValue;

    /// <summary>
    /// The client filter counts as active only when it matches none of three "all" labels: the
    /// proj.S001 text, the ProjectManagement.All text, or the literal "All". The same test appears
    /// in ApplyProjectFilters, so this flag and the actual filtering agree.
    /// </summary>
    public bool HasActiveProjectFilters =>
        !string.IsNullOrWhiteSpace(ProjectSearchText) ||
        SelectedProjectStatusFilter.HasValue ||
        (!string.IsNullOrEmpty(SelectedClientFilter) && SelectedClientFilter != LocalizationService.Instance["proj.S001"] && SelectedClientFilter != _localizationService["ProjectManagement.All"] && SelectedClientFilter != "All") ||
        HasProjectDateFilter;

    public bool HasBatchDateFilter => BatchDateFrom.HasValue || BatchDateTo.HasValue;

    /// <summary>
    /// Unlike the project version, this includes the rescan-only toggle. Sort direction is not
    /// counted as a filter.
    /// </summary>
    public bool HasActiveBatchFilters =>
        !string.IsNullOrWhiteSpace(BatchSearchText) ||
        SelectedBatchStatusFilter.HasValue ||
        FilterOnlyRescanNeeded ||
        HasBatchDateFilter;

    public SymbolRegular BatchSortSymbol => IsBatchSortDescending
        ? SymbolRegular.ArrowDown24
        : SymbolRegular.ArrowUp24;

    public string BatchSortText => IsBatchSortDescending
        ? _localizationService["ProjectManagement.SortNewest"]
        : _localizationService["ProjectManagement.SortOldest"];

    public string BatchSortTooltip => IsBatchSortDescending
        ? _localizationService["ProjectManagement.SortNewestTooltip"]
        : _localizationService["ProjectManagement.SortOldestTooltip"];

    public Project? EditingProject => CurrentEditingProject;

    /// <summary>
    /// Each list is cleared and refilled, so the current selection is saved first and put back
    /// afterwards. Every status list skips the statuses rejected by IsVisibleBatchStatus. The final
    /// UpdateClientFilters call rebuilds the client list with the "all" label in the current
    /// language.
    /// </summary>
    public void RefreshLocalizedLists()
    {
        var currentProjectStatus = SelectedProjectStatusFilter;
        ProjectStatusFilterItems.Clear();
        // The entry with a null Value stands for "all statuses" and matches a null
        // SelectedProjectStatusFilter.
        ProjectStatusFilterItems.Add(new ProjectStatusFilterItem { Value = null, DisplayName = _localizationService["ProjectManagement.AllStatuses"] });
        foreach (var s in Enum.GetValues<ProjectStatus>())
            ProjectStatusFilterItems.Add(new ProjectStatusFilterItem { Value = s, DisplayName = _localizationService.GetEnumText(s) });
        SelectedProjectStatusFilter = currentProjectStatus;

        var currentBatchStatus = SelectedBatchStatusFilter;
        BatchStatusFilterItems.Clear();
        BatchStatusFilterItems.Add(new BatchStatusFilterItem { Value = null, DisplayName = _localizationService["ProjectManagement.AllStatuses"] });
        foreach (var s in Enum.GetValues<BatchStatus>())
        {
            if (IsVisibleBatchStatus(s))
                BatchStatusFilterItems.Add(new BatchStatusFilterItem { Value = s, DisplayName = _localizationService.GetEnumText(s) });
        }
        // A saved filter that is now hidden is not restored. For example, a saved Scanning filter
        // becomes null, which means all statuses.
        SelectedBatchStatusFilter = currentBatchStatus is BatchStatus currentValue && IsVisibleBatchStatus(currentValue)
            ? currentBatchStatus
            : null;

        ProjectStatusItems.Clear();
        foreach (var s in Enum.GetValues<ProjectStatus>())
            ProjectStatusItems.Add(new ProjectStatusItem { Value = s, DisplayName = _localizationService.GetEnumText(s) });

        BatchStatusItems.Clear();
        foreach (var s in Enum.GetValues<BatchStatus>())
        {
            if (IsVisibleBatchStatus(s))
                BatchStatusItems.Add(new BatchStatusItem { Value = s, DisplayName = _localizationService.GetEnumText(s) });
        }

        UpdateClientFilters();
    }

    /// <summary>
    /// Scanning and InternalReview are left out of both the filter list and the editable status
    /// list.
    /// </summary>
    private static bool IsVisibleBatchStatus(BatchStatus status)
        => status is not (BatchStatus.Scanning or BatchStatus.InternalReview);

    /// <summary>
    /// Maps each hidden status onto a listed one, Scanning to Received and InternalReview to
    /// Exported, and passes every other status through unchanged.
    /// </summary>
    private static BatchStatus NormalizeSelectableBatchStatus(BatchStatus status) => status switch
    {
        BatchStatus.Scanning => BatchStatus.Received,
        BatchStatus.InternalReview => BatchStatus.Exported,
        _ => status
    };

    /// <summary>
    /// ResetProjectFilters sets _isResettingProjectFilters while it clears several filter
    /// properties. Any call made during that window returns at once, and ResetProjectFilters then
    /// runs a single pass at the end.
    /// </summary>
    private void ApplyProjectFilters()
    {
        if (_isResettingProjectFilters)
            return;

        // Each filter wraps the sequence lazily, and nothing is evaluated until ToList below.
        IEnumerable<Project> q = _allProjects.AsEnumerable();

        if (!string.IsNullOrWhiteSpace(ProjectSearchText))
        {
            // The match is a case-insensitive substring test done by lowering both sides. Client
            // and Manager may be null and are skipped when they are.
            var search = ProjectSearchText.Trim().ToLower();
            q = q.Where(p =>
                p.Name.ToLower().Contains(search) ||
                p.Code.ToLower().Contains(search) ||
                (p.Client != null && p.Client.ToLower().Contains(search)) ||
                (p.Manager != null && p.Manager.ToLower().Contains(search)));
        }
        
        if (SelectedProjectStatusFilter.HasValue)
            q = q.Where(p => p.Status == SelectedProjectStatusFilter.Value);

        // A selected client that is one of the "all" labels applies no filter. Any other value
        // must equal Client exactly.
        var allLabel = _localizationService["ProjectManagement.All"];
        if (!string.IsNullOrEmpty(SelectedClientFilter) && SelectedClientFilter != LocalizationService.Instance["proj.S001"] && SelectedClientFilter != allLabel && SelectedClientFilter != "All")
            q = q.Where(p => p.Client == SelectedClientFilter);

        // Both date bounds compare only the local calendar date and are inclusive, so a project
        // created late on the To day still passes.
        if (ProjectDateFrom.HasValue)
            q = q.Where(p => p.CreatedAt.ToLocalTime().Date >= ProjectDateFrom.Value.Date);
        if (ProjectDateTo.HasValue)
            q = q.Where(p => p.CreatedAt.ToLocalTime().Date <= ProjectDateTo.Value.Date);

        // TotalProjectsCount is the full filtered count, not the size of the visible page.
        _filteredProjects = q.ToList();
        TotalProjectsCount = _filteredProjects.Count;

        // The page is widened so that the active session project, or failing that the selected
        // project, is loaded. For example, with a page size of 20 and the active project at index
        // 34, 35 items are taken.
        var projectTakeCount = ProjectPageSize;
        if (_activeSessionService.CurrentProject is { } activeProject)
        {
            var activeIndex = _filteredProjects.FindIndex(p => p.Id == activeProject.Id);
            if (activeIndex >= 0)
                projectTakeCount = Math.Max(projectTakeCount, activeIndex + 1);
        }
        else if (SelectedProject is not null)
        {
            var selectedIndex = _filteredProjects.FindIndex(p => p.Id == SelectedProject.Id);
            if (selectedIndex >= 0)
                projectTakeCount = Math.Max(projectTakeCount, selectedIndex + 1);
        }

        Projects.Clear();
        foreach (var p in _filteredProjects.Take(projectTakeCount))
            Projects.Add(p);

        // The widening affects this flag too: if 35 items are shown out of 35 matches, nothing
        // more remains to load.
        HasMoreProjects = Projects.Count < _filteredProjects.Count;

        // Selection priority is: the active session project if it is on the page, then the
        // existing selection if it is still on the page, then the first item, or null when the
        // page is empty.
        var selectedProjectSet = false;
        if (_activeSessionService.CurrentProject is { } activeCurrentProject)
        {
            var activeProjectInList = Projects.FirstOrDefault(p => p.Id == activeCurrentProject.Id);
            if (activeProjectInList is not null)
            {
                SelectedProject = activeProjectInList;
                selectedProjectSet = true;
            }
        }

        // && binds tighter than ||, so this reads as (nothing chosen and no selection) or (a
        // selection that is no longer in Projects).
        if (!selectedProjectSet && SelectedProject is null || SelectedProject is not null && !Projects.Contains(SelectedProject))
            SelectedProject = Projects.FirstOrDefault();

        // These two flags separate a system with no projects from filters that exclude every
        // project.
        HasNoProjectsInSystem = _allProjects.Count == 0;
        HasNoFilteredProjects = _allProjects.Count > 0 && _filteredProjects.Count == 0;
    }

    /// <summary>
    /// There is no reset guard here. Search covers Code, CreatedBy and Description, and the rescan
    /// toggle keeps batches needing a rescan or whose source is missing.
    /// </summary>
    private void ApplyBatchFilters()
    {
        IEnumerable<Batch> q = _allBatches.AsEnumerable();

        if (!string.IsNullOrWhiteSpace(BatchSearchText))
        {
            var search = BatchSearchText.Trim().ToLower();
            q = q.Where(b =>
                b.Code.ToLower().Contains(search) ||
                (b.CreatedBy != null && b.CreatedBy.ToLower().Contains(search)) ||
                (b.Description != null && b.Description.ToLower().Contains(search)));
        }

        if (SelectedBatchStatusFilter.HasValue)
            q = q.Where(b => b.Status == SelectedBatchStatusFilter.Value);

        if (FilterOnlyRescanNeeded)
            q = q.Where(b => b.CaptureStatus == CaptureStatus.NeedRescan || b.ProcessingStatus == ProcessingStatus.SourceMissing);

        if (BatchDateFrom.HasValue)
            q = q.Where(b => b.CreatedAt.ToLocalTime().Date >= BatchDateFrom.Value.Date);
        if (BatchDateTo.HasValue)
            q = q.Where(b => b.CreatedAt.ToLocalTime().Date <= BatchDateTo.Value.Date);

        // Sorting happens after filtering, by CreatedAt in the direction set by ToggleBatchSort.
        q = IsBatchSortDescending ? q.OrderByDescending(b => b.CreatedAt) : q.OrderBy(b => b.CreatedAt);

        _filteredBatches = q.ToList();

        Batches.Clear();
        // Unlike projects, the page is not widened to reach the selection. A selected batch beyond
        // the first page is therefore replaced by the first batch.
        foreach (var b in _filteredBatches.Take(BatchPageSize))
            Batches.Add(b);

        HasMoreBatches = Batches.Count < _filteredBatches.Count;

        if (SelectedBatch is null || !Batches.Contains(SelectedBatch))
            SelectedBatch = Batches.FirstOrDefault();

        // Khong dat thanh "Danh sach trong" mot cach toan dien de co the hien thi "Khong co lo phu hop" tren giao dien
        HasNoBatchesInProject = SelectedProject is not null && _allBatches.Count == 0;
        // Both empty flags stay false while no project is selected, so neither empty message
        // appears without a project.
        HasNoFilteredBatches = SelectedProject is not null && _allBatches.Count > 0 && _filteredBatches.Count == 0;

        // A KPI recount starts on every filter pass.
        UpdateProjectKpis();
    }

    /// <summary>
    /// The returned task is discarded, so this method does not wait for the recount to finish.
    /// </summary>
    private void UpdateProjectKpis()
    {
        // Chuyen sang ham async de truy van de quy so luong anh ben trong cac lo
        _ = UpdateProjectKpisAsync();
    }

    [ObservableProperty]
    private int _inProgressBatchesCount;

    [ObservableProperty]
    private int _waitingSyncBatchesCount;

    [ObservableProperty]
    private int _ownedBatchesCount;

    [ObservableProperty]
    private int _projectTotalImages;

    [ObservableProperty]
    private int _visibleBatchesCount;

    [ObservableProperty]
    private int _visibleImagesCount;

    /// <summary>
    /// Each recount captures an incremented value of this counter. After its awaits, a recount
    /// writes results only if no newer one has started since.
    /// </summary>
    private int _kpiUpdateVersion;

    private async Task UpdateProjectKpisAsync()
    {
        // For example, run A takes version 5, then a filter change starts run B with version 6.
        // When A finishes counting, 5 does not equal 6, so A returns without overwriting B's
        // numbers.
        var version = ++_kpiUpdateVersion;
        // Toan bo lo thuoc du an
        var projBatches = Batches.Where(b => b.ProjectId == SelectedProject?.Id).ToList();
        var totalBatchesInProj = _allBatches.Where(b => b.ProjectId == SelectedProject?.Id).ToList();

        // Loc cac tinh chat
        var inProgress = totalBatchesInProj.Where(b => b.Status is BatchStatus.Received or BatchStatus.Scanning or BatchStatus.Processing or BatchStatus.InternalReview or BatchStatus.Rejected).ToList();
        var waitingSync = totalBatchesInProj.Where(b => b.Status is BatchStatus.Synced or BatchStatus.Approved or BatchStatus.PartialApproved).ToList();

        // These three counts are set before any await, so they update at once even if this run is
        // later superseded.
        InProgressBatchesCount = inProgress.Count;
        WaitingSyncBatchesCount = waitingSync.Count;
        OwnedBatchesCount = totalBatchesInProj.Count(b => b.IsSyncSourceBatch);

        // Dem anh tu Database bang CountImagesInBatchAsync cua BatchService
        var totalImages = 0;
        // Images are counted one batch at a time. A batch whose count throws adds nothing, and the
        // rest still count.
        foreach (var b in totalBatchesInProj)
        {
            try
            {
                totalImages += await _batchService.CountImagesInBatchAsync(b.Id, CancellationToken.None);
            }
            catch { }
        }
        if (version != _kpiUpdateVersion) return;
        ProjectTotalImages = totalImages;

        // Neu filter dang truyen
        if (!string.IsNullOrWhiteSpace(BatchSearchText) || SelectedBatchStatusFilter is not null || BatchDateFrom is not null || BatchDateTo is not null)
        {
            VisibleBatchesCount = projBatches.Count;
            var visibleImages = 0;
            foreach (var b in projBatches)
            {
                try
                {
                    visibleImages += await _batchService.CountImagesInBatchAsync(b.Id, CancellationToken.None);
                }
                catch { }
            }
            if (version != _kpiUpdateVersion) return;
            VisibleImagesCount = visibleImages;
        }
        else
        {
            // With no filter, the visible figures equal the project totals already computed.
            VisibleBatchesCount = totalBatchesInProj.Count;
            VisibleImagesCount = ProjectTotalImages;
        }
    }

    [RelayCommand]
    private void ResetProjectFilters()
    {
        // The finally block clears the flag even if a property setter throws, and the single
        // ApplyProjectFilters call then runs with all filters cleared.
        try
        {
            _isResettingProjectFilters = true;
            ProjectSearchText = string.Empty;
            SelectedProjectStatusFilter = null;
            // The client filter is set to the localized "all" label, which the filtering treats as
            // no client filter.
            SelectedClientFilter = _localizationService["ProjectManagement.All"];
            ProjectDateFrom = null;
            ProjectDateTo = null;
        }
        finally
        {
            _isResettingProjectFilters = false;
        }

        ApplyProjectFilters();
    }

    [RelayCommand]
    private void ToggleBatchSort()
    {
        // This command only flips the direction and does not call ApplyBatchFilters itself.
        IsBatchSortDescending = !IsBatchSortDescending;
    }

    [RelayCommand]
    private void LoadMoreProjects()
    {
        // The busy flag and HasMoreProjects block re-entry and empty loads. The next slice starts
        // at the current count, so a widened first page is handled: with 35 of 50 shown and a page
        // size of 20, 15 items are added and HasMoreProjects becomes false.
        if (IsLoadingMoreProjects || !HasMoreProjects) return;
        IsLoadingMoreProjects = true;
        try
        {
            var nextItems = _filteredProjects.Skip(Projects.Count).Take(ProjectPageSize).ToList();
            foreach (var p in nextItems)
                Projects.Add(p);

            HasMoreProjects = Projects.Count < _filteredProjects.Count;
        }
        finally
        {
            IsLoadingMoreProjects = false;
        }
    }

    [RelayCommand]
    private void LoadMoreBatches()
    {
        // Same paging as LoadMoreProjects, applied to _filteredBatches and Batches.
        if (IsLoadingMoreBatches || !HasMoreBatches) return;
        IsLoadingMoreBatches = true;
        try
        {
            var nextItems = _filteredBatches.Skip(Batches.Count).Take(BatchPageSize).ToList();
            foreach (var b in nextItems)
                Batches.Add(b);

            HasMoreBatches = Batches.Count < _filteredBatches.Count;
        }
        finally
        {
            IsLoadingMoreBatches = false;
        }
    }

    /// <summary>
    /// Clients are the distinct non-empty Client values, sorted with the default string comparer
    /// and placed after the "all" label. The previous choice is kept only if it is still in the
    /// list; otherwise the "all" label is selected.
    /// </summary>
    private void UpdateClientFilters()
    {
        var clients = _allProjects
            .Where(p => !string.IsNullOrEmpty(p.Client))
            .Select(p => p.Client!)
            .Distinct()
            .OrderBy(c => c)
            .ToList();

        var current = SelectedClientFilter;
        var allLabel = _localizationService["ProjectManagement.All"];
        ClientFilters.Clear();
        ClientFilters.Add(allLabel);
        foreach (var c in clients) ClientFilters.Add(c);

        if (current is not null && ClientFilters.Contains(current))
            SelectedClientFilter = current;
        else
            SelectedClientFilter = allLabel;
    }

    /// <summary>
    /// The order matters: the default root and the project code must both be set before the storage
    /// path is resolved from them. A failure reading the root keeps the earlier
    /// _defaultStorageRoot.
    /// </summary>
    [RelayCommand]
    private async Task OpenCreateDialog()
    {
        IsNewProjectMode = true;
        ProjectDialogTitle = _localizationService["Dialog.CreateProject.Title"];
        try
        {
            var root = await _appSettingsService.GetDefaultStoragePathAsync();
            if (!string.IsNullOrWhiteSpace(root))
                _defaultStorageRoot = root;
        }
        catch { }
        _customStorageBasePath = null;
        ProjectDialogMoveExistingData = true;
        ProjectDialogStorageError = null;

        // Tu dong sinh ma du an
        try
        {
            var newCode = await _projectService.GenerateProjectCodeAsync();
            ProjectDialogCode = newCode;
        }
        catch
        {
            // The fallback code is built from DA-, today's date as yyyyMMdd, a fixed 001, and six
            // hex characters from a new GUID.
            ProjectDialogCode = $"DA-{DateTime.Now:yyyyMMdd}-001-{Guid.NewGuid().ToString("N").Substring(0, 6)}";
        }

        ProjectDialogStoragePath = StoragePathValidator.ResolveProjectStoragePath(null, ProjectDialogCode, _defaultStorageRoot);
        ProjectDialogName = string.Empty;
        ProjectDialogClient = null;
        ProjectDialogManager = null;
        ProjectDialogStatus = ProjectStatus.Draft;
        ProjectDialogStartDate = DateTime.Today;
        ProjectDialogEndDate = null;
        ProjectDialogDescription = null;

        // A null CurrentEditingProject keeps IsProjectStoragePathChanged false while creating.
        CurrentEditingProject = null;
        IsProjectDialogOpen = true;
    }

    /// <summary>
    /// A blank path yields NotAllowed with an empty message but clears the shown error. The project
    /// code falls back from the trimmed dialog code to the edited project's code, then to PROJECT.
    /// </summary>
    private StoragePathValidationResult ValidateDialogStoragePath()
    {
        if (string.IsNullOrWhiteSpace(ProjectDialogStoragePath))
        {
            ProjectDialogStorageError = null;
            return new StoragePathValidationResult(StoragePathValidationLevel.NotAllowed, string.Empty, null);
        }

        var projectCode = !string.IsNullOrWhiteSpace(ProjectDialogCode)
            ? ProjectDialogCode.Trim()
            : CurrentEditingProject?.Code ?? "PROJECT";

        var fullPath = StoragePathValidator.ResolveProjectStoragePath(
            ProjectDialogStoragePath,
            projectCode,
            _defaultStorageRoot);

        // Paths of live and deleted projects count as taken, except the project being edited, so
        // its own current path is not reported as a clash.
        var usedPaths = _allProjects
            .Concat(DeletedProjects)
            .Where(p => IsNewProjectMode || CurrentEditingProject == null || p.Id != CurrentEditingProject.Id)
            .Select(p => p.StoragePath);

        var result = StoragePathValidator.ValidateProjectStoragePath(
            fullPath,
            AppPaths.DataRoot,
            _defaultStorageRoot,
            usedPaths,
            allowUnused: true);

        // The dialog error is set from every validation, and a valid result clears it.
        ProjectDialogStorageError = result.IsValid ? null : result.Message;
        return result;
    }

    /// <summary>
    /// The previous base path and dialog path are saved so they can be restored if the user rejects
    /// a warning. The start folder is the current path, else its parent when only that exists, else
    /// the default root when the path is blank.
    /// </summary>
    [RelayCommand]
    private void BrowseProjectStorageFolder()
    {
        var previousBasePath = _customStorageBasePath;
        var previousPath = ProjectDialogStoragePath;
        var dialog = new WinForms.FolderBrowserDialog
        {
            Description = _localizationService["Dialog.ProjectStorage.BrowseDescription"],
            UseDescriptionForTitle = true,
            ShowNewFolderButton = true
        };

        var resolvedPath = ProjectDialogStoragePath;
        if (!string.IsNullOrWhiteSpace(resolvedPath))
        {
            if (Directory.Exists(resolvedPath))
            {
                dialog.SelectedPath = resolvedPath;
            }
            else
            {
                var parent = Path.GetDirectoryName(resolvedPath);
                if (!string.IsNullOrWhiteSpace(parent) && Directory.Exists(parent))
                    dialog.SelectedPath = parent;
            }
        }
        else if (Directory.Exists(_defaultStorageRoot))
        {
            dialog.SelectedPath = _defaultStorageRoot;
        }

        // Cancelling the folder picker changes nothing.
        if (dialog.ShowDialog() != WinForms.DialogResult.OK)
            return;

        // The picked folder becomes the base, and the final path is resolved from it together with
        // the project code.
        _customStorageBasePath = dialog.SelectedPath;
        ProjectDialogStoragePath = StoragePathValidator.ResolveProjectStoragePath(
            dialog.SelectedPath,
            ProjectDialogCode,
            _defaultStorageRoot);
        var validation = ValidateDialogStoragePath();
        // When validation asks for confirmation and the answer is anything but Yes, both the base
        // path and the dialog path are rolled back.
        if (validation.NeedsConfirmation &&
            System.Windows.MessageBox.Show(
                validation.Message,
                _localizationService["Dialog.Warning"],
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) != System.Windows.MessageBoxResult.Yes)
        {
            _customStorageBasePath = previousBasePath;
            ProjectDialogStoragePath = previousPath;
        }
    }

    [RelayCommand]
    private void ResetProjectStorageFolder()
    {
        // Returns the dialog to the default location derived from the project code and default
        // root.
        _customStorageBasePath = null;
        ProjectDialogStorageError = null;
        ProjectDialogStoragePath = StoragePathValidator.ResolveProjectStoragePath(null, ProjectDialogCode, _defaultStorageRoot);
    }

    [RelayCommand]
    private void OpenProjectStorageInExplorer(Project? project = null)
    {
        // A project passed as the command parameter takes precedence, with SelectedProject as the
        // fallback, and nothing happens without a storage path.
        var targetProject = project ?? SelectedProject;
        if (targetProject == null || string.IsNullOrWhiteSpace(targetProject.StoragePath))
        {
            return;
        }

        try
        {
            if (System.IO.Directory.Exists(targetProject.StoragePath))
            {
                // UseShellExecute lets the shell open the folder path with its default handler.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = targetProject.StoragePath,
                    UseShellExecute = true
                });
            }
            else
            {
                // A missing folder shows a warning instead of an error, and any exception from the
                // launch is shown in an error box.
                System.Windows.MessageBox.Show(string.Format(_localizationService["ProjectManagement.FolderNotFound"], targetProject.StoragePath), _localizationService["ProjectManagement.CannotOpenFolder"], MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(string.Format(_localizationService["ProjectManagement.ErrorOpenFolder"], ex.Message), _localizationService["Common.Error"], MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private void CloseCreateDialog() => CloseProjectDialog();
}
