/*
 * Holds the bindable state for the settings screen's search results, Gemini and Ollama model
 * setup, document type and export format choices, and digital signing options. Each property is a
 * partial property marked ObservableProperty, so the MVVM toolkit's source generator supplies the
 * storage and raises change notifications that keep bound views in step. This part declares no
 * methods, so every value is assigned and read by code elsewhere in the class.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using RenreLin.Application.Extraction.Engines;

namespace RenreLin.ViewModels;

public partial class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// Kept separately from SelectedSearchIndex, so the two can disagree unless the code that sets
    /// them updates both.
    /// </summary>
    [ObservableProperty]
    public partial SettingSearchItem? SelectedSearchResult { get; set; }

    [ObservableProperty]
    public partial int SelectedSearchIndex { get; set; }

    /// <summary>
    /// NotNull on a nullable string only tells the compiler's null analysis that reads yield
    /// non-null even though the type allows null. Nothing here assigns a value, so that guarantee
    /// holds only once other code has set it.
    /// </summary>
    [ObservableProperty]
    [NotNull]
    public partial string? SearchResultsHeader { get; set; }

    [ObservableProperty]
    [NotNull]
    public partial string? SearchResultsCountText { get; set; }

    [ObservableProperty]
    [NotNull]
    public partial string? GeminiApiKey { get; set; }

    /// <summary>
    /// An ObservableCollection reports its own item adds and removes. Replacing the whole
    /// collection goes through the generated setter and raises a change for this property instead.
    /// </summary>
    [ObservableProperty]
    [NotNull]
    public partial ObservableCollection<string>? GeminiModels { get; set; }

    [ObservableProperty]
    [NotNull]
    public partial string? SelectedGeminiModel { get; set; }

    [ObservableProperty]
    [NotNull]
    public partial string? GeminiTestResultText { get; set; }

    [ObservableProperty]
    public partial bool IsTestingGeminiConnection { get; set; }

    [ObservableProperty]
    public partial bool IsGeminiTestSuccess { get; set; }

    [ObservableProperty]
    [NotNull]
    public partial string? OllamaServerUrl { get; set; }

    [ObservableProperty]
    [NotNull]
    public partial ObservableCollection<string>? OllamaInstalledModels { get; set; }

    [ObservableProperty]
    [NotNull]
    public partial string? SelectedOllamaModel { get; set; }

    [ObservableProperty]
    [NotNull]
    public partial ObservableCollection<RecommendedModelInfo>? OllamaRecommendedModels { get; set; }

    [ObservableProperty]
    public partial RecommendedModelInfo? SelectedRecommendedModel { get; set; }

    [ObservableProperty]
    [NotNull]
    public partial string? OllamaPullProgressText { get; set; }

    [ObservableProperty]
    public partial bool HasOllamaPullStatus { get; set; }

    [ObservableProperty]
    public partial bool IsOllamaPullError { get; set; }

    [ObservableProperty]
    [NotNull]
    public partial string? OllamaPullProgressBrush { get; set; }

    /// <summary>
    /// A plain double with no clamping in this part, so any range limit depends on the code that
    /// writes it.
    /// </summary>
    [ObservableProperty]
    public partial double OllamaPullPercent { get; set; }

    [ObservableProperty]
    public partial bool IsPullingOllamaModel { get; set; }

    [ObservableProperty]
    public partial bool IsOllamaRunning { get; set; }

    [ObservableProperty]
    [NotNull]
    public partial string? OllamaStatusText { get; set; }

    [ObservableProperty]
    [NotNull]
    public partial ObservableCollection<string>? DocTypes { get; set; }

    [ObservableProperty]
    [NotNull]
    public partial string? SelectedDocType { get; set; }

    [ObservableProperty]
    [NotNull]
    public partial ObservableCollection<string>? ExportFormats { get; set; }

    [ObservableProperty]
    [NotNull]
    public partial string? SelectedExportFormat { get; set; }

    [ObservableProperty]
    public partial bool IsDigitalSignatureAllowed { get; set; }

    [ObservableProperty]
    [NotNull]
    public partial string? DigitalSignatureLockReason { get; set; }

    [ObservableProperty]
    public partial bool IsDigitalSigningEnabled { get; set; }

    [ObservableProperty]
    [NotNull]
    public partial string? SelectedSigningProvider { get; set; }

    [ObservableProperty]
    [NotNull]
    public partial string? CaBaseUrl { get; set; }

    [ObservableProperty]
    [NotNull]
    public partial string? CaClientId { get; set; }
}
