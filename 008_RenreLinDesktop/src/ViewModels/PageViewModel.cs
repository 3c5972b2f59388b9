/*
 * Wraps one Page entity for WPF binding. Most properties read and write straight through to the
 * entity and raise change notifications only when a value really changes; computed properties such
 * as DisplayName, ThumbnailRotation and the break badges are recomputed on every read, so their
 * setters or helper methods raise them by name. Thumbnails load lazily: the first binding read of
 * ThumbnailImage starts a background decode, and the result is marshalled back to the UI
 * dispatcher. A tick-based version suffix on image paths lets bindings see a fresh path after a
 * file changes. UpdateFrom and SetBreakMarker push outside changes in and notify every affected
 * binding.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using RenreLin.Application.Services;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;
using RenreLin.Views.Pages;

namespace RenreLin.ViewModels;

/// <summary>
/// UI wrapper cho Page entity.
/// </summary>
public partial class PageViewModel : ObservableObject
{
    public Page Page { get; }

    public PageViewModel(Page page)
    {
        // A null entity fails fast here, so every forwarding property below can dereference Page
        // without checks.
        Page = page ?? throw new ArgumentNullException(nameof(page));
    }

    // Dạng màn hình quét gọi: ảnh thu nhỏ đã nạp sẵn; dịch vụ ngôn ngữ, danh sách chế độ đặt tên và hàm đổi tên do màn hình giữ.
    public PageViewModel(Page page, System.Windows.Media.ImageSource? thumbnail, LocalizationService localization,
        Func<System.Collections.IEnumerable> namingModes, Func<PageViewModel, string, Task> rename) : this(page)
    {
        // Goes through the ThumbnailImage setter. A null thumbnail leaves the field empty, so the
        // getter's lazy background load takes over on first read.
        ThumbnailImage = thumbnail;
    }

    /// <summary>
    /// Refresh các text hiển thị dịch.
    /// </summary>
    public void RefreshLocalizedText()
    {
        // Both properties read LocalizationService at get time, so raising them is enough to
        // re-render them in the new language.
        OnPropertyChanged(nameof(QcStatusText));
        // DisplayName có "Trang X" hard-code, sẽ refresh tự động qua DisplayName getter
        OnPropertyChanged(nameof(DisplayName));
    }

    #region Forwarded Properties

    public Guid Id => Page.Id;

    public Guid DocumentId => Page.DocumentId;

    public int PageNumber
    {
        get => Page.PageNumber;
        set
        {
            // This compare-then-raise pattern recurs in every forwarding setter: assigning an
            // equal value raises nothing. PageNumber also feeds DisplayName, so that name is
            // raised as well.
            if (Page.PageNumber != value)
            {
                Page.PageNumber = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(DisplayName));
            }
        }
    }

    public string? OriginalFilePath
    {
        get => Page.OriginalFilePath;
        set
        {
            if (Page.OriginalFilePath != value)
            {
                Page.OriginalFilePath = value;
                OnPropertyChanged();
            }
        }
    }

    public string? ProcessedFilePath
    {
        get => Page.ProcessedFilePath;
        set
        {
            if (Page.ProcessedFilePath != value)
            {
                Page.ProcessedFilePath = value;
                OnPropertyChanged();
                // BestImagePath prefers the processed file, so a new processed path can change
                // which image it shows.
                OnPropertyChanged(nameof(BestImagePath));
            }
        }
    }

    public string BestImagePath
    {
        get
        {
            // File.Exists is checked on every read. A processed path whose file is gone falls back
            // to the original file.
            var rawPath = !string.IsNullOrEmpty(ProcessedFilePath) && System.IO.File.Exists(ProcessedFilePath)
                          ? ProcessedFilePath
                          : OriginalFilePath;

            // With no processed or original path, an empty string is returned rather than null.
            if (string.IsNullOrEmpty(rawPath)) return string.Empty;

            // Append version để WPF mặc định bypass cache khi DiskCacheOption.None
            return _thumbnailVersion > 0 ? $"{rawPath}?v={_thumbnailVersion}" : rawPath;
        }
    }

    public string RawBestImagePath
    {
        get
        {
            // Same choice as BestImagePath but without the version suffix, for callers that need a
            // real file-system path.
            return !string.IsNullOrEmpty(ProcessedFilePath) && System.IO.File.Exists(ProcessedFilePath)
                   ? ProcessedFilePath
                   : OriginalFilePath;
        }
    }

    public string? FilePath => RawBestImagePath;

    public string? ThumbnailPath
    {
        get
        {
            // Fallback order is thumbnail, then processed file, then original file. Unlike
            // BestImagePath, no existence check is made here.
            var rawPath = !string.IsNullOrEmpty(Page.ThumbnailPath)
                          ? Page.ThumbnailPath
                          : !string.IsNullOrEmpty(Page.ProcessedFilePath)
                            ? Page.ProcessedFilePath
                            : Page.OriginalFilePath;

            if (string.IsNullOrEmpty(rawPath)) return null;

            return _thumbnailVersion > 0 ? $"{rawPath}?v={_thumbnailVersion}" : rawPath;
        }
        set
        {
            // Loại bỏ query string v?= nếu CS truyền vào để đảm bảo giá trị lưu DB luôn là sạch
            var cleanValue = value;
            // Example: "scan_1.png?v=123" is stored as "scan_1.png", so the entity never keeps the
            // cache-busting suffix.
            if (cleanValue != null && cleanValue.IndexOf('?') is var qIndex && qIndex >= 0)
            {
                cleanValue = cleanValue[..qIndex];
            }

            if (Page.ThumbnailPath != cleanValue)
            {
                Page.ThumbnailPath = cleanValue;
            }

            // The version is bumped and both path properties are raised even when the stored path
            // is unchanged, so assigning the same path still makes bindings read a new versioned
            // path.
            _thumbnailVersion = DateTime.UtcNow.Ticks;
            OnPropertyChanged();
            OnPropertyChanged(nameof(RawThumbnailPath));
        }
    }

    public string RawThumbnailPath
    {
        get
        {
            // Unversioned form of ThumbnailPath. The lazy loader and ReloadThumbnailAsync both
            // read from it.
            return !string.IsNullOrEmpty(Page.ThumbnailPath)
                   ? Page.ThumbnailPath
                   : !string.IsNullOrEmpty(Page.ProcessedFilePath)
                     ? Page.ProcessedFilePath
                     : Page.OriginalFilePath;
        }
    }

    /// <summary>
    /// Starts at the current UTC tick count, so it is positive from construction and every
    /// non-empty versioned path carries a "?v=" suffix. Each later bump yields a different suffix.
    /// </summary>
    private long _thumbnailVersion = DateTime.UtcNow.Ticks;

    [ObservableProperty]
    private bool _isExpanded;

    [ObservableProperty]
    private bool _isSelected;

    private System.Windows.Media.ImageSource? _thumbnailImage;
    /// <summary>
    /// Guard flag for LoadThumbnailImageInternalAsync, so repeated getter reads during one load
    /// start no second load.
    /// </summary>
    private bool _isLoadingThumbnail;

    // Dùng property public thông thường thay vì [ObservableProperty] để getter
    // tự kích hoạt nạp ảnh ngầm khi binding đọc lần đầu
    public System.Windows.Media.ImageSource? ThumbnailImage
    {
        get
        {
            // Nếu chưa tải lần nào mà RawThumbnailPath đã tồn tại thì bắt đầu nạp ngầm
            if (_thumbnailImage == null && !string.IsNullOrEmpty(this.RawThumbnailPath))
            {
                // Fire-and-forget. A load that fails or finds no file leaves the field null, so a
                // later read tries again.
                _ = LoadThumbnailImageInternalAsync();
            }
            return _thumbnailImage;
        }
        set
        {
            if (_thumbnailImage != value)
            {
                _thumbnailImage = value;
                OnPropertyChanged();
            }
        }
    }

    private async Task LoadThumbnailImageInternalAsync()
    {
        if (_isLoadingThumbnail) return; // Ngăn nhiều thread nạp cùng lúc

        _isLoadingThumbnail = true;
        try
        {
            var path = RawThumbnailPath;
            // A missing file ends the load quietly. The finally block still clears the loading
            // flag.
            if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path)) return;

            // Tiến trình chạy ngầm load ảnh đồng bộ (decode, resize) - có cache
            var bmp = await System.Threading.Tasks.Task.Run(() => ImageCacheConverter.GetOrLoadImage(path, 120));

            if (bmp != null)
            {
                var dispatcher = System.Windows.Application.Current?.Dispatcher;
                // With no application dispatcher, or when already on the UI thread, the assignment
                // happens directly in the else branch.
                if (dispatcher != null && !dispatcher.CheckAccess())
                {
                    await dispatcher.InvokeAsync(() =>
                    {
                        // Clears any in-memory rotation together with swapping in the new image,
                        // so ThumbnailRotation falls back to Rotation plus PreviewRotation.
                        InMemoryThumbnailRotation = 0;
                        ThumbnailImage = bmp;
                    });
                }
                else
                {
                    InMemoryThumbnailRotation = 0;
                    ThumbnailImage = bmp;
                }
            }
        }
        catch
        {
            // Bỏ qua nạp lỗi cục bộ
        }
        finally
        {
            // Runs on every exit path, including the early return and swallowed exceptions, so the
            // guard never stays set.
            _isLoadingThumbnail = false;
        }
    }

    /// <summary>
    /// Forced reload that bypasses the cache. It empties both cache keys for this page, decodes the
    /// file again and swaps the image in on the UI thread.
    /// </summary>
    public async Task ReloadThumbnailAsync()
    {
        var path = RawThumbnailPath;
        if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path))
        {
            // Clearing the image when the file is missing lets the getter's lazy load run again on
            // the next read.
            ThumbnailImage = null;
            return;
        }

        // Xóa cache shared
        ImageCacheConverter.InvalidateCache(path);
        // The versioned ThumbnailPath can differ from the raw path, so both cache keys are
        // invalidated.
        ImageCacheConverter.InvalidateCache(ThumbnailPath);

        // Load tuần tự trên background thread
        try
        {
            // LoadBitmapDirect is used instead of GetOrLoadImage so the decode reads the file
            // afresh rather than a cached entry.
            var bmp = await System.Threading.Tasks.Task.Run(() => ImageCacheConverter.LoadBitmapDirect(path, 120));
                    
            // Marshal toàn bộ cập nhật (cả property reset và cập nhật ảnh) lên UI Thread trong 1 lần
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                await dispatcher.InvokeAsync(() =>
                {
                    InMemoryThumbnailRotation = 0;
                    ThumbnailImage = bmp;
                });
            }
            else
            {
                InMemoryThumbnailRotation = 0;
                ThumbnailImage = bmp;
            }
        }
        catch
        {
            // Bỏ qua nếu load tuần tự bị lỗi
        }
    }

    public void RefreshThumbnail()
    {
        // A new version makes both versioned path properties return a new string, so image
        // bindings reload even though the file name is unchanged.
        _thumbnailVersion = DateTime.UtcNow.Ticks;
        OnPropertyChanged(nameof(ThumbnailPath));
        OnPropertyChanged(nameof(BestImagePath));

        // Gọi tải lại tuần tự từ dưới đĩa lên (xóa cache, load mới)
        _ = ReloadThumbnailAsync();
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ThumbnailRotation))]
    private double _inMemoryThumbnailRotation;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ThumbnailRotation))]
    private double _previewRotation;

    /// <summary>
    /// Sums the persisted, in-memory and preview rotations and normalises into 0 to 359. Example:
    /// Rotation -90 with the others 0 gives -90 % 360 = -90, then +360 = 270. Rotation 270 plus
    /// in-memory 180 gives 450 % 360 = 90.
    /// </summary>
    public double ThumbnailRotation => (((Rotation + InMemoryThumbnailRotation + PreviewRotation) % 360) + 360) % 360;

    /// <summary>
    /// Cờ hiển thị hộp chỉnh sửa trực tiếp (Inline Rename) của trang.
    /// </summary>
    [ObservableProperty]
    private bool _isRenaming;

    /// <summary>
    /// Chuỗi nhập tạm thời đang sửa inline.
    /// </summary>
    [ObservableProperty]
    private string _editableName = string.Empty;

    // ─── Trạng thái xử lý UI ────────────────────────────────────────────────
    [ObservableProperty]
    private bool _isProcessing;

    [ObservableProperty]
    private bool _hasProcessingError;

    [ObservableProperty]
    private bool _isActivePage;

    public int Width
    {
        get => Page.Width;
        set { if (Page.Width != value) { Page.Width = value; OnPropertyChanged(); } }
    }

    public int Height
    {
        get => Page.Height;
        set { if (Page.Height != value) { Page.Height = value; OnPropertyChanged(); } }
    }

    public PageType PageType
    {
        get => Page.PageType;
        set { if (Page.PageType != value) { Page.PageType = value; OnPropertyChanged(); } }
    }

    // The page's info and image panels bind to this view model itself.
    public PageViewModel PageInfoViewModel => this;
    public PageViewModel ImageViewModel => this;

    /// <summary>
    /// Aliases of Width and Height, so they write through to the same entity fields and
    /// notifications.
    /// </summary>
    public int PageWidth { get => Width; set => Width = value; }
    public int PageHeight { get => Height; set => Height = value; }

    /// <summary>Shows the image at <paramref name="path"/> as the page's thumbnail.</summary>
    public void LoadImage(string path)
    {
        // Synchronous, cached load on the calling thread. The in-memory rotation is reset
        // alongside the new image, as in the background loaders.
        InMemoryThumbnailRotation = 0;
        ThumbnailImage = ImageCacheConverter.GetOrLoadImage(path, 120);
    }

    /// <summary>Type from the file-name prefix (CCCD_/HC_/PP_) of the page's original file.</summary>
    public (DetectedPageType Type, string Prefix) DetectPageTypeFromFileName()
    {
        // A null original path becomes an empty name, which matches no prefix and yields Unknown.
        var name = System.IO.Path.GetFileName(Page.OriginalFilePath ?? string.Empty);
        // Prefixes come from the enum names, checked in this order and ignoring case. Example:
        // "hc_001.jpg" matches HC and returns the prefix "HC_".
        foreach (var type in new[] { DetectedPageType.CCCD, DetectedPageType.HC, DetectedPageType.PP })
        {
            var prefix = type + "_";
            if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return (type, prefix);
        }

        return (DetectedPageType.Unknown, string.Empty);
    }

    /// <summary>
    /// PageType is raised so that bindings showing a name derived from it read it again.
    /// </summary>
    public void RefreshDetectedTypeName() => OnPropertyChanged(nameof(PageType));

    public int Dpi
    {
        // Stored values below 50 are reported as 300. Example: 0 reads as 300, 72 reads as 72. The
        // setter compares against the raw stored value.
        get => Page.Dpi < 50 ? 300 : Page.Dpi;
        set { if (Page.Dpi != value) { Page.Dpi = value; OnPropertyChanged(); } }
    }

    public ColorMode ColorMode
    {
        get => Page.ColorMode;
        set { if (Page.ColorMode != value) { Page.ColorMode = value; OnPropertyChanged(); } }
    }

    public int Rotation
    {
        get => Page.Rotation;
        set 
        { 
            if (Page.Rotation != value) 
            { 
                Page.Rotation = value; 
                OnPropertyChanged(); 
                // Rotation is one term of ThumbnailRotation, so the combined angle is raised too.
                OnPropertyChanged(nameof(ThumbnailRotation)); 
            } 
        }
    }

    public OcrStatus OcrStatus
    {
        get => Page.OcrStatus;
        set { if (Page.OcrStatus != value) { Page.OcrStatus = value; OnPropertyChanged(); } }
    }

    public QcStatus QcStatus
    {
        get => Page.QcStatus;
        set
        {
            if (Page.QcStatus != value)
            {
                Page.QcStatus = value;
                OnPropertyChanged();
                // Refresh các computed properties bind vào UI
                OnPropertyChanged(nameof(IsQcApproved));
                OnPropertyChanged(nameof(IsQcRejected));
                OnPropertyChanged(nameof(IsQcNeedsReview));
                OnPropertyChanged(nameof(IsQcPending));
                OnPropertyChanged(nameof(QcStatusText));
            }
        }
    }
    public bool IsQcApproved => QcStatus == QcStatus.Approved;
    public bool IsQcRejected => QcStatus == QcStatus.Rejected;
    public bool IsQcNeedsReview => QcStatus == QcStatus.NeedsReview;
    public bool IsQcPending => QcStatus == QcStatus.Pending;
    /// <summary>
    /// Resolved through the localization service on every read. RefreshLocalizedText raises it
    /// after a language switch.
    /// </summary>
    public string QcStatusText => LocalizationService.Instance.GetEnumText(QcStatus);

    public bool IsBlankPage
    {
        get => Page.IsBlankPage;
        set { if (Page.IsBlankPage != value) { Page.IsBlankPage = value; OnPropertyChanged(); } }
    }

    public double? BlankScore
    {
        get => Page.BlankScore;
        set { if (Page.BlankScore != value) { Page.BlankScore = value; OnPropertyChanged(); } }
    }

    public PageNamingMode NamingMode
    {
        get => Page.NamingMode;
        set 
        { 
            if (Page.NamingMode != value) 
            { 
                Page.NamingMode = value; 
                OnPropertyChanged(); 
                // DisplayName depends on the naming mode as well as on CustomName and PageNumber.
                OnPropertyChanged(nameof(DisplayName));
            } 
        }
    }

    public string? CustomName
    {
        get => Page.CustomName;
        set
        {
            if (Page.CustomName != value)
            {
                Page.CustomName = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(DisplayName));
            }
        }
    }

    public string? Notes
    {
        get => Page.Notes;
        set { if (Page.Notes != value) { Page.Notes = value; OnPropertyChanged(); } }
    }

    /// <summary>
    /// Kích hoạt chế độ sửa tên chú thích inline
    /// </summary>
    public void BeginInlineRename()
    {
        // Seeds the edit box from CustomName, not DisplayName, so generated labels such as "Page 3
        // (Auto)" never appear as editable text.
        EditableName = CustomName ?? string.Empty;
        IsRenaming = true;
    }

    public string? ProcessingStepsJson
    {
        get => Page.ProcessingStepsJson;
        set { if (Page.ProcessingStepsJson != value) { Page.ProcessingStepsJson = value; OnPropertyChanged(); } }
    }

    public bool IsDeleted
    {
        get => Page.IsDeleted;
        set { if (Page.IsDeleted != value) { Page.IsDeleted = value; OnPropertyChanged(); } }
    }

    public bool IsSelectedForProcessing
    {
        get => Page.IsSelectedForProcessing;
        set { if (Page.IsSelectedForProcessing != value) { Page.IsSelectedForProcessing = value; OnPropertyChanged(); } }
    }

    /// <summary>
    /// DisplayName = "Trang X" hoặc custom.
    /// </summary>
    public string DisplayName
    {
        get
        {
            // English labels are literal strings; other languages resolve through localization
            // keys.
            var isEn = LocalizationService.Instance.IsEnglish;
            var sentenceCasePage = isEn ? "Page" : "Trang";
            var autoLabel = isEn ? "Auto" : LocalizationService.Instance["pvm.T002"]; // Tự động
            var unnamedLabel = isEn ? "Unnamed" : LocalizationService.Instance["pvm.T001"]; // Chưa đặt tên
            // Custom and Auto modes show CustomName when it has text; otherwise they use the page
            // label with a suffix, e.g. "Page 3 (Unnamed)" or "Page 3 (Auto)". Any other mode
            // ignores CustomName and gives "Page 3".
            return NamingMode switch
            {
                PageNamingMode.Custom => string.IsNullOrWhiteSpace(CustomName)
                                         ? $"{sentenceCasePage} {PageNumber} ({unnamedLabel})"
                                         : CustomName!,
                PageNamingMode.Auto => string.IsNullOrWhiteSpace(CustomName)
                                       ? $"{sentenceCasePage} {PageNumber} ({autoLabel})"
                                       : CustomName!,
                _ => $"{sentenceCasePage} {PageNumber}"
            };
        }
    }

    #endregion

    #region Document break UI state

    /// <summary>
    /// Private setters: SetBreakMarker is the only way these change, and it raises every dependent
    /// property.
    /// </summary>
    public BreakPointMarker? BreakMarker { get; private set; }

    public int DocumentOrdinal { get; private set; }

    public bool HasBreakMarker => BreakMarker is not null;

    public bool StartsDocument => BreakMarker?.IsSplit == true;

    public bool IsDocumentStart => StartsDocument;

    public bool BreakNeedsReview => BreakMarker?.NeedsOperatorAttention == true;

    public bool ShowBreakDivider => IsDocumentStart || BreakNeedsReview;

    /// <summary>
    /// A document start shows a formatted badge when DocumentOrdinal is positive and a generic one
    /// otherwise. Pages that are not a start use a third text.
    /// </summary>
    public string BreakBadgeText => IsDocumentStart
        ? (DocumentOrdinal > 0
            ? LocalizationService.Instance.Format("Pv2I.T001", DocumentOrdinal)
            : LocalizationService.Instance["pgvm.S007"])
        : LocalizationService.Instance["pgvm.S003"];

    /// <summary>
    /// Example: a document start with ordinal 2 shows "2"; a start with ordinal 0, or a page that
    /// is not a start, shows "?".
    /// </summary>
    public string BreakBadgeNumber => IsDocumentStart && DocumentOrdinal > 0 ? DocumentOrdinal.ToString() : "?";

    /// <summary>
    /// Fallback colour used when no marker is set.
    /// </summary>
    public string BreakColor => BreakMarker?.Color ?? "#9CA3AF";

    public string BreakTooltip
    {
        get
        {
            // Without a marker there is no tooltip text.
            if (BreakMarker is null)
            {
                return string.Empty;
            }

            // Built from the display name, the marker's source text, an optional reason line and a
            // closing status line. The review state takes precedence over the document-start
            // state.
            return LocalizationService.Instance.Format("Pv2I.T002", DisplayName)
                + LocalizationService.Instance.Format("Pv2I.T003", BreakMarker.SourceText)
                + (string.IsNullOrWhiteSpace(BreakMarker.Reason) ? string.Empty : BreakMarker.Reason + "\n")
                + (BreakNeedsReview
                    ? LocalizationService.Instance["pgvm.S013"]
                    : IsDocumentStart
                        ? LocalizationService.Instance.Format("pvm.T003", DocumentOrdinal > 0 ? DocumentOrdinal.ToString() : LocalizationService.Instance["pvm.T004"])
                        : LocalizationService.Instance["pgvm.S014"]);
        }
    }

    /// <summary>
    /// NeedsReview and Conflict share one text. A null marker or any status not listed falls to the
    /// default text.
    /// </summary>
    public string BreakStatusText => BreakMarker?.Status switch
    {
        Domain.Enums.BoundaryStatus.Applied => LocalizationService.Instance["pgvm.S008"],
        Domain.Enums.BoundaryStatus.Ignored => LocalizationService.Instance["pgvm.S012"],
        Domain.Enums.BoundaryStatus.UndoPending => LocalizationService.Instance["pgvm.S009"],
        Domain.Enums.BoundaryStatus.Detected => LocalizationService.Instance["pgvm.S001"],
        Domain.Enums.BoundaryStatus.NeedsReview => LocalizationService.Instance["pgvm.S002"],
        Domain.Enums.BoundaryStatus.Conflict => LocalizationService.Instance["pgvm.S002"],
        _ => LocalizationService.Instance["pgvm.S004"]
    };

    public void SetBreakMarker(BreakPointMarker? marker, int documentOrdinal = 0)
    {
        BreakMarker = marker;
        DocumentOrdinal = documentOrdinal;

        // Every break property is computed from the marker and ordinal, so each one is raised by
        // name after they change.
        OnPropertyChanged(nameof(BreakMarker));
        OnPropertyChanged(nameof(DocumentOrdinal));
        OnPropertyChanged(nameof(HasBreakMarker));
        OnPropertyChanged(nameof(StartsDocument));
        OnPropertyChanged(nameof(IsDocumentStart));
        OnPropertyChanged(nameof(BreakNeedsReview));
        OnPropertyChanged(nameof(ShowBreakDivider));
        OnPropertyChanged(nameof(BreakBadgeText));
        OnPropertyChanged(nameof(BreakBadgeNumber));
        OnPropertyChanged(nameof(BreakColor));
        OnPropertyChanged(nameof(BreakTooltip));
        OnPropertyChanged(nameof(BreakStatusText));
    }

    #endregion

    #region Update & sync helpers

    /// <summary>
    /// Cập nhật entity + raise toàn bộ property change để DataGrid render lại
    /// (thumbnail, kích thước, ghi chú...).
    /// </summary>
    public void UpdateFrom(Page updated, bool reloadThumbnail = true)
    {
        // Same instance: the entity was already changed in place, so there is nothing to copy and
        // only notifications are raised.
        if (Page == updated)
        {
            OnPropertyChanged(nameof(ProcessedFilePath));
            OnPropertyChanged(nameof(BestImagePath));
            OnPropertyChanged(nameof(RawBestImagePath));
            OnPropertyChanged(nameof(Width));
            OnPropertyChanged(nameof(Height));
            OnPropertyChanged(nameof(ProcessingStepsJson));
            OnPropertyChanged(nameof(Notes));
            OnPropertyChanged(nameof(QcStatus));
            OnPropertyChanged(nameof(Rotation));
            OnPropertyChanged(nameof(IsBlankPage));
            OnPropertyChanged(nameof(BlankScore));
            OnPropertyChanged(nameof(OcrStatus));
            OnPropertyChanged(nameof(PageNumber));
            OnPropertyChanged(nameof(DisplayName));
            OnPropertyChanged(nameof(CustomName));
            OnPropertyChanged(nameof(NamingMode));
            OnPropertyChanged(nameof(Dpi));
            OnPropertyChanged(nameof(ColorMode));
            OnPropertyChanged(nameof(IsDeleted));
            OnPropertyChanged(nameof(ThumbnailRotation));

            if (reloadThumbnail)
            {
                // The reload branch matches the one below: bump the version, raise the path
                // properties, then start a cache-bypassing reload.
                _thumbnailVersion = DateTime.UtcNow.Ticks;
                OnPropertyChanged(nameof(ThumbnailPath));
                OnPropertyChanged(nameof(RawThumbnailPath));
                _ = ReloadThumbnailAsync();
            }
            return;
        }

        // A different instance: values are copied through the setters, which raise only for values
        // that differ. ThumbnailPath's setter also bumps the version and raises whatever
        // reloadThumbnail is set to.
        ProcessedFilePath = updated.ProcessedFilePath;
        ThumbnailPath = updated.ThumbnailPath;
        Width = updated.Width;
        Height = updated.Height;
        ProcessingStepsJson = updated.ProcessingStepsJson;
        Notes = updated.Notes;
        QcStatus = updated.QcStatus;
        Rotation = updated.Rotation;
        IsBlankPage = updated.IsBlankPage;
        BlankScore = updated.BlankScore;
        OcrStatus = updated.OcrStatus;
        PageNumber = updated.PageNumber;
        CustomName = updated.CustomName;
        NamingMode = updated.NamingMode;
        Dpi = updated.Dpi;
        ColorMode = updated.ColorMode;
        IsDeleted = updated.IsDeleted;
        // Raised explicitly because ProcessedFilePath's setter raises nothing when the path is
        // unchanged, yet the file behind it may have changed.
        OnPropertyChanged(nameof(BestImagePath));
        OnPropertyChanged(nameof(RawBestImagePath));
        OnPropertyChanged(nameof(ProcessedFilePath));
        OnPropertyChanged(nameof(ThumbnailRotation));

        if (reloadThumbnail)
        {
            _thumbnailVersion = DateTime.UtcNow.Ticks;
            OnPropertyChanged(nameof(ThumbnailPath));
            OnPropertyChanged(nameof(RawThumbnailPath));
            _ = ReloadThumbnailAsync();
        }
    }

    /// <summary>
    /// An empty property name tells WPF bindings that every property of this object changed.
    /// </summary>
    public void RaiseAllProperties() => OnPropertyChanged(string.Empty);

    /// <summary>
    /// Đồng bộ path sau khi 1 service nào đó đã update DB trực tiếp.
    /// </summary>
    public void SyncPathsAfterDirectTransform(Page updated)
    {
        // Writes go straight to the entity fields, bypassing the setters, so no notifications are
        // raised. Bindings see the new values only after something such as RaiseAllProperties or
        // UpdateFrom is called.
        if (Page == updated) return;
        Page.ProcessedFilePath = updated.ProcessedFilePath;
        Page.ThumbnailPath = updated.ThumbnailPath;
        Page.ProcessingStepsJson = updated.ProcessingStepsJson;
        Page.Width = updated.Width;
        Page.Height = updated.Height;
        Page.Rotation = updated.Rotation;
        Page.ColorMode = updated.ColorMode;
    }

    #endregion
}
