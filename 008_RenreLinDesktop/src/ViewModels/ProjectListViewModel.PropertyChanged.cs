/*
 * Partial-method hooks react to changes in the project list view model's observable properties:
 * selecting a project starts the batch load and then the summary refresh, and edits to search
 * text, status, client or date filters re-run the project or batch filtering. Dialog open flags
 * are reported to the active session service as named modal states. The paired date properties
 * keep each range ordered, so an end date is never before its start date. A shared
 * `_isAdjustingDate` flag stops a handler's own correction, or a reset, from setting off a second
 * round of clamping and filtering.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using RenreLin.Domain.Common;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;
using RenreLin.Domain.ValueObjects;
using RenreLin.Application.Services;
using RenreLin.Shared.Helpers;
using System.Collections.ObjectModel;
using RenreLin.Views;
using Wpf.Ui.Controls;
using System.Windows;
using WpfApplication = System.Windows.Application;

namespace RenreLin.ViewModels;

public partial class ProjectListViewModel : ObservableObject
{
    partial void OnSelectedProjectChanged(Project? value)
    {
        // A non-null project becomes the session's current project, and its batches are loaded by
        // id. The task is kept in `_loadBatchesTask` so the summary step can wait for it.
        if (value is not null)
        {
            _activeSessionService.CurrentProject = value;
            _loadBatchesTask = LoadBatchesAsync(value.Id);
            // Số liệu tổng hợp của dự án đọc danh sách lô vừa nạp
            _ = _loadBatchesTask.ContinueWith(_ => LoadProjectSummaryAsync(), TaskScheduler.FromCurrentSynchronizationContext());
        }
        else
        {
            // Clearing the selection empties both the full batch list and the visible list. Both
            // empty-state flags are set to false, so neither empty message shows while no project
            // is chosen.
            _loadBatchesTask = null;
            _allBatches.Clear();
            Batches.Clear();
            SelectedBatch = null;
            HasNoBatchesInProject = false;
            HasNoFilteredBatches = false;
            UpdateProjectKpis();
            _ = LoadProjectSummaryAsync();
        }
    }

    partial void OnIsProjectDialogOpenChanged(bool value)
    {
        _activeSessionService.SetModalState("ProjectList.ProjectDialog", value);
    }

    partial void OnIsDeletedProjectsDialogOpenChanged(bool value)
    {
        _activeSessionService.SetModalState("ProjectList.DeletedProjectsDialog", value);
    }

    partial void OnProjectDialogCodeChanged(string value)
    {
        if (IsNewProjectMode)
        {
            // In new-project mode, the storage path follows the typed code. The base is the custom
            // storage path when one is set and the default root otherwise, and the result is
            // validated again each time.
            ProjectDialogStoragePath = StoragePathValidator.ResolveProjectStoragePath(_customStorageBasePath ?? _defaultStorageRoot, value, _defaultStorageRoot);
            ValidateDialogStoragePath();
        }
    }

    partial void OnProjectDialogStartDateChanged(DateTime? value)
    {
        // This returns early while the handler's own correction below sets `ProjectDialogEndDate`,
        // so that change is not checked a second time.
        if (_isAdjustingDate) return;
        // The dates are compared by `.Date`, so times of day are ignored. A start of the 10th with
        // an end of the 5th moves the end to the 10th.
        if (value.HasValue && ProjectDialogEndDate.HasValue && value.Value.Date > ProjectDialogEndDate.Value.Date)
        {
            try
            {
                _isAdjustingDate = true;
                ProjectDialogEndDate = value;
            }
            finally
            {
                _isAdjustingDate = false;
            }
        }
    }

    partial void OnProjectDialogEndDateChanged(DateTime? value)
    {
        if (_isAdjustingDate) return;
        // An end earlier than the start is pulled up to the start, so an end of the 3rd with a
        // start of the 7th becomes the 7th.
        if (value.HasValue && ProjectDialogStartDate.HasValue && value.Value.Date < ProjectDialogStartDate.Value.Date)
        {
            try
            {
                _isAdjustingDate = true;
                ProjectDialogEndDate = ProjectDialogStartDate;
            }
            finally
            {
                _isAdjustingDate = false;
            }
        }
    }

    partial void OnProjectSearchTextChanged(string value) => ApplyProjectFilters();
    partial void OnSelectedProjectStatusFilterChanged(ProjectStatus? value) => ApplyProjectFilters();
    partial void OnSelectedClientFilterChanged(string? value) => ApplyProjectFilters();
    partial void OnProjectDateFromChanged(DateTime? value)
    {
        // While the guard is set, the handler returns before `ApplyProjectFilters`. The nested
        // change of `ProjectDateTo` therefore does not filter, and only the outer call runs the
        // filter once.
        if (_isAdjustingDate) return;
        if (value.HasValue && ProjectDateTo.HasValue && value.Value.Date > ProjectDateTo.Value.Date)
        {
            try
            {
                _isAdjustingDate = true;
                ProjectDateTo = value;
            }
            finally
            {
                _isAdjustingDate = false;
            }
        }
        ApplyProjectFilters();
    }

    partial void OnProjectDateToChanged(DateTime? value)
    {
        if (_isAdjustingDate) return;
        if (value.HasValue && ProjectDateFrom.HasValue && value.Value.Date < ProjectDateFrom.Value.Date)
        {
            try
            {
                _isAdjustingDate = true;
                ProjectDateTo = ProjectDateFrom;
            }
            finally
            {
                _isAdjustingDate = false;
            }
        }
        ApplyProjectFilters();
    }

    [RelayCommand]
    private void ClearProjectDateFilter()
    {
        // The guard makes the `ProjectDateFrom` handler skip both clamping and filtering.
        // `ProjectDateTo`'s handler runs normally after the flag is lowered.
        _isAdjustingDate = true;
        ProjectDateFrom = null;
        _isAdjustingDate = false;
        ProjectDateTo = null;
        // This filters even when `ProjectDateTo` was already null, because the toolkit raises no
        // change for an unchanged value.
        ApplyProjectFilters();
    }

    partial void OnBatchSearchTextChanged(string value) => ApplyBatchFilters();
    partial void OnSelectedBatchStatusFilterChanged(BatchStatus? value) => ApplyBatchFilters();
    partial void OnFilterOnlyRescanNeededChanged(bool value) => ApplyBatchFilters();

    [ObservableProperty]
    private ObservableCollection<string> _clientFilters = new();

    partial void OnBatchDateFromChanged(DateTime? value)
    {
        // This follows the same guard and clamping rule as the project date range, applied to the
        // batch dates.
        if (_isAdjustingDate) return;
        if (value.HasValue && BatchDateTo.HasValue && value.Value.Date > BatchDateTo.Value.Date)
        {
            try
            {
                _isAdjustingDate = true;
                BatchDateTo = value;
            }
            finally
            {
                _isAdjustingDate = false;
            }
        }
        ApplyBatchFilters();
    }

    partial void OnBatchDateToChanged(DateTime? value)
    {
        if (_isAdjustingDate) return;
        if (value.HasValue && BatchDateFrom.HasValue && value.Value.Date < BatchDateFrom.Value.Date)
        {
            try
            {
                _isAdjustingDate = true;
                BatchDateTo = BatchDateFrom;
            }
            finally
            {
                _isAdjustingDate = false;
            }
        }
        ApplyBatchFilters();
    }

    [RelayCommand]
    private void ClearBatchDateFilter()
    {
        // This is the same sequence as `ClearProjectDateFilter`, applied to the batch date range.
        _isAdjustingDate = true;
        BatchDateFrom = null;
        _isAdjustingDate = false;
        BatchDateTo = null;
        ApplyBatchFilters();
    }

    partial void OnIsBatchSortDescendingChanged(bool value) => ApplyBatchFilters();

    [RelayCommand]
    private void ResetBatchFilters()
    {
        // The flag silences only the date handlers. The search, status, rescan and sort handlers
        // still call `ApplyBatchFilters` each time their value actually changes.
        _isAdjustingDate = true;
        BatchSearchText = string.Empty;
        SelectedBatchStatusFilter = null;
        FilterOnlyRescanNeeded = false;
        BatchDateFrom = null;
        // The reset puts the sort back to descending.
        IsBatchSortDescending = true;
        _isAdjustingDate = false;
        BatchDateTo = null;
        ApplyBatchFilters();
    }

    /// <summary>
    /// This flag and the three below drive the empty-state displays. The deselect branch above
    /// resets the two batch flags.
    /// </summary>
    [ObservableProperty]
    private bool _hasNoProjectsInSystem;

    [ObservableProperty]
    private bool _hasNoFilteredProjects;

    [ObservableProperty]
    private bool _hasNoBatchesInProject;

    [ObservableProperty]
    private bool _hasNoFilteredBatches;

}
