/*
 * Declares the scanner, OCR, AI extraction, CPU/RAM/GPU text and settings-search state of
 * SettingsViewModel as bindable properties. Each one is a partial property whose body the
 * CommunityToolkit.Mvvm source generator supplies. That body stores the value and raises change
 * notifications only when a new value differs from the old one, which lets the WPF bindings
 * refresh. This part holds no logic of its own and only shares state with the rest of the class.
 * Its one cross-link is that changing IsPaddlePackageBusy also announces CanUsePaddlePackage.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Windows;
using RenreLin.Application.Services;
using RenreLin.Domain.Enums;
using RenreLin.Ocr.Abstractions;
using RenreLin.Persistence.Abstractions;
using RenreLin.Persistence.Models;
using RenreLin.Persistence.Repositories;
using RenreLin.Shared;
using RenreLin.Shared.Aggregation;

namespace RenreLin.ViewModels
{
    public partial class SettingsViewModel : ObservableObject
    {
        [ObservableProperty]
        public partial bool IsSyncing { get; set; }

        /// <summary>
        /// Assigning a new collection raises PropertyChanged for this property, but adding or
        /// removing items raises only the collection's own CollectionChanged.
        /// </summary>
        [ObservableProperty]
        public partial ObservableCollection<string> Scanners { get; set; }

        /// <summary>
        /// The selection is held as the item's string, not as an index, so it matches the list by
        /// value.
        /// </summary>
        [ObservableProperty]
        public partial string SelectedScanner { get; set; }

        [ObservableProperty]
        public partial bool ShowScannerSetupHint { get; set; }

        [ObservableProperty]
        public partial bool IsScannerSetupHintDismissed { get; set; }

        [ObservableProperty]
        public partial ObservableCollection<string> ScanResolutions { get; set; }

        [ObservableProperty]
        public partial string SelectedScanResolution { get; set; }

        [ObservableProperty]
        public partial bool IsAutoDeskewEnabled { get; set; }

        [ObservableProperty]
        public partial bool IsAutoCropEnabled { get; set; }

        [ObservableProperty]
        public partial bool IsBlankPageRemovalEnabled { get; set; }

        [ObservableProperty]
        public partial ObservableCollection<string> OcrEngines { get; set; }

        [ObservableProperty]
        public partial string SelectedOcrEngine { get; set; }

        [ObservableProperty]
        public partial bool IsPaddlePackageInstalled { get; set; }

        /// <summary>
        /// The generated setter also raises PropertyChanged for CanUsePaddlePackage, so bindings on
        /// that property re-read it whenever the busy flag actually changes.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanUsePaddlePackage))]
        public partial bool IsPaddlePackageBusy { get; set; }

        [ObservableProperty]
        public partial string PaddlePackageStatusText { get; set; }

        [ObservableProperty]
        public partial string PaddlePackageProgressText { get; set; }

        [ObservableProperty]
        public partial int OcrConfidenceThreshold { get; set; }

        /// <summary>
        /// These readouts are plain strings, so any unit formatting happens wherever they are
        /// assigned, and the view shows them as given.
        /// </summary>
        [ObservableProperty]
        public partial string CpuCoresText { get; set; }

        [ObservableProperty]
        public partial string PhysicalRamText { get; set; }

        [ObservableProperty]
        public partial string AvailableRamText { get; set; }

        [ObservableProperty]
        public partial string GpuDirectMlText { get; set; }

        [ObservableProperty]
        public partial string RecommendedTierText { get; set; }

        [ObservableProperty]
        public partial ObservableCollection<string> ExtractionModeOptions { get; set; }

        [ObservableProperty]
        public partial string SelectedExtractionMode { get; set; }

        [ObservableProperty]
        public partial bool IsGeminiConfigVisible { get; set; }

        [ObservableProperty]
        public partial bool IsOllamaConfigVisible { get; set; }

        [ObservableProperty]
        public partial bool ShowAdvancedAiConfig { get; set; }

        [ObservableProperty]
        public partial string AdvancedAiToggleText { get; set; }

        [ObservableProperty]
        public partial string SelectedNavCategory { get; set; }

        [ObservableProperty]
        public partial string SearchSettingsText { get; set; }

        [ObservableProperty]
        public partial bool IsSearchOpen { get; set; }

        [ObservableProperty]
        public partial bool HasNoSearchResults { get; set; }

        /// <summary>
        /// Filled with SettingSearchItem entries, while HasNoSearchResults is a separate flag that
        /// is not derived from this collection here.
        /// </summary>
        [ObservableProperty]
        public partial ObservableCollection<SettingSearchItem> SearchResults { get; set; }
    }
}
