/*
 * Drives the repository screen's filters, which cover documents that are not deleted, not archived
 * by resplit, and either ReadyForResplit or Published. LoadDataAsync fills the project and
 * document-type lists, each headed by a prompt entry, and restores earlier choices. It then
 * applies a pending quick filter from the session or reloads documents directly.
 * LoadBatchesForSelectedProjectAsync rebuilds the batch list for one project, and
 * SetQuickFilterAsync turns a named quick filter into the three status dropdown values before
 * reloading. The bulk-action labels and column visibility step down as EffectiveTableWidth
 * shrinks.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;
using RenreLin.Persistence;
using RenreLin.Services;
using RenreLin.Application.Services;

namespace RenreLin.ViewModels;

/// <summary>
/// ViewModel cho màn hình Repository — hiển thị, lọc tài liệu READY_FOR_RESPLIT / PUBLISHED từ DB.
/// </summary>
public partial class DocumentsViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Worked example at width 600: this gives "OCR" and Approve QC gives "QC". The Index, Project
    /// and Page columns are collapsed, while the OCR and QC columns stay visible. Below 480, every
    /// bulk label is empty.
    /// </summary>
    public string BulkLabelOcr => EffectiveTableWidth < 480 ? string.Empty : (EffectiveTableWidth < 700 ? "OCR" : (LocalizationService.Instance.IsEnglish ? "Run OCR" : LocalizationService.Instance["Dv.S006"]));
    public string BulkLabelPublish => EffectiveTableWidth < 480 ? string.Empty : (EffectiveTableWidth < 700 ? (LocalizationService.Instance.IsEnglish ? "Archive" : "Kho") : (LocalizationService.Instance.IsEnglish ? "Archive" : LocalizationService.Instance["Dv.S107"]));
    public string BulkLabelQc => EffectiveTableWidth < 480 ? string.Empty : (EffectiveTableWidth < 700 ? "QC" : (LocalizationService.Instance.IsEnglish ? "Approve QC" : LocalizationService.Instance["Dv.S017"]));
    public string BulkLabelExport => EffectiveTableWidth < 480 ? string.Empty : (EffectiveTableWidth < 700 ? (LocalizationService.Instance.IsEnglish ? "ZIP" : LocalizationService.Instance["Dv.S059"]) : (LocalizationService.Instance.IsEnglish ? "Download ZIP" : LocalizationService.Instance["Dv.S057"]));
    public string BulkLabelDelete => EffectiveTableWidth < 480 ? string.Empty : (LocalizationService.Instance.IsEnglish ? "Delete" : LocalizationService.Instance["Dv.S085"]);

    public System.Windows.Visibility ColIndexVisible => EffectiveTableWidth < 750 ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
    public System.Windows.Visibility ColProjectVisible => EffectiveTableWidth < 680 ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
    public System.Windows.Visibility ColPageVisible => EffectiveTableWidth < 850 ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
    public System.Windows.Visibility ColOcrVisible => EffectiveTableWidth < 550 ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
    public System.Windows.Visibility ColQcVisible => EffectiveTableWidth < 600 ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;

    /// <summary>
    /// Only the raw window width is stored here. The labels and columns below read
    /// EffectiveTableWidth instead.
    /// </summary>
    public void OnWindowSizeChanged(double newWidth)
    {
        ActualWindowWidth = newWidth;
    }

    // ── LoadDataAsync ─────────────────────────────────────────────────────────
    /// <summary>
    /// Tải Projects và DocType filter items, sau đó tải Documents.
    /// </summary>
    [RelayCommand]
    public async Task LoadDataAsync()
    {
        // IsLoading is reset in the finally block, so a failed query cannot leave the screen stuck
        // in its loading state.
        IsLoading      = true;
        StatusText     = LocalizationService.Instance.IsEnglish ? "Loading published repository..." : LocalizationService.Instance["Dv.S092"];
        try
        {
            // 1. Load Projects (có tài liệu READY_FOR_RESPLIT / PUBLISHED)
            var projectsList = await _context.Projects
                .Where(p => !p.IsDeleted && p.Batches.Any(b => !b.IsDeleted && b.Documents.Any(doc => !doc.IsDeleted && !doc.IsArchivedByResplit && (doc.RepositoryStatus == RepositoryStatus.ReadyForResplit || doc.RepositoryStatus == RepositoryStatus.Published))))
                .OrderBy(p => p.Name)
                .ToListAsync();

            // Guid.Empty marks the "all projects" entry, and LoadBatchesForSelectedProjectAsync
            // checks for that same id. Because the entry is placed first, it is also the fallback
            // selection.
            var allProjectsDummy = new Project { Id = Guid.Empty, Name = AllProjectsPrompt, Code = "ALL" };
            Projects = new ObservableCollection<Project>(new[] { allProjectsDummy }.Concat(projectsList));

            // Pre-select project
            if (_activeSessionService.CurrentProject != null)
            {
                // The session's project is matched by Id, not by reference, because the list holds
                // freshly queried instances. If that project has no qualifying documents, the
                // "all" entry is selected.
                SelectedProjectFilter = Projects.FirstOrDefault(p => p.Id == _activeSessionService.CurrentProject.Id) ?? allProjectsDummy;
            }
            else
            {
                SelectedProjectFilter = allProjectsDummy;
            }

            // 2. Load document types available (from Documents and MetadataTemplates)
            var docTypesFromDocs = await _context.Documents
                .Where(d => !d.IsDeleted && !d.IsArchivedByResplit && (d.RepositoryStatus == RepositoryStatus.ReadyForResplit || d.RepositoryStatus == RepositoryStatus.Published)
                            && d.DocumentType != null && d.DocumentType != "")
                .Select(d => d.DocumentType!)
                .Distinct()
                .ToListAsync();
                
            // Template types are merged in so a type can be picked even before any document in the
            // repository carries it.
            var typesFromDpi = await _context.MetadataTemplates
                .Where(t => !t.IsDeleted && t.DocumentType != null && t.DocumentType != "")
                .Select(t => t.DocumentType!)
                .Distinct()
                .ToListAsync();
                
            var combinedTypes = new List<string> { AllDocTypesPrompt };
            // Union is case-insensitive and keeps the first spelling it meets, so document
            // spellings win. Example: documents {"Invoice"} and templates {"invoice","Contract"}
            // give prompt, "Contract", "Invoice".
            combinedTypes.AddRange(docTypesFromDocs.Union(typesFromDpi, StringComparer.OrdinalIgnoreCase).OrderBy(x => x));
            
            // The selection is captured before the list is replaced, because swapping the bound
            // collection can change SelectedDocTypeFilter.
            var desiredDocType = SelectedDocTypeFilter;
            DocTypeFilterItems = new ObservableCollection<string>(combinedTypes);
            
            // Restore selection
            SelectedDocTypeFilter = (desiredDocType != null && combinedTypes.Contains(desiredDocType)) ? desiredDocType : AllDocTypesPrompt;

            // Check for initial quick filter
            if (!string.IsNullOrEmpty(_activeSessionService.InitialDocumentQuickFilter))
            {
                var quickFilter = _activeSessionService.InitialDocumentQuickFilter;
                // The filter is cleared before it is applied, so it is consumed exactly once, even
                // if applying it throws. SetQuickFilterAsync has no catch, so its errors land in
                // the catch below.
                _activeSessionService.InitialDocumentQuickFilter = null; // clear it
                await SetQuickFilterAsync(quickFilter); // this internally calls LoadDocumentsAsync
            }
            else
            {
                await LoadDocumentsAsync();
            }
        }
        catch (Exception ex)
        {
            StatusText = LocalizationService.Instance.Format("DvI.T005", ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Either branch ends by reloading documents, so choosing a project always refreshes the grid.
    /// </summary>
    private async Task LoadBatchesForSelectedProjectAsync(Project? project)
    {
        // A null project and the Guid.Empty prompt entry both mean "every project". In that case
        // the batch list holds only its own "all batches" entry.
        if (project is null || project.Id == Guid.Empty)
        {
            var allBatches = new Batch { Id = Guid.Empty, Code = AllBatchesPrompt };
            Batches = new ObservableCollection<Batch> { allBatches };
            SelectedBatchFilter = allBatches;
            
            // Load all documents of all projects
            await LoadDocumentsAsync();
            return;
        }

        try
        {
            // Only batches that hold at least one qualifying document are listed, sorted by Code.
            var batchesOfProject = await _context.Batches
                .Where(b => !b.IsDeleted && b.ProjectId == project.Id && b.Documents.Any(doc => !doc.IsDeleted && !doc.IsArchivedByResplit && (doc.RepositoryStatus == RepositoryStatus.ReadyForResplit || doc.RepositoryStatus == RepositoryStatus.Published)))
                .OrderBy(b => b.Code)
                .ToListAsync();

            // This "all batches" entry keeps the project's id, unlike the one used for all
            // projects.
            var filteredDummy = new Batch { Id = Guid.Empty, Code = AllBatchesPrompt, ProjectId = project.Id };
            Batches = new ObservableCollection<Batch>(new[] { filteredDummy }.Concat(batchesOfProject));

            // Pre-select batch if it belongs to this project
            if (_activeSessionService.CurrentBatch != null && _activeSessionService.CurrentBatch.ProjectId == project.Id)
            {
                // The session batch is preselected only if it belongs to this project and still
                // appears in the list. Otherwise the "all" entry is used.
                SelectedBatchFilter = Batches.FirstOrDefault(b => b.Id == _activeSessionService.CurrentBatch.Id) ?? filteredDummy;
            }
            else
            {
                SelectedBatchFilter = filteredDummy;
            }
        }
        catch (Exception ex)
        {
            StatusText = LocalizationService.Instance.Format("DvI.T006", ex.Message);
            // On failure the list shrinks to a single entry, so the document reload after the
            // catch still runs unfiltered by batch.
            var allBatches = new Batch { Id = Guid.Empty, Code = LocalizationService.Instance["Dv.S008"] };
            Batches = new ObservableCollection<Batch> { allBatches };
            SelectedBatchFilter = allBatches;
        }

        await LoadDocumentsAsync();
    }

    private void SyncQuickFilterFromDropdowns()
    {
        // If any status dropdown is set, no quick-filter chip matches and the name becomes empty.
        // Otherwise it becomes "All", even if a non-status quick filter such as "Signed" was
        // active.
        if (SelectedRepoStatusFilter.HasValue || SelectedQcStatusFilter.HasValue || SelectedOcrStatusFilter.HasValue)
        {
            CurrentQuickFilter = string.Empty;
            return;
        }

        CurrentQuickFilter = "All";
    }

    [RelayCommand]
    private void ClearDateFilter()
    {
        DateFromFilter = null;
        DateToFilter = null;
    }

    [RelayCommand]
    public async Task SetQuickFilterAsync(string filterType)
    {
        try 
        {
            // The flag stays raised while the dropdowns are reassigned and the reload runs. The
            // finally block lowers it even if loading throws.
            _isUpdatingQuickFilter = true;

            // Handle legacy bookmarked filters
            if (filterType == "Published" || filterType == "Unpublished") filterType = "All";

            // The value is only written when it changes, so an unchanged name raises no property
            // change.
            if (CurrentQuickFilter != filterType)
            {
                CurrentQuickFilter = filterType;
            }
            
            // Reset page
            CurrentPage = 1;
            
            // Only PendingQc, ApprovedQc and FailedOcr set a status. Every other name, including
            // unknown ones, clears all three. CurrentQuickFilter keeps the name anyway, so
            // "Signed" is still recorded.
            switch (filterType)
            {
                case "PendingQc":
                    SelectedRepoStatusFilter = null;
                    SelectedQcStatusFilter = QcStatus.Pending;
                    SelectedOcrStatusFilter = null;
                    break;
                case "ApprovedQc":
                    SelectedRepoStatusFilter = null;
                    SelectedQcStatusFilter = QcStatus.Approved;
                    SelectedOcrStatusFilter = null;
                    break;
                case "FailedOcr":
                    SelectedRepoStatusFilter = null;
                    SelectedQcStatusFilter = null;
                    SelectedOcrStatusFilter = OcrStatus.Failed;
                    break;
                case "All":
                case "MultiVersion":
                case "Signed":
                case "HasMetadata":
                default:
                    // Tất cả: không áp dụng lọc trạng thái
                    SelectedRepoStatusFilter = null;
                    SelectedQcStatusFilter = null;
                    SelectedOcrStatusFilter = null;
                    break;
            }

            await LoadDocumentsAsync();
        }
        finally
        {
            _isUpdatingQuickFilter = false;
        }
    }
}
