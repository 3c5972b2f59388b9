using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenreLin.Application.Services;
using RenreLin.Shared.Models;
using System.Collections.ObjectModel;
using System.Windows;

namespace RenreLin.ViewModels;

/// <summary>
/// ViewModel for DashboardView providing dashboard statistics and summary information.
/// </summary>
public partial class DashboardViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Gets or sets the collection of projects available for filtering.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<ProjectFilterOption> _projectFilterList = new();

    /// <summary>
    /// Null means no filter option is selected. The toolkit generates the public
    /// SelectedProjectFilter property from this field's name, so renaming any field here also
    /// renames the property that views bind to.
    /// </summary>
    [ObservableProperty]
    private ProjectFilterOption? _selectedProjectFilter;

    [ObservableProperty]
    private int _totalProjects;

    /// <summary>
    /// Gets or sets the number of active projects.
    /// </summary>
    [ObservableProperty]
    private int _activeProjects;

    [ObservableProperty]
    private int _totalBatches;

    /// <summary>
    /// Gets or sets the number of in-progress batches.
    /// </summary>
    [ObservableProperty]
    private int _inProgressBatches;

    [ObservableProperty]
    private int _totalDocuments;

    [ObservableProperty]
    private int _totalPages;

    [ObservableProperty]
    private double _avgPagesPerDoc;

    /// <summary>
    /// Starts as "0 B" so a bound view shows text before any storage total is assigned.
    /// </summary>
    [ObservableProperty]
    private string _totalStorageFormatted = "0 B";

    /// <summary>
    /// Gets or sets the number of signed documents.
    /// </summary>
    [ObservableProperty]
    private int _signedDocumentsCount;

    // Pipeline summary
    [ObservableProperty]
    private int _pipelineScanningCount;
    [ObservableProperty]
    private int _newBatchesCount;
    [ObservableProperty]
    private int _scanningBatchesCount;
    [ObservableProperty]
    private int _pipelineProcessingCount;
    [ObservableProperty]
    private int _pipelineOcrCount;
    [ObservableProperty]
    private int _totalOcrPagesCount;
    [ObservableProperty]
    private int _pipelineQcCount;
    [ObservableProperty]
    private int _totalQcEvaluatedCount;
    [ObservableProperty]
    private int _pipelineArchivedCount;

    // Batch export summary
    [ObservableProperty]
    private int _unexportedBatchesCount;
    [ObservableProperty]
    private int _exportedBatchesCount;
    [ObservableProperty]
    private double _unexportedBatchesPercent;
    [ObservableProperty]
    private int _unexportedProjectsCount;

    // Document summary
    [ObservableProperty]
    private int _archivedDocumentsCount;
    [ObservableProperty]
    private int _unarchivedDocumentsCount;
    [ObservableProperty]
    private double _archivedDocumentsPercent;

    // QC summary
    [ObservableProperty]
    private int _qcApproved;
    [ObservableProperty]
    private int _qcNeedsReview;
    [ObservableProperty]
    private int _qcRejected;
    [ObservableProperty]
    private int _qcPending;
    [ObservableProperty]
    private int _qcTotal;
    [ObservableProperty]
    private double _qcApprovedPercent;
    [ObservableProperty]
    private double _qcNeedsReviewPercent;
    [ObservableProperty]
    private double _qcRejectedPercent;
    /// <summary>
    /// Star sizing turns this into a proportional share of the space split with the other
    /// star-sized rows or columns. Starting at 0 leaves the approved segment with no share until a
    /// value is assigned.
    /// </summary>
    [ObservableProperty]
    private GridLength _qcApprovedGridLength = new GridLength(0, GridUnitType.Star);
}
