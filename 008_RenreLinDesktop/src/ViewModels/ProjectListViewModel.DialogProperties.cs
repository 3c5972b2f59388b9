/*
 * Holds the observable state behind the project and batch dialogs and the paging flags of the
 * project list view model. The toolkit's source generator turns each partial property into a
 * backing field with change notification, and calls the matching partial On...Changed hook after a
 * value changes. Changing the storage path also raises a notification for the badge text, and
 * setting CurrentEditingProject does the same for IsProjectStoragePathChanged. Closing the batch
 * dialog clears IsNewBatchMode.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.EntityFrameworkCore;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;
using Wpf.Ui.Controls;
using Microsoft.Win32;
using RenreLin.Application.Services;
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


    [ObservableProperty]
    public partial DateTime? ProjectDialogEndDate { get; set; }


    [ObservableProperty]
    public partial string ProjectDialogDescription { get; set; }


    // Editing state
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsProjectStoragePathChanged))]
    public partial Project? CurrentEditingProject { get; set; }



    // Notification when Root Path changes
    partial void OnProjectDialogStoragePathChanged(string value)
    {
        // Update the badge text binding availability
        OnPropertyChanged(nameof(ProjectStorageModeBadgeText));
    }




    // Batch Dialog
    [ObservableProperty]
    public partial bool IsBatchDialogOpen { get; set; }

    /// <summary>
    /// Runs only when IsBatchDialogOpen takes a new value, and acts only on close, so a later open
    /// does not keep the new-batch flag unless it is set again.
    /// </summary>
    partial void OnIsBatchDialogOpenChanged(bool value)
    {
        // When closing the batch dialog, reset IsNewBatchMode to false
        if (!value)
        {
            IsNewBatchMode = false;
        }
    }






    [ObservableProperty]
    public partial string BatchDialogDescription { get; set; }


    /// <summary>
    /// Plain int, so it starts at 0 until set.
    /// </summary>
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

    // Pagination
    [ObservableProperty]
    public partial bool HasMoreProjects { get; set; } = true;

    [ObservableProperty]
    public partial bool IsLoadingMoreProjects { get; set; } = false;

    /// <summary>
    /// Starts true, so batches count as having more pages until a load sets it otherwise.
    /// </summary>
    [ObservableProperty]
    public partial bool HasMoreBatches { get; set; } = true;

    /// <summary>
    /// Starts false, and is kept apart from the project flag so each list tracks its own loading.
    /// </summary>
    [ObservableProperty]
    public partial bool IsLoadingMoreBatches { get; set; } = false;


    // Search and Filter








}
