using CommunityToolkit.Mvvm.ComponentModel;
using RenreLin.Application.Services;

namespace RenreLin.ViewModels;

public partial class SettingsViewModel : ObservableObject
{
    // Storage
    [ObservableProperty]
    private System.Collections.ObjectModel.ObservableCollection<StorageSuggestion> storageSuggestions = [];

    [ObservableProperty]
    private bool isStorageAnalyzing;

    [ObservableProperty]
    private string storageAnalysisStatus = "Chưa phân tích bộ nhớ.";

    [ObservableProperty]
    private System.Collections.ObjectModel.ObservableCollection<ProjectStorageFolderItem> projectStorageFolders = [];

    [ObservableProperty]
    private string projectStorageFoldersSummary = "Chưa quét thư mục project.";

    [ObservableProperty]
    private bool hasProjectStorageFolders;

    [ObservableProperty]
    private bool hasDeletableProjectStorageFolders;

    [ObservableProperty]
    private bool isScanningProjectStorageFolders;

    [ObservableProperty]
    private bool isCleaningProjectStorageFolders;

    [ObservableProperty]
    private bool isAllDeletableProjectStorageFoldersSelected;

    [ObservableProperty]
    private System.Collections.ObjectModel.ObservableCollection<string> connectionProtocols = ["TCP", "NPipe"];

    [ObservableProperty]
    private string selectedConnectionProtocol = "TCP";

    [ObservableProperty]
    private bool includeOfflineScanners = true;

    [ObservableProperty]
    private string selectedLanguage = WorkstationSettings.LanguageVietnamese;

    [ObservableProperty]
    private bool isVietnameseLanguageSelected = true;

    [ObservableProperty]
    private bool isEnglishLanguageSelected;

    [ObservableProperty]
    private System.Collections.ObjectModel.ObservableCollection<string> themeModes = [];

    [ObservableProperty]
    private string selectedThemeMode = WorkstationSettings.ThemeSystem;

    [ObservableProperty]
    private bool isDarkThemeSelected;

    [ObservableProperty]
    private bool isLightThemeSelected;

    [ObservableProperty]
    private bool isSystemThemeSelected = true;

    [ObservableProperty]
    private bool isSmallUiScaleSelected;

    [ObservableProperty]
    private bool isMediumUiScaleSelected;

    [ObservableProperty]
    private bool isLargeUiScaleSelected;

    // Operation
    [ObservableProperty]
    private System.Collections.ObjectModel.ObservableCollection<string> operationModes = [WorkstationSettings.OperationModeLocal, WorkstationSettings.OperationModeServerWorkstation];

    [ObservableProperty]
    private string selectedOperationMode = WorkstationSettings.OperationModeLocal;

    [ObservableProperty]
    private bool isCentralizedMode;

    [ObservableProperty]
    private string serverUrl = "http://127.0.0.1:5055";

    [ObservableProperty]
    private string apiKey = string.Empty;

    [ObservableProperty]
    private string workstationName = string.Empty;

    [ObservableProperty]
    private string serverConnectionStatusText = "Legacy local mode";

    [ObservableProperty]
    private string serverConnectionBadgeBrush = "#CA8A04";

    [ObservableProperty]
    private int pendingSyncCount;
}
