using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.EntityFrameworkCore;
using RenreLin.Application.Interfaces;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;
using Wpf.Ui.Controls;
using Microsoft.Win32;
using RenreLin.Application.Models;
using RenreLin.Application.Services;
using RenreLin.Shared.Paths;
using System.Windows;

namespace RenreLin.ViewModels;

/// <summary>
/// ViewModel for the project list screen with search, filter, and pagination.
/// </summary>
public partial class ProjectListViewModel : ObservableObject
{
    // Project dialog fields (for inline editing)
    [ObservableProperty]
    public partial string ProjectDialogManager { get; set; }


    [ObservableProperty]
    public partial ProjectStatus ProjectDialogStatus { get; set; }


    [ObservableProperty]
    public partial DateTime? ProjectDialogStartDate { get; set; }

    partial void OnProjectDialogStartDateChanged(DateTime? value)
    {
        // If end date is before new start date, adjust it
        if (value.HasValue && ProjectDialogEndDate.HasValue && ProjectDialogEndDate.Value < value.Value)
        {
            ProjectDialogEndDate = value.Value;
        }
    }

    [ObservableProperty]
    public partial DateTime? ProjectDialogEndDate { get; set; }

    partial void OnProjectDialogEndDateChanged(DateTime? value)
    {
        // If start date is after new end date, revert the end date to the start date
        if (value.HasValue && ProjectDialogStartDate.HasValue && ProjectDialogStartDate.Value > value.Value)
        {
            OnPropertyChanged(nameof(ProjectDialogEndDate)); // Notify UI to refresh back to correct value
            ProjectDialogEndDate = ProjectDialogStartDate;
        }
    }

    [ObservableProperty]
    public partial string ProjectDialogDescription { get; set; }


    // Editing state
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsProjectStoragePathChanged))]
    public partial Project? CurrentEditingProject { get; set; }


    // B-13: Project Storage Location
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsProjectStoragePathChanged))]
    [NotifyPropertyChangedFor(nameof(IsUsingCustomStoragePath))]
    [NotifyPropertyChangedFor(nameof(ProjectStorageModeBadgeText))]
    [NotifyPropertyChangedFor(nameof(ProjectDialogStoragePathDisplay))]
    public partial string ProjectDialogStoragePath { get; set; }

    // Notification when Root Path changes
    partial void OnProjectDialogStoragePathChanged(string value)
    {
        // Update the badge text binding availability
        OnPropertyChanged(nameof(ProjectStorageModeBadgeText));
    }

    [ObservableProperty]
    public partial bool ProjectDialogMoveExistingData { get; set; } = false;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasProjectDialogStorageError))]
    public partial string? ProjectDialogStorageError { get; set; }


    // Batch Dialog
    [ObservableProperty]
    public partial bool IsBatchDialogOpen { get; set; }

    partial void OnIsBatchDialogOpenChanged(bool value)
    {
        // When closing the batch dialog, reset IsNewBatchMode to false
        if (!value)
        {
            IsNewBatchMode = false;
        }
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BatchDialogIcon))]
    [NotifyPropertyChangedFor(nameof(BatchDialogCodeEnabled))]
    [NotifyPropertyChangedFor(nameof(BatchStatusFieldVisibility))]
    [NotifyPropertyChangedFor(nameof(CreateBatchButtonVisibility))]
    [NotifyPropertyChangedFor(nameof(SaveBatchButtonVisibility))]
    public partial bool IsNewBatchMode { get; set; }

    [ObservableProperty]
    public partial string BatchDialogTitle { get; set; }


    [ObservableProperty]
    public partial string BatchDialogCode { get; set; }


    [ObservableProperty]
    public partial string BatchDialogDescription { get; set; }


    [ObservableProperty]
    public partial int BatchDialogExpectedDocuments { get; set; }


    [ObservableProperty]
    public partial int BatchDialogExpectedPages { get; set; }


    [ObservableProperty]
    public partial string BatchDialogCreatedBy { get; set; }


    [ObservableProperty]
    public partial BatchStatus BatchDialogStatus { get; set; }


    [ObservableProperty]
    public partial Batch? CurrentEditingBatch { get; set; }

    // T-B27: Pagination
    [ObservableProperty]
    public partial bool HasMoreProjects { get; set; } = true;

    [ObservableProperty]
    public partial bool IsLoadingMoreProjects { get; set; } = false;

    [ObservableProperty]
    public partial bool HasMoreBatches { get; set; } = true;

    [ObservableProperty]
    public partial bool IsLoadingMoreBatches { get; set; } = false;


    // US-B22: Search and Filter

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasActiveProjectFilters))]
    public partial string ProjectSearchText { get; set; } = "";

    partial void OnProjectSearchTextChanged(string value)
    {
        _ = LoadPageAsync();
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasActiveProjectFilters))]
    public partial ProjectStatus? SelectedProjectStatusFilter { get; set; }

    partial void OnSelectedProjectStatusFilterChanged(ProjectStatus? value)
    {
        _ = LoadPageAsync();
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasActiveProjectFilters))]
    public partial string? SelectedClientFilter { get; set; }

    partial void OnSelectedClientFilterChanged(string? value)
    {
        _ = LoadPageAsync();
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasProjectDateFilter))]
    [NotifyPropertyChangedFor(nameof(HasActiveProjectFilters))]
    public partial DateTime? ProjectDateFrom { get; set; }

    partial void OnProjectDateFromChanged(DateTime? value)
    {
        _ = LoadPageAsync();
    }
}
