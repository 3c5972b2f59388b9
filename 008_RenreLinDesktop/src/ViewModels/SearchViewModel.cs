/*
 * Backs a full-text search screen. SearchViewModel fills project and batch filter lists from the
 * database, and each list starts with a placeholder entry whose Id is Guid.Empty, meaning "all".
 * Picking a project reloads the batch list. The search command checks the license, gets ranked
 * page hits from SearchService, loads those pages with their document, batch and project, filters
 * them, and builds at most 200 SearchResultUi rows. Opening a row stores the page's project,
 * batch, page and document in ActiveSessionService, then navigates to the scan workspace.
 */
using System.Collections.ObjectModel;
using System.Threading.Channels;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using RenreLin.Application.Services;
using RenreLin.Domain.Entities;
using RenreLin.Persistence;
using Wpf.Ui;
using RenreLin.Services;
using RenreLin.License;

namespace RenreLin.ViewModels;


/// <summary>
/// Holds one row of page scan statistics as ready-made strings, so every value is formatted before
/// the row is built; unset values stay empty.
/// </summary>
public sealed class ScanStatsPageRow
{
    public string PageText { get; init; } = string.Empty;
    public string ScanText { get; init; } = string.Empty;
    public string QueueText { get; init; } = string.Empty;
    public string ProcessingText { get; init; } = string.Empty;
    public string OcrText { get; init; } = string.Empty;
}

/// <summary>
/// Holds one row of per-step statistics as ready-made strings, with the same empty defaults as the
/// page row.
/// </summary>
public sealed class ScanStatsStepRow
{
    public string StepText { get; init; } = string.Empty;
    public string CountText { get; init; } = string.Empty;
    public string AverageText { get; init; } = string.Empty;
    public string TotalText { get; init; } = string.Empty;
}

/// <summary>
/// One search hit shaped for display; the three display properties are rebuilt from
/// LocalizationService on every read, so a language switch only needs change notifications, not new
/// rows.
/// </summary>
public class SearchResultUi : ObservableObject
{
    public Guid PageId { get; set; }
    public Guid DocumentId { get; set; }
    public string ProjectName { get; set; } = string.Empty;
    public string BatchCode { get; set; } = string.Empty;
    public string DocumentCode { get; set; } = string.Empty;
    public int PageNumber { get; set; }
    public string Snippet { get; set; } = string.Empty;
    public double Rank { get; set; }
    
    public string ProjectDisplay => LocalizationService.Instance.Format("Search.ProjectFormat", ProjectName);
    public string BatchDisplay => LocalizationService.Instance.Format("Search.BatchFormat", BatchCode);
    public string PageDisplay => LocalizationService.Instance.Format("Search.PageFormat", PageNumber);

    /// <summary>
    /// The handler goes through WeakEventManager, so the long-lived LocalizationService instance
    /// holds each result row only weakly.
    /// </summary>
    public SearchResultUi()
    {
        System.Windows.WeakEventManager<LocalizationService, EventArgs>.AddHandler(
            LocalizationService.Instance,
            nameof(LocalizationService.LanguageChanged),
            (_, _) =>
        {
            // Only the computed properties are re-announced; the raw values such as ProjectName do
            // not depend on language.
            OnPropertyChanged(nameof(ProjectDisplay));
            OnPropertyChanged(nameof(BatchDisplay));
            OnPropertyChanged(nameof(PageDisplay));
        });
    }
}

public partial class SearchViewModel : ObservableObject
{
    private readonly SearchService _searchService;
    private readonly AppDbContext _context;
    private readonly INavigationService _navigationService;
    private readonly ActiveSessionService _activeSessionService;
    private readonly LicenseManager _licenseManager;

    /// <summary>
    /// The generated properties notify on change; Results is replaced as a whole at the end of a
    /// search rather than filled item by item.
    /// </summary>
    [ObservableProperty] private string _query = string.Empty;
    [ObservableProperty] private ObservableCollection<SearchResultUi> _results = [];
    [ObservableProperty] private bool _isLoading;

    [ObservableProperty] private ObservableCollection<Project> _projects = [];
    [ObservableProperty] private ObservableCollection<Batch> _batches = [];

    /// <summary>
    /// Setting this runs OnSelectedProjectChanged, which rebuilds Batches and resets SelectedBatch.
    /// </summary>
    [ObservableProperty]
    private Project? _selectedProject;

    [ObservableProperty]
    private Batch? _selectedBatch;

    [ObservableProperty]
    private string _documentCodeFilter = string.Empty;

    public SearchViewModel(
        SearchService searchService,
        AppDbContext context,
        INavigationService navigationService,
        ActiveSessionService activeSessionService,
        LicenseManager licenseManager)
    {
        _searchService = searchService;
        _context = context;
        _navigationService = navigationService;
        _activeSessionService = activeSessionService;
        _licenseManager = licenseManager;

        // Renames the placeholder entries in place, found by their empty Id in the first slot;
        // real projects and batches are left alone.
        LocalizationService.Instance.LanguageChanged += (_, _) =>
        {
            if (Projects.Count > 0 && Projects[0].Id == Guid.Empty)
            {
                Projects[0].Name = LocalizationService.Instance["Search.AllProjects"];
            }
            if (Batches.Count > 0 && Batches[0].Id == Guid.Empty)
            {
                Batches[0].Code = LocalizationService.Instance["Search.AllBatches"];
            }
        };
    }

    /// <summary>
    /// Loads non-deleted projects untracked and sorted by name, then puts the "all projects"
    /// placeholder first. Any exception is swallowed, and the lists keep their earlier contents.
    /// </summary>
    public async Task InitializeAsync()
    {
        try
        {
            var projects = await _context.Projects.AsNoTracking()
                .Where(p => !p.IsDeleted)
                .OrderBy(p => p.Name)
                .ToListAsync();

            var allProjectsOption = new Project { Id = Guid.Empty, Name = LocalizationService.Instance["Search.AllProjects"] };
            var list = new ObservableCollection<Project>();
            list.Add(allProjectsOption);
            foreach (var p in projects) list.Add(p);

            Projects = list;
            // Selecting the placeholder triggers LoadBatchesAsync(Guid.Empty), so Batches ends up
            // holding only "all batches".
            SelectedProject = list[0];
        }
        catch (Exception)
        {
        }
    }

    private async Task LoadBatchesAsync(Guid projectId)
    {
        try
        {
            // With "all projects" selected, no batch query runs, because a batch filter would then
            // be meaningless.
            if (projectId == Guid.Empty)
            {
                var allBatchesOption = new Batch { Id = Guid.Empty, Code = LocalizationService.Instance["Search.AllBatches"] };
                Batches = [allBatchesOption];
                SelectedBatch = Batches[0];
                return;
            }

            // Only non-deleted batches of the chosen project are loaded, sorted by code; the
            // placeholder is put in front of them below.
            var batches = await _context.Batches.Where(b => b.ProjectId == projectId && !b.IsDeleted)
                .OrderBy(b => b.Code).ToListAsync();

            var allBatches = new Batch { Id = Guid.Empty, Code = LocalizationService.Instance["Search.AllBatches"] };
            var list = new ObservableCollection<Batch>();
            list.Add(allBatches);
            foreach (var b in batches) list.Add(b);

            Batches = list;
            SelectedBatch = Batches[0];
        }
        catch (Exception)
        {
        }
    }

    partial void OnSelectedProjectChanged(Project? value)
    {
        if (value != null)
            _ = LoadBatchesAsync(value.Id);
        else
        {
            Batches.Clear();
            SelectedBatch = null;
        }
    }

    [RelayCommand]
    private async Task SearchAsync()
    {
        // A blank query returns at once, leaving earlier results and the loading flag untouched
        // and skipping the license check.
        if (string.IsNullOrWhiteSpace(Query)) return;
        if (!_licenseManager.IsFeatureAllowed("Search"))
        {
            System.Windows.MessageBox.Show(_licenseManager.GetFeatureLockReason("Search"), 
                LocalizationService.Instance["Search.LockTitle"], 
                System.Windows.MessageBoxButton.OK, 
                System.Windows.MessageBoxImage.Warning);
            return;
        }

        IsLoading = true;
        Results.Clear();

        try
        {
            // FTS setup is awaited before every search, so the call must be fine to repeat.
            await _searchService.InitializeFtsAsync();
            // The filters below run on the results, so the cap is taken after them.
            const int maxResults = 200;
            // The cap is only passed on when nothing narrows the results. For example, with both
            // placeholders selected and no code filter, 200 hits are requested; with one batch
            // selected, every hit is requested, so that up to 200 filtered rows can still be
            // found.
            bool filtered = SelectedProject is { } project && project.Id != Guid.Empty
                || SelectedBatch is { } batch && batch.Id != Guid.Empty
                || !string.IsNullOrWhiteSpace(DocumentCodeFilter);
            var searchResults = await _searchService.SearchAsync(Query, filtered ? int.MaxValue : maxResults);
            // Returning here still runs the finally block, so IsLoading is reset and Results stays
            // empty.
            if (searchResults.Count == 0) return;

            var pageIds = searchResults.Select(r => r.PageId).ToList();
            // A single query loads every hit page with its document, batch and project, keyed by
            // page Id; deleted pages drop out and are skipped below.
            var pages = await _context.Pages
                .AsNoTracking()
                .Include(p => p.Document)
                .ThenInclude(d => d.Batch)
                .ThenInclude(b => b.Project)
                .Where(p => pageIds.Contains(p.Id) && !p.IsDeleted)
                .ToDictionaryAsync(p => p.Id);

            var uiResults = new List<SearchResultUi>();
            foreach (var res in searchResults)
            {
                // The cap counts only rows that passed the filters. For example, if 1,000 hits
                // come back and the 300th passing row is reached, the loop stops once 200 rows are
                // kept.
                if (uiResults.Count == maxResults) break;
                if (!pages.TryGetValue(res.PageId, out var page)) continue;

                if (SelectedProject != null && SelectedProject.Id != Guid.Empty && page.Document.Batch.ProjectId != SelectedProject.Id) continue;
                if (SelectedBatch != null && SelectedBatch.Id != Guid.Empty && page.Document.BatchId != SelectedBatch.Id) continue;
                // The document code matches as a case-insensitive substring, so "ab" matches
                // "XAB-01".
                if (!string.IsNullOrWhiteSpace(DocumentCodeFilter) && !page.Document.Code.Contains(DocumentCodeFilter, StringComparison.OrdinalIgnoreCase)) continue;

                uiResults.Add(new SearchResultUi
                {
                    PageId = res.PageId,
                    DocumentId = res.DocumentId,
                    ProjectName = page.Document.Batch.Project.Name,
                    BatchCode = page.Document.Batch.Code,
                    DocumentCode = page.Document.Code,
                    PageNumber = res.PageNumber,
                    Snippet = res.Snippet,
                    Rank = res.Rank
                });
            }

            // Rows keep the order the search service returned.
            Results = new ObservableCollection<SearchResultUi>(uiResults);
        }
        catch (Exception)
        {
        }
        finally
        {
            // Runs on every path after loading began, including an empty result and a swallowed
            // exception.
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void NavigateToWorkspace(SearchResultUi result)
    {
        if (result == null) return;

        // A synchronous, tracked query that reloads the page with its whole chain, because the row
        // carries only Ids and display strings.
        var page = _context.Pages
            .Include(p => p.Document)
            .ThenInclude(d => d.Batch)
            .ThenInclude(b => b.Project)
            .FirstOrDefault(p => p.Id == result.PageId && !p.IsDeleted);

        if (page != null)
        {
            // All four session values are set before Navigate is called; if the page is missing or
            // deleted, neither the session nor the view changes.
            _activeSessionService.CurrentProject = page.Document.Batch.Project;
            _activeSessionService.CurrentBatch = page.Document.Batch;
            _activeSessionService.TargetPageId = page.Id;
            _activeSessionService.TargetDocumentId = page.DocumentId;
            _navigationService.Navigate(typeof(RenreLin.Views.Pages.ScanWorkspacePage));
        }
    }
}

/// <summary>
/// Pairs a value with display text and optional help text; ToString returns DisplayText, so a
/// control that shows items through ToString shows that text.
/// </summary>
public class OptionItem<T>
{
    public string DisplayText { get; init; } = string.Empty;
    public string? HelpText { get; init; }
    public T Value { get; init; } = default!;

    public override string ToString() => DisplayText;
}
