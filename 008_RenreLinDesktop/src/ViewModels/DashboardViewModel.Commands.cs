/*
 * Turns raw audit action, level and category strings into localized labels, badge appearances and
 * icons, and formats relative times and file sizes for the dashboard. It rebuilds the job list
 * whenever the job manager reports a status change, running that work on the UI dispatcher. The
 * relay commands either navigate straight to a page or first call PrepareSessionContextAsync,
 * which writes a project and batch into the active session service, and only then navigate so the
 * target page sees that context. Dispose removes the job-status and language-changed handlers.
 */
using System.Collections.ObjectModel;
using System.Linq;
using Microsoft.EntityFrameworkCore;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenreLin.Persistence;
using RenreLin.Worker;
using Wpf.Ui.Controls;
using RenreLin.Application.Services;
using RenreLin.Domain.Entities;
using RenreLin.Views.Pages;
using System;
using System.Globalization;
using System.Threading.Tasks;

namespace RenreLin.ViewModels;

public partial class DashboardViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Substring checks run in a fixed order and the first match wins, so "restore_update" shows as
    /// Restore, and an action holding both "qc" and "reject" matches the Approve QC branch first.
    /// English labels are literals; other languages read localization keys. A blank or null action
    /// becomes System, and any unmatched non-blank action is returned unchanged.
    /// </summary>
    private static string ResolveActionDisplay(string action)
    {
        var isEnglish = LocalizationService.Instance.IsEnglish;
        // Null is mapped to an empty string so Contains cannot throw, and lowercasing makes every
        // keyword match case-insensitive.
        var value = (action ?? "").ToLowerInvariant();
        if (value.Contains("restore"))
            return isEnglish ? "Restore" : LocalizationService.Instance["DashV.S007"];
        if (value.Contains("update"))
            return isEnglish ? "Update" : LocalizationService.Instance["DashV.S003"];
        if (value.Contains("create"))
            return isEnglish ? "Create" : LocalizationService.Instance["DashV.S013"];
        if (value.Contains("delete"))
            return isEnglish ? "Delete" : LocalizationService.Instance["DashV.S017"];
        if (value.Contains("scan"))
            return isEnglish ? "Scan" : LocalizationService.Instance["DashV.S010"];
        if (value.Contains("ocr"))
            return "OCR";
        if (value.Contains("approve") || value.Contains("qc"))
            return isEnglish ? "Approve QC" : LocalizationService.Instance["DashV.S004"];
        if (value.Contains("reject"))
            return isEnglish ? "Reject" : LocalizationService.Instance["DashV.S014"];
        if (value.Contains("export"))
            return isEnglish ? "Export" : LocalizationService.Instance["DashV.S016"];
        if (value.Contains("sign"))
            return isEnglish ? "Sign" : LocalizationService.Instance["DashV.S009"];

        return string.IsNullOrWhiteSpace(action) 
            ? (isEnglish ? "System" : LocalizationService.Instance["DashV.S006"]) 
            : action;
    }

    /// <summary>
    /// The level is checked before the action, so an "error" level with a "restore" action still
    /// yields Danger. Only when the level has no error, danger, warn or caution keyword does the
    /// action pick the colour, with Secondary as the fallback.
    /// </summary>
    private static ControlAppearance ResolveActionAppearance(string action, string level)
    {
        var levelValue = (level ?? "").ToLowerInvariant();
        if (levelValue.Contains("error") || levelValue.Contains("danger")) return ControlAppearance.Danger;
        if (levelValue.Contains("warn") || levelValue.Contains("caution")) return ControlAppearance.Caution;

        var actionValue = (action ?? "").ToLowerInvariant();
        if (actionValue.Contains("delete") || actionValue.Contains("reject")) return ControlAppearance.Danger;
        if (actionValue.Contains("restore") || actionValue.Contains("approve")) return ControlAppearance.Success;
        if (actionValue.Contains("create") || actionValue.Contains("scan") || actionValue.Contains("sign")) return ControlAppearance.Info;

        return ControlAppearance.Secondary;
    }

    /// <summary>
    /// Returns a symbol plus the name of a brush resource. The order decides ties: category "scan"
    /// with action "ocr" gets the scanner icon, because the scan test runs first and looks only at
    /// the category.
    /// </summary>
    private static (Wpf.Ui.Controls.SymbolRegular glyph, string colorKey) ResolveActivityIcon(string category, string action)
    {
        var cat = (category ?? "").ToLowerInvariant();
        var act = (action ?? "").ToLowerInvariant();

        // 1. Scan / Scanner
        if (cat.Contains("scan"))
        {
            return (Wpf.Ui.Controls.SymbolRegular.Scanner24, "AccentBlueBrush");
        }

        // 2. OCR / Character recognition
        if (cat.Contains("ocr") || act.Contains("ocr"))
        {
            return (Wpf.Ui.Controls.SymbolRegular.TextT24, "AccentOrangeBrush");
        }

        // 3. QC / Verification / Approval
        if (cat.Contains("qc") || act.Contains("qc") || act.Contains("approve"))
        {
            return (Wpf.Ui.Controls.SymbolRegular.ShieldCheckmark24, "AccentGreenBrush");
        }

        // 4. Repo / Document / Version
        if (cat.Contains("repo") || cat.Contains("doc") || act.Contains("version"))
        {
            return (Wpf.Ui.Controls.SymbolRegular.DocumentCopy24, "StatusInfoBrush");
        }

        // 5. Export / Archive / PDF output
        if (cat.Contains("export") || act.Contains("export"))
        {
            return (Wpf.Ui.Controls.SymbolRegular.ArrowDownload24, "StatusSuccessForegroundBrush");
        }

        // 6. Sign / PDF Signing
        if (cat.Contains("sign") || act.Contains("sign"))
        {
            return (Wpf.Ui.Controls.SymbolRegular.PenSparkle24, "AccentBlueBrush");
        }

        // Default Fallback: Info activity icon
        return (Wpf.Ui.Controls.SymbolRegular.Info24, "TextFillColorSecondaryBrush");
    }

    /// <summary>
    /// UTC values are converted to local time; Local and Unspecified values are used as they are.
    /// Counts are truncated, not rounded: 90 seconds gives "1m ago", 23.9 hours gives "23h ago". A
    /// future timestamp gives a negative difference and so reads as "Just now".
    /// </summary>
    private static string FormatRelativeTime(DateTime dt)
    {
        var isEnglish = LocalizationService.Instance.IsEnglish;
        var localDt = dt.Kind == DateTimeKind.Utc ? dt.ToLocalTime() : dt;
        var diff = DateTime.Now - localDt;
        if (diff.TotalMinutes < 1) return isEnglish ? "Just now" : LocalizationService.Instance["DashV.S015"];
        if (diff.TotalMinutes < 60) return isEnglish ? $"{(int)diff.TotalMinutes}m ago" : LocalizationService.Instance.Format("DashI.T013", (int)diff.TotalMinutes);
        if (diff.TotalHours < 24) return isEnglish ? $"{(int)diff.TotalHours}h ago" : LocalizationService.Instance.Format("DashI.T014", (int)diff.TotalHours);
        if (diff.TotalDays < 7) return isEnglish ? $"{(int)diff.TotalDays}d ago" : LocalizationService.Instance.Format("DashI.T015", (int)diff.TotalDays);
        // At seven days or more an absolute day/month and time is shown; the "/" in a custom
        // format is replaced by the current culture's date separator.
        return localDt.ToString("dd/MM HH:mm");
    }

    /// <summary>
    /// Uses binary multiples of 1024 and the invariant culture, so the decimal mark is always a
    /// dot. For example 1,572,864 bytes is 1.5 MB, and 150 GB or more drops the decimal ("150 GB").
    /// KB always keeps one decimal, and negative input prints "0 B".
    /// </summary>
    private static string FormatFileSize(long bytes)
    {
        if (bytes >= 1024L * 1024L * 1024L)
        {
            var gb = bytes / (1024d * 1024d * 1024d);
            return gb >= 100 ? string.Format(CultureInfo.InvariantCulture, "{0:0} GB", gb) : string.Format(CultureInfo.InvariantCulture, "{0:0.0} GB", gb);
        }

        if (bytes >= 1024L * 1024L)
        {
            var mb = bytes / (1024d * 1024d);
            return mb >= 100 ? string.Format(CultureInfo.InvariantCulture, "{0:0} MB", mb) : string.Format(CultureInfo.InvariantCulture, "{0:0.0} MB", mb);
        }

        if (bytes >= 1024L)
        {
            var kb = bytes / 1024d;
            return string.Format(CultureInfo.InvariantCulture, "{0:0.0} KB", kb);
        }

        return $"{Math.Max(0, bytes)} B";
    }

    /// <summary>
    /// The event may be raised off the UI thread, so the rebuild is queued on the application
    /// dispatcher. If there is no current application or dispatcher, the update is skipped. The
    /// whole list is rebuilt regardless of which job changed.
    /// </summary>
    private void OnJobStatusChanged(object? sender, JobInfo job)
    {
        System.Windows.Application.Current?.Dispatcher?.InvokeAsync(UpdateJobList);
    }

    private void UpdateJobList()
    {
        // Takes the last four entries of Jobs and reverses them, so the last entry in the
        // manager's list is shown first. ToList snapshots the jobs before the projection runs.
        var jobs = _jobManager.Jobs.TakeLast(4).Reverse().ToList().Select(j =>
        {
            var statusText = LocalizationService.Instance.IsEnglish ? j.Status switch
            {
                JobStatus.Pending => "Pending",
                JobStatus.Running => "Running",
                JobStatus.Completed => "Completed",
                JobStatus.Failed => "Failed",
                JobStatus.Cancelled => "Cancelled",
                _ => j.Status.ToString()
            } : j.Status switch
            {
                JobStatus.Pending => LocalizationService.Instance["DashV.S019"],
                JobStatus.Running => LocalizationService.Instance["DashV.S018"],
                JobStatus.Completed => LocalizationService.Instance["DashV.S005"],
                JobStatus.Failed => LocalizationService.Instance["DashV.S011"],
                JobStatus.Cancelled => LocalizationService.Instance["DashV.S021"],
                _ => j.Status.ToString()
            };
            // Cancelled has no case of its own here and falls through to Secondary.
            var statusAppearance = j.Status switch
            {
                JobStatus.Pending => ControlAppearance.Caution,
                JobStatus.Running => ControlAppearance.Primary,
                JobStatus.Completed => ControlAppearance.Success,
                JobStatus.Failed => ControlAppearance.Danger,
                _ => ControlAppearance.Secondary
            };
            return new DashboardJobItem
            {
                Id = j.Id,
                Name = j.Name,
                Category = j.Category,
                StatusText = statusText,
                StatusAppearance = statusAppearance,
                Progress = j.Progress,
                Total = j.Total,
                Message = j.Message ?? string.Empty
            };
        }).ToList();

        // A new collection replaces the old one on every update instead of being edited in place,
        // and HasActiveJobs is recomputed from it.
        ActiveJobs = new ObservableCollection<DashboardJobItem>(jobs);
        HasActiveJobs = ActiveJobs.Count > 0;
    }


    /// <summary>
    /// A null command parameter falls back to SelectedProject. The entity is reloaded by Id, and if
    /// no row matches, the session and the current page stay unchanged.
    /// </summary>
    [RelayCommand]
    private async Task NavigateToProjectDetailAsync(DashboardProjectItem item)
    {
        var target = item ?? SelectedProject;
        if (target == null) return;

        var project = await _context.Projects.FirstOrDefaultAsync(p => p.Id == target.Id);
        if (project != null)
        {
            _activeSessionService.CurrentProject = project;
            _navigationService.Navigate(typeof(ProjectListPage));
        }
    }

    /// <summary>
    /// The project is eager-loaded so CurrentProject can be set together with CurrentBatch before
    /// the scan workspace opens.
    /// </summary>
    [RelayCommand]
    private async Task OpenBatchAsync(RecentBatchItem item)
    {
        var target = item ?? SelectedBatch;
        if (target == null) return;

        var batch = await _context.Batches
            .Include(b => b.Project)
            .FirstOrDefaultAsync(b => b.Id == target.Id);

        if (batch != null)
        {
            _activeSessionService.CurrentProject = batch.Project;
            _activeSessionService.CurrentBatch = batch;
            _navigationService.Navigate(typeof(ScanWorkspacePage));
        }
    }

    /// <summary>
    /// When the project filter names a non-deleted project, the choice always stays inside that
    /// project. For OCR it first tries the batch of a page whose OCR is completed or processing.
    /// Otherwise it takes the most recently touched batch with pages, then the newest batch of any
    /// kind, and it may store a null batch. Without a usable filter, Scan and OCR search every
    /// project. All other targets clear the session.
    /// </summary>
    private async Task PrepareSessionContextAsync(PipelineStepTarget target)
    {
        if (SelectedProjectFilter != null && SelectedProjectFilter.Id != Guid.Empty)
        {
            var projectId = SelectedProjectFilter.Id;
            var project = await _context.Projects
                .FirstOrDefaultAsync(p => p.Id == projectId && !p.IsDeleted);

            if (project != null)
            {
                _activeSessionService.CurrentProject = project;

                Batch candidateBatch = null;
                if (target == PipelineStepTarget.Ocr)
                {
                    // Selecting a Guid means FirstOrDefaultAsync yields Guid.Empty when no page
                    // matches, which is why the next line tests for it. The query has no ordering,
                    // so which matching batch comes back is up to the database.
                    var batchWithOcrId = await _context.Pages
                        .Where(p => p.Document.Batch.ProjectId == project.Id && (p.OcrStatus == RenreLin.Domain.Enums.OcrStatus.Completed || p.OcrStatus == RenreLin.Domain.Enums.OcrStatus.Processing))
                        .Select(p => p.Document.BatchId)
                        .FirstOrDefaultAsync();
                    if (batchWithOcrId != Guid.Empty)
                    {
                        // The batch found through a page may be soft-deleted; it then comes back
                        // null and the fallback below runs.
                        candidateBatch = await _context.Batches
                            .FirstOrDefaultAsync(b => b.Id == batchWithOcrId && !b.IsDeleted);
                    }
                }

                if (candidateBatch == null)
                {
                    // UpdatedAt ?? CreatedAt ranks batches that were never updated by their
                    // creation time.
                    candidateBatch = await _context.Batches
                        .Where(b => b.ProjectId == project.Id && !b.IsDeleted && b.ActualPages > 0)
                        .OrderByDescending(b => b.UpdatedAt ?? b.CreatedAt)
                        .FirstOrDefaultAsync();

                    if (candidateBatch == null)
                    {
                        candidateBatch = await _context.Batches
                            .Where(b => b.ProjectId == project.Id && !b.IsDeleted)
                            .OrderByDescending(b => b.CreatedAt)
                            .FirstOrDefaultAsync();
                    }
                }

                // This can be null when the project has no live batches. The return skips the
                // global search below.
                _activeSessionService.CurrentBatch = candidateBatch;
                return;
            }
        }

        // Reached when no filter is set, its Id is Guid.Empty, or the filtered project is missing
        // or deleted.
        if (target == PipelineStepTarget.Scan)
        {
            // Project is included because CurrentProject is taken from the batch. If no batch
            // exists at all, the session is left as it was.
            var latestBatch = await _context.Batches
                .Include(b => b.Project)
                .Where(b => !b.IsDeleted && b.ActualPages > 0)
                .OrderByDescending(b => b.UpdatedAt ?? b.CreatedAt)
                .FirstOrDefaultAsync();

            if (latestBatch == null)
            {
                latestBatch = await _context.Batches
                    .Include(b => b.Project)
                    .Where(b => !b.IsDeleted)
                    .OrderByDescending(b => b.CreatedAt)
                    .FirstOrDefaultAsync();
            }

            if (latestBatch != null)
            {
                _activeSessionService.CurrentProject = latestBatch.Project;
                _activeSessionService.CurrentBatch = latestBatch;
            }
        }
        else if (target == PipelineStepTarget.Ocr)
        {
            // Find the batch containing pages with completed OCR first
            var batchWithOcrId = await _context.Pages
                .Where(p => p.OcrStatus == RenreLin.Domain.Enums.OcrStatus.Completed || p.OcrStatus == RenreLin.Domain.Enums.OcrStatus.Processing)
                .Select(p => p.Document.BatchId)
                .FirstOrDefaultAsync();

            Batch? candidateBatch = null;
            if (batchWithOcrId != Guid.Empty)
            {
                candidateBatch = await _context.Batches
                    .Include(b => b.Project)
                    .FirstOrDefaultAsync(b => b.Id == batchWithOcrId && !b.IsDeleted);
            }

            if (candidateBatch == null)
            {
                candidateBatch = await _context.Batches
                    .Include(b => b.Project)
                    .Where(b => !b.IsDeleted && b.ActualPages > 0)
                    .OrderByDescending(b => b.UpdatedAt ?? b.CreatedAt)
                    .FirstOrDefaultAsync();
            }

            if (candidateBatch != null)
            {
                _activeSessionService.CurrentProject = candidateBatch.Project;
                _activeSessionService.CurrentBatch = candidateBatch;
            }
        }
        else
        {
            // Separation, Qc and Archive targets reach this branch when no usable filter is set,
            // and they clear any project or batch left over from earlier.
            _activeSessionService.CurrentProject = null;
            _activeSessionService.CurrentBatch = null;
        }
    }

    [RelayCommand]
    private void StartNewProject()
    {
        // The flag is written before navigating, so it is already in place when the project list
        // page is shown.
        _activeSessionService.AutoOpenCreateProjectDialog = true;
        _navigationService.Navigate(typeof(ProjectListPage));
    }

    [RelayCommand]
    private async Task StartScanAsync()
    {
        // The context is awaited before navigating so the workspace reads the prepared project and
        // batch.
        await PrepareSessionContextAsync(PipelineStepTarget.Scan);
        _navigationService.Navigate(typeof(ScanWorkspacePage));
    }

    [RelayCommand]
    private async Task StartProcessingAsync()
    {
        await PrepareSessionContextAsync(PipelineStepTarget.Separation);
        // With no usable filter, the Separation target has just cleared the session, so the
        // documents page opens with no project and the "All" quick filter.
        _activeSessionService.InitialDocumentQuickFilter = "All";
        _navigationService.Navigate(typeof(DocumentsPage));
    }

    [RelayCommand]
    private async Task StartOcrAsync()
    {
        await PrepareSessionContextAsync(PipelineStepTarget.Ocr);
        // The tab index is set after the context is prepared and before navigation, like the quick
        // filters in the commands below.
        _activeSessionService.TargetWorkspaceTab = 0;
        _navigationService.Navigate(typeof(ScanWorkspacePage));
    }

    [RelayCommand]
    private async Task OpenQcApprovalAsync()
    {
        await PrepareSessionContextAsync(PipelineStepTarget.Qc);
        // The quick filter is stored in the session before navigating so the documents page can
        // read it on arrival.
        _activeSessionService.InitialDocumentQuickFilter = "PendingQc";
        _navigationService.Navigate(typeof(DocumentsPage));
    }

    [RelayCommand]
    private async Task OpenArchiveExportAsync()
    {
        await PrepareSessionContextAsync(PipelineStepTarget.Archive);
        _activeSessionService.InitialDocumentQuickFilter = "Published";
        _navigationService.Navigate(typeof(DocumentsPage));
    }

    [RelayCommand]
    private void ManageDocuments()
    {
        // Navigates without touching the session, so any project, batch or quick filter set
        // earlier stays in place.
        _navigationService.Navigate(typeof(DocumentsPage));
    }

    [RelayCommand]
    private void Search()
    {
        _navigationService.Navigate(typeof(SearchPage));
    }

    [RelayCommand]
    private void ViewReports()
    {
        _navigationService.Navigate(typeof(ReportsPage));
    }

    /// <summary>
    /// Event sources keep a reference to their handlers until they are removed, so both
    /// subscriptions are detached here.
    /// </summary>
    public void Dispose()
    {
        GC.SuppressFinalize(this);
        _jobManager.JobStatusChanged -= OnJobStatusChanged;
        RenreLin.Application.Services.LocalizationService.Instance.LanguageChanged -= OnLanguageChanged;
    }
}
