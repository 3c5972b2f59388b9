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

    private readonly LicenseManager _licenseManager;

    // === License Display ===










    [ObservableProperty]
    private bool _hasEditionBadge;




    [ObservableProperty]
    private int _daysRemaining;

    [ObservableProperty]
    private double _timeRemainingPercent;



    [ObservableProperty]
    private bool _isLicensed;


    [ObservableProperty]
    private bool _isTrialActive;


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

    private readonly RenreLin.Application.Services.BackupService _backupService;





    [ObservableProperty]
    private bool _isStorageAnalyzing;




    [ObservableProperty]
    private bool _hasProjectStorageFolders;

    [ObservableProperty]
    private bool _hasDeletableProjectStorageFolders;

    [ObservableProperty]
    private bool _isScanningProjectStorageFolders;

    [ObservableProperty]
    private bool _isCleaningProjectStorageFolders;

    [ObservableProperty]
    private bool _isAllDeletableProjectStorageFoldersSelected;

    private bool _projectStorageFoldersScanned;
    private bool _isUpdatingProjectStorageSelection;




    #endregion

    #region LANGUAGE: themeAndLanguage

    private readonly IAppSettingsService _appSettingsService;

    [ObservableProperty]
    private string? _selectedLanguage;


    [ObservableProperty]
    private bool _isEnglishLanguageSelected;

    #endregion

    #region THEME: themeManagementAPIs

    private readonly ThemeService _themeService;


    [ObservableProperty]
    private string? _selectedThemeMode;

    [ObservableProperty]
    private bool _isDarkThemeSelected;

    [ObservableProperty]
    private bool _isLightThemeSelected;


    private bool _isLoadingTheme = false;
    private bool _isLoadingSettings = false;

    #endregion

    #region UISCALE: uiScaleManagementAPIs

    [ObservableProperty]
    private bool _isSmallUiScaleSelected;

    [ObservableProperty]
    private bool _isMediumUiScaleSelected;

    [ObservableProperty]
    private bool _isLargeUiScaleSelected;

    private bool _isLoadingUiScale;
    private readonly UiScaleService _uiScaleService;

    #endregion

    #region SYNC: syncOperationModeAPIs

    private readonly ISyncService _syncService;
    private readonly IServiceScopeFactory _scopeFactory;

    [ObservableProperty]
    private ObservableCollection<string> _operationModes;

    [ObservableProperty]
    private string _selectedOperationMode;

    [ObservableProperty]
    private bool _isCentralizedMode;






    [ObservableProperty]
    private int _pendingSyncCount;

    [ObservableProperty]
    private bool _isSyncing;

    #endregion

    #region SCANNER: scannerSettingsAPIs

    private readonly ScannerService _scannerService;

    [ObservableProperty]
    private ObservableCollection<string> _scanners;

    [ObservableProperty]
    private string? _selectedScanner;

    private List<ScannerInfo> _scannerInfos;
    private ScannerInfo? _selectedScannerInfo;

    [ObservableProperty]
    private bool _showScannerSetupHint;

    [ObservableProperty]
    private bool _isScannerSetupHintDismissed;

    [ObservableProperty]
    private ObservableCollection<string> _scanResolutions;

    [ObservableProperty]
    private string? _selectedScanResolution;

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
    private readonly RenreLin.Application.Services.PaddlePackageService _paddlePackageService;

    [ObservableProperty]
    private ObservableCollection<string> _ocrEngines;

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

    [ObservableProperty]
    private int _ocrConfidenceThreshold;

    // Performance & Hardware Card
    [ObservableProperty]
    private string? _cpuCoresText;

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
    private ObservableCollection<string> _extractionModeOptions;

    [ObservableProperty]
    private string _selectedExtractionMode;

    [ObservableProperty]
    private bool _isGeminiConfigVisible;

    [ObservableProperty]
    private bool _isOllamaConfigVisible;

    // Progressive Disclosure States
    [ObservableProperty]
    private bool _showAdvancedAiConfig;

    [ObservableProperty]
    private string _advancedAiToggleText;

    [ObservableProperty]
    private string _selectedNavCategory;

    [ObservableProperty]
    private string? _searchSettingsText;

    [ObservableProperty]
    private bool _isSearchOpen;

    [ObservableProperty]
    private bool _hasNoSearchResults;

    [ObservableProperty]
    private ObservableCollection<SettingSearchItem> _searchResults;

    [ObservableProperty]
    private SettingSearchItem? _selectedSearchResult;

    [ObservableProperty]
    private int _selectedSearchIndex;

    [ObservableProperty]
    private string _searchResultsHeader;

    [ObservableProperty]
    private string _searchResultsCountText;

    // Hard-coded searchable settings database
    private static readonly List<SettingSearchItem> AllSearchableSettings;

    // Gemini Online Configuration
    [ObservableProperty]
    private string? _geminiApiKey;

    [ObservableProperty]
    private ObservableCollection<string> _geminiModels;

    [ObservableProperty]
    private string? _selectedGeminiModel;

    [ObservableProperty]
    private string? _geminiTestResultText;

    [ObservableProperty]
    private bool _isTestingGeminiConnection;

    [ObservableProperty]
    private bool _isGeminiTestSuccess;

    // Ollama Local Configuration
    [ObservableProperty]
    private string? _ollamaServerUrl;

    [ObservableProperty]
    private ObservableCollection<string> _ollamaInstalledModels;

    [ObservableProperty]
    private string? _selectedOllamaModel;

    [ObservableProperty]
    private ObservableCollection<RecommendedModelInfo> _ollamaRecommendedModels;

    [ObservableProperty]
    private RecommendedModelInfo? _selectedRecommendedModel;

    // Ollama Pull Real-Time Display States
    [ObservableProperty]
    private string _ollamaPullProgressText;

    [ObservableProperty]
    private bool _hasOllamaPullStatus;

    [ObservableProperty]
    private bool _isOllamaPullError;

    [ObservableProperty]
    private string _ollamaPullProgressBrush;

    [ObservableProperty]
    private double _ollamaPullPercent;

    [ObservableProperty]
    private bool _isPullingOllamaModel;

    [ObservableProperty]
    private bool _isOllamaRunning;

    [ObservableProperty]
    private string _ollamaStatusText;

    private CancellationTokenSource? _ollamaPullCts;

    #endregion

    #region EXPORT: textFormatAndGenerator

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

    [ObservableProperty]
    private string? _caClientSecret;

    [ObservableProperty]
    private bool _hasSavedCaSecret;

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

    [ObservableProperty]
    private bool _isCustomStampMode;

    [ObservableProperty]
    private bool _isInternetAvailable;

    [ObservableProperty]
    private string? _signingStatusMessage;

    [ObservableProperty]
    private bool _hasSigningStatusMessage;

    [ObservableProperty]
    private bool _isSigningStatusError;

    [ObservableProperty]
    private string? _signingStatusBackgroundBrush;

    [ObservableProperty]
    private string? _signingStatusBorderBrush;

    #endregion

    #region SECURITY: localDatasetBackupAPIs

    private readonly string _databasePath;

    [ObservableProperty]
    private ObservableCollection<string> _backupTypes;

    [ObservableProperty]
    private string? _selectedBackupType;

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

    [ObservableProperty]
    private int _backupProgress;

    [ObservableProperty]
    private string _backupProgressText;

    private CancellationTokenSource? _backupCts;

    [ObservableProperty]
    private bool _isAutoBackupEnabled;

    [ObservableProperty]
    private ObservableCollection<string> _autoBackupIntervals;

    [ObservableProperty]
    private string? _selectedAutoBackupInterval;

    [ObservableProperty]
    private ObservableCollection<string> _autoBackupMaxCounts;

    [ObservableProperty]
    private string? _selectedAutoBackupMaxCount;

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

    [ObservableProperty]
    private bool _hasCheckedForUpdates;

    [ObservableProperty]
    private bool _isUpdateAvailable;

    [ObservableProperty]
    private bool _hasPendingRelease;



    [ObservableProperty]
    private bool _canDownloadUpdate;

    [ObservableProperty]
    private bool _isDownloadingUpdate;

    [ObservableProperty]
    private int _updateDownloadProgress;



    [ObservableProperty]
    private bool _isMandatoryUpdate;


    private string _releaseChannel = "stable";
    private UpdateInfo? _latestVelopackUpdate;
    private string? _primaryUpdateDownloadUrl;

    #endregion
}
