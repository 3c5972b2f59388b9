/*
 * Flattens a page's visible layers into overlay PNGs and pipeline steps, persists those steps on
 * the page, re-renders the page through the pipeline, and replaces the layer stack with one locked
 * background layer. If the re-render fails, the saved steps are reverted and the new overlay files
 * are deleted. After a successful flatten, overlay files no longer referenced by the current steps
 * or by the page's undo and redo snapshots are removed. The rest of the code opens and closes the
 * right-hand OCR drawer, loads metadata templates, and runs OCR page by page over the selected
 * document under a cancellable token, caching each successful result.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Processing;
using RenreLin.Application.Services;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Interfaces;
using RenreLin.Imaging;
using RenreLin.License;
using RenreLin.Scanner.Abstractions;

using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace RenreLin.ViewModels;

public partial class ScanWorkspaceViewModel : ObservableObject
{
    [RelayCommand]
    private async Task FlattenLayersAsync()
    {
        // All three selections are needed. The page supplies the layers, the project or scan
        // profile supplies the storage root, and the batch code picks the processed folder.
        if (SelectedPage == null || SelectedProject == null || SelectedBatch == null)
            return;

        Guid pageId = SelectedPage.Id;
        var targetPage = SelectedPage;
        string? originalPath = SelectedPage.ProcessedFilePath;

        if (string.IsNullOrEmpty(originalPath) || !File.Exists(originalPath))
        {
            StatusText = LocalizationService.Instance.GetString("Layers.CannotFindOriginalImageToFlatten");
            return;
        }

        // A count of zero or one means at most a background layer, so there is nothing to
        // composite.
        if (CurrentPageLayers.Count <= 1)
        {
            StatusText = LocalizationService.Instance.GetString("Layers.OnlyBackgroundNoNeedToFlatten");
            return;
        }

        StatusText = LocalizationService.Instance.GetString("Layers.FlatteningStatus");

        // The undo snapshot is pushed before any validation inside the try. Every later early
        // return therefore leaves an undo entry that matches the current steps.
        try
        {
            // Snapshot for undo before any work
            PushUndoState(pageId, SelectedPage.ProcessingStepsJson);

            // Fall back to the image file's dimensions if not yet stored
            int pageWidth = SelectedPage.Width;
            // Stored dimensions of zero or less mean unknown. The image header is read instead,
            // and the layer canvases are sized from whichever values end up positive.
            int pageHeight = SelectedPage.Height;
            if (pageWidth <= 0 || pageHeight <= 0)
            {
                try
                {
                    var info = SixLabors.ImageSharp.Image.Identify(originalPath);
                    if (info != null) { pageWidth = info.Width; pageHeight = info.Height; }
                }
                catch { /* best effort */ }
            }
            if (pageWidth <= 0 || pageHeight <= 0)
            {
                StatusText = LocalizationService.Instance.GetString("Layers.CannotFindOriginalImageToFlatten");
                return;
            }

            // The scan profile's folder is used only when it is set and exists on disk; otherwise
            // the project's folder is the root.
            var storagePath = !string.IsNullOrEmpty(SelectedScanProfile?.StoragePath) && Directory.Exists(SelectedScanProfile.StoragePath)
                ? SelectedScanProfile.StoragePath
                : SelectedProject.StoragePath;
            var batchCode = SelectedBatch.Code;

            string processedDir = _storageService.GetProcessedPath(storagePath, batchCode);
            Directory.CreateDirectory(processedDir);

            // The base name comes from the original file, not the processed one. Overlay names and
            // the cleanup pattern both depend on it, so the two must stay consistent.
            string pageBaseName = Path.GetFileNameWithoutExtension(SelectedPage.OriginalFilePath);

            // Render every visible layer into a stable "<page>_layer_<ticks>_<n>.png" so the
            // persisted processing steps reference real files that subsequent steps can reuse.
            // CPU-bound work (PNG encode + ImageSharp decode/resize/composite for every visible
            // layer) is offloaded so the UI thread stays responsive while a multi-layer flatten runs.
            var visibleLayers = CurrentPageLayers
                .Where(l => l.IsVisible)
                .Reverse()
                .ToList();

            // The visible layers are reversed before this call because BuildLayerOperations
            // expects bottom-up order, and the order of the returned steps is the compositing
            // order. The work runs on a pool thread, so nothing inside it may touch UI-bound
            // state.
            var layerOps = await Task.Run(() => BuildLayerOperations(visibleLayers, processedDir, pageBaseName, pageWidth, pageHeight));

            // An empty list means every visible layer was a background or had neither a bitmap nor
            // the adjustment type.
            if (layerOps.Count == 0)
            {
                StatusText = LocalizationService.Instance.GetString("Layers.OnlyBackgroundNoNeedToFlatten");
                return; // Undo was pushed but no change; acceptable no-op
            }

            // Persist steps FIRST so ReprocessPageAndRefreshUIAsync replays them (including the layer overlays)
            // Append the new layer steps to whatever steps already exist.
            var previousStepsJson = targetPage.ProcessingStepsJson;
            // The new layer steps are appended after the existing steps, so replay applies all
            // earlier processing first and composites the overlays on top.
            var existingSteps = PipelineStepPolicy.ReadSteps(previousStepsJson);
            existingSteps.AddRange(layerOps);

            targetPage.ProcessingStepsJson = System.Text.Json.JsonSerializer.Serialize(existingSteps);
            targetPage.Page.ProcessingStepsJson = targetPage.ProcessingStepsJson;
            // The view model copy and the entity are kept identical before saving, because the
            // reprocess replays what is on the page entity.
            await _pageRepository.UpdateAsync(targetPage.Page);

            // Re-render the page through the pipeline
            bool success = await ReprocessPageAndRefreshUIAsync(targetPage);
            // On failure the previous JSON is restored in both places and saved again, so the
            // stored pipeline never points at overlays that are about to be deleted.
            if (!success)
            {
                // Revert persisted steps so a subsequent save won't write a broken pipeline
                targetPage.ProcessingStepsJson = previousStepsJson;
                targetPage.Page.ProcessingStepsJson = previousStepsJson;
                await _pageRepository.UpdateAsync(targetPage.Page);

                // Discard the overlay PNGs we just rendered, since the step they belong to was rolled back
                DeleteLayerOverlayFiles(layerOps);

                // The generic failure text is passed as the message argument because no exception
                // is available here.
                StatusText = LocalizationService.Instance.Format("Layers.FlattenErrorStatus", LocalizationService.Instance["lyrs.S001"]);
                return;
            }

            // Garbage-collect layer overlays that are no longer referenced by the persisted pipeline,
            // the undo stack, or the redo stack. Keeps the page folder from accumulating PNGs forever.
            CleanupUnusedLayerOverlays(pageId, processedDir, pageBaseName);
            // If the user moved to another page while the awaits ran, only the cached layer
            // collection for the flattened page is dropped. The current page's layers are left
            // untouched.
            if (SelectedPage?.Id != pageId) { _pageLayersMap.Remove(pageId); return; }

            // The collection is cleared in place, not replaced, so bindings to CurrentPageLayers
            // keep working.
            CurrentPageLayers.Clear();

            // Use the refreshed preview, or load the rendered file directly
            var flattenedSource = PreviewImageSource
                ?? Views.Pages.ImageCacheConverter.LoadBitmapDirect(SelectedPage.ProcessedFilePath, 0);

            // The new background covers the full page at the origin and is locked in both content
            // and position, so it matches the pixels the pipeline just produced.
            var bgLayer = new DocumentLayerViewModel
            {
                Name = "Background (Flattened)",
                LayerType = LayerType.Background,
                IsVisible = true,
                Opacity = 1.0,
                BlendMode = LayerBlendMode.Normal,
                IsLocked = true,
                IsPositionLocked = true,
                X = 0,
                Y = 0,
                Width = pageWidth,
                Height = pageHeight,
                ImageSource = flattenedSource,
                ThumbnailSource = flattenedSource
            };
            CurrentPageLayers.Add(bgLayer);

            // Reset selection so the properties panel does not hold stale pixel values
            // referring to the previous layer layout.
            SelectLayer(bgLayer);

            // The map stores the same collection instance that the view is bound to.
            _pageLayersMap[pageId] = CurrentPageLayers;

            NotifyLayerVisualsChanged();
            StatusText = LocalizationService.Instance.GetString("Layers.FlattenSuccessStatus");
        }
        catch (Exception ex)
        {
            StatusText = LocalizationService.Instance.Format("Layers.FlattenErrorStatus", ex.Message);
        }
    }

    /// <summary>
    /// Render each visible layer (bottom-up order is expected) to a stable overlay PNG inside the
    /// page folder and describe how the final composite should be rebuilt from the processed file.
    /// </summary>
    /// <returns>One <see cref="PipelineOperation"/> per composited layer in replay order.</returns>
    private static List<PipelineOperation> BuildLayerOperations(
        List<DocumentLayerViewModel> visibleLayers,
        string processedDir,
        string pageBaseName,
        int pageWidth,
        int pageHeight)
    {
        // layerIndex counts every visible layer, including skipped ones. File suffixes can
        // therefore have gaps: a background at index 1 means the first overlay ends in _2.
        var operations = new List<PipelineOperation>();
        int layerIndex = 0;

        foreach (var layer in visibleLayers)
        {
            layerIndex++;
            if (layer.LayerType == LayerType.Background)
            {
                // The processed background IS the layers' base — never composited again,
                // otherwise a second flatten would double-draw it on top of itself
                continue;
            }

            // Bitmap-backed layers take this branch whatever their LayerType. Only layers without
            // a bitmap can become adjustment steps.
            if (layer.ImageSource is BitmapSource bmp)
            {
                // Ticks are read per layer, and the index is added to keep names unique even if
                // two layers get the same tick value. The name must begin with pageBaseName +
                // "_layer_" to match the cleanup pattern.
                string layerOverlayPath = Path.Combine(
                    processedDir,
                    $"{pageBaseName}_layer_{DateTime.UtcNow.Ticks}_{layerIndex}.png");

                // Each overlay is a transparent canvas the size of the page. Pipeline replay can
                // then draw it at the origin, with the layer's position already baked in.
                using var layerCanvas = new SixLabors.ImageSharp.Image<SixLabors.ImageSharp.PixelFormats.Rgba32>(pageWidth, pageHeight);

                byte[] pngBytes;
                // The WPF bitmap is encoded to PNG in memory so that ImageSharp can decode it. PNG
                // keeps the alpha channel through the conversion.
                using (var ms = new MemoryStream())
                {
                    var encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(bmp));
                    encoder.Save(ms);
                    pngBytes = ms.ToArray();
                }

                using (var ms = new MemoryStream(pngBytes))
                using (var layerImg = SixLabors.ImageSharp.Image.Load<SixLabors.ImageSharp.PixelFormats.Rgba32>(ms))
                {
                    // Angles within half a degree of zero are treated as unrotated, which avoids
                    // resampling the image for an invisible change.
                    if (Math.Abs(layer.RotationAngle) > 0.5)
                    {
                        layerImg.Mutate(ctx => ctx.Rotate((float)layer.RotationAngle));
                    }

                    // Rotation runs before resizing, so the rotated bounds are scaled to the
                    // layer's box. Each side is rounded and clamped to at least 10 pixels; a width
                    // of 4.6 becomes 5 and then 10.
                    int targetW = Math.Max(10, (int)Math.Round(layer.Width));
                    int targetH = Math.Max(10, (int)Math.Round(layer.Height));

                    layerImg.Mutate(ctx => ctx.Resize(targetW, targetH));

                    // Positions are rounded to whole pixels, for example X = 12.6 draws at 13. Any
                    // part of the layer outside the canvas is cut off.
                    int posX = (int)Math.Round(layer.X);
                    int posY = (int)Math.Round(layer.Y);

                    // SrcOver at full blend percentage draws the layer unchanged. The layer's own
                    // opacity and blend mode are not applied here; they are stored on the step for
                    // replay.
                    layerCanvas.Mutate(ctx => ctx.DrawImage(
                        layerImg,
                        new SixLabors.ImageSharp.Point(posX, posY),
                        new SixLabors.ImageSharp.GraphicsOptions { BlendPercentage = 1.0f, AlphaCompositionMode = SixLabors.ImageSharp.PixelFormats.PixelAlphaCompositionMode.SrcOver }));
                }

                // The PNG is written before the step is added. A step therefore always refers to a
                // file that exists at the time it is returned.
                layerCanvas.SaveAsPng(layerOverlayPath);

                operations.Add(new PipelineOperation
                {
                    Type = "LayerComposite",
                    Parameters = new Dictionary<string, object>
                    {
                        { "OverlayPath", layerOverlayPath },
                        { "BlendMode", layer.BlendMode.ToString() },
                        { "Opacity", layer.Opacity }
                    }
                });
            }
            else if (layer.LayerType == LayerType.Adjustment)
            {
                // Adjustment layers produce no file, only the adjustment mode, which the pipeline
                // applies during replay.
                operations.Add(new PipelineOperation
                {
                    Type = "LayerAdjust",
                    Parameters = new Dictionary<string, object> { { "Mode", layer.AdjustmentType.ToString() } }
                });
            }
        }

        return operations;
    }

    /// <summary>
    /// Delete overlay PNGs that are no longer referenced by the persisted pipeline, the undo stack,
    /// or the redo stack of the given page. Other pages in the project remain untouched.
    /// </summary>
    private void CleanupUnusedLayerOverlays(Guid pageId, string processedDir, string pageBaseName)
    {
        // The outer catch means a failure while collecting references or listing files deletes
        // nothing more and never reaches the flatten status.
        try
        {
            if (!Directory.Exists(processedDir))
                return;

            var referenced = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // References are compared by file name only and ignoring case, so a file counts as
            // kept if any snapshot names it, whatever directory that snapshot recorded.
            CollectReferencedOverlayFiles(SelectedPage?.ProcessingStepsJson, referenced);

            if (_pageUndoStacks.TryGetValue(pageId, out var undoStack))
            {
                foreach (var snapshot in undoStack)
                    CollectReferencedOverlayFiles(snapshot, referenced);
            }

            if (_pageRedoStacks.TryGetValue(pageId, out var redoStack))
            {
                foreach (var snapshot in redoStack)
                    CollectReferencedOverlayFiles(snapshot, referenced);
            }

            // The pattern limits deletion to this page's overlays in the folder. Files of other
            // pages with other base names never match.
            foreach (var file in Directory.EnumerateFiles(processedDir, pageBaseName + "_layer_*.png"))
            {
                if (referenced.Contains(Path.GetFileName(file)))
                    continue;

                try
                {
                    File.Delete(file);
                }
                catch
                {
                    // best effort — locked files are retried by the next cleanup pass
                }
            }
        }
        catch (Exception)
        {
            // best effort cleanup must never fail the flatten operation
        }
    }

    /// <summary>
    /// Null, empty or whitespace JSON adds nothing. A snapshot that fails to deserialize
    /// contributes no names, and the caller still processes its remaining snapshots.
    /// </summary>
    private static void CollectReferencedOverlayFiles(string? stepsJson, HashSet<string> referenced)
    {
        if (string.IsNullOrWhiteSpace(stepsJson))
            return;

        try
        {
            var ops = System.Text.Json.JsonSerializer.Deserialize<List<PipelineOperation>>(stepsJson) ?? new List<PipelineOperation>();
            foreach (var op in ops)
            {
                if (op.Parameters.TryGetValue("OverlayPath", out var value) && value != null)
                {
                    // ToString yields the path text for either a string set in code or a JSON
                    // string element from deserialization.
                    var name = value.ToString();
                    if (!string.IsNullOrWhiteSpace(name))
                        referenced.Add(Path.GetFileName(name));
                }
            }
        }
        catch
        {
            // unreadable snapshot — keep going with the steps we could parse
        }
    }

    /// <summary>
    /// Used only to roll back a failed flatten. Each path is checked and deleted independently, so
    /// one locked file does not stop the rest.
    /// </summary>
    private static void DeleteLayerOverlayFiles(IEnumerable<PipelineOperation> ops)
    {
        foreach (var op in ops)
        {
            if (op.Parameters.TryGetValue("OverlayPath", out var value) && value != null)
            {
                try
                {
                    var path = value.ToString();
                    if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                        File.Delete(path);
                }
                catch
                {
                    // best effort
                }
            }
        }
    }

    // Dynamic GridLength for OCR drawer width binding
    public GridLength OcrDrawerGridLength
    {
        // A closed drawer reports zero width. The stored width is kept, so reopening restores it.
        get => IsRightDrawerOpen ? new GridLength(OcrDrawerWidth) : new GridLength(0);
        set
        {
            // Star or auto lengths and widths under 280 are ignored. A splitter dragged to 250
            // leaves the stored width unchanged.
            if (value.IsAbsolute && value.Value >= 280)
                OcrDrawerWidth = value.Value;
        }
    }

    [RelayCommand]
    private void ToggleOcrDrawer()
    {
        // Tab index 1 is the OCR tab. The command closes the drawer only when it is open on that
        // tab; from any other state it opens the drawer on OCR.
        if (IsRightDrawerOpen && SelectedRightPanelTab == 1)
        {
            IsOcrDrawerOpen = false;
            IsLayersDrawerOpen = false;
            // The computed properties are raised by hand because they derive from the drawer flags
            // and the tab index.
            OnPropertyChanged(nameof(IsRightDrawerOpen));
            OnPropertyChanged(nameof(OcrDrawerGridLength));
            OnPropertyChanged(nameof(IsLayersTabActive));
            OnPropertyChanged(nameof(IsOcrTabActive));
            StatusText = LocalizationService.Instance["ocrproc.S023"];
        }
        else
        {
            IsOcrDrawerOpen = true;
            IsLayersDrawerOpen = false;
            SelectedRightPanelTab = 1;
            OnPropertyChanged(nameof(IsRightDrawerOpen));
            OnPropertyChanged(nameof(OcrDrawerGridLength));
            OnPropertyChanged(nameof(IsLayersTabActive));
            OnPropertyChanged(nameof(IsOcrTabActive));
            StatusText = LocalizationService.Instance["ocrproc.S022"];
            
            // Auto-load templates
            if (MetadataTemplates.Count == 0 && SelectedBatch != null)
            {
                // Fire-and-forget loads are used so the drawer opens right away.
                // LoadMetadataTemplatesAsync also reloads the document's metadata, so the two
                // loads may overlap.
                _ = LoadMetadataTemplatesAsync();
            }
            
            // Auto-populate document metadata if missing fields
            if (SelectedDocument != null && MetadataFields.Count == 0)
            {
                _ = LoadMetadataForDocumentAsync(SelectedDocument);
            }
        }
    }

    [RelayCommand]
    private void OpenOcrDrawer(int? tabIndex = null)
    {
        // Unlike the toggle, this always opens the drawer and sets the inner tab only when a value
        // is passed.
        IsOcrDrawerOpen = true;
        IsLayersDrawerOpen = false;
        SelectedRightPanelTab = 1;
        if (tabIndex.HasValue)
        {
            SelectedDrawerTabIndex = tabIndex.Value;
        }
        OnPropertyChanged(nameof(IsRightDrawerOpen));
        OnPropertyChanged(nameof(OcrDrawerGridLength));
        OnPropertyChanged(nameof(IsLayersTabActive));
        OnPropertyChanged(nameof(IsOcrTabActive));
    }

    [RelayCommand]
    public void CloseOcrDrawer()
    {
        IsOcrDrawerOpen = false;
        IsLayersDrawerOpen = false;
        OnPropertyChanged(nameof(IsRightDrawerOpen));
        OnPropertyChanged(nameof(OcrDrawerGridLength));
        OnPropertyChanged(nameof(IsLayersTabActive));
        OnPropertyChanged(nameof(IsOcrTabActive));
        StatusText = LocalizationService.Instance["ocrproc.S023"];
    }

    /// <summary>
    /// The summary is computed from the error count on every read, so it changes only when a change
    /// notification for this property is raised.
    /// </summary>
    public string ValidationErrorsSummary => LocalizationService.Instance.Format("Processing.ValidationErrorsSummary", ValidationErrors.Count);

    public async Task LoadMetadataTemplatesAsync()
    {
        try
        {
            var templates = await _metadataService.GetAllTemplatesWithFieldsAsync();
            // The collection is replaced rather than filled, so bindings receive one property
            // change instead of one per template. Any failure leaves the previous templates in
            // place.
            MetadataTemplates = new ObservableCollection<MetadataTemplate>(templates);
            
            // Reload metadata for the selected document once templates are available
            if (SelectedDocument != null)
            {
                await LoadMetadataForDocumentAsync(SelectedDocument);
            }
        }
        catch (Exception)
        {
            // Ignore
        }
    }

    private async Task UpdateDocumentTypeInDbAsync(RenreLin.Domain.Entities.Document doc)
    {
        try
        {
            // A fresh scope is created for each call, so the repository and whatever it resolves
            // are disposed when the update finishes.
            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<IDocumentRepository>();
            await db.UpdateAsync(doc);
        }
        catch (Exception)
        {
            // Ignore non-blocking update failure
        }
    }

    [RelayCommand(CanExecute = nameof(CanOcr))]
    private async Task OcrSelectedDocumentAsync()
    {
        // Either OCR feature is enough. The lock reason shown always comes from the basic feature.
        if (!_licenseManager.IsFeatureAllowed("OcrBasic") && !_licenseManager.IsFeatureAllowed("OcrPaddle"))
        {
            StatusText = _licenseManager.GetFeatureLockReason("OcrBasic");
            System.Windows.MessageBox.Show(StatusText, LocalizationService.Instance["ocrproc.S005"], System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        if (SelectedDocument == null || SelectedProject == null)
        {
            StatusText = LocalizationService.Instance["ocrproc.S013"];
            return;
        }

        // Pages come from the document tree node, not from the database. A document missing from
        // Documents, or one with no pages, stops here.
        var node = Documents.FirstOrDefault(n => n.Document.Id == SelectedDocument.Id);
        if (node == null || node.Pages.Count == 0)
        {
            StatusText = LocalizationService.Instance["ocrproc.S010"];
            return;
        }

        IsOcrRunning = true;
        OcrProgressText = $"0/{node.Pages.Count}";
        StatusText = LocalizationService.Instance.Format("ocrpI.T001", SelectedDocument.Title, node.Pages.Count);

        // The local source is linked with another source through CreateLinkedOperationCts, and the
        // loop observes only the combined token. Both sources are disposed when the method exits.
        using var localDocOcrCts = new CancellationTokenSource();
        using var linkedDocOcrCts = CreateLinkedOperationCts(localDocOcrCts);
        var ct = linkedDocOcrCts.Token;

        try
        {
            var profile = GetOcrProfileForSelectedScanProfile();
            
            int successCount = 0;
            for (int i = 0; i < node.Pages.Count; i++)
            {
                // Cancellation is checked before each page, so a request stops the loop at the
                // next page boundary and skips the summary and the extraction.
                ct.ThrowIfCancellationRequested();

                var pageVm = node.Pages[i];
                OcrProgressText = $"{i + 1}/{node.Pages.Count}";
                StatusText = LocalizationService.Instance.Format("ocrpI.T002", pageVm.PageNumber, i + 1, node.Pages.Count);

                // Pages are recognised one at a time, in node order. A failed page is marked
                // Failed and the loop goes on, so the summary counts successes out of the total,
                // for example 3/5.
                var ocrResult = await _ocrService.RecognizePageAsync(pageVm.Page, profile, SelectedProject.Code, SelectedDocument.Code, ct);

                if (ocrResult.Success)
                {
                    AddToOcrCache(pageVm.Id, ocrResult);

                    pageVm.OcrStatus = RenreLin.Domain.Enums.OcrStatus.Completed;
                    successCount++;
                }
                else
                {
                    pageVm.OcrStatus = RenreLin.Domain.Enums.OcrStatus.Failed;
                }
            }

            StatusText = LocalizationService.Instance.Format("ocrpI.T003", successCount, node.Pages.Count);

            // Ensure the currently selected page gets its overlay automatically
            if (SelectedPage != null && TryGetFromOcrCache(SelectedPage.Id, out var selectedResult))
            {
                // Only a cached success is shown, so if the selected page failed OCR its overlay
                // and statistics are left as they were.
                ApplyOcrResultForDisplay(selectedResult);
                SelectedPageOcrConfidence = selectedResult.MeanConfidence;
                SelectedPageOcrDuration = $"{selectedResult.Duration.TotalSeconds:F1}s";
                SelectedPageOcrStatusText = LocalizationService.Instance["ocrproc.S004"];
            }

            // Trigger document metadata extraction if the document has a type
            if (!string.IsNullOrEmpty(SelectedDocument.DocumentType))
            {
                // Metadata extraction needs a document type and runs only after all pages have
                // been processed.
                ct.ThrowIfCancellationRequested();
                await AutoExtractMetadataAsync();
            }
        }
        catch (OperationCanceledException)
        {
            StatusText = LocalizationService.Instance["ocrproc.S019"];
        }
        catch (Exception ex)
        {
            StatusText = LocalizationService.Instance.Format("ocrpI.T004", ex.Message);
        }
        finally
        {
            // The running flag and the progress text are reset on success, cancellation and error
            // alike.
            IsOcrRunning = false;
            OcrProgressText = string.Empty;
        }
    }
}
