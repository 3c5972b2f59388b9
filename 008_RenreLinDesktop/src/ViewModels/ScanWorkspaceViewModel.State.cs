/*
 * Exposes derived, read-only view state: whether a project, batch and scanners are present,
 * whether scan, OCR and quick-create actions are allowed, and display texts for the current page
 * and the quick-create panel. These getters are computed on each read, so bindings update only
 * when a change notification is raised for them.
 */
namespace RenreLin.ViewModels;

public partial class ScanWorkspaceViewModel
{
    public bool HasProjectAndBatch => SelectedProject != null && SelectedBatch != null;
    public bool HasNoProjectOrBatch => !HasProjectAndBatch;

    public bool HasScanners => AvailableScanners.Count > 0;
    public bool HasNoScanner => !HasScanners;
    public string SelectedScannerDisplayName => SelectedScanner?.DisplayLabel ?? "No scanner selected";
    /// <summary>
    /// The hint shows only when no scanner is listed, no refresh is running and it has not been
    /// dismissed.
    /// </summary>
    public bool ShowScannerSetupHint => HasNoScanner && !IsRefreshingScanners && !IsScannerSetupHintDismissed;

    /// <summary>
    /// Scanning needs a selected scanner and is blocked during a scan or a scanner refresh.
    /// </summary>
    public bool CanScan => SelectedScanner != null && !IsScanning && !IsRefreshingScanners;
    public bool CanCancelScan => IsScanning;
    public bool CanOcr => !IsOcrRunning;

    public bool HasExportResult => !IsExporting && !string.IsNullOrEmpty(LastExportPath);

    public bool IsCurrentPageProcessed => SelectedPage != null && !string.IsNullOrEmpty(SelectedPage.ProcessedFilePath);
    /// <summary>
    /// Showing the original wins. Otherwise the text is Processed only when the page has a
    /// ProcessedFilePath.
    /// </summary>
    public string CurrentPageImageStatusText => SelectedPage == null
        ? string.Empty
        : IsShowingOriginal ? "Original" : IsCurrentPageProcessed ? "Processed" : "Original (not processed)";

    /// <summary>
    /// With a project selected, quick create only adds a batch. This matches ConfirmAsync, which
    /// creates a project only when none is selected.
    /// </summary>
    public bool IsQuickCreateBatchOnly => SelectedProject != null;
    public string QuickCreateTitle => IsQuickCreateBatchOnly ? "New batch" : "New project and batch";
    /// <summary>
    /// SelectedProject is non-null in this branch because IsQuickCreateBatchOnly checked it.
    /// </summary>
    public string QuickCreateDescription => IsQuickCreateBatchOnly
        ? $"Create a new batch in project {SelectedProject!.Name}."
        : "Create a new project with its first batch.";
    public string QuickCreateActionText => IsQuickCreateBatchOnly ? "Create batch" : "Create project and batch";
    public bool CanUseQuickCreate => !IsQuickCreateBusy;
    public bool CanCloneQuickCreateConfig => QuickCreateReferenceBatch != null;
    public string QuickCreateCloneHint => QuickCreateReferenceBatch == null
        ? string.Empty
        : $"Copy settings from batch {QuickCreateReferenceBatch.Code}";
    public bool QuickCreateHasError => !string.IsNullOrEmpty(QuickCreateError);

    // The organisation ResolveSeparationProfileAsync resolves for, and its options; no screen sets them yet.
    public RenreLin.Domain.Entities.Organization? SelectedOrganization { get; set; }
    public string? ActiveOrganizationId { get; set; }
    public bool IsAutoApprove { get; set; }
    public bool ExcludeUnknowns { get; set; }
}
