/*
 * Holds the settings screen's state: injected services as readonly fields, and UI state as
 * [ObservableProperty] fields from which CommunityToolkit.Mvvm generates public properties that
 * raise change notifications on this partial class. Regions group the state by settings area:
 * license, storage cleanup, language, theme, UI scale, sync, scanner, OCR and AI, export, signing,
 * backup and updates. A static table of SettingSearchItem entries pairs Vietnamese and English
 * titles and keywords with a section name and a target control name, and several entries share one
 * control name. Some collections start filled here: two OCR engine labels, extraction mode labels
 * read through LocalizationService, two Gemini model names, and a copy of
 * LocalAiManager.RecommendedModels. Guard flags such as _isLoadingTheme are plain fields, so they
 * raise no notifications and only code in this class can see them.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using RenreLin.Application.Extraction.Engines;
using RenreLin.Application.Services;
using RenreLin.Scanner.Abstractions;
using RenreLin.Services;
using RenreLin.License;
using RenreLin.Domain.Interfaces;
using RenreLin.Sync.Interfaces;
using Velopack;
using Wpf.Ui.Controls;
using Microsoft.Extensions.DependencyInjection;

namespace RenreLin.ViewModels;

/// <summary>
/// ViewModel cho màn hình Cài đặt hệ thống.
/// </summary>
public partial class SettingsViewModel : ObservableObject
{
    #region LICENSE VALIDATION: validateAndDisableApis

    /// <summary>
    /// Like every other readonly service field here, this can be assigned only in its declaration
    /// or in a SettingsViewModel constructor, and a constructor in another part of the partial
    /// class counts.
    /// </summary>
    private readonly LicenseManager _licenseManager;

    // === License Display ===

    [ObservableProperty]
    private bool _hasEditionBadge;

    /// <summary>
    /// For each [ObservableProperty] field the toolkit generates a property by dropping the
    /// underscore and capitalizing the name, so _daysRemaining becomes DaysRemaining. Its setter
    /// raises PropertyChanged only when the new value differs from the stored one.
    /// </summary>
    [ObservableProperty]
    private int _daysRemaining;

    /// <summary>
    /// The generated TimeRemainingPercent setter stores any double as given, so this field enforces
    /// no range.
    /// </summary>
    [ObservableProperty]
    private double _timeRemainingPercent;

    /// <summary>
    /// IsLicensed and IsTrialActive are separate flags, so nothing in these declarations stops both
    /// from being true or both false at once.
    /// </summary>
    [ObservableProperty]
    private bool _isLicensed;

    [ObservableProperty]
    private bool _isTrialActive;

    /// <summary>
    /// These are plain bindable bools. No NotifyCanExecuteChangedFor attribute is attached, so
    /// changing them does not by itself refresh any command's CanExecute.
    /// </summary>
    [ObservableProperty]
    private bool _canDeactivateLicense;

    [ObservableProperty]
    private bool _canRefreshOnlineLicense;

    [ObservableProperty]
    private bool _isScannerBundled;

    // === Messages ===
    [ObservableProperty]
    private bool _hasLicenseActionMessage;

    #endregion

    #region BACKUP: backupAndCleanAPIs

    /// <summary>
    /// The full namespace pins this field to RenreLin.Application.Services.BackupService, whatever
    /// other BackupService types the imported namespaces contain.
    /// </summary>
    private readonly RenreLin.Application.Services.BackupService _backupService;

    [ObservableProperty]
    private bool _isStorageAnalyzing;

    /// <summary>
    /// HasProjectStorageFolders and HasDeletableProjectStorageFolders are set independently, so
    /// these declarations do not make the second imply the first.
    /// </summary>
    [ObservableProperty]
    private bool _hasProjectStorageFolders;

    [ObservableProperty]
    private bool _hasDeletableProjectStorageFolders;

    /// <summary>
    /// Scanning and cleaning each have their own busy flag, so the view can tell the two operations
    /// apart while either runs.
    /// </summary>
    [ObservableProperty]
    private bool _isScanningProjectStorageFolders;

    [ObservableProperty]
    private bool _isCleaningProjectStorageFolders;

    /// <summary>
    /// This backs a select-all control for the deletable folders. As a generated property it
    /// notifies on change like the others, which matters for any code that reacts to it.
    /// </summary>
    [ObservableProperty]
    private bool _isAllDeletableProjectStorageFoldersSelected;

    /// <summary>
    /// This is a plain field rather than an observable one, so setting it raises no PropertyChanged
    /// and no binding can read it.
    /// </summary>
    private bool _projectStorageFoldersScanned;
    /// <summary>
    /// Also a plain bool that starts false. Since changing it notifies nothing, it can be flipped
    /// around other updates without triggering bindings.
    /// </summary>
    private bool _isUpdatingProjectStorageSelection;

    #endregion

    #region LANGUAGE: themeAndLanguage

    /// <summary>
    /// This settings store is injected and readonly, so it stays the same instance for the whole
    /// life of the view model.
    /// </summary>
    private readonly IAppSettingsService _appSettingsService;

    /// <summary>
    /// The generator also declares partial OnSelectedLanguageChanging and OnSelectedLanguageChanged
    /// methods, which other parts of the class can implement to react when the language is set.
    /// </summary>
    [ObservableProperty]
    private string? _selectedLanguage;

    /// <summary>
    /// This bool is stored apart from SelectedLanguage, so the two agree only if the code that sets
    /// one also sets the other.
    /// </summary>
    [ObservableProperty]
    private bool _isEnglishLanguageSelected;

    #endregion

    #region THEME: themeManagementAPIs

    private readonly ThemeService _themeService;

    /// <summary>
    /// SelectedThemeMode is nullable and has no initializer, so it reads null until something
    /// assigns it.
    /// </summary>
    [ObservableProperty]
    private string? _selectedThemeMode;

    /// <summary>
    /// IsDarkThemeSelected and IsLightThemeSelected are two independent flags beside
    /// SelectedThemeMode. Whatever sets them must keep them consistent, because both can be false
    /// or both true.
    /// </summary>
    [ObservableProperty]
    private bool _isDarkThemeSelected;

    [ObservableProperty]
    private bool _isLightThemeSelected;

    /// <summary>
    /// Both fields start false, which is the default for bool anyway. As plain fields they stay out
    /// of change notification.
    /// </summary>
    private bool _isLoadingTheme = false;
    private bool _isLoadingSettings = false;

    #endregion

    #region UISCALE: uiScaleManagementAPIs

    /// <summary>
    /// Small, medium and large each have their own flag rather than sharing one enum property.
    /// Exclusivity between them holds only if the code that sets them keeps it.
    /// </summary>
    [ObservableProperty]
    private bool _isSmallUiScaleSelected;

    [ObservableProperty]
    private bool _isMediumUiScaleSelected;

    [ObservableProperty]
    private bool _isLargeUiScaleSelected;

    /// <summary>
    /// With no initializer this starts false, the same as the theme and settings loading flags.
    /// </summary>
    private bool _isLoadingUiScale;
    private readonly UiScaleService _uiScaleService;

    #endregion

    #region SYNC: syncOperationModeAPIs

    private readonly ISyncService _syncService;
    /// <summary>
    /// The scope factory lets this long-lived view model create dependency-injection scopes when it
    /// needs scoped services, instead of holding those services in fields.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;

    /// <summary>
    /// OperationModes has no initializer here, so it is null until a constructor or other code
    /// assigns a collection.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<string> _operationModes;

    [ObservableProperty]
    private string _selectedOperationMode;

    /// <summary>
    /// IsCentralizedMode is a bool kept apart from the SelectedOperationMode string, so the two
    /// stay consistent only where code updates both.
    /// </summary>
    [ObservableProperty]
    private bool _isCentralizedMode;

    /// <summary>
    /// An int that starts at 0. The generated setter accepts any value, negative ones included.
    /// </summary>
    [ObservableProperty]
    private int _pendingSyncCount;

    [ObservableProperty]
    private bool _isSyncing;

    #endregion

    #region SCANNER: scannerSettingsAPIs

    private readonly ScannerService _scannerService;

    /// <summary>
    /// The empty collection expression makes Scanners non-null before any device list is loaded.
    /// Adding or removing items raises CollectionChanged from the collection rather than
    /// PropertyChanged on this view model.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<string> _scanners = [];

    [ObservableProperty]
    private string? _selectedScanner;

    /// <summary>
    /// This is a plain List, so changes to it notify nothing, unlike the bound Scanners collection
    /// of display strings.
    /// </summary>
    private List<ScannerInfo> _scannerInfos;
    /// <summary>
    /// The nullable ScannerInfo is kept as a private field and is not exposed for binding.
    /// </summary>
    private ScannerInfo? _selectedScannerInfo;

    /// <summary>
    /// ShowScannerSetupHint and IsScannerSetupHintDismissed are separate flags, so whether a
    /// dismissed hint is hidden depends on how the view or other code combines them.
    /// </summary>
    [ObservableProperty]
    private bool _showScannerSetupHint;

    [ObservableProperty]
    private bool _isScannerSetupHintDismissed;

    /// <summary>
    /// Resolutions are held as strings, so any numeric use of SelectedScanResolution needs a parse
    /// elsewhere.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<string> _scanResolutions;

    [ObservableProperty]
    private string? _selectedScanResolution;

    /// <summary>
    /// The deskew, crop and blank-page toggles are three independent bools that start false.
    /// </summary>
    [ObservableProperty]
    private bool _isAutoDeskewEnabled;

    [ObservableProperty]
    private bool _isAutoCropEnabled;

    [ObservableProperty]
    private bool _isBlankPageRemovalEnabled;

    #endregion

    #region OCR: ocrExtractionAPIs

    private readonly GeminiExtractionEngine _geminiEngine;
    private readonly LocalAiManager _localAiManager;
    /// <summary>
    /// Written with its full namespace, like _backupService, which pins the exact
    /// PaddlePackageService type.
    /// </summary>
    private readonly RenreLin.Application.Services.PaddlePackageService _paddlePackageService;

    [ObservableProperty]
    private ObservableCollection<string> _ocrEngines = ["Tesseract OCR (Local)", "PaddleOCR (Local Service)"];

    /// <summary>
    /// Its options are the two fixed labels in OcrEngines. SelectedOcrEngine stays null until
    /// assigned, because nothing here picks a default.
    /// </summary>
    [ObservableProperty]
    private string? _selectedOcrEngine;

    /// <summary>Trạng thái cài đặt gói PaddleOCR.</summary>
    [ObservableProperty]
    private bool _isPaddlePackageInstalled;

    /// <summary>Đang thực hiện thao tác gói PaddleOCR (chặn nút bấm).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanUsePaddlePackage))]
    private bool _isPaddlePackageBusy;

    /// <summary>Chuỗi trạng thái gói PaddleOCR.</summary>
    [ObservableProperty]
    private string? _paddlePackageStatusText;

    /// <summary>Chuỗi tiến trình gói PaddleOCR.</summary>
    [ObservableProperty]
    private string? _paddlePackageProgressText;

    /// <summary>
    /// OcrConfidenceThreshold starts at 0, and no range is enforced on the field itself.
    /// </summary>
    [ObservableProperty]
    private int _ocrConfidenceThreshold;

    // Performance & Hardware Card
    [ObservableProperty]
    private string? _cpuCoresText;

    /// <summary>
    /// Hardware figures are kept as preformatted strings, so the view shows each value exactly as
    /// stored.
    /// </summary>
    [ObservableProperty]
    private string? _physicalRamText;

    [ObservableProperty]
    private string? _availableRamText;

    [ObservableProperty]
    private string? _gpuDirectMlText;

    [ObservableProperty]
    private string? _recommendedTierText;

    // Extraction Strategy Card
    [ObservableProperty]
    private ObservableCollection<string> _extractionModeOptions =
        [LocalizationService.Instance["SetV.S126"], LocalizationService.Instance["SetV.S049"], LocalizationService.Instance["SetV.S007"], LocalizationService.Instance["SetV.S121"], LocalizationService.Instance["SetV.S009"], LocalizationService.Instance["SetV.S008"]];

    /// <summary>
    /// The options it picks from are read from LocalizationService.Instance once, when the field
    /// initializers run at construction. This field is non-nullable but has no initializer.
    /// </summary>
    [ObservableProperty]
    private string _selectedExtractionMode;

    /// <summary>
    /// IsGeminiConfigVisible and IsOllamaConfigVisible are independent, so both panels can be shown
    /// or hidden at the same time.
    /// </summary>
    [ObservableProperty]
    private bool _isGeminiConfigVisible;

    [ObservableProperty]
    private bool _isOllamaConfigVisible;

    // Progressive Disclosure States
    [ObservableProperty]
    private bool _showAdvancedAiConfig;

    /// <summary>
    /// Toggle text is held as a string beside the ShowAdvancedAiConfig bool, so the label changes
    /// only when code sets it.
    /// </summary>
    [ObservableProperty]
    private string _advancedAiToggleText;

    /// <summary>
    /// This starts on "General", so a navigation category is already selected before the user picks
    /// one.
    /// </summary>
    [ObservableProperty]
    private string _selectedNavCategory = "General";

    [ObservableProperty]
    private string? _searchSettingsText;

    /// <summary>
    /// IsSearchOpen and HasNoSearchResults are separate bools beside the text and result
    /// collection, each set on its own.
    /// </summary>
    [ObservableProperty]
    private bool _isSearchOpen;

    [ObservableProperty]
    private bool _hasNoSearchResults;

    /// <summary>
    /// This starts as an empty collection. Replacing the whole collection raises PropertyChanged,
    /// while adding to it raises CollectionChanged.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<SettingSearchItem> _searchResults = [];

    [ObservableProperty]
    private SettingSearchItem? _selectedSearchResult;

    /// <summary>
    /// The index starts at 0 even while SearchResults is empty, so it does not point at a real item
    /// until results exist.
    /// </summary>
    [ObservableProperty]
    private int _selectedSearchIndex;

    [ObservableProperty]
    private string _searchResultsHeader;

    /// <summary>
    /// Header and count are pre-built strings, so the view shows whatever text was last assigned.
    /// </summary>
    [ObservableProperty]
    private string _searchResultsCountText;

    // Hard-coded searchable settings database
    private static readonly List<SettingSearchItem> AllSearchableSettings = new()
    {
        new SettingSearchItem { TitleVi = "Đường dẫn cơ sở dữ liệu", TitleEn = "Database Path", DescriptionVi = "Cấu hình vị trí lưu trữ file SQLite. Nhấn đổi vị trí để chuyển đường dẫn.", DescriptionEn = "Configure where the SQLite file is stored. Click Change Location to move it.", Icon = "Folder24", Keywords = "database sqlite đường dẫn lưu trữ lưu trữ", Section = "Storage & DB", TargetControlName = "StorageGroup" },
        new SettingSearchItem { TitleVi = "Dọn bớt dự phòng", TitleEn = "Backup File Pruning", DescriptionVi = "Xóa các bản lưu dự phòng (backup) cũ hơn N ngày. Giữ dữ liệu gọn nhẹ.", DescriptionEn = "Auto-delete planning backups older than N days. Keep data lean.", Icon = "Delete24", Keywords = "backup pruning cũ xóa dự phòng dọn bớt", Section = "Storage & DB", TargetControlName = "RetentionSlider" },
        new SettingSearchItem { TitleVi = "Bộ nhớ đệm Log & Tạm thời", TitleEn = "Log & Temporary Storage", DescriptionVi = "Quản lý các file log hệ thống và thư mục chứa file PDF, ảnh tạm thời.", DescriptionEn = "Manage system log files, temporary PDF caches, and log directories.", Icon = "AccessTime24", Keywords = "log temp cache bộ nhớ đệm file tạm", Section = "Storage & DB", TargetControlName = "StorageGroup" },
        new SettingSearchItem { TitleVi = "Loại thiết bị & Giao thức", TitleEn = "Device Type & Protocol", DescriptionVi = "Chọn loại thiết bị quét (Máy quét chuyên dụng, Camera USB) và giao tiếp TWAIN/WIA.", DescriptionEn = "Select scanner device type (Dedicated Scanner, USB Camera) and TWAIN/WIA protocol.", Icon = "DocumentAdd24", Keywords = "loại thiết bị giao thức quét scanner camera usb twain wia", Section = "Hardware Configuration", TargetControlName = "ScannersList" },
        new SettingSearchItem { TitleVi = "Thiết bị quét", TitleEn = "Scanner Device", DescriptionVi = "Danh sách thiết bị quét máy quét và máy chụp hình, nút Làm mới.", DescriptionEn = "List of scanners and cameras, refresh button.", Icon = "DocumentAdd24", Keywords = "thiết bị scanner máy chụp hình camera làm mới quét", Section = "Hardware Configuration", TargetControlName = "ScannersList" },
        new SettingSearchItem { TitleVi = "Độ phân giải quét", TitleEn = "Scan Resolution", DescriptionVi = "Độ phân giải quét DPI (Mặc định: 300 DPI tối ưu cho OCR).", DescriptionEn = "Scan resolution DPI (Default: 300 DPI optimized for OCR).", Icon = "Settings24", Keywords = "dpi độ phân giải quét", Section = "Hardware Configuration", TargetControlName = "ResolutionsCombobox" },
        new SettingSearchItem { TitleVi = "Tự động chỉnh nghiêng", TitleEn = "Auto-Deskew (OpenCV)", DescriptionVi = "Deskew - Tự động chỉnh nghiêng ảnh (bù trừ lỗi đặt giấy lệch).", DescriptionEn = "Automatically correct skewed images (compensates for paper placement errors).", Icon = "AlignLeft24", Keywords = "deskew nghiêng thẳng opencv tự động chỉnh", Section = "Hardware Configuration", TargetControlName = "DeskewToggle" },
        new SettingSearchItem { TitleVi = "Tự động cắt ảnh", TitleEn = "Auto-Crop (OpenCV)", DescriptionVi = "Crop - Tự động cắt bỏ viền nhiễu và khoảng trắng không có giá trị.", DescriptionEn = "Automatically remove noisy borders and non-content whitespace.", Icon = "FullScreenMaximize24", Keywords = "crop cắt xén khoảng trắng viền opencv tự động cắt", Section = "Hardware Configuration", TargetControlName = "CropToggle" },
        new SettingSearchItem { TitleVi = "Loại bỏ trang trắng", TitleEn = "Blank Page Removal", DescriptionVi = "Tự động xóa các trang trắng không có nội dung chữ.", DescriptionEn = "Automatically remove blank pages with no textual content.", Icon = "Delete24", Keywords = "trang trắng loại bỏ blank white empty xóa", Section = "Hardware Configuration", TargetControlName = "BlankPageToggle" },
        new SettingSearchItem { TitleVi = "Công cụ", TitleEn = "OCR Engine", DescriptionVi = "Chọn công cụ xử lý nhận diện chữ (Tesseract VietOCR tối ưu cho Việt Nam).", DescriptionEn = "Select OCR text recognition tool (Tesseract VietOCR optimized for Vietnam).", Icon = "ScanText24", Keywords = "ocr nhận diện chữ tesseract vietocr", Section = "OCR & Extraction", TargetControlName = "EnginesCombobox" },
        new SettingSearchItem { TitleVi = "Ngưỡng nhận diện", TitleEn = "Confidence Threshold", DescriptionVi = "Ngưỡng chất lượng nhận diện chữ (Mặc định: 85%).", DescriptionEn = "Quality threshold for text recognition (Default: 85%).", Icon = "Star24", Keywords = "confidence ngưỡng phần trăm tin cậy", Section = "OCR & Extraction", TargetControlName = "ConfidenceCombobox" },
        new SettingSearchItem { TitleVi = "Thông số máy chủ", TitleEn = "Hardware Stats", DescriptionVi = "Thông số tài nguyên máy chủ để đánh giá mô hình OCR nội bộ.", DescriptionEn = "Hardware specs to evaluate internal OCR models.", Icon = "Devices24", Keywords = "cpu ram gpu directml phần cứng thông số máy chủ", Section = "OCR & Extraction", TargetControlName = "RecommendedTierBadge" },
        new SettingSearchItem { TitleVi = "Chế độ trích xuất", TitleEn = "Extraction Mode", DescriptionVi = "Chọn Hybrid (Ngoại tuyến + Trực tuyến), Local-only, hoặc Cloud-only.", DescriptionEn = "Select Hybrid (Offline + Online), Local-only, or Cloud-only.", Icon = "Location24", Keywords = "hybrid local lai cloud mode trích xuất chế độ", Section = "OCR & Extraction", TargetControlName = "ExtractionModeCombobox" },
        new SettingSearchItem { TitleVi = "Google Gemini API", TitleEn = "Google Gemini API Key", DescriptionVi = "Khóa API để kết nối với mô hình AI Google Gemini trực tuyến.", DescriptionEn = "API key to connect to online Google Gemini AI model.", Icon = "CloudDatabase24", Keywords = "gemini api key cloud đám mây ai google", Section = "OCR & Extraction", TargetControlName = "GeminiApiKeyBox" },
        new SettingSearchItem { TitleVi = "Trạng thái chạy ngầm", TitleEn = "Ollama Runner Status", DescriptionVi = "Trạng thái dịch vụ Ollama ngầm và tải mô hình Local LLM ngoại tuyến.", DescriptionEn = "Status of background Ollama runner and offline Local LLM models.", Icon = "BotAdd24", Keywords = "ollama local runner chạy ngầm llm model ngoại tuyến kéo mẻ tải mô hình", Section = "OCR & Extraction", TargetControlName = "SelectedRecommendedModelInfoBorder" },
        new SettingSearchItem { TitleVi = "Tùy chọn nâng cao", TitleEn = "Advanced Configuration", DescriptionVi = "Cấu hình nâng cao cho OCR và Google AI, Ollama.", DescriptionEn = "Advanced OCR and Google AI, Ollama configuration.", Icon = "Settings24", Keywords = "nâng cao tùy chọn cấu hình", Section = "OCR & Extraction", TargetControlName = "AdvancedAiConfigStackPanel" },
        new SettingSearchItem { TitleVi = "Cấu hình lưu trữ", TitleEn = "Document Storage", DescriptionVi = "Thông tin thư mục dự án, tổng dung lượng và khám phá thư mục an toàn.", DescriptionEn = "Project folder information, total storage capacity, and safe folder exploration.", Icon = "DocumentSearch24", Keywords = "lưu trữ thư mục lưu dự án dung lượng", Section = "License Management", TargetControlName = "OpenStorageFolderButton" },
        new SettingSearchItem { TitleVi = "Phân tích dung lượng", TitleEn = "Storage Analyzer", DescriptionVi = "Phân tích, gợi ý và dọn dẹp dung lượng đĩa theo lượt chọn lựa riêng biệt.", DescriptionEn = "Analyze, suggest, and clean disk space with custom selection paging.", Icon = "DataBarVertical24", Keywords = "phân tích dung lượng dọn dẹp", Section = "Storage & DB", TargetControlName = "ProjectStorageFoldersSummaryText" },
        new SettingSearchItem { TitleVi = "Mã định danh máy (FID)", TitleEn = "Machine ID (FID)", DescriptionVi = "Mã phần cứng ẩn danh dùng để kích hoạt bản quyền phần mềm trọn đời.", DescriptionEn = "Anonymous hardware ID used for lifetime license activation.", Icon = "Device24", Keywords = "machine id fid định danh máy", Section = "License Management", TargetControlName = "MachineIdTextBox" },
        new SettingSearchItem { TitleVi = "Mã sản phẩm (Key)", TitleEn = "Product Key", DescriptionVi = "Mã sản phẩm duy nhất dùng để kích hoạt phần mềm vĩnh viễn.", DescriptionEn = "Unique product code to license the software permanently.", Icon = "Key24", Keywords = "product key serial mã sản phẩm khóa", Section = "License Management", TargetControlName = "ProductKeyTextBox" },
        new SettingSearchItem { TitleVi = "Tra cứu khách hàng", TitleEn = "Customer Name", DescriptionVi = "Tra cứu tên doanh nghiệp/khách hàng đang kích hoạt.", DescriptionEn = "Look up the activated commercial/customer name.", Icon = "Person24", Keywords = "customer khách hàng tên tra cứu", Section = "License Management", TargetControlName = "CustomerNameTextBlock" },
        new SettingSearchItem { TitleVi = "Trạng thái & Kích hoạt", TitleEn = "Status & Activation", DescriptionVi = "Tổng số máy đang dùng, trạng thái License, Ngày cấp, và Mã SKU.", DescriptionEn = "Total machines registered, License Status, Issue Date, and SKU Code.", Icon = "LayerPerson24", Keywords = "trạng thái sku kích hoạt ngày cấp total máy", Section = "License Management", TargetControlName = "LicenseStatusText" },
        new SettingSearchItem { TitleVi = "Số ngày & Hạn sử dụng", TitleEn = "Validity & Expiration", DescriptionVi = "Số ngày còn hiệu lực và mốc thời gian hết hạn của giấy phép.", DescriptionEn = "Validity days and expiration date of the license.", Icon = "DateTime24", Keywords = "hạn sử dụng ngày hết hạn valid day", Section = "License Management", TargetControlName = "ExpirationDateText" },
        new SettingSearchItem { TitleVi = "Tính năng có sẵn", TitleEn = "Available Features", DescriptionVi = "Các module xử lý bổ sung được mở khóa theo gói bản quyền.", DescriptionEn = "Additional processing modules unlocked by commercial license.", Icon = "ShieldCheckmark24", Keywords = "features tính năng mở khóa module", Section = "License Management", TargetControlName = "FeaturesText" },
        new SettingSearchItem { TitleVi = "Sao lưu", TitleEn = "Backup", DescriptionVi = "Sao lưu, phục hồi dữ liệu", DescriptionEn = "Backup, restore data", Icon = "Database24", Keywords = "sao lưu backup phục hồi dữ liệu", Section = "Storage & DB", TargetControlName = "StorageFoldersSummaryText" },
        new SettingSearchItem { TitleVi = "Phiên bản hiện tại", TitleEn = "Current Version", DescriptionVi = "Cập nhật ứng dụng", DescriptionEn = "Update application", Icon = "Apps24", Keywords = "update version cập nhật phiên bản", Section = "Updates", TargetControlName = "CheckForUpdatesButton" },
        new SettingSearchItem { TitleVi = "Đồng bộ dữ liệu", TitleEn = "Data Synchronization", DescriptionVi = "Cấu hình chế độ vận hành và Đồng bộ dữ liệu lên máy chủ tập trung, trung tâm. Hiển thị trạng thái kết nối và số lô tin cần đẩy.", DescriptionEn = "Configure operation mode and synchronize data to central server. Shows connection status and pending batch count.", Icon = "DatabaseSearch24", Keywords = "đồng bộ sync server tập trung kết nối api key lô đẩy", Section = "Data Synchronization", TargetControlName = "ServerUrlTextBox" },
        new SettingSearchItem { TitleVi = "Chế độ vận hành", TitleEn = "Operation Mode", DescriptionVi = "Chọn Standalone hoặc Tập trung.", DescriptionEn = "Select Standalone or Centralized.", Icon = "SlideSettings24", Keywords = "standalone tập trung mode chế độ vận hành", Section = "Data Synchronization", TargetControlName = "OperationModeComboBox" },
        new SettingSearchItem { TitleVi = "Cấu hình máy chủ", TitleEn = "Server Configuration", DescriptionVi = "Cài đặt kết nối HTTPS của ứng dụng đến máy chủ lưu trữ.", DescriptionEn = "HTTPS connection configuration to storage server.", Icon = "Link24", Keywords = "server cấu hình kết nối https workstation name máy trạm", Section = "Data Synchronization", TargetControlName = "ServerUrlTextBox" },
        new SettingSearchItem { TitleVi = "Khóa API (API Key)", TitleEn = "API Key", DescriptionVi = "Mã bảo mật xác thực quyền hạn đồng bộ của máy trạm.", DescriptionEn = "Security token for workstation synchronization authorization.", Icon = "Key24", Keywords = "api key khóa xác thực bảo mật", Section = "Data Synchronization", TargetControlName = "ApiKeyPasswordBox" },
        new SettingSearchItem { TitleVi = "Giao diện sáng tối & Ngôn ngữ", TitleEn = "Light/Dark Theme & Language", DescriptionVi = "Tùy chỉnh giao diện sáng tối và ngôn ngữ Tiếng Việt / Tiếng Anh.", DescriptionEn = "Customize light/dark theme and Vietnamese / English language.", Icon = "CellularData24", Keywords = "giao diện chế độ tối sáng tối sáng ngôn ngữ tiếng anh tiếng việt brand", Section = "Preferences", TargetControlName = "SegmentedControlGrid" },
        new SettingSearchItem { TitleVi = "Kích thước hiển thị", TitleEn = "UI Scale", DescriptionVi = "Tùy chỉnh kích thước hiển thị của giao diện ứng dụng.", DescriptionEn = "Customize application UI scale.", Icon = "ScaleFill24", Keywords = "ui scale kích thước hiển thị zoom phóng to thu nhỏ", Section = "Preferences", TargetControlName = "UiScaleSegmentedControlGrid" },
        new SettingSearchItem { TitleVi = "Tùy chọn nhãn dán", TitleEn = "Signature Stamping Options", DescriptionVi = "Tùy chỉnh chế độ đóng dấu/chữ ký Chỉ khi trích xuất xong, Đồng thời khi xử lý / lưu kho OCR hoặc Tùy chỉnh TOÀN BỘ hình ảnh chữ ký.", DescriptionEn = "Customize stamping modes: Only after extraction, Concurrently during OCR, or Customize ENTIRE signature stamping.", Icon = "People24", Keywords = "tùy chọn nhãn dán chữ ký đóng dấu tùy chỉnh toàn bộ", Section = "Digital Signing", TargetControlName = "IsCustomStampModeRadioButton" },
        new SettingSearchItem { TitleVi = "Số điện thoại ngầm", TitleEn = "Signer Phone (Background)", DescriptionVi = "Số điện thoại cá nhân sử dụng để gọi xác thực giao dịch ngầm qua SIM 4G/5G VNPT-CA, Viettel-CA.", DescriptionEn = "Personal phone number for background authentication transactions via VNPT-CA/Viettel-CA 4G/5G SIM.", Icon = "Call24", Keywords = "số điện thoại ngầm xác thực viettel vnpt ca", Section = "Digital Signing", TargetControlName = "SignerPhoneNumberTextBox" },
        new SettingSearchItem { TitleVi = "Chọn ảnh hình chữ ký", TitleEn = "Select Signature Image", DescriptionVi = "Chọn đường dẫn hình ảnh chữ ký tùy chỉnh có đuôi .png cho chế độ Tùy chỉnh toàn bộ.", DescriptionEn = "Select custom signature image path (.png) for Full Signature Image Customization.", Icon = "MediaImage24", Keywords = "chọn ảnh chữ ký png đường dẫn tài liệu", Section = "Digital Signing", TargetControlName = "BrowseSignatureImageButton" }
    };

    // Gemini Online Configuration
    [ObservableProperty]
    private string? _geminiApiKey;

    /// <summary>
    /// The list is seeded with two entries, GeminiExtractionEngine.DefaultModel followed by a
    /// literal model name, in that order.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<string> _geminiModels = [GeminiExtractionEngine.DefaultModel, "gemini-2.5-flash"];

    /// <summary>
    /// SelectedGeminiModel has no default here, so it is null until assigned, even though
    /// GeminiModels already has entries.
    /// </summary>
    [ObservableProperty]
    private string? _selectedGeminiModel;

    [ObservableProperty]
    private string? _geminiTestResultText;

    /// <summary>
    /// IsTestingGeminiConnection and IsGeminiTestSuccess are separate, so a finished test and a
    /// passing test are tracked apart.
    /// </summary>
    [ObservableProperty]
    private bool _isTestingGeminiConnection;

    [ObservableProperty]
    private bool _isGeminiTestSuccess;

    // Ollama Local Configuration
    [ObservableProperty]
    private string? _ollamaServerUrl;

    /// <summary>
    /// Installed models start empty, while recommended models below start filled, so the two lists
    /// are filled differently.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<string> _ollamaInstalledModels = [];

    [ObservableProperty]
    private string? _selectedOllamaModel;

    /// <summary>
    /// The ObservableCollection constructor copies the items of LocalAiManager.RecommendedModels
    /// into a new list. Adding to or removing from this collection therefore leaves the source
    /// sequence unchanged.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<RecommendedModelInfo> _ollamaRecommendedModels = new(LocalAiManager.RecommendedModels);

    [ObservableProperty]
    private RecommendedModelInfo? _selectedRecommendedModel;

    // Ollama Pull Real-Time Display States
    [ObservableProperty]
    private string _ollamaPullProgressText;

    [ObservableProperty]
    private bool _hasOllamaPullStatus;

    [ObservableProperty]
    private bool _isOllamaPullError;

    /// <summary>
    /// The brush is held as a string rather than a Brush object, so the view has to turn the text
    /// into a brush.
    /// </summary>
    [ObservableProperty]
    private string _ollamaPullProgressBrush;

    /// <summary>
    /// The percent is a double with no clamping at the field.
    /// </summary>
    [ObservableProperty]
    private double _ollamaPullPercent;

    [ObservableProperty]
    private bool _isPullingOllamaModel;

    [ObservableProperty]
    private bool _isOllamaRunning;

    [ObservableProperty]
    private string _ollamaStatusText;

    /// <summary>
    /// The token source is a plain nullable field and starts null. Any code that cancels through it
    /// must check for null first.
    /// </summary>
    private CancellationTokenSource? _ollamaPullCts;

    #endregion

    #region EXPORT: textFormatAndGenerator

    /// <summary>
    /// The document type and export format collections have no initializers here, so each is null
    /// until it is assigned.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<string> _docTypes;

    [ObservableProperty]
    private string? _selectedDocType;

    [ObservableProperty]
    private ObservableCollection<string> _exportFormats;

    [ObservableProperty]
    private string? _selectedExportFormat;

    #endregion

    #region SIGNING: providerAccessAndDigitalSignatureAPIs

    /// <summary>
    /// IsDigitalSignatureAllowed and DigitalSignatureLockReason sit apart from
    /// IsDigitalSigningEnabled, so being allowed and being enabled are tracked as separate states.
    /// </summary>
    [ObservableProperty]
    private bool _isDigitalSignatureAllowed;

    [ObservableProperty]
    private string? _digitalSignatureLockReason;

    [ObservableProperty]
    private bool _isDigitalSigningEnabled;

    [ObservableProperty]
    private string? _selectedSigningProvider;

    [ObservableProperty]
    private string? _caBaseUrl;

    [ObservableProperty]
    private string? _caClientId;

    /// <summary>
    /// CaClientSecret is an ordinary notifying string property, and HasSavedCaSecret is a separate
    /// flag that is not derived from it.
    /// </summary>
    [ObservableProperty]
    private string? _caClientSecret;

    [ObservableProperty]
    private bool _hasSavedCaSecret;

    /// <summary>
    /// The timeout starts at 0 minutes, and no range is enforced on the field.
    /// </summary>
    [ObservableProperty]
    private int _caTimeoutMinutes;

    [ObservableProperty]
    private ObservableCollection<string> _appearanceModes;

    [ObservableProperty]
    private string? _selectedAppearanceMode;

    [ObservableProperty]
    private string? _signatureImagePath;

    [ObservableProperty]
    private string? _signerPhoneNumber;

    /// <summary>
    /// IsCustomStampMode is a bool kept beside the SelectedAppearanceMode string, so the two agree
    /// only where code sets both.
    /// </summary>
    [ObservableProperty]
    private bool _isCustomStampMode;

    [ObservableProperty]
    private bool _isInternetAvailable;

    [ObservableProperty]
    private string? _signingStatusMessage;

    [ObservableProperty]
    private bool _hasSigningStatusMessage;

    /// <summary>
    /// The signing status is split into a message, a has-message flag, an error flag and two brush
    /// strings, each set on its own.
    /// </summary>
    [ObservableProperty]
    private bool _isSigningStatusError;

    [ObservableProperty]
    private string? _signingStatusBackgroundBrush;

    [ObservableProperty]
    private string? _signingStatusBorderBrush;

    #endregion

    #region SECURITY: localDatasetBackupAPIs

    /// <summary>
    /// The database path is readonly, so it is fixed once the view model is constructed.
    /// </summary>
    private readonly string _databasePath;

    [ObservableProperty]
    private ObservableCollection<string> _backupTypes;

    [ObservableProperty]
    private string? _selectedBackupType;

    /// <summary>
    /// IsBackupByProject and BackupProjectList are separate, so a project list can exist while
    /// whole-database backup is selected.
    /// </summary>
    [ObservableProperty]
    private bool _isBackupByProject;

    [ObservableProperty]
    private ObservableCollection<BackupProjectItem> _backupProjectList;

    [ObservableProperty]
    private bool _includeProcessedImages;

    [ObservableProperty]
    private bool _includeThumbnails;

    [ObservableProperty]
    private bool _isBackupInProgress;

    /// <summary>
    /// Progress is an int starting at 0, and no range is enforced at the field.
    /// </summary>
    [ObservableProperty]
    private int _backupProgress;

    [ObservableProperty]
    private string _backupProgressText;

    /// <summary>
    /// Like the Ollama pull source, this is a plain nullable field that starts null.
    /// </summary>
    private CancellationTokenSource? _backupCts;

    [ObservableProperty]
    private bool _isAutoBackupEnabled;

    /// <summary>
    /// Intervals, maximum counts and types are held as display strings, so numeric use of the
    /// selected values needs parsing elsewhere.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<string> _autoBackupIntervals;

    [ObservableProperty]
    private string? _selectedAutoBackupInterval;

    [ObservableProperty]
    private ObservableCollection<string> _autoBackupMaxCounts;

    [ObservableProperty]
    private string? _selectedAutoBackupMaxCount;

    /// <summary>
    /// AutoBackupPath is a nullable string with no default, so it is null until loaded or chosen.
    /// </summary>
    [ObservableProperty]
    private string? _autoBackupPath;

    [ObservableProperty]
    private ObservableCollection<string> _autoBackupTypes;

    [ObservableProperty]
    private string? _selectedAutoBackupType;

    [ObservableProperty]
    private string? _lastAutoBackupInfo;

    #endregion

    #region UPDATER: licenseAndDownloadUpdate

    private readonly UpdateService _updateService;

    [ObservableProperty]
    private bool _isCheckingForUpdates;

    /// <summary>
    /// HasCheckedForUpdates is tracked apart from IsUpdateAvailable, which lets a finished check
    /// that found nothing be told apart from no check having run.
    /// </summary>
    [ObservableProperty]
    private bool _hasCheckedForUpdates;

    [ObservableProperty]
    private bool _isUpdateAvailable;

    [ObservableProperty]
    private bool _hasPendingRelease;

    /// <summary>
    /// CanDownloadUpdate is a plain bindable bool with no NotifyCanExecuteChangedFor, so changing
    /// it refreshes no command state.
    /// </summary>
    [ObservableProperty]
    private bool _canDownloadUpdate;

    [ObservableProperty]
    private bool _isDownloadingUpdate;

    /// <summary>
    /// Download progress is an int starting at 0.
    /// </summary>
    [ObservableProperty]
    private int _updateDownloadProgress;

    [ObservableProperty]
    private bool _isMandatoryUpdate;

    /// <summary>
    /// The channel starts as "stable". ReleaseChannel is a hand-written getter, so reassigning
    /// _releaseChannel raises no PropertyChanged for it unless code raises one explicitly.
    /// </summary>
    private string _releaseChannel = "stable";
    public string ReleaseChannel => _releaseChannel;
    /// <summary>
    /// This holds the Velopack UpdateInfo found by a check. It is nullable, and null is its state
    /// before any update is found.
    /// </summary>
    private UpdateInfo? _latestVelopackUpdate;
    /// <summary>
    /// The nullable download URL is kept privately beside the Velopack result and is not exposed
    /// for binding.
    /// </summary>
    private string? _primaryUpdateDownloadUrl;

    #endregion
}
