/*
 * Holds the documents view model's filter, KPI, selection, pagination and status state as
 * observable fields. The MVVM Toolkit source generator turns each [ObservableProperty] field into
 * a public property that raises change notifications, so bound controls refresh when a value is
 * set.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenreLin.Application.Batches;
using RenreLin.Application.Documents;
using RenreLin.Application.Ocr;
using RenreLin.Application.Pdf;
using RenreLin.Application.Sessions;
using RenreLin.Domain.Enums;
using RenreLin.Services;
using RenreLin.Services.Export;
using RenreLin.Services.UI;
using RenreLin.ViewModels.Imports;
using RenreLin.Views;
using FluentMessageBoxButton = Wpf.Ui.Controls.MessageBoxButton;
using MessageBoxService = RenreLin.Services.UI.MessageBoxService;

namespace RenreLin.ViewModels;

public partial class DocumentsViewModel
{
    /// <summary>
    /// The generated property is SelectedProjectFilter, and only setting that property, not the
    /// field, raises PropertyChanged. The same holds for every field here.
    /// </summary>
    [ObservableProperty]
    private Domain.Entities.Project? selectedProjectFilter;


    [ObservableProperty]
    private ObservableCollection<Domain.Entities.Batch> batches;

    [ObservableProperty]
    private Domain.Entities.Batch? selectedBatchFilter;

    [ObservableProperty]
    private ObservableCollection<string> docTypeFilterItems;

    [ObservableProperty]
    private string selectedDocTypeFilter;

    [ObservableProperty]
    private string searchText;

    /// <summary>
    /// The OcrStatus, QcStatus and RepositoryStatus filters are nullable, so each can hold null as
    /// well as its enum members.
    /// </summary>
    [ObservableProperty]
    private OcrStatus? selectedOcrStatusFilter;

    [ObservableProperty]
    private QcStatus? selectedQcStatusFilter;

    [ObservableProperty]
    private RepositoryStatus? selectedRepoStatusFilter;

    [ObservableProperty]
    private string searchTagText;

    [ObservableProperty]
    private string selectedFormatFilter;

    /// <summary>
    /// Both date bounds are nullable DateTime values, so either end can hold null.
    /// </summary>
    [ObservableProperty]
    private DateTime? dateFromFilter;

    [ObservableProperty]
    private DateTime? dateToFilter;

    [ObservableProperty]
    private string currentQuickFilter;

    [ObservableProperty]
    private bool isAdvancedFiltersOpen;

    [ObservableProperty]
    private int kpiTotalDocuments;

    [ObservableProperty]
    private int kpiTotalPages;

    [ObservableProperty]
    private int kpiPublishedCount;

    [ObservableProperty]
    private int kpiUnpublishedCount;

    [ObservableProperty]
    private int kpiOcrCompletedCount;

    [ObservableProperty]
    private int kpiQcApprovedCount;

    [ObservableProperty]
    private int kpiMultiVersionCount;

    [ObservableProperty]
    private int kpiMetadataIndexedCount;

    /// <summary>
    /// Whenever SelectedCount changes, notifications are also raised for HasSelectedDocuments,
    /// HasTargetDocuments, CanApproveQc, CanPublish and SelectedCountSummary, so bindings re-read
    /// those computed properties. A new property derived from the count needs its own
    /// NotifyPropertyChangedFor attribute here, or its bindings go stale.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedDocuments))]
    [NotifyPropertyChangedFor(nameof(HasTargetDocuments))]
    [NotifyPropertyChangedFor(nameof(CanApproveQc))]
    [NotifyPropertyChangedFor(nameof(CanPublish))]
    [NotifyPropertyChangedFor(nameof(SelectedCountSummary))]
    private int selectedCount;

    [ObservableProperty]
    private bool isAllSelected;

    /// <summary>
    /// Paging starts at 25 items per page, on page 1 of 1.
    /// </summary>
    [ObservableProperty]
    private int selectedPageSize = 25;

    [ObservableProperty]
    private int currentPage = 1;

    [ObservableProperty]
    private int totalPages = 1;

    [ObservableProperty]
    private int totalFilteredCount;

    [ObservableProperty]
    private string paginationSummary;

    [ObservableProperty]
    private bool isLoading;

    [ObservableProperty]
    private bool isExporting;

    [ObservableProperty]
    private string statusText;
}
