/*
 * Holds a private pipeline-step enum nested in the dashboard view model, plus plain item types the
 * dashboard binds to: project filter options, daily throughput bars, recent batches, jobs and
 * activity entries. Several computed properties return an English literal when LocalizationService
 * reports English and a localized resource string otherwise. That text is worked out each time the
 * property is read, not stored.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenreLin.Domain.Enums;
using RenreLin.Application.Services;
using RenreLin.Worker;
using RenreLin.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Wpf.Ui;
using Wpf.Ui.Controls;

namespace RenreLin.ViewModels;

public partial class DashboardViewModel : ObservableObject, IDisposable
{
    private enum PipelineStepTarget
    {
        Scan,
        Separation,
        Ocr,
        Qc,
        Archive
    }
}

public record ProjectFilterOption(Guid Id, string Name);

public class DailyThroughputChartItem
{
    public string DateLabel { get; set; } = string.Empty;
    public int PageCount { get; set; }
    public int DocumentCount { get; set; }
    public double BarHeight { get; set; } = 6;
    public bool IsToday { get; set; }
    public string TooltipText { get; set; } = string.Empty;
}

public class RecentBatchItem
{
    public Guid Id { get; set; }
    public Guid ProjectId { get; set; }
    public string ProjectName { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    public BatchStatus Status { get; set; }
    public int DocumentCount { get; set; }
    public int PageCount { get; set; }
    /// <summary>
    /// Archived batches count as exported too, so both statuses give the exported label.
    /// </summary>
    public bool IsExported => Status == BatchStatus.Exported || Status == BatchStatus.Archived;
    /// <summary>
    /// The label follows IsExported, so it changes only when Status changes.
    /// </summary>
    public string ExportStatusText => IsExported ? (LocalizationService.Instance.IsEnglish ? "Exported" : LocalizationService.Instance["DashV.S022"]) : (LocalizationService.Instance.IsEnglish ? "Unexported" : LocalizationService.Instance["DashV.S002"]);
    public DateTime CreatedAt { get; set; }

    public string ProjectSummary => LocalizationService.Instance.IsEnglish ? "Project: " + ProjectName : LocalizationService.Instance.Format("DashI.T019", ProjectName);
    /// <summary>
    /// N0 adds group separators with no decimals, so 1234 pages reads "1,234 pages" under an
    /// English-style culture. The non-English branch uses a literal word, not a resource key.
    /// </summary>
    public string PageCountSummary => LocalizationService.Instance.IsEnglish ? $"{PageCount:N0} pages" : $"{PageCount:N0} trang";
}

public class DashboardJobItem
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string StatusText { get; set; } = string.Empty;
    public ControlAppearance StatusAppearance { get; set; } = ControlAppearance.Secondary;
    public int Progress { get; set; }
    public int Total { get; set; }
    public string Message { get; set; } = string.Empty;
    /// <summary>
    /// A Total of zero or less returns 0, which avoids dividing by zero. For example, Progress 2 of
    /// Total 3 gives 66.666… rounded to 66.7. A Progress above Total is capped at 100.
    /// </summary>
    public double ProgressPercent => Total <= 0 ? 0 : Math.Min(100, Math.Round((double)Progress / Total * 100, 1));
    /// <summary>
    /// A job counts as indeterminate only when it has no Total and its StatusText exactly equals
    /// the localized running text or the literal "Running". Any other wording stays determinate.
    /// </summary>
    public bool IsIndeterminate => Total <= 0 && (StatusText == LocalizationService.Instance["DashV.S018"] || StatusText == "Running");
}

public class DashboardActivityItem
{
    public string Category { get; set; } = string.Empty;
    public string Action { get; set; } = string.Empty;
    public string ActionText { get; set; } = string.Empty;
    public string ActionSummary => LocalizationService.Instance.IsEnglish ? "Action: " + ActionText : LocalizationService.Instance.Format("DashI.T020", ActionText);
    public ControlAppearance ActionAppearance { get; set; } = ControlAppearance.Secondary;
    public string Description { get; set; } = string.Empty;
    public string TimeAgo { get; set; } = string.Empty;
    public string FormattedTime { get; set; } = string.Empty;
    public string Level { get; set; } = "Info";
    public SymbolRegular Icon { get; set; } = SymbolRegular.CircleSmall24;
    public string IconBrushKey { get; set; } = "TextFillColorSecondaryBrush";
}
