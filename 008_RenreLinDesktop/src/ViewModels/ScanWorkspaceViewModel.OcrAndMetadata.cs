/*
 * Turns the selected scan profile's OCR and processing JSON into runtime profiles, and takes each
 * imported image file through to a stored page shown in the Pages list. Every new page passes
 * through ProcessAndRegisterPageAsync, which runs the image pipeline unless the original is
 * preserved, adds a PageViewModel on the UI thread and can start background OCR. The OCR commands
 * share _processingSemaphore, a bounded OCR result cache and the global confidence threshold. They
 * pass recognized text to metadata extraction and content-based page naming. Scanner refresh
 * commands merge repeated hardware-change events through a pending flag.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using RenreLin.Application.Services;
using RenreLin.Barcode;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;
using RenreLin.Domain.Interfaces;
using RenreLin.Imaging;
using RenreLin.License;
using RenreLin.Ocr.Abstractions;
using RenreLin.Scanner.Abstractions;

namespace RenreLin.ViewModels;

public partial class ScanWorkspaceViewModel : ObservableObject
{
    // [IDEA 6] Profile-Based OCR Profile Translator
    /// <summary>
    /// Dynamically builds the OcrProfile from the active active ScanProfile JSON configuration.
    /// Falls back to standard Vietnamese generic defaults on parsing errors.
    /// </summary>
    private RenreLin.Ocr.Abstractions.OcrProfile GetOcrProfileForSelectedScanProfile()
    {
        // These defaults are returned whole when there is no profile or no OCR JSON, and they stay
        // in place for any key the JSON leaves out. The threshold starts from
        // _globalOcrConfidenceThreshold, so a caller that refreshes that field must do so before
        // calling this method.
        var profile = new RenreLin.Ocr.Abstractions.OcrProfile
        {
            Name = "Vietnamese Document",
            Languages = "vie+eng",
            ConfidenceThreshold = _globalOcrConfidenceThreshold,
            EnablePreprocessing = true,
            EnableOrientationDetection = true,
            OutputHocr = true
        };

        if (SelectedScanProfile == null || string.IsNullOrEmpty(SelectedScanProfile.OcrConfigJson))
            return profile;

        try
        {
            // Keys are read in order inside one try. A key of the wrong JSON kind makes GetString,
            // GetInt32 or GetBoolean throw, and the catch then returns the profile with the keys
            // already applied and the rest at their defaults. For example,
            // {"Languages":"eng","ConfidenceThreshold":"x"} gives Languages eng with the default
            // threshold.
            using var doc = JsonDocument.Parse(SelectedScanProfile.OcrConfigJson);
            var root = doc.RootElement;

            if (root.TryGetProperty("Languages", out var lang))
            {
                // A JSON null gives null from GetString, so the languages fall back to vie+eng
                // rather than staying null.
                profile.Languages = lang.GetString() ?? "vie+eng";
            }
            if (root.TryGetProperty("ConfidenceThreshold", out var threshold))
            {
                var thresholdValue = threshold.GetInt32();
                // A stored value of exactly 80 is replaced by the global threshold, and any other
                // integer is used as it is: 80 becomes _globalOcrConfidenceThreshold, while 65
                // stays 65.
                profile.ConfidenceThreshold = thresholdValue == 80 ? _globalOcrConfidenceThreshold : thresholdValue;
            }
            if (root.TryGetProperty("EnablePreprocessing", out var prep))
            {
                profile.EnablePreprocessing = prep.GetBoolean();
            }
            if (root.TryGetProperty("EnableOrientationDetection", out var orientation))
            {
                profile.EnableOrientationDetection = orientation.GetBoolean();
            }
        }
        catch
        {
            // Ignore parsing errors
        }

        return profile;
    }

    // [IDEA 1] & [IDEA 1.2] Dynamic Colour Safety Translator + Re-save Safety
    private RenreLin.Domain.Enums.ColorMode ResolveToolColorMode()
    {
        // This is the color mode stamped on each newly imported page. With no scan profile
        // selected, the page is recorded as Color.
        return SelectedScanProfile?.ColorMode ?? RenreLin.Domain.Enums.ColorMode.Color;
    }

    /// <summary>
    /// Chooses the color mode to keep for a page. An explicit binarization or grayscale operation
    /// decides it outright; otherwise the recorded mode can only be raised to Color, never lowered.
    /// For example, a page recorded as Grayscale whose current file is detected as Color returns
    /// Color, but with a Grayscale operation it returns Grayscale whatever the file holds.
    /// </summary>
    private static RenreLin.Domain.Enums.ColorMode ResolvePagePreservedColorMode(RenreLin.Domain.Entities.Page page, RenreLin.Imaging.PipelineOperation? op = null)
    {
        // 1. Determine if this specific operation is mutating the color profile
        if (op != null)
        {
            // Operation type names match without regard to case, so "b&w" and "BINARIZATION" both
            // count as black and white. Any other operation type falls through to the file checks.
            if (op.Type.Equals("Binarization", StringComparison.OrdinalIgnoreCase) ||
                op.Type.Equals("B&W", StringComparison.OrdinalIgnoreCase))
            {
                return RenreLin.Domain.Enums.ColorMode.BlackAndWhite;
            }
            if (op.Type.Equals("Grayscale", StringComparison.OrdinalIgnoreCase))
            {
                return RenreLin.Domain.Enums.ColorMode.Grayscale;
            }
        }

        // 2. Fall back to scanning metadata safeguard
        if (page.ColorMode == RenreLin.Domain.Enums.ColorMode.Color)
            return RenreLin.Domain.Enums.ColorMode.Color;

        // For fallback checks, inspect the latest file (Original or Processed) to verify actual file state
        string pathToScan = !string.IsNullOrEmpty(page.ProcessedFilePath) && System.IO.File.Exists(page.ProcessedFilePath)
            ? page.ProcessedFilePath 
            : page.OriginalFilePath;

        // The processed file is used when its path is set and the file exists; otherwise the
        // original is checked. If neither file exists, no detection runs and the recorded mode is
        // returned.
        if (!string.IsNullOrEmpty(pathToScan) && System.IO.File.Exists(pathToScan))
        {
            var actualMode = RenreLin.Imaging.ImageColorModeDetector.Detect(pathToScan);
            if (actualMode == RenreLin.Domain.Enums.ColorMode.Color)
            {
                return RenreLin.Domain.Enums.ColorMode.Color;
            }
        }

        // Reached when the page is not recorded as Color and either no file was inspected or the
        // detector did not report Color.
        return page.ColorMode;
    }

    /// <summary>
    /// Dynamically builds the ProcessingProfile from the active active ScanProfile JSON configuration.
    /// Falls back to standard default steps on parsing errors.
    /// </summary>
    private RenreLin.Domain.Entities.ProcessingProfile GetProcessingProfileForSelectedScanProfile()
    {
        // Deskew and AutoCrop are always enabled, and the workspace toggles add their own steps.
        // The JSON below can only add Denoise, Sharpen and AdaptiveContrast on top of this set.
        var steps = Domain.Enums.ImageProcessingStep.Deskew |
                    Domain.Enums.ImageProcessingStep.AutoCrop;
        
        if (IsAutoRotateEnabled)
        {
            steps |= Domain.Enums.ImageProcessingStep.AutoRotate;
        }
        if (IsAutoDespeckleEnabled)
        {
            steps |= Domain.Enums.ImageProcessingStep.Despeckle;
        }
        if (IsAutoHolePunchRemovalEnabled)
        {
            steps |= Domain.Enums.ImageProcessingStep.HolePunchRemoval;
        }
        if (IsAutoBlankPageRemovalEnabled)
        {
            steps |= Domain.Enums.ImageProcessingStep.BlankPageDetection;
        }

        // This profile is returned unchanged when there is no processing JSON. Its blank-page
        // action is Remove when blank-page removal is toggled on, and Keep otherwise.
        var profile = new RenreLin.Domain.Entities.ProcessingProfile
        {
            Name = "Default",
            EnabledSteps = steps,
            BlankPageAction = IsAutoBlankPageRemovalEnabled ? Domain.Enums.BlankPageAction.Remove : Domain.Enums.BlankPageAction.Keep,
            ScanDpi = SelectedScanProfile?.Resolution ?? 300,
            HoleScope = ResolveHoleScope()
        };

        if (SelectedScanProfile == null || string.IsNullOrEmpty(SelectedScanProfile.ProcessingConfigJson))
            return profile;

        try
        {
            using var doc = JsonDocument.Parse(SelectedScanProfile.ProcessingConfigJson);
            var root = doc.RootElement;

            // Only the three listed flags are taken from the stored integer; every other bit is
            // ignored, so the JSON cannot turn off Deskew or AutoCrop or turn on a
            // toggle-controlled step. For example, stored Denoise|Despeckle with all toggles off
            // gives Deskew|AutoCrop|Denoise. If EnabledSteps is missing or not an int, the
            // toggle-derived steps set above remain.
            if (root.TryGetProperty("EnabledSteps", out var es) && es.TryGetInt32(out var esInt))
            {
                var enabledSteps = (Domain.Enums.ImageProcessingStep)esInt;
                if (enabledSteps.HasFlag(Domain.Enums.ImageProcessingStep.Denoise))
                    steps |= Domain.Enums.ImageProcessingStep.Denoise;
                if (enabledSteps.HasFlag(Domain.Enums.ImageProcessingStep.Sharpen))
                    steps |= Domain.Enums.ImageProcessingStep.Sharpen;
                if (enabledSteps.HasFlag(Domain.Enums.ImageProcessingStep.AdaptiveContrast))
                {
                    // AdaptiveContrast is dropped whenever IsColorProfile reports a color profile,
                    // even if the JSON enables it.
                    if (!IsColorProfile())
                    {
                        steps |= Domain.Enums.ImageProcessingStep.AdaptiveContrast;
                    }
                }
                profile.EnabledSteps = steps;
            }
            // GetInt32 throws on a non-integer value, which ends parsing in the catch, and later
            // keys such as ScanDpi and BlankPageAction then keep their earlier values. Keys read
            // with TryGetDouble are instead skipped one at a time when malformed.
            if (root.TryGetProperty("BlankPageThreshold", out var bt))
            {
                profile.BlankPageThreshold = bt.GetInt32();
            }
            if (root.TryGetProperty("BlankPageDeleteThreshold", out var bdt) && bdt.TryGetDouble(out var bdtVal))
            {
                profile.BlankPageDeleteThreshold = bdtVal;
            }
            // A ScanDpi key in the JSON takes priority. Without it, a positive profile Resolution
            // is used; otherwise the value set when the profile was built stays.
            if (root.TryGetProperty("ScanDpi", out var dpi))
            {
                profile.ScanDpi = dpi.GetInt32();
            }
            else if (SelectedScanProfile.Resolution > 0)
            {
                profile.ScanDpi = SelectedScanProfile.Resolution;
            }
            if (root.TryGetProperty("OrientationMinConfidence", out var omc) && omc.TryGetDouble(out var omcVal))
            {
                profile.OrientationMinConfidence = omcVal;
            }

            if (root.TryGetProperty("DespeckleMaxAreaAt300Dpi", out var da))
            {
                profile.DespeckleMaxAreaAt300Dpi = da.GetInt32();
            }
            if (root.TryGetProperty("DespeckleMaxDimAt300Dpi", out var dm))
            {
                profile.DespeckleMaxDimAt300Dpi = dm.GetInt32();
            }
            if (root.TryGetProperty("HoleDiameterMmMin", out var hmin) && hmin.TryGetDouble(out var hminVal))
            {
                profile.HoleDiameterMmMin = hminVal;
            }
            if (root.TryGetProperty("HoleDiameterMmMax", out var hmax) && hmax.TryGetDouble(out var hmaxVal))
            {
                profile.HoleDiameterMmMax = hmaxVal;
            }
            if (root.TryGetProperty("HoleMarginMm", out var hma) && hma.TryGetDouble(out var hmaVal))
            {
                profile.HoleMarginMm = hmaVal;
            }

            // Read BlankPageAction directly from JSON to preserve user's choice (Annotate etc.)
            if (root.TryGetProperty("BlankPageAction", out var bpa) && bpa.ValueKind == JsonValueKind.Number)
            {
                // A numeric BlankPageAction is cast straight to the enum with no range check. When
                // the key is missing or not a number, the code uses the profile's string instead,
                // and any text other than Remove or Keep, including null, maps to Annotate.
                profile.BlankPageAction = (Domain.Enums.BlankPageAction)bpa.GetInt32();
            }
            else
            {
                // Fallback: mapping string action
                profile.BlankPageAction = SelectedScanProfile.BlankPageAction switch
                {
                    "Remove" => Domain.Enums.BlankPageAction.Remove,
                    "Keep" => Domain.Enums.BlankPageAction.Keep,
                    _ => Domain.Enums.BlankPageAction.Annotate
                };
            }

            // If auto blank page removal is active, override to Remove
            if (IsAutoBlankPageRemovalEnabled)
            {
                // This runs last, so the toggle overrides both the JSON number and the string
                // mapping. If parsing failed earlier this line is not reached, but the starting
                // value already reflects the toggle.
                profile.BlankPageAction = Domain.Enums.BlankPageAction.Remove;
            }
        }
        catch
        {
            // Ignore parsing errors
        }

        return profile;
    }

    /// <summary>
    /// Holds the batch counter that is passed to the low-disk watchdog after each page is
    /// registered.
    /// </summary>
    private readonly ScanProgressState _scanProgress = new();

    private sealed class ScanProgressState
    {
        public int CurrentBatchNumber { get; set; }
    }

    /// <summary>
    /// A null or empty path gives no thumbnail; otherwise the image comes from the
    /// ImageCacheConverter cache with a size argument of 120.
    /// </summary>
    private static System.Windows.Media.ImageSource? CreateThumbnail(string? path)
        => string.IsNullOrEmpty(path) ? null : RenreLin.Views.Pages.ImageCacheConverter.GetOrLoadImage(path, 120);

    /// <summary>
    /// Turns an image file into a stored page of the active document and returns its view model. It
    /// returns null when no project or batch is selected, or after showing a status message and an
    /// error dialog for any error other than cancellation, which is rethrown. A null targetDoc
    /// means the batch's active scan document is fetched or created. Width and height override the
    /// page only when positive, while dpi is always written.
    /// </summary>
    private async Task<PageViewModel?> ProcessAndRegisterPageAsync(
        string originalFilePath, 
        string originalFileName,
        RenreLin.Domain.Entities.Document? targetDoc = null, 
        bool selectPage = true,
        int width = 0, 
        int height = 0,
        int dpi = 300,
        CancellationToken ct = default,
        bool preserveOriginal = false)
    {
        try
        {
            if (SelectedProject == null || SelectedBatch == null)
                return null;

            ct.ThrowIfCancellationRequested();

            var activeDoc = targetDoc ?? await GetOrCreateActiveScanDocumentAsync(SelectedBatch, ct);
            var page = await CreatePageFromFileAsync(activeDoc, originalFilePath, ct);

            // Cancellation is checked after each awaited stage, so a cancelled import stops before
            // the next repository write or pipeline run.
            ct.ThrowIfCancellationRequested();

            // The color mode comes from the selected scan profile, not from the file, and is set
            // before either branch saves the page.
            page.ColorMode = ResolveToolColorMode();

            // Set basic dimensions and resolution overrides from scan source
            if (width > 0) page.Width = width;
            if (height > 0) page.Height = height;
            page.Dpi = dpi;

            string? thumbnailPath = null;

            // In preserve mode the pipeline and the document update are both skipped. Only the
            // page row is saved, and the original file serves as the thumbnail.
            if (preserveOriginal)
            {
                // [IDEA 4] Deep Archival Non-Destructive Mode: Re-use original image as thumbnail, skip blank removal
                thumbnailPath = page.OriginalFilePath;
                await _pageRepository.UpdateAsync(page, ct);
            }
            else
            {
                var storageRoot = ResolveActiveStoragePath();
                var pipelineService = _serviceProvider.GetRequiredService<ImageProcessingService>();
                var profile = GetProcessingProfileForSelectedScanProfile();

                // When the page size is unknown, the metadata falls back to 2480 by 3508, so the
                // pipeline always receives positive dimensions.
                var metadata = new PageMetadata
                {
                    ProjectCode = SelectedProject.Code,
                    DocumentCode = activeDoc.Code,
                    BatchCode = SelectedBatch.Code,
                    PageNumber = page.PageNumber,
                    ActualWidth = page.Width > 0 ? page.Width : 2480,
                    ActualHeight = page.Height > 0 ? page.Height : 3508
                };

                // The pipeline receives the page entity itself, and both the page and the document
                // are saved after it returns, so changes it makes to them are written by the two
                // updates below.
                var pipelineResult = await pipelineService.ProcessPageAsync(
                    page,
                    profile,
                    SelectedScanProfile,
                    metadata,
                    storageRoot,
                    ct);

                ct.ThrowIfCancellationRequested();

                // If the pipeline's thumbnail path is null, the original file is used when the
                // view model is built.
                thumbnailPath = pipelineResult.ThumbnailPath;

                // Persist and update state
                await _pageRepository.UpdateAsync(page, ct);
                await _documentRepository.UpdateAsync(activeDoc, ct);
                ct.ThrowIfCancellationRequested();
            }

            // The rename callback runs when the user gives the page a custom name. It saves with
            // CancellationToken.None, so no operation token can cancel the write, and it refreshes
            // the localized text on the UI thread.
            var pageVm = new PageViewModel(
                page, 
                CreateThumbnail(thumbnailPath ?? page.OriginalFilePath), 
                _serviceProvider.GetRequiredService<LocalizationService>(),
                () => PageNamingModes,
                async (p, newName) =>
                {
                    // A manual rename moves an AutoContent page to AutoSeq. The OCR-based naming
                    // here and in the OCR commands only acts on AutoContent pages, so it no longer
                    // overwrites the custom name.
                    if (p.Page.NamingMode == RenreLin.Domain.Enums.PageNamingMode.AutoContent)
                    {
                        p.Page.NamingMode = RenreLin.Domain.Enums.PageNamingMode.AutoSeq;
                    }

                    p.Page.CustomName = newName;
                    p.Page.UpdatedAt = DateTime.UtcNow;
                    p.NamingMode = p.Page.NamingMode;
                    await _pageRepository.UpdateAsync(p.Page, CancellationToken.None);
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        p.RefreshLocalizedText();
                    });
                });

            // [IDEA 7] Atomic Collection Update: Add to Pages on the UI thread synchronously to avoid cross-thread deferral loops
            if (System.Windows.Application.Current?.Dispatcher.CheckAccess() == true)
            {
                // Pages is bound to the UI, so the add runs directly when already on the
                // dispatcher thread and otherwise blocks on Dispatcher.Invoke. When there is no
                // Application.Current, the add is skipped.
                Pages.Add(pageVm);
            }
            else
            {
                System.Windows.Application.Current?.Dispatcher.Invoke(() =>
                {
                    Pages.Add(pageVm);
                });
            }

            // [IDEA 3 & 8] OCR queue consolidation and native jobId assignment
            if (IsAutoOcrEnabled && EnsureFeatureAllowed("OcrBasic"))
            {
                var ocrJobQueue = _serviceProvider.GetRequiredService<OcrJobQueueService>();
                var ocrService = _serviceProvider.GetRequiredService<OcrService>();
                var metadataService = _serviceProvider.GetRequiredService<MetadataService>();

                // The job id is used only in status messages here; recognition itself runs in the
                // Task.Run below rather than being taken from the queue in this method.
                var jobId = ocrJobQueue.Enqueue(OcrJobKind.PageOcr, pageVm.Id, 0);
                StatusText = $"Đã đưa trang {page.PageNumber} vào hàng đợi OCR tự động (Job #{jobId})...";

                // The OCR runs as fire-and-forget: this method returns without awaiting it, no
                // cancellation token reaches recognition, and failures show only through
                // StatusText. SelectedProject, SelectedBatch and the scan profile are read when
                // the task runs, so they reflect the selection at that moment.
                _ = Task.Run(async () => 
                {
                    try
                    {
                        var profile = GetOcrProfileForSelectedScanProfile();
                        var result = await ocrService.RecognizePageAsync(page, profile, SelectedProject.Code, activeDoc.Code);

                        AddToOcrCache(pageVm.Id, result);

                        // Update OcrStatus on the UI thread
                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        {
                            // The page status is copied onto the view model through the dispatcher
                            // because OcrStatus is a bound property and this code runs on a
                            // thread-pool thread.
                            pageVm.OcrStatus = page.OcrStatus;
                        });

                        if (result.Success)
                        {
                            // The owning document is found again in the batch's list by the page's
                            // DocumentId, and extraction is skipped if it is no longer there. The
                            // barcode list passed in is empty.
                            var bDocs = await _documentRepository.GetByBatchIdAsync(SelectedBatch!.Id);
                            var curDoc = bDocs.FirstOrDefault(d => d.Id == pageVm.DocumentId);
                            if (curDoc != null)
                            {
                                var barcodeResults = new List<RenreLin.Barcode.BarcodeResult>();
                                await metadataService.AutoExtractMetadataAsync(curDoc, barcodeResults, result.FullText, System.IO.Path.GetFileName(pageVm.OriginalFilePath));
                            }

                            // Auto naming based on OCR result
                            if (page.NamingMode == RenreLin.Domain.Enums.PageNamingMode.AutoContent)
                            {
                                await AutoNamePageFromOcrAndMetadataAsync(page, result.FullText);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure in recognition, caching, extraction or naming lands here.
                        // The page stays in Pages with whatever status it already had.
                        StatusText = $"Lỗi OCR tự động (Job #{jobId}): {ex.Message}";
                    }
                });
            }

            if (selectPage)
            {
                SelectedPage = pageVm;
            }

            UpdateStatistics();
            // Preserved pages and processed pages report different localized status keys.
            StatusText = preserveOriginal ? (RenreLin.Application.Services.LocalizationService.Instance["Scv.S221"]) : (RenreLin.Application.Services.LocalizationService.Instance["Scv.S193"]);
            // The watchdog is not awaited, so it runs while the page view model is returned.
            _ = LowDiskCircuitBreakerWatchdog.CheckAndGuardAsync(_serviceProvider, _scanProgress.CurrentBatchNumber);

            return pageVm;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown before the general catch so the caller sees it, rather than
            // a null result and an error dialog.
            throw;
        }
        catch (Exception ex)
        {
            StatusText = $"Lỗi nạp ảnh/xử lý trang OCR {originalFileName}: {ex.Message}";
            System.Windows.MessageBox.Show(
                $"Không thể nạp hoặc xử lý ảnh '{originalFileName}'. Lỗi: {ex.Message}",
                "Lỗi nhập ảnh",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
            return null;
        }
    }

    /// <summary>
    /// Keeps at most MaxOcrCacheSize results. _ocrCacheLruOrder lists page ids from oldest to
    /// newest write, and both collections change only under the lock on _ocrResultsCache, which the
    /// background auto-OCR task also takes through this method.
    /// </summary>
    private void AddToOcrCache(Guid pageId, OcrResult result)
    {
        lock (_ocrResultsCache)
        {
            // Overwriting an existing entry moves its id to the newest end and evicts nothing.
            if (_ocrResultsCache.ContainsKey(pageId))
            {
                _ocrResultsCache[pageId] = result;
                _ocrCacheLruOrder.Remove(pageId);
                _ocrCacheLruOrder.AddLast(pageId);
            }
            else
            {
                // A new entry first evicts from the oldest end until there is room. For example,
                // with a limit of 3 and order A, B, C, adding D removes A and leaves B, C, D. The
                // check on the list's Count stops the loop once the list is empty.
                while (_ocrResultsCache.Count >= MaxOcrCacheSize && _ocrCacheLruOrder.Count > 0)
                {
                    var oldest = _ocrCacheLruOrder.First!.Value;
                    _ocrCacheLruOrder.RemoveFirst();
                    _ocrResultsCache.Remove(oldest);
                }
                _ocrResultsCache[pageId] = result;
                _ocrCacheLruOrder.AddLast(pageId);
            }
        }
    }

    /// <summary>
    /// Reads do not move the id in the LRU order, so eviction follows the order of writes, not of
    /// last use.
    /// </summary>
    private bool TryGetFromOcrCache(Guid pageId, [NotNullWhen(true)] out OcrResult? result)
    {
        lock (_ocrResultsCache)
        {
            return _ocrResultsCache.TryGetValue(pageId, out result);
        }
    }

    /// <summary>
    /// Recognizes the selected page, or only the drawn ROI when a valid one is active, while
    /// holding _processingSemaphore, so it cannot overlap other work that holds the same semaphore.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanOcr))]
    private async Task OcrCurrentPageAsync()
    {
        if (!EnsureFeatureAllowed("OcrBasic")) return;
        if (SelectedPage == null || SelectedProject == null || SelectedBatch == null)
        {
            StatusText = (RenreLin.Application.Services.LocalizationService.Instance["Scv.S127"]);
            return;
        }

        IsOcrRunning = true;
        OcrProgressText = (RenreLin.Application.Services.LocalizationService.Instance["Scv.S170"]);
        StatusText = RenreLin.Application.Services.LocalizationService.Instance.Format("ScvI.T021", SelectedPage.PageNumber);

        using var localSingleOcrCts = new CancellationTokenSource();
        // The linked source built by CreateLinkedOperationCts supplies the token for every wait
        // and call below, and both sources are disposed when the method returns.
        using var localSingleOcrCtsLinked = CreateLinkedOperationCts(localSingleOcrCts);
        var singleCt = localSingleOcrCtsLinked.Token;

        try
        {
            // If the token is cancelled during this wait, the semaphore is never acquired and the
            // outer catch handles it without a Release. Once the semaphore is acquired, the inner
            // finally always releases it.
            await _processingSemaphore.WaitAsync(singleCt);

            try
            {
                singleCt.ThrowIfCancellationRequested();
                if (_appSettingsService != null)
                {
                    // The stored threshold is refreshed before GetOcrProfileForSelectedScanProfile
                    // runs, because that method copies _globalOcrConfidenceThreshold into the
                    // profile.
                    var thresholdStr = await _appSettingsService.GetValueAsync("OcrConfidenceThreshold", singleCt);
                    // Any number format is accepted, using the invariant culture, and the value is
                    // rounded: "72.6" becomes 73. "0", a negative value or text that does not
                    // parse keeps the current threshold.
                    if (double.TryParse(thresholdStr, NumberStyles.Any, CultureInfo.InvariantCulture, out var tInt) && tInt > 0)
                    {
                        _globalOcrConfidenceThreshold = (int)Math.Round(tInt);
                    }
                }

                var ocrProfile = GetOcrProfileForSelectedScanProfile();

                // Fetch Document
                var batchDocs = await _documentRepository.GetByBatchIdAsync(SelectedBatch.Id, singleCt);
                var doc = batchDocs.FirstOrDefault(d => d.Id == SelectedPage.DocumentId);

                // Determine dynamic page dimensions
                var pageWidth = SelectedPage.Width > 0 ? SelectedPage.Width : 10000;
                // An unknown page size becomes 10000, so almost any drawn ROI counts as a partial
                // region in the check below.
                var pageHeight = SelectedPage.Height > 0 ? SelectedPage.Height : 10000;

                // Clean up stale ROI guard: only OCR ROI if it's a valid actual zone (min 5 px and not whole screen)
                bool isRoiActiveValid = HasActiveRoi &&
                                         RoiWidth > 10 && RoiHeight > 10 &&
                                         (RoiX > 5 || RoiY > 5 || RoiWidth < pageWidth - 10 || RoiHeight < pageHeight - 10);

                // An ROI counts only if both sides exceed 10 px and it does not cover nearly the
                // whole page: X or Y must be above 5, or the width or height must fall more than
                // 10 px short of the page. For example, on a 2480 by 3508 page an ROI at 0,0 sized
                // 2475 by 3500 fails all four tests, so the whole page is recognized.
                if (isRoiActiveValid)
                {
                    // OCR trong phạm vi vùng vẽ chọn ROI
                    var roiResult = await _ocrService.RecognizeRegionAsync(
                        SelectedPage.Page,
                        RoiX,
                        RoiY,
                        RoiWidth,
                        RoiHeight,
                        ocrProfile,
                        singleCt);

                    IsOcrDrawerOpen = true;
                    SelectedRightPanelTab = 1;
                    SelectedDrawerTabIndex = 0;

                    ApplyOcrResultForDisplay(roiResult);
                    SelectedPageOcrConfidence = roiResult.MeanConfidence;
                    SelectedPageOcrDuration = $"{roiResult.Duration.TotalSeconds:F1}s";
                    SelectedPageOcrStatusText = roiResult.Success ? $"OCR vùng ({RoiWidth}×{RoiHeight} px)" : (RenreLin.Application.Services.LocalizationService.Instance["Scv.S100"]);
                    StatusText = roiResult.Success
                        ? $"OCR vùng chọn ROI ({RoiWidth}×{RoiHeight} px tại X:{RoiX}, Y:{RoiY}) trang {SelectedPage.PageNumber} hoàn thành! Độ tin cậy: {roiResult.MeanConfidence:F1}%"
                        : RenreLin.Application.Services.LocalizationService.Instance.Format("ScvI.T023", SelectedPage.PageNumber, roiResult.ErrorMessage);
                    // Region results are shown but not cached, and no metadata extraction, naming
                    // or page reload follows. The finally still releases the semaphore and resets
                    // the running state.
                    return;
                }

                OcrResult ocrResult;
                // Full-page OCR uses a new DI scope with its own repository and OcrService, and it
                // reloads the page there by id instead of using the bound entity. If the page is
                // missing, the code throws and ends in the general catch, which shows an error.
                using (var ocrScope = _scopeFactory.CreateScope())
                {
                    var pageRepo = ocrScope.ServiceProvider.GetRequiredService<Domain.Interfaces.IPageRepository>();
                    var scopedOcrService = ocrScope.ServiceProvider.GetRequiredService<OcrService>();

                    var scopedPage = await pageRepo.GetByIdAsync(SelectedPage.Id, singleCt);
                    if (scopedPage == null)
                    {
                        throw new InvalidOperationException($"Không tìm thấy trang {SelectedPage.Id} để OCR.");
                    }

                    ocrResult = await scopedOcrService.RecognizePageAsync(
                        scopedPage,
                        ocrProfile,
                        SelectedProject.Code,
                        doc?.Code ?? "",
                        singleCt);
                }

                // Only full-page results enter the cache, which ExtractMetadataForDocumentAsync
                // checks before reading stored text.
                AddToOcrCache(SelectedPage.Id, ocrResult);
                ApplyOcrResultForDisplay(ocrResult);
                SelectedPageOcrConfidence = ocrResult.MeanConfidence;
                SelectedPageOcrDuration = $"{ocrResult.Duration.TotalSeconds:F1}s";
                SelectedPageOcrStatusText = ocrResult.Success ? (RenreLin.Application.Services.LocalizationService.Instance["Scv.S048"]) : (RenreLin.Application.Services.LocalizationService.Instance["Scv.S100"]);

                StatusText = ocrResult.Success
                    ? RenreLin.Application.Services.LocalizationService.Instance.Format("ScvI.T022", SelectedPage.PageNumber, ocrResult.MeanConfidence)
                    : RenreLin.Application.Services.LocalizationService.Instance.Format("ScvI.T023", SelectedPage.PageNumber, ocrResult.ErrorMessage);

                // Auto-extract metadata từ PageOcr (khi OCR 1 trang đã xong)
                if (ocrResult.Success && doc != null)
                {
                    // Extraction errors other than cancellation are swallowed, so a metadata
                    // problem does not turn a successful OCR into an error message.
                    try
                    {
                        var barcodeResults = new List<RenreLin.Barcode.BarcodeResult>();
                        await _metadataService.AutoExtractMetadataAsync(doc, barcodeResults, ocrResult.FullText,
                            Path.GetFileName(SelectedPage.OriginalFilePath), singleCt);
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception)
                    {
                    }
                }

                // Auto naming based on OCR result
                if (ocrResult.Success && SelectedPage.NamingMode == RenreLin.Domain.Enums.PageNamingMode.AutoContent)
                {
                    // Naming acts on SelectedPage.Page, the bound entity, not on the scoped copy
                    // that was recognized.
                    await AutoNamePageFromOcrAndMetadataAsync(SelectedPage.Page, ocrResult.FullText, singleCt);
                }

                // Refresh pages display so PageViewModel has updated extracted values
                var selectedPageId = SelectedPage.Id;
                // Pages is rebuilt from the repository so the view models pick up extracted
                // values. The previous selection is restored by id, and it becomes null if that
                // page is gone.
                await LoadPagesAsync(SelectedBatch.Id);
                SelectedPage = Pages.FirstOrDefault(p => p.Id == selectedPageId);
            }
            catch (OperationCanceledException)
            {
                // On cancellation after the semaphore was acquired, the result display is cleared;
                // the finally below releases the semaphore and resets the state.
                StatusText = RenreLin.Application.Services.LocalizationService.Instance["Scv.S192"];
                ClearOcrResultDisplay();
                SelectedPageOcrStatusText = (RenreLin.Application.Services.LocalizationService.Instance["Scv.S191"]);
            }
            catch (Exception ex)
            {
                StatusText = RenreLin.Application.Services.LocalizationService.Instance.Format("ScvI.T024", ex.Message);
                ApplyOcrResultForDisplay(null, "OCR Error: " + ex.Message);
                SelectedPageOcrStatusText = (RenreLin.Application.Services.LocalizationService.Instance["Scv.S100"]);
            }
            finally
            {
                _processingSemaphore.Release();
                IsOcrRunning = false;
                OcrProgressText = string.Empty;
            }
        }
        catch (OperationCanceledException)
        {
            // Reached only when cancellation hits the semaphore wait. No Release is done here
            // because the semaphore was never acquired, so the running state is reset directly.
            StatusText = RenreLin.Application.Services.LocalizationService.Instance["Scv.S192"];
            ClearOcrResultDisplay();
            SelectedPageOcrStatusText = (RenreLin.Application.Services.LocalizationService.Instance["Scv.S191"]);
            IsOcrRunning = false;
            OcrProgressText = string.Empty;
        }
    }

    /// <summary>
    /// Recognizes, one after another under _processingSemaphore, every listed page whose status is
    /// None, Failed or Pending. Pages in any other status are left alone.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanOcr))]
    private async Task OcrAllPagesAsync()
    {
        if (!EnsureFeatureAllowed("OcrBasic")) return;
        if (SelectedProject == null || SelectedBatch == null || Pages.Count == 0)
        {
            StatusText = (RenreLin.Application.Services.LocalizationService.Instance["Scv.S056"]);
            return;
        }

        var pagesToOcr = Pages.Where(p => p.OcrStatus == OcrStatus.None || p.OcrStatus == OcrStatus.Failed || p.OcrStatus == OcrStatus.Pending).ToList();
        if (pagesToOcr.Count == 0)
        {
            StatusText = (RenreLin.Application.Services.LocalizationService.Instance["Scv.S113"]);
            return;
        }

        using var localOcrCts = new CancellationTokenSource();
        using var localOcrCtsLinked = CreateLinkedOperationCts(localOcrCts);
        var ct = localOcrCtsLinked.Token;

        IsOcrRunning = true;
        StatusText = RenreLin.Application.Services.LocalizationService.Instance.Format("ScvI.T025", pagesToOcr.Count);

        // This wait takes no token, so cancellation takes effect only once the loop starts. From
        // then on, ct is checked before each page and passed to recognition and extraction.
        await _processingSemaphore.WaitAsync();
        try
        {
            var ocrProfile = GetOcrProfileForSelectedScanProfile();

            // Fetch batch documents once to avoid N+1 loop DB lookups
            var docs = await _documentRepository.GetByBatchIdAsync(SelectedBatch.Id);

            // A page whose document is not found among the batch's documents is still recognized,
            // with an empty document code and no metadata extraction.
            for (int i = 0; i < pagesToOcr.Count; i++)
            {
                ct.ThrowIfCancellationRequested();

                var pageVm = pagesToOcr[i];
                OcrProgressText = $"OCR trang {i + 1}/{pagesToOcr.Count} (Trang {pageVm.PageNumber})...";
                StatusText = OcrProgressText;

                try
                {
                    var doc = docs.FirstOrDefault(d => d.Id == pageVm.DocumentId);

                    // Unlike the single-page command, this passes the bound page entity directly
                    // and does no auto naming or page reload.
                    var result = await _ocrService.RecognizePageAsync(pageVm.Page, ocrProfile, SelectedProject.Code, doc?.Code ?? "", ct);
                    AddToOcrCache(pageVm.Id, result);

                    // Metadata Extraction
                    if (result.Success && doc != null)
                    {
                        var barcodeResults = new List<RenreLin.Barcode.BarcodeResult>();
                        await _metadataService.AutoExtractMetadataAsync(doc, barcodeResults, result.FullText, Path.GetFileName(pageVm.OriginalFilePath), ct);
                    }

                    // The view-model status is copied from the entity only when recognition and
                    // extraction finish without throwing. A page that fails keeps its previous
                    // view-model status, and the loop moves on.
                    pageVm.OcrStatus = pageVm.Page.OcrStatus;
                }
                catch (OperationCanceledException)
                {
                    // Cancellation escapes the per-page catch and ends the whole run in the outer
                    // catch, so pages already finished keep their results.
                    throw;
                }
                catch (Exception)
                {
                    // Ignore individual page OCR errors
                }
            }

            // The reported count is the number of pages attempted, including any whose OCR failed
            // silently above.
            StatusText = RenreLin.Application.Services.LocalizationService.Instance.Format("ScvI.T026", pagesToOcr.Count);
            UpdateStatistics();
        }
        catch (OperationCanceledException)
        {
            StatusText = (RenreLin.Application.Services.LocalizationService.Instance["sc2.Y01"]);
        }
        catch (Exception ex)
        {
            StatusText = RenreLin.Application.Services.LocalizationService.Instance.Format("ScvI.T027", ex.Message);
        }
        finally
        {
            _processingSemaphore.Release();
            IsOcrRunning = false;
            OcrProgressText = string.Empty;
        }
    }

    /// <summary>
    /// Combines the text of all pages in a document, runs metadata extraction once on it, then
    /// renames AutoContent pages from their own text. A document with no pages is left untouched.
    /// </summary>
    private async Task ExtractMetadataForDocumentAsync(RenreLin.Domain.Entities.Document doc, CancellationToken ct = default)
    {
        // Fetch pages of document to compile full OCR text
        var pages = await _pageRepository.GetByDocumentIdAsync(doc.Id, ct: ct);
        if (pages.Count == 0) return;

        var fullTextBuilder = new StringBuilder();
        var pageTexts = new List<(RenreLin.Domain.Entities.Page Page, string Text)>(pages.Count);
        foreach (var page in pages)
        {
            ct.ThrowIfCancellationRequested();
            var text = string.Empty;
            
            // Check cache first
            if (TryGetFromOcrCache(page.Id, out var cachedResult) && cachedResult != null)
            {
                // A cached result is used in preference to the stored text. A cache miss queries
                // _searchService, and a null answer becomes an empty string.
                text = cachedResult.FullText;
            }
            else
            {
                // Fetch from DB
                text = await _searchService.GetPageOcrTextAsync(page.Id, ct) ?? string.Empty;
            }

            // Every page is kept in pageTexts, even with empty text, so the naming pass below
            // still visits it. Only non-blank texts join fullText, each followed by a line break.
            pageTexts.Add((page, text));
            if (!string.IsNullOrWhiteSpace(text))
            {
                fullTextBuilder.AppendLine(text);
            }
        }

        var fullText = fullTextBuilder.ToString();
        // The file name passed to extraction is that of the first page, in the order the
        // repository returned the pages.
        var firstPageFileName = Path.GetFileName(pages[0].OriginalFilePath);

        // Extract metadata using MetadataExtractionService
        // OCR text is queried from DB via GetPageOcrTextAsync above.
        // Pre-scanned barcodes are not tracked in this view model, so barcodes list starts empty (OCR extraction will populate fields anyway).
        var barcodes = new List<RenreLin.Barcode.BarcodeResult>();
        // Extraction finishes for the whole document before the naming loop starts.
        await _metadataService.AutoExtractMetadataAsync(doc, barcodes, fullText, firstPageFileName, ct);

        // Auto-name pages based on extracted/fused metadata
        foreach (var (page, text) in pageTexts)
        {
            // Each AutoContent page is named from its own text, not the combined text; pages in
            // other naming modes keep their names.
            if (page.NamingMode == RenreLin.Domain.Enums.PageNamingMode.AutoContent)
            {
                ct.ThrowIfCancellationRequested();
                await AutoNamePageFromOcrAndMetadataAsync(page, text, ct);
            }
        }
    }

    [RelayCommand]
    private async Task ExtractMetadataAsync()
    {
        if (SelectedProject == null || SelectedBatch == null)
        {
            StatusText = (RenreLin.Application.Services.LocalizationService.Instance["Scv.S124"]);
            return;
        }

        StatusText = (RenreLin.Application.Services.LocalizationService.Instance["Scv.S166"]);

        try
        {
            // Documents are handled one at a time, with no cancellation token. An exception from
            // any document stops the loop and reports the error, and documents already processed
            // are not rolled back here.
            var docs = await _documentRepository.GetByBatchIdAsync(SelectedBatch.Id);
            if (docs.Count == 0)
            {
                StatusText = (RenreLin.Application.Services.LocalizationService.Instance["Scv.S057"]);
                return;
            }

            int extractedCount = 0;
            for (int i = 0; i < docs.Count; i++)
            {
                var doc = docs[i];
                StatusText = RenreLin.Application.Services.LocalizationService.Instance.Format("ScvI.T028", i + 1, docs.Count);
                await ExtractMetadataForDocumentAsync(doc);
                // The count reaches docs.Count unless an exception ends the loop, in which case
                // the success message is never shown.
                extractedCount++;
            }

            // The selected page id is saved before LoadPagesAsync replaces the view models, then
            // used to select the matching new one.
            var selectedPageId = SelectedPage?.Id;
            await LoadPagesAsync(SelectedBatch.Id);
            if (selectedPageId.HasValue)
            {
                SelectedPage = Pages.FirstOrDefault(p => p.Id == selectedPageId.Value);
            }

            StatusText = RenreLin.Application.Services.LocalizationService.Instance.Format("ScvI.T029", extractedCount);
        }
        catch (Exception ex)
        {
            StatusText = RenreLin.Application.Services.LocalizationService.Instance.Format("ScvI.T030", ex.Message);
        }
    }

    [RelayCommand]
    private Task RefreshScannersAsync()
    {
        // The previous device error is cleared before the refresh starts, so it does not stay on
        // screen while the list reloads.
        ClearScannerDeviceError();
        return RefreshScannersCoreAsync();
    }

    [RelayCommand]
    private void DismissScannerSetupHint()
    {
        IsScannerSetupHintDismissed = true;
    }

    [RelayCommand]
    private void OpenScannerGuide()
    {
        try
        {
            // The guide address comes from LocalizationService for a fixed docs path and is opened
            // with shell execution, which passes it to the system's default handler. Any failure
            // shows its message in the status bar.
            var url = RenreLin.Application.Services.LocalizationService.Instance.BuildDocsUrl("getting-started/cai-dat-may-quet");
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            StatusText = ex.Message;
        }
    }

    public async Task RefreshScannersOnHardwareChangeAsync()
    {
        // Xóa bộ nhớ cache của bộ phát hiện phần cứng
        ScannerHardwareDetector.InvalidateCache();

        // The detector cache is cleared even when the refresh itself is skipped because a scan is
        // running.
        if (IsScanning) return;

        if (IsRefreshingScanners)
        {
            // Queue the refresh request. Không chạy công việc nền cồng kềnh thêm lần nào.
            // Khi initial load hoặc refresh đang chạy xong, nó sẽ kiểm tra _pendingHardwareChangeRefresh và chạy tiếp bằng RefreshScannersOnHardwareChangeAsync.
            _pendingHardwareChangeRefresh = true;
            return;
        }

        // Chạy lần 1
        _pendingHardwareChangeRefresh = false;
        // The pending flag is cleared before each pass. A call that arrives while
        // IsRefreshingScanners is true only sets the flag, and the loop below reruns the refresh
        // until no request remains, so a burst of hardware events leads to a few passes instead of
        // one per event.
        await RefreshScannersCoreAsync();

        // Nếu đang có yêu cầu chạy lại đang chờ và không quét, chạy lại ngay lập tức
        while (_pendingHardwareChangeRefresh && !IsScanning)
        {
            _pendingHardwareChangeRefresh = false;
            await RefreshScannersCoreAsync();
        }

        // Nếu đã refresh xong mà phát hiện máy đang bị ẩn (thường là do bị WIA-TWAIN Bridge thay thế),
        // chúng ta kích hoạt quét lại ngay lập tức sau 650ms để cập nhật máy quét ẩn lên UI!
        if (!IsScanning)
        {
            // A second, delayed pass runs when no scanner ended up selected, or the selection is a
            // WIA-TWAIN bridge or a WIA device, provided no scan has started.
            if (SelectedScanner == null || ScannerService.IsWiaTwainBridge(SelectedScanner) || string.Equals(SelectedScanner.Interface, "WIA", StringComparison.OrdinalIgnoreCase))
            {
                // After the 650 ms delay, the retry is dropped if a scan or another refresh has
                // started in the meantime; each call makes at most one such retry.
                await Task.Delay(650);
                if (!IsScanning && !IsRefreshingScanners)
                {
                    // Xóa cache mới nhất vừa quét được và quét lại
                    RenreLin.License.ScannerHardwareDetector.InvalidateCache();
                    await RefreshScannersCoreAsync();
                }
            }
        }
    }
}
