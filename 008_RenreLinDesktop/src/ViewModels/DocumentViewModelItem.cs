/*
 * Wraps one domain document for a list row, exposing display strings derived from the entity and
 * from the localization service, plus selection, version and summary state owned by the item
 * itself. Title and OcrStatus write straight through to the wrapped entity, while most other
 * properties read it on every get. Language-dependent text is recomputed only when RefreshLanguage
 * raises change notifications, and toggling IsSelected calls back to the owner passed into the
 * constructor.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using RenreLin.Application.Services;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;

namespace RenreLin.ViewModels;

public partial class DocumentViewModelItem : ObservableObject
{
    /// <summary>
    /// Optional owner callback, run after each change of IsSelected so the owner can react to the
    /// new selection.
    /// </summary>
    private readonly Action? _onSelectionChanged;

    public Domain.Entities.Document Document { get; }

    [ObservableProperty]
    private int _index;

    [ObservableProperty]
    private bool _isSelected;

    /// <summary>
    /// Changing this raises a change notification for VersionBadgeText, which is built from it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(VersionBadgeText))]
    private int _currentVersionNumber = 1;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(VersionBadgeText))]
    private int _totalVersionCount = 1;

    [ObservableProperty]
    private string _formatsSummary = "PDF";

    [ObservableProperty]
    private string _metadataSummary = string.Empty;

    [ObservableProperty]
    private int _metadataCount;

    public string VersionBadgeText => $"V{CurrentVersionNumber}";
    public Guid Id => Document.Id;
    public string DocumentCode => Document.Code;
    public string Title
    {
        get => Document.Title ?? "—";
        // Writes through to the entity and notifies only when the value actually differs, so
        // setting the same title raises no event.
        set
        {
            if (Document.Title != value)
            {
                Document.Title = value;
                OnPropertyChanged();
            }
        }
    }
    /// <summary>
    /// A null entity type falls back to "Custom" in English or to a localized string otherwise.
    /// </summary>
    public string DocumentType => Document.DocumentType ?? (LocalizationService.Instance.IsEnglish ? "Custom" : LocalizationService.Instance["Dv.S070"]);
    public string DocumentTypeSummary => LocalizationService.Instance.IsEnglish 
        ? $"Type: {DocumentType} • {MetadataSummary}" 
        : LocalizationService.Instance.Format("DvI.T087", DocumentType, MetadataSummary);
    public string ProjectCode => Document.Batch?.Project?.Code ?? "—";
    public string ProjectName => Document.Batch?.Project?.Name ?? "—";
    public string BatchCode => Document.Batch?.Code ?? "—";
    public string BatchSummary => LocalizationService.Instance.IsEnglish 
        ? $"Batch: {BatchCode}" 
        : LocalizationService.Instance.Format("DvI.T088", BatchCode);
    /// <summary>
    /// Uses the stored count when no pages are loaded; otherwise counts non-deleted pages, e.g. 5
    /// loaded with 2 deleted gives 3, and all deleted gives 0.
    /// </summary>
    public int PageCount => Document.Pages == null || Document.Pages.Count <= 0 ? Document.PageCount : Document.Pages.Count(p => !p.IsDeleted);
    public string PageCountSummary => LocalizationService.Instance.IsEnglish 
        ? $"{PageCount:N0} pages • {FormatsSummary}" 
        : $"{PageCount:N0} trang • {FormatsSummary}";
    public OcrStatus OcrStatus
    {
        get => Document.OcrStatus;
        set
        {
            if (Document.OcrStatus != value)
            {
                Document.OcrStatus = value;
                OnPropertyChanged();
            }
        }
    }
    public QcStatus QcStatus => Document.QcStatus;
    public RepositoryStatus RepositoryStatus => Document.RepositoryStatus;
    public string Tags => Document.Tags ?? "—";
    public CaptureStatus CaptureStatus => Document.CaptureStatus;
    public ProcessingStatus ProcessingStatus => Document.ProcessingStatus;
    /// <summary>
    /// Converted to local time on every read.
    /// </summary>
    public DateTime CreatedAt => Document.CreatedAt.ToLocalTime();
    public RetentionEvaluation RetentionEvaluation { get; init; } = new(string.Empty, null, "—");

    /// <summary>
    /// Raises notifications for the text that depends on the current language so bound views
    /// re-read it after a language switch.
    /// </summary>
    public void RefreshLanguage()
    {
        OnPropertyChanged(nameof(DocumentType));
        OnPropertyChanged(nameof(DocumentTypeSummary));
        OnPropertyChanged(nameof(BatchSummary));
        OnPropertyChanged(nameof(PageCountSummary));
        OnPropertyChanged(nameof(VersionBadgeText));
    }

    public DocumentViewModelItem(Domain.Entities.Document document, Action? onSelectionChanged = null)
    {
        Document = document;
        _onSelectionChanged = onSelectionChanged;
    }

    /// <summary>
    /// Generated hook that runs after IsSelected changes.
    /// </summary>
    partial void OnIsSelectedChanged(bool value)
    {
        _onSelectionChanged?.Invoke();
    }
}

/// <summary>Thời hạn bảo quản của tài liệu: lớp trạng thái dòng, ngày hết hạn, nhãn hiển thị.</summary>
public record RetentionEvaluation(string RowStateClass, DateTime? ExpiryDate, string StatusLabel);
