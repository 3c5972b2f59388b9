/*
 * Holds the bindable state of the project list page: project and batch collections with their
 * selections, a loading flag, selected-project counts and a percentage, and the project dialog's
 * fields. Each field carries ObservableProperty, so the CommunityToolkit generator emits a public
 * property that raises PropertyChanged when set, named by dropping the underscore and
 * capitalizing, e.g. _projects becomes Projects.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using RenreLin.Domain.Entities;

namespace RenreLin.ViewModels;

/// <summary>
/// ViewModel for the Projects list page.
/// </summary>
public partial class ProjectListViewModel : ObservableObject
{
    /// <summary>
    /// Assigning a new collection raises PropertyChanged for Projects, while adding or removing
    /// items raises only the collection's own CollectionChanged.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<Project> _projects = [];

    [ObservableProperty]
    private Project? _selectedProject;

    [ObservableProperty]
    private ObservableCollection<Batch> _batches = [];

    [ObservableProperty]
    private Batch? _selectedBatch;

    [ObservableProperty]
    private bool _isLoading;

    // Selected Project Details
    [ObservableProperty]
    private int _selectedProjectBatchCount;

    [ObservableProperty]
    private int _selectedProjectDocumentCount;

    // Overall database/project counts
    [ObservableProperty]
    private int _totalProjectsCount;

    // Document and Page counts for the selected project
    [ObservableProperty]
    private int _selectedProjectPageCount;

    // Extra Metrics
    [ObservableProperty]
    private int _selectedProjectCompletedBatchCount;

    [ObservableProperty]
    private int _selectedProjectExportedBatchCount;

    [ObservableProperty]
    private int _selectedProjectUnexportedBatchCount;

    [ObservableProperty]
    private int _selectedProjectArchivedDocumentCount;

    [ObservableProperty]
    private int _selectedProjectUnarchivedDocumentCount;

    [ObservableProperty]
    private int _selectedProjectQcApprovedPageCount;

    /// <summary>
    /// This is a double, unlike the integer counts beside it, and nothing here limits its range.
    /// </summary>
    [ObservableProperty]
    private double _selectedProjectProgressPercentage;

    [ObservableProperty]
    private bool _isProjectDialogOpen;

    [ObservableProperty]
    private string _projectDialogName = string.Empty;

    /// <summary>
    /// This is nullable but starts as an empty string, like the name field above.
    /// </summary>
    [ObservableProperty]
    private string? _projectDialogClient = string.Empty;

}
