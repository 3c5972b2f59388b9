using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using RenreLin.Domain.Entities;
using RenreLin.Scanner.Abstractions;

namespace RenreLin.ViewModels;

public partial class ScanWorkspaceViewModel : ObservableObject
{
    /// <summary>
    /// The [] initializer gives each view model its own empty collection, so this is not null after
    /// construction.
    /// </summary>
    [ObservableProperty] public partial ObservableCollection<ProcessingProfile> ProcessingProfiles { get; set; } = [];
    /// <summary>
    /// Null means no profile is chosen. The generated setter notifies only when the new value
    /// differs by default equality, so assigning the same profile again raises nothing.
    /// </summary>
    [ObservableProperty] public partial ProcessingProfile? SelectedProcessingProfile { get; set; }
    /// <summary>
    /// The six QC flags are independent and declare no dependent properties. Changing one notifies
    /// that flag alone and recomputes neither HasQcWarnings nor QcStatusDescription.
    /// </summary>
    [ObservableProperty] public partial bool QcIsBlurry { get; set; }
    [ObservableProperty] public partial bool QcIsSkewed { get; set; }
    [ObservableProperty] public partial bool QcIsBlank { get; set; }
    [ObservableProperty] public partial bool QcIsLowContrast { get; set; }
    [ObservableProperty] public partial bool QcHasBorderIssue { get; set; }
    [ObservableProperty] public partial bool QcIsWrongOrientation { get; set; }
    /// <summary>
    /// This starts empty rather than null, so text bindings always receive a string.
    /// </summary>
    [ObservableProperty] public partial string QcStatusDescription { get; set; } = string.Empty;
    /// <summary>
    /// Editing this collection raises only CollectionChanged. PropertyChanged for this property
    /// fires only when the whole collection instance is replaced.
    /// </summary>
    [ObservableProperty] public partial ObservableCollection<string> QcWarningsList { get; set; } = [];
    /// <summary>
    /// Nothing here links HasQcWarnings to QcWarningsList, so code that fills or clears the list
    /// must set this flag too, or the warning UI will disagree with the list.
    /// </summary>
    [ObservableProperty] public partial bool HasQcWarnings { get; set; }
    /// <summary>
    /// The same rule as QcWarningsList applies: replacing the collection and editing its items
    /// raise different notifications.
    /// </summary>
    [ObservableProperty] public partial ObservableCollection<PageViewModel> QcFlaggedPages { get; set; } = [];

    /// <summary>
    /// Observable collection of scanners discovered on the system for the selection UI.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowScannerSetupHint))]
    public partial ObservableCollection<ScannerInfo> AvailableScanners { get; set; } = [];

    /// <summary>
    /// Currently selected scanner.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasScanners))]
    [NotifyPropertyChangedFor(nameof(HasNoScanner))]
    [NotifyPropertyChangedFor(nameof(SelectedScannerDisplayName))]
    public partial ScannerInfo? SelectedScanner { get; set; }

    /// <summary>
    /// True while a scan operation is actively running.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanScan))]
    [NotifyPropertyChangedFor(nameof(CanCancelScan))]
    [NotifyPropertyChangedFor(nameof(IsAutoScanActive))]
    public partial bool IsScanning { get; set; }

    /// <summary>
    /// True while scanner discovery is running in the background.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanScan))]
    [NotifyPropertyChangedFor(nameof(ShowScannerSetupHint))]
    public partial bool IsRefreshingScanners { get; set; }

    /// <summary>
    /// Text shown in the scan progress indicator.
    /// </summary>
    [ObservableProperty] public partial string ScanProgressText { get; set; } = string.Empty;

    /// <summary>
    /// Progress percentage for the scan progress bar.
    /// </summary>
    [ObservableProperty] public partial double ScanProgressPercent { get; set; }

    /// <summary>
    /// True when the scan progress bar should show an indeterminate animation.
    /// </summary>
    [ObservableProperty] public partial bool IsScanProgressIndeterminate { get; set; }

    /// <summary>
    /// True while a PDF export operation is actively running.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasExportResult))]
    public partial bool IsExporting { get; set; }

    /// <summary>
    /// Path to the most recently exported PDF. Null if no export has been performed.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasExportResult))]
    public partial string? LastExportPath { get; set; }

    /// <summary>
    /// True when the export success notification is visible.
    /// </summary>
    [ObservableProperty] public partial bool IsExportNotificationVisible { get; set; }

    /// <summary>
    /// True while OCR is actively running.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanOcr))]
    public partial bool IsOcrRunning { get; set; }

    /// <summary>
    /// True while background file import is running.
    /// </summary>
    [ObservableProperty] public partial bool IsImportingFiles { get; set; }

    /// <summary>
    /// When true, the import progress overlay shows an indeterminate animation
    /// instead of a progress bar with percent.
    /// </summary>
    [ObservableProperty] public partial bool ImportOverlayIsIndeterminate { get; set; }

    /// <summary>
    /// Current progress percentage for import operations.
    /// </summary>
    [ObservableProperty] public partial double ImportProgressPercent { get; set; }

    /// <summary>
    /// Human-readable progress text shown during import.
    /// </summary>
    [ObservableProperty] public partial string ImportProgressText { get; set; } = string.Empty;

    /// <summary>
    /// True while image processing workflows are running.
    /// </summary>
    [ObservableProperty] public partial bool IsImageProcessing { get; set; }

    /// <summary>
    /// Human-readable progress text shown during OCR operation.
    /// </summary>
    [ObservableProperty] public partial string OcrProgressText { get; set; } = string.Empty;

    /// <summary>
    /// Human-readable status text for the currently selected page's OCR state.
    /// </summary>
    [ObservableProperty] public partial string SelectedPageOcrStatusText { get; set; } = string.Empty;
}
