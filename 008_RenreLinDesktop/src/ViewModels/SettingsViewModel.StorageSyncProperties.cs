/*
 * Holds the storage, scanner-connection, language, theme and server settings state for the
 * settings view model; the toolkit's source generator turns each [ObservableProperty] field into a
 * public property that raises change notifications, so views bind to those generated properties
 * rather than to these fields.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using RenreLin.Application.Services;

namespace RenreLin.ViewModels;

public partial class SettingsViewModel : ObservableObject
{
    // Storage
    [ObservableProperty]
    private System.Collections.ObjectModel.ObservableCollection<StorageSuggestion> storageSuggestions = [];

    [ObservableProperty]
    private string storageAnalysisStatus = "Chưa phân tích bộ nhớ.";

    [ObservableProperty]
    private System.Collections.ObjectModel.ObservableCollection<ProjectStorageFolderItem> projectStorageFolders = [];

    [ObservableProperty]
    private string projectStorageFoldersSummary = "Chưa quét thư mục project.";

    [ObservableProperty]
    private System.Collections.ObjectModel.ObservableCollection<string> connectionProtocols = ["TCP", "NPipe"];

    /// <summary>
    /// The default matches the first entry of connectionProtocols, so the initial selection is an
    /// item already in the list.
    /// </summary>
    [ObservableProperty]
    private string selectedConnectionProtocol = "TCP";

    [ObservableProperty]
    private bool includeOfflineScanners = true;

    [ObservableProperty]
    private bool isVietnameseLanguageSelected = true;

    /// <summary>
    /// Starts empty, unlike connectionProtocols, so no theme choice can be offered until entries
    /// are added.
    /// </summary>
    [ObservableProperty]
    private System.Collections.ObjectModel.ObservableCollection<string> themeModes = [];

    [ObservableProperty]
    private bool isSystemThemeSelected = true;

    [ObservableProperty]
    private string serverUrl = "http://127.0.0.1:5055";

    /// <summary>
    /// Empty rather than null, so bindings never receive null.
    /// </summary>
    [ObservableProperty]
    private string apiKey = string.Empty;

    [ObservableProperty]
    private string workstationName = string.Empty;

    [ObservableProperty]
    private string serverConnectionStatusText = "Legacy local mode";

    /// <summary>
    /// Kept as a string value, so this view model holds no UI brush type.
    /// </summary>
    [ObservableProperty]
    private string serverConnectionBadgeBrush = "#CA8A04";

}
