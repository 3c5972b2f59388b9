/*
 * Drives the page layer stack of the scan workspace: for the selected page it keeps an
 * ObservableCollection of DocumentLayerViewModel in _pageLayersMap keyed by page id, starting with
 * a locked Background layer that shows PreviewImageSource and is created first, so it is the
 * bottom entry. Text, stamp, image, annotation and adjustment layers are inserted at index 0, the
 * top, after EnsureLayersInitializedForCurrentPage has pointed CurrentPageLayers at the selected
 * page's list. Layers set up here have PropertyChanged wired to OnLayerPropertyChanged, so any
 * layer change raises RequestUpdateLayersVisuals for the view to redraw. Drawer commands switch
 * between the layers and OCR panels, and ApplyEraseAsync hands erase strokes and rectangles to the
 * operation pipeline.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenreLin.Application.Services;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;
using RenreLin.Imaging.Processors;
using RenreLin.Persistence;
using RenreLin.Services;
using RenreLin.Signing;
using RenreLin.License;

namespace RenreLin.ViewModels;

public partial class ScanWorkspaceViewModel : ObservableObject
{
    /// <summary>
    /// Builds one "Erase" pipeline operation from the strokes and rectangles collected in erase
    /// mode and applies it through ApplyOperationOnScopeAsync, so it follows whatever page scope
    /// that method uses.
    /// </summary>
    public async Task ApplyEraseAsync(
        List<RenreLin.Imaging.Processors.EraseStroke> strokes,
        List<RenreLin.Imaging.Processors.EraseRect> rects,
        string mode)
    {
        // Erase mode is turned off and the stroke counter reset before any check, so the tool
        // exits even when nothing is applied because no page is selected or both lists are empty.
        IsEraseModeActive = false;
        EraseStrokesCount = 0;
        if (SelectedPage == null)
        {
            StatusText = RenreLin.Application.Services.LocalizationService.Instance["imagetools.S008"];
            return;
        }
        // Input counts as empty only when both lists are null or empty; a single stroke with no
        // rectangles is still applied.
        if ((strokes == null || strokes.Count == 0) && (rects == null || rects.Count == 0))
        {
            StatusText = RenreLin.Application.Services.LocalizationService.Instance["imagetools.S001"];
            return;
        }

        // A null list is swapped for an empty one, so the "Strokes" and "Rectangles" parameters
        // are always non-null lists while "Mode" passes through unchanged.
        var operation = new RenreLin.Imaging.PipelineOperation
        {
            Type = "Erase",
            Parameters = new Dictionary<string, object>
            {
                { "Mode", mode },
                { "Strokes", strokes ?? new List<RenreLin.Imaging.Processors.EraseStroke>() },
                { "Rectangles", rects ?? new List<RenreLin.Imaging.Processors.EraseRect>() }
            }
        };

        await ApplyOperationOnScopeAsync(operation);
        StatusText = RenreLin.Application.Services.LocalizationService.Instance.Format("It2I.T007", mode);
        // Asks WPF to re-query CanExecute on commands, since the erase state and page image
        // changed outside any command binding.
        System.Windows.Input.CommandManager.InvalidateRequerySuggested();
    }

    // Event to notify Code-Behind to update layer visuals on InkCanvas
    public event Action? RequestUpdateLayersVisuals;

    /// <summary>
    /// Lets callers outside the layer commands force the view to rebuild its layer visuals after
    /// changing layers themselves.
    /// </summary>
    public void NotifyLayerVisualsChanged()
    {
        RequestUpdateLayersVisuals?.Invoke();
    }

    /// <summary>
    /// Handler attached to each layer's PropertyChanged; it ignores which property changed and
    /// always asks for a full visual refresh.
    /// </summary>
    public void OnLayerPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        RequestUpdateLayersVisuals?.Invoke();
    }

    /// <summary>
    /// These are computed from the drawer flags and tab index and have no setter of their own, so
    /// every command that changes those inputs raises their change notifications by hand.
    /// </summary>
    public bool IsRightDrawerOpen => IsLayersDrawerOpen || IsOcrDrawerOpen;
    public bool IsLayersTabActive => IsRightDrawerOpen && SelectedRightPanelTab == 0;
    public bool IsOcrTabActive => IsRightDrawerOpen && SelectedRightPanelTab == 1;

    // Available stamp presets
    public IEnumerable<RenreLin.Services.LegalStampPresets.PresetStampInfo> AvailableStampPresets => RenreLin.Services.LegalStampPresets.AvailablePresets;

    [RelayCommand]
    private void ToggleLayersDrawer()
    {
        // The drawer closes only when it is open on the layers tab; when it is closed or open on
        // the OCR tab (index 1), the same command switches it to the layers tab instead.
        if (IsRightDrawerOpen && SelectedRightPanelTab == 0)
        {
            IsLayersDrawerOpen = false;
            IsOcrDrawerOpen = false;
            OnPropertyChanged(nameof(IsRightDrawerOpen));
            OnPropertyChanged(nameof(OcrDrawerGridLength));
            OnPropertyChanged(nameof(IsLayersTabActive));
            OnPropertyChanged(nameof(IsOcrTabActive));
            StatusText = RenreLin.Application.Services.LocalizationService.Instance.GetString("Layers.ClosedStatus");
        }
        else
        {
            IsLayersDrawerOpen = true;
            IsOcrDrawerOpen = false;
            SelectedRightPanelTab = 0;
            EnsureLayersInitializedForCurrentPage();
            OnPropertyChanged(nameof(IsRightDrawerOpen));
            OnPropertyChanged(nameof(OcrDrawerGridLength));
            OnPropertyChanged(nameof(IsLayersTabActive));
            OnPropertyChanged(nameof(IsOcrTabActive));
            StatusText = RenreLin.Application.Services.LocalizationService.Instance.GetString("Layers.OpenedStatus");
        }
    }

    [RelayCommand]
    private void OpenLayersDrawer()
    {
        IsLayersDrawerOpen = true;
        IsOcrDrawerOpen = false;
        SelectedRightPanelTab = 0;
        EnsureLayersInitializedForCurrentPage();
        OnPropertyChanged(nameof(IsRightDrawerOpen));
        OnPropertyChanged(nameof(OcrDrawerGridLength));
        OnPropertyChanged(nameof(IsLayersTabActive));
        OnPropertyChanged(nameof(IsOcrTabActive));
    }

    [RelayCommand]
    public void CloseLayersDrawer()
    {
        IsLayersDrawerOpen = false;
        IsOcrDrawerOpen = false;
        OnPropertyChanged(nameof(IsRightDrawerOpen));
        OnPropertyChanged(nameof(OcrDrawerGridLength));
        OnPropertyChanged(nameof(IsLayersTabActive));
        OnPropertyChanged(nameof(IsOcrTabActive));
        StatusText = RenreLin.Application.Services.LocalizationService.Instance.GetString("Layers.ClosedStatus");
    }

    [RelayCommand]
    private void SwitchRightPanelTab(object? param)
    {
        // The parameter may come as an int or as text such as "1" from a XAML CommandParameter;
        // "1" parses to 1, while null or non-numeric text falls back to tab 0.
        int tabIndex = 0;
        if (param is int intVal)
        {
            tabIndex = intVal;
        }
        else if (param != null && int.TryParse(param.ToString(), out int parsedVal))
        {
            tabIndex = parsedVal;
        }

        SelectedRightPanelTab = tabIndex;

        // Only indexes 0 and 1 change the drawer flags; any other index just sets
        // SelectedRightPanelTab and leaves both drawers as they were.
        if (tabIndex == 0)
        {
            IsLayersDrawerOpen = true;
            IsOcrDrawerOpen = false;
            EnsureLayersInitializedForCurrentPage();
        }
        else if (tabIndex == 1) // Dữ liệu OCR
        {
            IsOcrDrawerOpen = true;
            IsLayersDrawerOpen = false;
            // Load thiết lập danh mục metadata/fields
            if (MetadataTemplates.Count == 0 && SelectedBatch != null)
            {
                // Both loads are started without awaiting, so the tab switches at once and the
                // templates and fields fill in when the loads finish; each runs only when its
                // collection is still empty.
                _ = LoadMetadataTemplatesAsync();
            }
            if (SelectedDocument != null && MetadataFields.Count == 0)
            {
                _ = LoadMetadataForDocumentAsync(SelectedDocument, null);
            }
        }

        OnPropertyChanged(nameof(IsRightDrawerOpen));
        OnPropertyChanged(nameof(OcrDrawerGridLength));
        OnPropertyChanged(nameof(IsLayersTabActive));
        OnPropertyChanged(nameof(IsOcrTabActive));
    }

    /// <summary>
    /// Makes CurrentPageLayers the selected page's layer list, creating one with only a Background
    /// layer on first visit, and keeps the Background layer's image in step with
    /// PreviewImageSource.
    /// </summary>
    public void EnsureLayersInitializedForCurrentPage()
    {
        if (SelectedPage == null)
        {
            CurrentPageLayers = new ObservableCollection<DocumentLayerViewModel>();
            SelectedLayer = null;
            return;
        }

        Guid pageId = SelectedPage.Id;

        // 1. Giải phóng ImageSource của các trang không được chọn để tiết kiệm RAM/VRAM
        foreach (var kvp in _pageLayersMap)
        {
            // Background images of every other page are dropped to free memory; when the user
            // comes back to such a page, its null ImageSource differs from PreviewImageSource and
            // the else branch below restores it.
            if (kvp.Key != pageId)
            {
                var bgLayer = kvp.Value.FirstOrDefault(l => l.LayerType == LayerType.Background);
                if (bgLayer != null)
                {
                    bgLayer.ImageSource = null;
                    bgLayer.ThumbnailSource = null;
                }
            }
        }

        // A missing entry and an empty list are treated alike, so a page whose layers were all
        // cleared gets a fresh Background layer.
        if (!_pageLayersMap.TryGetValue(pageId, out var layers) || layers.Count == 0)
        {
            layers = new ObservableCollection<DocumentLayerViewModel>();

            // Create Background Layer spanning the whole page
            var backgroundLayer = new DocumentLayerViewModel
            {
                Name = "Background",
                LayerType = LayerType.Background,
                IsVisible = true,
                Opacity = 1.0,
                BlendMode = LayerBlendMode.Normal,
                IsLocked = true,
                IsPositionLocked = true,
                X = 0,
                Y = 0,
                Width = SelectedPage.Width > 0 ? SelectedPage.Width : 1600.0,
                Height = SelectedPage.Height > 0 ? SelectedPage.Height : 2300.0,
                ImageSource = PreviewImageSource,
                ThumbnailSource = PreviewImageSource
            };

            layers.Add(backgroundLayer);
            // The Background size falls back to 1600 by 2300 when the page reports a width or
            // height of zero or less.
            _pageLayersMap[pageId] = layers;
        }
        else
        {
            // Refresh background layer image if reference changed (e.g. after IT2I re-render)
            var bgLayer = layers.FirstOrDefault(l => l.LayerType == LayerType.Background);
            // Only a changed reference triggers the update, so revisiting a page with the same
            // preview causes no property change on the Background layer.
            if (bgLayer != null && bgLayer.ImageSource != PreviewImageSource)
            {
                bgLayer.ImageSource = PreviewImageSource;
                bgLayer.ThumbnailSource = PreviewImageSource;
            }
        }

        // Removing the handler before adding it keeps each layer subscribed once, even though this
        // method runs on every drawer open and every layer add.
        foreach (var l in layers)
        {
            l.PropertyChanged -= OnLayerPropertyChanged;
            l.PropertyChanged += OnLayerPropertyChanged;
        }

        CurrentPageLayers = layers;

        // Ensure SelectedLayer is set to the first non-background layer if exists, otherwise background
        if (SelectedLayer == null || !layers.Contains(SelectedLayer))
        {
            // A selection from another page is replaced by the topmost non-Background layer, or by
            // Background when it is the only layer.
            SelectedLayer = layers.FirstOrDefault(l => l.LayerType != LayerType.Background) ?? layers.FirstOrDefault();
        }

        // Initial visual sync
        RequestUpdateLayersVisuals?.Invoke();
    }

    /// <summary>
    /// Handlers are detached and image references dropped before the map is cleared, so cached
    /// layers stop triggering redraws and no longer hold their bitmaps.
    /// </summary>
    public void ClearLayersCache()
    {
        foreach (var kvp in _pageLayersMap)
        {
            foreach (var l in kvp.Value)
            {
                l.PropertyChanged -= OnLayerPropertyChanged;
                l.ImageSource = null;
                l.ThumbnailSource = null;
            }
        }
        _pageLayersMap.Clear();
        CurrentPageLayers = new ObservableCollection<DocumentLayerViewModel>();
        SelectedLayer = null;
    }

    [RelayCommand]
    private void SelectLayer(DocumentLayerViewModel? layer)
    {
        // Every layer in the current list has IsSelected reset, so at most one is marked; a layer
        // not in the list is still set as SelectedLayer and marked.
        if (layer == null) return;
        foreach (var l in CurrentPageLayers)
        {
            l.IsSelected = (l == layer);
        }
        SelectedLayer = layer;
        layer.IsSelected = true; // Just in case
    }

    [RelayCommand]
    private void AddTextLayer(string? presetText = null)
    {
        // Called first so CurrentPageLayers belongs to the selected page before the new layer is
        // inserted.
        EnsureLayersInitializedForCurrentPage();
        string placeholder = RenreLin.Application.Services.LocalizationService.Instance.GetString("Layers.PresetCopy");
        string txt = string.IsNullOrWhiteSpace(presetText) ? placeholder : presetText;

        // The layer's Width and Height come from the rendered bitmap's pixel size, so longer text
        // gives a wider layer.
        var bitmap = RenreLin.Services.LegalStampPresets.GenerateTextBitmap(txt, "Be Vietnam Pro", 32, "#FFE53935", true, false, true, 16);

        string badgeText = RenreLin.Application.Services.LocalizationService.Instance.GetString("Layers.BadgeText");

        var textLayer = new DocumentLayerViewModel
        {
            Name = $"{badgeText}: {txt}",
            LayerType = LayerType.Text,
            Text = txt,
            FontFamilyName = "Be Vietnam Pro",
            FontSize = 32,
            TextColorHex = "#FFE53935",
            IsBold = true,
            HasBorder = true,
            BorderColorHex = "#FFE53935",
            BlendMode = LayerBlendMode.Normal,
            Opacity = 1.0,
            Width = bitmap.PixelWidth,
            Height = bitmap.PixelHeight,
            X = 80,
            Y = 80,
            ImageSource = bitmap,
            ThumbnailSource = bitmap
        };

        textLayer.PropertyChanged += OnLayerPropertyChanged;
        // Index 0 is the top of the stack, so the new layer is drawn above every existing layer
        // and the Background stays last.
        CurrentPageLayers.Insert(0, textLayer);
        SelectLayer(textLayer);

        // Make sure viewport points to layers
        IsLayersDrawerOpen = true;
        IsOcrDrawerOpen = false;
        SelectedRightPanelTab = 0;
        OnPropertyChanged(nameof(IsRightDrawerOpen));
        OnPropertyChanged(nameof(OcrDrawerGridLength));

        NotifyLayerVisualsChanged();
        StatusText = RenreLin.Application.Services.LocalizationService.Instance.Format("Layers.AddedTextStatus", txt);
    }

    [RelayCommand]
    private void AddStampPreset(string presetKey)
    {
        EnsureLayersInitializedForCurrentPage();

        // The stamp is rendered at the requested 360 by 140 size, and the layer takes the bitmap's
        // actual pixel size.
        var bitmap = RenreLin.Services.LegalStampPresets.GenerateStampBitmap(presetKey, 360, 140);
        // An unknown preset key still gets a layer, with the key itself shown as its display name.
        string displayName = RenreLin.Services.LegalStampPresets.AvailablePresets.FirstOrDefault(p => p.Key == presetKey)?.DisplayName ?? presetKey;

        string badgeStamp = RenreLin.Application.Services.LocalizationService.Instance.GetString("Layers.BadgeStamp");

        var stampLayer = new DocumentLayerViewModel
        {
            Name = $"{badgeStamp}: {displayName}",
            LayerType = LayerType.Stamp,
            StampPresetName = presetKey,
            BlendMode = LayerBlendMode.Multiply,
            Opacity = 0.95,
            Width = bitmap.PixelWidth,
            Height = bitmap.PixelHeight,
            X = 120,
            Y = 120,
            ImageSource = bitmap,
            ThumbnailSource = bitmap
        };

        stampLayer.PropertyChanged += OnLayerPropertyChanged;
        CurrentPageLayers.Insert(0, stampLayer);
        SelectLayer(stampLayer);

        IsLayersDrawerOpen = true;
        IsOcrDrawerOpen = false;
        SelectedRightPanelTab = 0;
        OnPropertyChanged(nameof(IsRightDrawerOpen));
        OnPropertyChanged(nameof(OcrDrawerGridLength));

        NotifyLayerVisualsChanged();
        StatusText = RenreLin.Application.Services.LocalizationService.Instance.Format("Layers.InsertedStampStatus", displayName);
    }

    [RelayCommand]
    private void AddCustomImageLayer(string? filePath = null)
    {
        EnsureLayersInitializedForCurrentPage();

        string? path = filePath;
        // A null or empty path opens a file dialog; cancelling it returns without changes, as does
        // a path that no longer exists.
        if (string.IsNullOrEmpty(path))
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = RenreLin.Application.Services.LocalizationService.Instance.GetString("Layers.SelectImageDialogTitle"),
                Filter = RenreLin.Application.Services.LocalizationService.Instance.GetString("Layers.ImageFileFilter")
            };

            if (dlg.ShowDialog() != true)
            {
                return;
            }

            path = dlg.FileName;
        }

        if (!File.Exists(path))
        {
            return;
        }

        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // new Uri needs an absolute path; a relative path throws here and ends in the catch,
            // which reports the message in StatusText.
            bitmap.UriSource = new Uri(path);
            // OnLoad reads the whole file at EndInit, so the file is not kept open, and Freeze
            // makes the bitmap immutable and usable across threads.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.EndInit();
            bitmap.Freeze();

            string fileName = Path.GetFileNameWithoutExtension(path);
            // PNG files are drawn with Normal blending, while other formats use Multiply, where
            // white pixels leave the content below unchanged.
            bool isPng = path.EndsWith(".png", StringComparison.OrdinalIgnoreCase);

            string badgeImage = RenreLin.Application.Services.LocalizationService.Instance.GetString("Layers.BadgeImage");

            // Width and Height are capped at 600 and 400 one axis at a time, so a 1200 by 300
            // image becomes a 600 by 300 layer and its proportions can change.
            var imgLayer = new DocumentLayerViewModel
            {
                Name = $"{badgeImage}: {fileName}",
                LayerType = LayerType.Image,
                ImagePath = path,
                ImageSource = bitmap,
                ThumbnailSource = bitmap,
                BlendMode = isPng ? LayerBlendMode.Normal : LayerBlendMode.Multiply,
                Opacity = 1.0,
                Width = Math.Min(bitmap.PixelWidth, 600),
                Height = Math.Min(bitmap.PixelHeight, 400),
                X = 100,
                Y = 100
            };

            imgLayer.PropertyChanged += OnLayerPropertyChanged;
            CurrentPageLayers.Insert(0, imgLayer);
            SelectLayer(imgLayer);

            IsLayersDrawerOpen = true;
            IsOcrDrawerOpen = false;
            SelectedRightPanelTab = 0;
            OnPropertyChanged(nameof(IsRightDrawerOpen));
            OnPropertyChanged(nameof(OcrDrawerGridLength));

            NotifyLayerVisualsChanged();
            StatusText = RenreLin.Application.Services.LocalizationService.Instance.Format("Layers.InsertedImageStatus", fileName);
        }
        catch (Exception ex)
        {
            StatusText = RenreLin.Application.Services.LocalizationService.Instance.Format("Layers.ErrorLoadingImage", ex.Message);
        }
    }

    [RelayCommand]
    private void AddAnnotationLayer(string annotationType)
    {
        EnsureLayersInitializedForCurrentPage();

        // Unknown annotation types fall through to the pen name and red color, while
        // AnnotationType keeps the raw string given.
        string type = annotationType switch
        {
            "Highlighter" => RenreLin.Application.Services.LocalizationService.Instance.GetString("Layers.HighlighterTool"),
            "Redaction" => RenreLin.Application.Services.LocalizationService.Instance.GetString("Layers.RedactionTool"),
            _ => RenreLin.Application.Services.LocalizationService.Instance.GetString("Layers.PenTool")
        };

        string colorHex = annotationType switch
        {
            "Highlighter" => "#60FFEB3B",
            "Redaction" => "#FF000000",
            _ => "#FFE53935"
        };

        var annLayer = new DocumentLayerViewModel
        {
            Name = type,
            LayerType = LayerType.Annotation,
            AnnotationType = annotationType,
            AnnotationColorHex = colorHex,
            BlendMode = annotationType == "Highlighter" ? LayerBlendMode.Multiply : LayerBlendMode.Normal,
            Opacity = annotationType == "Highlighter" ? 0.7 : 1.0,
            Width = 300,
            Height = 100,
            X = 150,
            Y = 150
        };

        annLayer.PropertyChanged += OnLayerPropertyChanged;
        CurrentPageLayers.Insert(0, annLayer);
        SelectLayer(annLayer);

        IsLayersDrawerOpen = true;
        IsOcrDrawerOpen = false;
        SelectedRightPanelTab = 0;
        OnPropertyChanged(nameof(IsRightDrawerOpen));
        OnPropertyChanged(nameof(OcrDrawerGridLength));

        NotifyLayerVisualsChanged();
        StatusText = RenreLin.Application.Services.LocalizationService.Instance.Format("Layers.AddedAnnotationStatus", type);
    }

    [RelayCommand]
    private void AddAdjustmentLayer(string adjustmentType)
    {
        EnsureLayersInitializedForCurrentPage();

        // Parsing ignores case, and an unknown name falls back to Grayscale; Enum.TryParse also
        // accepts numeric text, so a number with no named value gets the generic filter name from
        // the switch below.
        if (!Enum.TryParse<LayerAdjustmentType>(adjustmentType, true, out var adjType))
        {
            adjType = LayerAdjustmentType.Grayscale;
        }

        string name = adjType switch
        {
            LayerAdjustmentType.Grayscale => RenreLin.Application.Services.LocalizationService.Instance.GetString("Layers.AdjustmentGrayscale"),
            LayerAdjustmentType.Invert => RenreLin.Application.Services.LocalizationService.Instance.GetString("Layers.AdjustmentInvert"),
            LayerAdjustmentType.HighContrast => RenreLin.Application.Services.LocalizationService.Instance.GetString("Layers.AdjustmentHighContrast"),
            LayerAdjustmentType.Binarize => RenreLin.Application.Services.LocalizationService.Instance.GetString("Layers.AdjustmentBinarize"),
            _ => RenreLin.Application.Services.LocalizationService.Instance.GetString("Layers.AdjustmentFilter")
        };

        // Adjustment layers span the whole page from 0,0 with position locked, using the same 1600
        // by 2300 fallback as the Background layer.
        var adjLayer = new DocumentLayerViewModel
        {
            Name = name,
            LayerType = LayerType.Adjustment,
            AdjustmentType = adjType,
            BlendMode = LayerBlendMode.Normal,
            Opacity = 1.0,
            Width = SelectedPage?.Width > 0 ? SelectedPage.Width : 1600.0,
            Height = SelectedPage?.Height > 0 ? SelectedPage.Height : 2300.0,
            X = 0,
            Y = 0,
            IsPositionLocked = true
        };

        adjLayer.PropertyChanged += OnLayerPropertyChanged;
        CurrentPageLayers.Insert(0, adjLayer);
        SelectLayer(adjLayer);

        IsLayersDrawerOpen = true;
        IsOcrDrawerOpen = false;
        SelectedRightPanelTab = 0;
        OnPropertyChanged(nameof(IsRightDrawerOpen));
        OnPropertyChanged(nameof(OcrDrawerGridLength));

        NotifyLayerVisualsChanged();
        StatusText = RenreLin.Application.Services.LocalizationService.Instance.Format("Layers.AddedAdjustmentStatus", name);
    }

    [RelayCommand]
    private void DuplicateLayer()
    {
        // The Background layer cannot be cloned; the same message is shown when nothing is
        // selected.
        if (SelectedLayer == null || SelectedLayer.LayerType == LayerType.Background)
        {
            StatusText = RenreLin.Application.Services.LocalizationService.Instance.GetString("Layers.CannotCloneBackground");
            return;
        }
        var clone = SelectedLayer.Clone($"{SelectedLayer.Name} (Copy)");
        clone.PropertyChanged += OnLayerPropertyChanged;

        // The clone goes at the original's index, which pushes the original down one, so the copy
        // sits directly above it and becomes the selection.
        int idx = CurrentPageLayers.IndexOf(SelectedLayer);
        if (idx >= 0)
            CurrentPageLayers.Insert(idx, clone);
        else
            CurrentPageLayers.Insert(0, clone);

        SelectLayer(clone);
        NotifyLayerVisualsChanged();
        StatusText = RenreLin.Application.Services.LocalizationService.Instance.Format("Layers.ClonedLayerStatus", clone.Name);
    }

    [RelayCommand]
    private void DeleteLayer()
    {
        if (SelectedLayer == null)
        {
            return;
        }
        if (SelectedLayer.LayerType == LayerType.Background)
        {
            StatusText = RenreLin.Application.Services.LocalizationService.Instance.GetString("Layers.CannotDeleteBackground");
            return;
        }

        string name = SelectedLayer.Name;
        // The handler is detached before removal so the deleted layer no longer triggers redraws.
        SelectedLayer.PropertyChanged -= OnLayerPropertyChanged;
        int index = CurrentPageLayers.IndexOf(SelectedLayer);
        CurrentPageLayers.Remove(SelectedLayer);

        if (CurrentPageLayers.Count > 0)
        {
            // Selection moves to the layer that took the removed slot, clamped to the end:
            // deleting index 2 of four layers leaves three, and index 2 is selected.
            int nextIdx = Math.Min(index, CurrentPageLayers.Count - 1);
            SelectLayer(CurrentPageLayers[nextIdx]);
        }
        else
        {
            SelectedLayer = null;
        }

        NotifyLayerVisualsChanged();
        StatusText = RenreLin.Application.Services.LocalizationService.Instance.Format("Layers.DeletedLayerStatus", name);
    }

    [RelayCommand]
    private void MoveLayerUp()
    {
        if (SelectedLayer == null || SelectedLayer.LayerType == LayerType.Background) return;
        int idx = CurrentPageLayers.IndexOf(SelectedLayer);
        if (idx > 0)
        {
            CurrentPageLayers.Move(idx, idx - 1);
            NotifyLayerVisualsChanged();
            StatusText = RenreLin.Application.Services.LocalizationService.Instance.Format("Layers.MovedUpStatus", SelectedLayer.Name);
        }
    }

    [RelayCommand]
    private void MoveLayerDown()
    {
        if (SelectedLayer == null) return;
        if (SelectedLayer.LayerType == LayerType.Background) return;
        int idx = CurrentPageLayers.IndexOf(SelectedLayer);
        // The Background layer is assumed to be last, so a layer may move down only when it is
        // above the last non-Background slot: with four layers, only index 0 or 1 can move down.
        if (idx >= 0 && idx < CurrentPageLayers.Count - 2) // -1 for background, -1 for bounds
        {
            CurrentPageLayers.Move(idx, idx + 1);
            NotifyLayerVisualsChanged();
            StatusText = RenreLin.Application.Services.LocalizationService.Instance.Format("Layers.MovedDownStatus", SelectedLayer.Name);
        }
    }

    [RelayCommand]
    private void BringLayerToFront()
    {
        if (SelectedLayer == null || SelectedLayer.LayerType == LayerType.Background) return;
        int idx = CurrentPageLayers.IndexOf(SelectedLayer);
        if (idx > 0)
        {
            CurrentPageLayers.Move(idx, 0);
            NotifyLayerVisualsChanged();
            StatusText = RenreLin.Application.Services.LocalizationService.Instance.Format("Layers.BroughtToFrontStatus", SelectedLayer.Name);
        }
    }

    [RelayCommand]
    private void SendLayerToBack()
    {
        if (SelectedLayer == null || SelectedLayer.LayerType == LayerType.Background) return;
        int idx = CurrentPageLayers.IndexOf(SelectedLayer);
        // Count minus 2 is the slot just above Background; with four layers, a layer at index 0
        // moves to index 2, and Math.Max keeps the target at 0 when the list is shorter.
        int maxLayerIdx = Math.Max(0, CurrentPageLayers.Count - 2); // index before Background
        if (idx >= 0 && idx < maxLayerIdx)
        {
            CurrentPageLayers.Move(idx, maxLayerIdx);
            NotifyLayerVisualsChanged();
            StatusText = RenreLin.Application.Services.LocalizationService.Instance.Format("Layers.SentToBackStatus", SelectedLayer.Name);
        }
    }

    [RelayCommand]
    private void ToggleLayerVisibility(DocumentLayerViewModel? layer = null)
    {
        // A layer passed as the parameter, such as from a row button in the list, takes priority
        // over the current selection.
        var target = layer ?? SelectedLayer;
        if (target != null)
        {
            target.IsVisible = !target.IsVisible;
            NotifyLayerVisualsChanged();
            StatusText = target.IsVisible
                ? RenreLin.Application.Services.LocalizationService.Instance.Format("Layers.LayerShownStatus", target.Name)
                : RenreLin.Application.Services.LocalizationService.Instance.Format("Layers.LayerHiddenStatus", target.Name);
        }
    }

    [RelayCommand]
    private void ToggleLayerLock(DocumentLayerViewModel? layer = null)
    {
        var target = layer ?? SelectedLayer;
        if (target != null)
        {
            target.IsLocked = !target.IsLocked;
            NotifyLayerVisualsChanged();
            StatusText = target.IsLocked
                ? RenreLin.Application.Services.LocalizationService.Instance.Format("Layers.LayerLockedStatus", target.Name)
                : RenreLin.Application.Services.LocalizationService.Instance.Format("Layers.LayerUnlockedStatus", target.Name);
        }
    }

    [RelayCommand]
    private void MergeLayerDown()
    {
        // A Background or missing selection cannot be merged down, since nothing lies below it.
        if (SelectedLayer == null || SelectedLayer.LayerType == LayerType.Background)
        {
            StatusText = RenreLin.Application.Services.LocalizationService.Instance.GetString("Layers.SelectLayerAboveBgToMerge");
            return;
        }
        int idx = CurrentPageLayers.IndexOf(SelectedLayer);
        if (idx >= 0 && idx < CurrentPageLayers.Count - 1)
        {
            var bottomLayer = CurrentPageLayers[idx + 1];
            // When the layer below is Background, flattening is started; otherwise the selected
            // layer is removed, its name appended to the layer below, and that layer becomes the
            // selection.
            if (bottomLayer.LayerType == LayerType.Background)
            {
                // Merge with background = flatten
                FlattenLayersAsync();
            }
            else
            {
                CurrentPageLayers.RemoveAt(idx);
                bottomLayer.Name = bottomLayer.Name + " + " + SelectedLayer.Name;
                SelectLayer(bottomLayer);
                NotifyLayerVisualsChanged();
                StatusText = RenreLin.Application.Services.LocalizationService.Instance.Format("Layers.MergedLayerStatus", bottomLayer.Name);
            }
        }
    }
}
