/*
 * Part of the scan workspace view model. It loads the preview and companion images from cache or
 * disk, works out the rotation and physical size in centimetres of the selected page, and switches
 * toolbars and view mode when geometric edit tools turn on or off. It also starts and stops
 * auto-scan sessions, counts pages whose background processing failed, and configures, starts,
 * stops and feeds the scan folder watcher. Events from the auto-scan and folder inbox services can
 * arrive on any thread, so handlers send their property updates through the WPF dispatcher.
 * Incoming folder batches pass one at a time through a gate and are then ingested on the UI
 * thread.
 */
using RenreLin.Domain.Entities;
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Threading;
using System.Diagnostics;
using System.Linq;
using System.IO;
using RenreLin.Application.Services;
using RenreLin.Scanner.Abstractions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenreLin.Domain.Enums;
using RenreLin.Domain.Interfaces;
using RenreLin.Shared.Helpers;
using RenreLin.License;
using RenreLin.Shared;
using RenreLin.Views.Pages;

namespace RenreLin.ViewModels;

public partial class ScanWorkspaceViewModel : ObservableObject
{
    /// <summary>
    /// Shows the selected page in up to three steps: a full-size cached bitmap, then a cached 800px
    /// or 1600px placeholder, then a full-resolution load from disk on a worker thread. Each time
    /// an image is applied, the in-memory rotation is reset and CombinedPreviewRotation is notified
    /// so the rotation is not applied twice.
    /// </summary>
    private async Task LoadPreviewImageAsync()
    {
        if (SelectedPage == null)
        {
            PreviewImageSource = null;
            EnsureLayersInitializedForCurrentPage(); // PORQUE: Limpia cuadros del lienzo anterior si no queda ninguna página seleccionada
            return;
        }

        string? path = null;
        // With the original toggled on, the original file is used even when a processed file
        // exists. Otherwise the processed file is used only when it is set and present on disk.
        if (IsShowingOriginal)
        {
            path = SelectedPage.OriginalFilePath;
        }
        else
        {
            path = (!string.IsNullOrEmpty(SelectedPage.ProcessedFilePath) && File.Exists(SelectedPage.ProcessedFilePath)) 
                ? SelectedPage.ProcessedFilePath 
                : SelectedPage.OriginalFilePath;
        }

        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            PreviewImageSource = null;
            EnsureLayersInitializedForCurrentPage(); // PORQUE: Limpia cuadros del lienzo anterior si la página no tiene imagen física
            return;
        }

        // PORQUE: Buscar la imagen a tamaño completo directamente en caché sin bloquear ni activar carga asíncrona
        var perfectImage = ImageCacheConverter.GetCachedImage(path, 0, false);
        if (perfectImage != null)
        {
            _inMemoryPreviewRotation = 0; // PORQUE: ¡Resetear rotación fantasma en img-rotate!
            PreviewImageSource = perfectImage;
            OnPropertyChanged(nameof(CombinedPreviewRotation)); // PORQUE: Notificar hueco limpio para los cuadros ocultos de la escena (evita doble rotación visual)
            EnsureLayersInitializedForCurrentPage(); // PORQUE: Re-ubica los cuadros del lienzo ante cambios de tamaño o rotación
            UpdateMetadataVisualBadges();
            return;
        }

        // PORQUE: Cargar la miniatura más veloz de resolución media (800px) o alta (1600px) al instante como placeholder borroso
        var fastImage = ImageCacheConverter.GetCachedImage(path, 800, false) 
                     ?? ImageCacheConverter.GetCachedImage(path, 1600, false);
        // The placeholder is applied only when nothing is displayed yet. If an image is already
        // showing, it stays until the full-resolution load below finishes, and the canvas layers
        // are not repositioned for the placeholder.
        if (fastImage != null && PreviewImageSource == null)
        {
            _inMemoryPreviewRotation = 0; // PORQUE: ¡Resetear rotación fantasma en img-rotate!
            PreviewImageSource = fastImage;
            OnPropertyChanged(nameof(CombinedPreviewRotation)); // PORQUE: Notificar
        }

        // Carga de alta fidelidad en segundo plano (suave transición)
        try
        {
            // The page is captured before the await so a slow load can be dropped if the user
            // picks another page meanwhile. Without the check below, an old page's bitmap could
            // replace the newer page's preview.
            var requestedPage = SelectedPage;
            var imgFull = await Task.Run(() => ImageCacheConverter.LoadBitmapDirect(path, 0));

            if (imgFull != null && ReferenceEquals(requestedPage, SelectedPage))
            {
                _inMemoryPreviewRotation = 0; // PORQUE: ¡Resetear rotación fantasma en img-rotate!
                PreviewImageSource = imgFull;
                OnPropertyChanged(nameof(CombinedPreviewRotation)); // PORQUE: Notificar
                
                EnsureLayersInitializedForCurrentPage(); // PORQUE: Reubica los cuadros del lienzo tras cargar el mapa de bits definitivo
                UpdateMetadataVisualBadges();
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Loads the right-hand image for two-page view. A full-size cached bitmap is used at once;
    /// otherwise the full resolution is read on a worker thread. Clearing two-page view, or passing
    /// an empty or missing path, clears the companion image.
    /// </summary>
    private async Task LoadCompanionImageAsync(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            CompanionImageSource = null;
            return;
        }

        // PORQUE: Limpiar el parámetro de destrucción de caché (?t=...) que viene de la UI
        int qIdx = path.IndexOf('?');
        string cleanPath = qIdx >= 0 ? path.Substring(0, qIdx) : path;

        if (!File.Exists(cleanPath) || !IsTwoPagesView)
        {
            CompanionImageSource = null;
            return;
        }

        // 1. Intentar obtener inmediatamente la imagen completa de la caché RAM
        var perfectFull = ImageCacheConverter.GetCachedImage(cleanPath, 0, false);
        if (perfectFull != null)
        {
            if (CompanionPage != null)
            {
                CompanionPage.InMemoryThumbnailRotation = 0; // ¡Resetear rotación fantasma!
            }
            CompanionImageSource = perfectFull;
            return;
        }

        // 2. Carga directa en segundo plano de la resolución COMPLETA desde disco
        try
        {
            // The companion page is captured so a load that finishes after the companion changed,
            // or after two-page view was turned off, is discarded.
            var requestedCompanion = CompanionPage;
            var imgFull = await Task.Run(() => ImageCacheConverter.LoadBitmapDirect(cleanPath, 0));

            if (imgFull != null && IsTwoPagesView && ReferenceEquals(requestedCompanion, CompanionPage))
            {
                if (CompanionPage != null)
                {
                    CompanionPage.InMemoryThumbnailRotation = 0; // ¡Resetear rotación fantasma!
                }
                CompanionImageSource = imgFull;
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// The sum can exceed 360 and is wrapped. For example, Rotation 270 plus tool angle 180 gives
    /// 450 % 360 = 90. A negative sum keeps its sign, so -90 stays -90.
    /// </summary>
    public double CombinedPreviewRotation => ((SelectedPage?.Rotation ?? 0) + _inMemoryPreviewRotation + ToolRotateAngle) % 360.0;

    /// <summary>
    /// These two visibility flags never both hold: the batch bar needs selected processing pages
    /// and the default toolbar needs none. While any of the four edit tools is active, both are
    /// false.
    /// </summary>
    public bool IsDefaultToolbarVisible => !HasSelectedProcessingPages && !IsCropModeActive && !IsEraseModeActive && !IsSplitModeActive && !IsSelectorToolActive;
    public bool IsBatchSelectionBarVisible => HasSelectedProcessingPages && !IsCropModeActive && !IsEraseModeActive && !IsSplitModeActive && !IsSelectorToolActive;

    /// <summary>Un único punto de entrada para conmutar la vista al entrar/salir de ediciones geométricas.</summary>
    private void HandleToolModeChanged(bool isActive)
    {
        OnPropertyChanged(nameof(IsDefaultToolbarVisible));
        OnPropertyChanged(nameof(IsBatchSelectionBarVisible));

        // The current mode is saved only if nothing is saved yet. When the user switches from one
        // tool to another, the mode from before the first tool is kept and is not overwritten with
        // SinglePage.
        if (isActive)
        {
            if (EffectiveViewMode != DocumentViewMode.SinglePage && !_previousViewModeBeforeEdit.HasValue)
            {
                _previousViewModeBeforeEdit = ViewMode;
                ViewMode = DocumentViewMode.SinglePage;
            }
        }
        else
        {
            // The saved mode comes back only when all four tool flags read false at the time of
            // the call. Turning off one tool while another stays active keeps single-page view.
            if (!IsCropModeActive && !IsEraseModeActive && !IsSplitModeActive && !IsSelectorToolActive)
            {
                if (_previousViewModeBeforeEdit.HasValue)
                {
                    ViewMode = _previousViewModeBeforeEdit.Value;
                    _previousViewModeBeforeEdit = null;
                }
            }
        }
    }

    public string MarginSummaryText => string.Format(
        LocalizationService.Instance.GetString("ScanWorkspace.MarginSummaryFormat"),
        MarginLeftCm, MarginRightCm, MarginTopCm, MarginBottomCm);

    /// <summary>
    /// Both properties recompute the whole size on each read, so width and height always come from
    /// the same bitmap, rotation and DPI.
    /// </summary>
    public double PhysicalPageWidthCm => GetNormalizedPhysicalPageSizeCm().WidthCm;
    public double PhysicalPageHeightCm => GetNormalizedPhysicalPageSizeCm().HeightCm;

    private (double WidthCm, double HeightCm) GetNormalizedPhysicalPageSizeCm()
    {
        double wPx = SelectedPage?.Width ?? 0;
        double hPx = SelectedPage?.Height ?? 0;
        
        // Preferir dimensiones del bitmap real escaneado en la memoria
        if (PreviewImageSource is System.Windows.Media.Imaging.BitmapSource bitmap && bitmap.PixelWidth > 0 && bitmap.PixelHeight > 0)
        {
            wPx = bitmap.PixelWidth;
            hPx = bitmap.PixelHeight;
            
            // Trackeo Inmediato de Rotación: si estamos modificando en vivo con CombinedPreviewRotation, invertir anchos y altos
            double rot = Math.Abs(CombinedPreviewRotation) % 180.0;
            if (rot != 0)
            {
                (wPx, hPx) = (hPx, wPx);
            }
        }
        else if (wPx > 0 && hPx > 0)
        {
            // Respaldo a metadatos si la imagen aún no está cargada
            double rot = Math.Abs((SelectedPage?.Rotation ?? 0) + ToolRotateAngle) % 180.0;
            if (rot != 0)
            {
                (wPx, hPx) = (hPx, wPx);
            }
        }

        // With no bitmap and no usable stored size, the result is the upright 21 x 29.7 fallback,
        // whatever the rotation.
        if (wPx <= 0 || hPx <= 0)
        {
            return (21.0, 29.7); // A4 recto
        }

        // PORQUE: Prioridad de DPI: 1) Metadatos reales de la página física en memoria (SelectedPage.Dpi) 2) Configuración de perfil de escaneo (SelectedScanProfile.Resolution) 3) Fallback seguro (300)
        int resolution = SelectedPage?.Dpi >= 50 
            ? SelectedPage.Dpi 
            : (SelectedScanProfile?.Resolution > 0 ? SelectedScanProfile.Resolution : 300);
        
        // Conversión directa de píxeles a centímetros según la resolución
        double cmW = (wPx / resolution) * 2.54;
        double cmH = (hPx / resolution) * 2.54;

        // Normalización: si el lado menor mide menos de 14.8 cm, se escala para que mida 21 cm (ancho A4)
        double minDim = Math.Min(cmW, cmH);
        // Example: 1200 x 1800 px at 300 DPI is 10.16 x 15.24 cm. The short side is below 14.8, so
        // both sides are scaled by 21 / 10.16, giving 21.0 x 31.5. Pages whose short side is 14.8
        // cm or more keep their measured size.
        if (minDim > 0 && minDim < 14.8)
        {
            double scaleFactor = 21.0 / minDim;
            cmW *= scaleFactor;
            cmH *= scaleFactor;
        }

        return (Math.Round(cmW, 1), Math.Round(cmH, 1));
    }

    /// <summary>
    /// Clamped at zero, so margins wider than the page give 0 instead of a negative width. The
    /// height below works the same way.
    /// </summary>
    public double ContentWidthCm => Math.Max(0, PhysicalPageWidthCm - MarginLeftCm - MarginRightCm);
    public string AvailableContentWidthText => string.Format(
        LocalizationService.Instance.GetString("ScanWorkspace.AvailableContentWidthFormat"), ContentWidthCm);
    public double ContentHeightCm => Math.Max(0, PhysicalPageHeightCm - MarginTopCm - MarginBottomCm);

    public bool IsAutoScanActive => IsAutoScanEnabled && IsScanning;

    /// <summary>
    /// Apaga el escaneo automático antes de salir de la pantalla.
    /// </summary>
    public void StopAutoScanForNavigationAway()
    {
        // Only writes the property when it is currently on. Any further stopping depends on that
        // property's handling.
        if (IsAutoScanEnabled)
        {
            IsAutoScanEnabled = false;
        }
    }

    private void RequestAutoScanStop()
    {
        try
        {
            // Cancel can throw once the token source is disposed. The catch makes sure the
            // waiting-for-paper flag is still cleared.
            _autoScanStopCts?.Cancel();
        }
        catch
        {
        }

        IsAutoScanWaitingForPaper = false;
    }

    private async Task TryStartAutoScanSessionAsync()
    {
        try
        {
            // The busy message goes only to the auto-scan status. The missing-selection message
            // below also goes to the main status bar. A scan starts only when project, batch and
            // scanner are all selected.
            if (IsBusy)
            {
                AutoScanStatusText = LocalizationService.Instance["Scv.S083"];
                return;
            }

            if (SelectedProject is null || SelectedBatch is null || SelectedScanner is null)
            {
                AutoScanStatusText = LocalizationService.Instance["Scv.S085"];
                StatusText = AutoScanStatusText;
                return;
            }

            await ScanCommand.ExecuteAsync(null);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// The profile's storage path is used only when it is set and exists on disk. Otherwise the
    /// project's path is used, or an empty string, which StartFolderWatch's overlap check treats as
    /// no match.
    /// </summary>
    private string ResolveActiveStoragePath()
    {
        return string.IsNullOrEmpty(SelectedScanProfile?.StoragePath) || !Directory.Exists(SelectedScanProfile.StoragePath)
            ? (SelectedProject?.StoragePath ?? string.Empty)
            : SelectedScanProfile.StoragePath;
    }

    private void OnAutoScanStateChanged(object? sender, AutoScanStateChangedEventArgs e)
    {
        var disp = System.Windows.Application.Current?.Dispatcher;
        if (disp is null)
        {
            return;
        }

        // Queued with BeginInvoke, so the service raising the event does not wait for the UI. The
        // message always updates the auto-scan status, whatever the state.
        disp.BeginInvoke(() =>
        {
            AutoScanStatusText = e.Message;
            IsAutoScanWaitingForPaper = e.State == AutoScanState.WaitingForPaper;
            switch (e.State)
            {
                case AutoScanState.WaitingForPaper:
                    ScanProgressText = e.Message;
                    // The indeterminate progress flag is set only here; the Scanning and
                    // BatchCompleted cases do not change it.
                    IsScanProgressIndeterminate = true;
                    StatusText = e.Message;
                    break;
                case AutoScanState.Scanning:
                    ScanProgressText = e.Message;
                    StatusText = e.Message;
                    break;
                case AutoScanState.BatchCompleted:
                    // A completed batch with zero pages leaves the main status text as it was.
                    if (e.PagesInBatch > 0)
                    {
                        StatusText = LocalizationService.Instance.Format("ScvI.T004", e.PagesInBatch, e.PagesInSession);
                    }
                    break;
            }
        });
    }

    /// <summary>
    /// Exceptions are caught, so a failed settings write does not interrupt the caller.
    /// </summary>
    private async Task SaveAppSettingAsync(string key, string value, string category, string description)
    {
        try
        {
            await _appSettingsService.SetValueAsync(key, value, category, description, default);
        }
        catch (Exception)
        {
        }
    }

    // --- Fallos persistentes de procesamiento en segundo plano (metadata/miniaturas) ---

    public bool HasFailedProcessingPages => FailedProcessingPageCount > 0;

    /// <summary>
    /// Counts each failing page once and shows a summary built from the latest new failure. Apply
    /// runs inline when no dispatcher exists or when already on the UI thread; otherwise it is
    /// queued, so the id set and counters change only on one thread.
    /// </summary>
    private void RegisterBackgroundFailure(Guid pageId, string stage, Exception ex)
    {
        void Apply()
        {
            if (!_failedProcessingPageIds.Add(pageId))
            {
                return; // Ya contabilizada: que se repita el fallo no infla los contadores.
            }

            // The count is the number of distinct page ids. A repeated failure for a page already
            // counted returns early and does not refresh the text either.
            FailedProcessingPageCount = _failedProcessingPageIds.Count;

            // Metadata extraction errors supply their own message. If the detail is blank, the
            // text without detail is used. Example: a third distinct page failing with a message
            // gives the T045 text with 3 and that message.
            string detail = ex is PageMetadataExtractionException dataEx
                ? dataEx.GetSpecificMessage()
                : ex.Message;

            FailedProcessingInfoText = string.IsNullOrWhiteSpace(detail)
                ? LocalizationService.Instance.Format("ScvI.T044", FailedProcessingPageCount)
                : LocalizationService.Instance.Format("ScvI.T045", FailedProcessingPageCount, detail);
        }

        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher == null || dispatcher.CheckAccess())
        {
            Apply();
            return;
        }

        dispatcher.BeginInvoke(new Action(Apply));
    }

    [RelayCommand]
    private void ClearFailedProcessingNotice()
    {
        // The id set is cleared together with the counters so pages that fail again are counted
        // anew.
        _failedProcessingPageIds.Clear();
        FailedProcessingPageCount = 0;
        FailedProcessingInfoText = string.Empty;
    }

    // --- Watcher de carpeta: estado y comandos ---

    public bool IsFolderWatchActive => IsFolderWatchEnabled && _scanFolderInbox.IsRunning;

    /// <summary>
    /// Indexes 0 and 2 have their own labels; 1 and any other value fall to the default. This
    /// matches the Grouping and AfterImport switches in StartFolderWatch, so the label shown agrees
    /// with the option used.
    /// </summary>
    public string FolderWatchGroupingLabel => FolderWatchGroupingIndex switch
    {
        0 => LocalizationService.Instance["Scv.S072"],
        2 => LocalizationService.Instance["Scv.S046"],
        _ => LocalizationService.Instance["Scv.S047"],
    };

    public string FolderWatchAfterImportLabel => FolderWatchAfterImportIndex switch
    {
        0 => LocalizationService.Instance["Scv.S045"],
        2 => LocalizationService.Instance["Scv.S135"],
        _ => LocalizationService.Instance["Scv.S013"],
    };

    [RelayCommand]
    private void BrowseFolderWatchPath()
    {
        var dialog = new OpenFolderDialog
        {
            Title = LocalizationService.Instance["Scv.S030"],
            Multiselect = false,
        };
        // The dialog opens in the current watch folder only if it still exists.
        if (!string.IsNullOrWhiteSpace(FolderWatchPath) && Directory.Exists(FolderWatchPath))
        {
            dialog.InitialDirectory = FolderWatchPath;
        }

        if (dialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(dialog.FolderName))
        {
            FolderWatchPath = dialog.FolderName;
            FolderWatchStatusText = LocalizationService.Instance.Format("ScvI.T005", FolderWatchPath);
            // A new folder restarts watching at once when watching is enabled, using the newly
            // chosen path.
            if (IsFolderWatchEnabled)
            {
                StartFolderWatch();
            }
        }
    }

    [RelayCommand]
    private void OpenFolderWatchPath()
    {
        try
        {
            if (string.IsNullOrWhiteSpace(FolderWatchPath) || !Directory.Exists(FolderWatchPath))
            {
                FolderWatchStatusText = LocalizationService.Instance["Scv.S097"];
                return;
            }
            // UseShellExecute is needed for Process.Start to open a directory in the shell instead
            // of trying to run it as a program.
            Process.Start(new ProcessStartInfo { FileName = FolderWatchPath, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            FolderWatchStatusText = LocalizationService.Instance.Format("ScvI.T006", ex.Message);
        }
    }

    [RelayCommand]
    private void ResetFolderWatchCounters()
    {
        FolderWatchIngestedFiles = 0;
        FolderWatchIngestedPages = 0;
        FolderWatchStatusText = LocalizationService.Instance["Scv.S215"];
    }

    /// <summary>
    /// Se llama al volver a la pantalla de escaneo: retoma la vigilancia si estaba activa y no está corriendo.
    /// </summary>
    public void ResumeFolderWatchIfEnabled()
    {
        _suppressFolderWatchAutoStart = false;
        if (IsFolderWatchEnabled && !_scanFolderInbox.IsRunning)
        {
            // The index is changed before StartFolderWatch reads it, so the options built on
            // resume use MoveToProcessed.
            if (FolderWatchAfterImportIndex == 2)
            {
                FolderWatchAfterImportIndex = 1; // No se reanuda con "Borrar": se pasa a mover a subcarpeta
                FolderWatchStatusText = LocalizationService.Instance["Scv.S204"];
            }

            StartFolderWatch();
        }
    }

    /// <summary>
    /// Detiene la vigilancia de la carpeta al salir de la pantalla; se retoma al volver.
    /// </summary>
    public void SuspendFolderWatchForNavigationAway()
    {
        if (_scanFolderInbox.IsRunning)
        {
            // StopFolderWatch returns before the inbox has actually stopped.
            StopFolderWatch(LocalizationService.Instance["Scv.S210"]);
            // IsFolderWatchEnabled se conserva: sigue vigente para esta sesión y se retoma al volver.
        }
    }

    /// <summary>
    /// Checks run in this order: license, empty path, folder existence, network reachability, the
    /// storage validator, and overlap with the app's own folders. Only when all pass are options
    /// built and the inbox started with HandleIncomingScanBatchAsync as its batch handler. A
    /// license refusal also turns off the enabled flag.
    /// </summary>
    private void StartFolderWatch()
    {
        if (!_licenseManager.IsFeatureAllowed("Scan"))
        {
            if (IsFolderWatchEnabled)
            {
                IsFolderWatchEnabled = false;
            }

            FolderWatchStatusText = _licenseManager.GetFeatureLockReason("Scan");
            StatusText = FolderWatchStatusText;
            return;
        }

        string path = (FolderWatchPath ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(path))
        {
            FolderWatchStatusText = LocalizationService.Instance["Scv.S015"];
            return;
        }

        // Existence and network checks can throw on unreachable or malformed paths. The catch
        // shows the error and does not start watching.
        try
        {
            if (!Directory.Exists(path))
            {
                FolderWatchStatusText = LocalizationService.Instance.Format("ScvI.T007", path);
                StatusText = FolderWatchStatusText;
                return;
            }

            if (StoragePathValidator.IsNetworkPath(path) && !StoragePathValidator.IsNetworkPathAccessible(path))
            {
                FolderWatchStatusText = LocalizationService.Instance.Format("ScvI.T008", path);
                StatusText = FolderWatchStatusText;
                return;
            }
        }
        catch (Exception ex)
        {
            FolderWatchStatusText = LocalizationService.Instance.Format("ScvI.T009", ex.Message);
            return;
        }

        StoragePathValidationResult validation = StoragePathValidator.Validate(path);
        if (!validation.IsValid)
        {
            FolderWatchStatusText = LocalizationService.Instance.Format("ScvI.T010", validation.Message);
            StatusText = FolderWatchStatusText;
            return;
        }

        // Refuses a folder equal to or inside the active storage path or the app data root.
        // Example: storage D:\Archive rejects D:\Archive\Inbox.
        if (IsPathEqualOrInside(path, ResolveActiveStoragePath()) || IsPathEqualOrInside(path, AppPaths.DataRoot))
        {
            FolderWatchStatusText = LocalizationService.Instance["Scv.S099"];
            StatusText = FolderWatchStatusText;
            return;
        }

        // An index of 1, or any unknown index, maps to PerJob and MoveToProcessed. The quiet
        // period is clamped to 2 to 120 seconds and then turned into milliseconds: 0 becomes 2000
        // and 300 becomes 120000.
        var options = new ScanFolderWatchOptions
        {
            Sources = new[] { new ScanFolderSource { Path = path, IncludeSubfolders = FolderWatchIncludeSubfolders } },
            Grouping = FolderWatchGroupingIndex switch
            {
                0 => ScanFolderGrouping.PerSession,
                2 => ScanFolderGrouping.PerFile,
                _ => ScanFolderGrouping.PerJob,
            },
            AfterImport = FolderWatchAfterImportIndex switch
            {
                0 => ScanFolderAfterImport.Ignore,
                2 => ScanFolderAfterImport.Delete,
                _ => ScanFolderAfterImport.MoveToProcessed,
            },
            JobQuietPeriodMs = Math.Clamp(FolderWatchQuietSeconds, 2, 120) * 1000,
            IngestExistingFilesOnStart = FolderWatchIngestExisting,
        };

        _scanFolderInbox.Start(options, HandleIncomingScanBatchAsync);
        OnPropertyChanged(nameof(IsFolderWatchActive));
    }

    private static bool IsPathEqualOrInside(string? candidate, string? container)
    {
        if (string.IsNullOrWhiteSpace(candidate) || string.IsNullOrWhiteSpace(container))
        {
            return false;
        }

        try
        {
            // Both paths are made absolute and trailing separators are trimmed. A separator is
            // then appended to the container before the prefix test. Example: with container
            // D:\Archive, D:\ArchiveOld is not a match but D:\Archive\x is. The comparison ignores
            // case, and a path that cannot be resolved returns false.
            string fullCandidate = Path.GetFullPath(candidate).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string fullContainer = Path.GetFullPath(container).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return string.Equals(fullCandidate, fullContainer, StringComparison.OrdinalIgnoreCase)
                   || fullCandidate.StartsWith(fullContainer + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    private bool EnsureFeatureAllowed(string featureCode)
    {
        if (_licenseManager.IsFeatureAllowed(featureCode))
        {
            return true;
        }

        // A request for OcrBasic also passes when OcrPaddle is licensed. Any refusal writes the
        // lock reason to the status bar.
        if (featureCode == "OcrBasic" && _licenseManager.IsFeatureAllowed("OcrPaddle"))
        {
            return true;
        }

        StatusText = _licenseManager.GetFeatureLockReason(featureCode);
        return false;
    }

    private void StopFolderWatch(string? message = null)
    {
        // When nothing is running, only the active flag is refreshed and the status text is
        // replaced only if a message was given.
        if (!_scanFolderInbox.IsRunning)
        {
            OnPropertyChanged(nameof(IsFolderWatchActive));
            if (!string.IsNullOrEmpty(message))
            {
                FolderWatchStatusText = message;
            }

            return;
        }

        // PORQUE: En segundo plano: StopAsync puede tardar durante una carga larga y no debe bloquear el hilo de UI.
        _ = Task.Run(async () =>
        {
            try
            {
                await _scanFolderInbox.StopAsync(15000).ConfigureAwait(false);
            }
            catch (Exception)
            {
            }
        });
        FolderWatchStatusText = message ?? LocalizationService.Instance["Scv.S208"];
        OnPropertyChanged(nameof(IsFolderWatchActive));
    }

    private void OnScanFolderStatusChanged(object? sender, string message)
    {
        // Marshalled to the UI thread; with no running Application the message is dropped.
        System.Windows.Application.Current?.Dispatcher?.BeginInvoke(() =>
        {
            FolderWatchStatusText = message;
            StatusText = message;
        });
    }

    private void OnScanFolderBatchIngested(object? sender, ScanFolderBatch batch)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher == null)
        {
            return;
        }

        // The count is read before queuing, so the UI update needs only the integer. Only the file
        // counter changes here; the page counter is not touched by this handler.
        int count = batch.Files.Count;
        dispatcher.BeginInvoke(() =>
        {
            FolderWatchIngestedFiles += count;
        });
    }

    /// <summary>
    /// Ingesta de un lote que detectó el watcher de carpeta. Los lotes se procesan de uno en uno
    /// y la ingesta se ejecuta en el dispatcher WPF.
    /// </summary>
    private async Task<ScanFolderBatchResult> HandleIncomingScanBatchAsync(ScanFolderBatch batch, CancellationToken ct)
    {
        // Without a dispatcher the batch is returned as Retry instead of being ingested.
        Dispatcher? dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher == null)
        {
            return ScanFolderBatchResult.Retry(LocalizationService.Instance["Scv.S220"]);
        }

        // Only the wait is outside the try. If cancellation ends the wait, the gate was never
        // acquired and the finally does not release it.
        await _folderIngestGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Retry is the default result, kept if the dispatched delegate never assigns one.
            var result = ScanFolderBatchResult.Retry(LocalizationService.Instance["Scv.S026"]);
            // InvokeAsync with an async lambda yields a task of a task. Unwrap waits for the whole
            // ingest, not just its start. ConfigureAwait(true) inside keeps the ingest's
            // continuations on the UI thread.
            await dispatcher.InvokeAsync(async () =>
            {
                result = await IngestScanFolderBatchAsync(batch, ct).ConfigureAwait(true);
            }).Task.Unwrap().ConfigureAwait(false);
            return result;
        }
        finally
        {
            _folderIngestGate.Release();
        }
    }
}
