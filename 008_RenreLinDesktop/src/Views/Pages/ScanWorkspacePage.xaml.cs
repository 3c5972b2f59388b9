/*
 * Builds the scan workspace page and connects it to its view model, the main window and its own
 * controls. The constructor stores the injected services and subscribes to view-model requests
 * that show dialogs, toggle panels, play rotation animations or navigate. It also reacts to
 * property changes by scheduling overlay and ruler updates on the dispatcher. Loaded attaches the
 * view model to its shared events, registers the workspace with the main window and hooks window
 * key handling. Unloaded undoes these steps and stops scanning and folder watching. The fields
 * hold drag and tool state read and written by the page's input handlers, such as the erase and
 * selector handlers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows.Media.Imaging;
using RenreLin.Domain.Enums;
using RenreLin.Imaging.Processors;
using RenreLin.ViewModels;
using Wpf.Ui;

using Microsoft.Win32;

namespace RenreLin.Views.Pages
{
    public partial class ScanWorkspacePage : Page
    {
        private Point _scrollStartOffset;
        private Point _scrollStartPoint;
        private Point _dragStartPoint;
        private Point _thumbnailDragStartPoint;
        private bool _isDraggingThumbnail = false;

        // Document Tree Splitter Saved State
        private GridLength _savedDocTreeWidth = new GridLength(280);
        /// <summary>
        /// These hold the collapse state and the size limits to restore when the document tree
        /// panel is shown again; the saved width starts at 280.
        /// </summary>
        private bool _isDocTreePanelCollapsed = false;
        private double _savedDocTreeMinWidth = 200d;
        private double _savedDocTreeMaxWidth = 600d;

        private ThumbnailInsertionAdorner? _currentInsertionAdorner;
        private bool _isThumbnailStripCollapsed = false;

        private readonly IContentDialogService _contentDialogService;
        private readonly INavigationService _navigationService;
        private MainWindowViewModel? _mainWindowViewModel;

        // ----- Smooth Animated Free Rotation State -----
        private bool _isRotateAnimationPlaying = false;
        private Action? _activeRotateCommit;
        private int _activeRotateVersion = 0;
        /// <summary>
        /// While either this flag or the playing flag above is set, ruler and guide refreshes are
        /// skipped. The playing flag also suppresses the page transition effect.
        /// </summary>
        private bool _isCommittingRotatePreview = false;
        /// <summary>
        /// Set while a ruler refresh is queued, so a burst of property changes produces one
        /// deferred update.
        /// </summary>
        private bool _rulersUpdateQueued = false;

        // ----- High-Performance Optimizations during Zoom & Transitions -----
        private Effect? _cachedPaperDropShadow;
        private DispatcherTimer? _restoreHighQualityTimer;

        // ----- Crop Interaction Tracking State -----
        private double _cropRelX = 0.075;
        /// <summary>
        /// The crop box is kept as fractions of the image. The defaults of 0.075 offset and 0.85
        /// size leave a 7.5% inset on every side (0.075 + 0.85 + 0.075 = 1).
        /// </summary>
        private double _cropRelY = 0.075;
        private double _cropRelW = 0.85;
        private double _cropRelH = 0.85;
        private CropDragHandle _activeCropHandle = CropDragHandle.None;
        private Point _cropDragStartPoint;
        private double _dragStartRelX;
        private double _dragStartRelY;
        private double _dragStartRelW;
        private double _dragStartRelH;

        // ----- Margin Drag State -----
        private string? _activeMarginDrag = null;
        private Point _marginDragStartPoint;
        private double _dragStartMarginVal = 0;

        // ----- Eraser State -----
        private Polyline? _currentStrokeLine;
        private EraseStroke? _currentStrokeData;
        private Point _rectStartPoint;
        private bool _isDrawingErase = false;
        /// <summary>
        /// These hold the pending erase data: strokes, rectangles, and every on-screen shape in
        /// drawing order. Undo pops from the visual list and uses the shape's type to choose which
        /// data list to pop, so all three must change together.
        /// </summary>
        private readonly List<EraseStroke> _activeEraseStrokes = new();
        private readonly List<EraseRect> _activeEraseRects = new();
        private readonly List<UIElement> _eraseVisualElements = new();

        // ----- Selector Interaction Tracking State -----
        private SelectorDragMode _activeSelectorDragMode = SelectorDragMode.None;
        private Point _selectorDragStartPoint;
        /// <summary>
        /// The ROI values captured when the selector is pressed, in page pixels.
        /// </summary>
        private int _startRoiX, _startRoiY, _startRoiW, _startRoiH;

        // ----- Layers Interaction Tracking State -----
        private LayerDragMode _activeLayerDragMode = LayerDragMode.None;
        private string _activeLayerResizeHandleTag = "";
        private Point _layerDragStartMouse;
        private double _layerOrigX, _layerOrigY, _layerOrigW, _layerOrigH, _layerOrigAngle;
        private Point _layerCenterPoint;

        /// <summary>
        /// Sets the view model as DataContext and wires everything once per page instance. The
        /// Loaded and Unloaded handlers below can run more than once over the page's life.
        /// </summary>
        public ScanWorkspacePage(ScanWorkspaceViewModel viewModel, IContentDialogService contentDialogService, INavigationService navigationService)
        {
            _contentDialogService = contentDialogService;
            _navigationService = navigationService;
            DataContext = viewModel;
            InitializeComponent();

            // The key handler is removed before being added, so repeated Loaded events never
            // attach it twice. Failures from loading projects or resuming folder watch are
            // swallowed, so the page still opens.
            Loaded += async (_, _) =>
            {
                viewModel.AttachToSingletonEvents();
                AttachToMainWindow();
                var window = Window.GetWindow(this);
                if (window != null)
                {
                    window.PreviewKeyDown -= ScanWorkspacePage_PreviewKeyDown;
                    window.PreviewKeyDown += ScanWorkspacePage_PreviewKeyDown;
                }
                DisableParentScrollViewer();
                try
                {
                    await viewModel.LoadProjectsAsync();
                    viewModel.ResumeFolderWatchIfEnabled();
                }
                catch (Exception) { }
            };

            // Mirrors Loaded: it unhooks window keys, hides the shortcut overlay, stops auto-scan
            // and folder watch, and releases the shared events and the main window link.
            Unloaded += (_, _) =>
            {
                var window = Window.GetWindow(this);
                if (window != null)
                {
                    window.PreviewKeyDown -= ScanWorkspacePage_PreviewKeyDown;
                }
                if (this.DataContext is ScanWorkspaceViewModel vm)
                {
                    vm.IsShortcutOverlayVisible = false;
                }
                viewModel.StopAutoScanForNavigationAway();
                viewModel.SuspendFolderWatchForNavigationAway();
                viewModel.DetachFromSingletonEvents();
                DetachFromMainWindow();
            };

            // Subscribe to modal dialog display requests
            viewModel.RequestShowPageDetailsDialog += ViewModel_RequestShowPageDetailsDialog;
            viewModel.RequestShowExportDialog += ViewModel_RequestShowExportDialog;
            viewModel.RequestShowRenameDocumentDialog += ViewModel_RequestShowRenameDocumentDialog;
            viewModel.RequestConfirmDeleteDocument += ViewModel_RequestConfirmDeleteDocument;
            viewModel.RequestShowMergeDuplexDialog += ViewModel_RequestShowMergeDuplexDialog;
            viewModel.RequestShowPageOrderPreview += ViewModel_RequestShowPageOrderPreview;
            viewModel.RequestShowPageOrderSettings += ViewModel_RequestShowPageOrderSettings;
            viewModel.RequestShowScanStatisticsDetails += ViewModel_RequestShowScanStatisticsDetails;
            viewModel.RequestToggleDocumentTreePanel += (_, _) => ToggleDocumentTreePanel_Click(this, new RoutedEventArgs());
            viewModel.RequestToggleThumbnailStrip += (_, _) => ToggleThumbnailStrip_Click(this, new RoutedEventArgs());
            viewModel.RequestOpenSeparationProfileManager += (_, _) => 
            {
                try
                {
                    _navigationService.Navigate(typeof(SeparationProfilesPage));
                }
                catch (Exception) { }
            };
            // Layer visuals are redrawn at Background priority, after pending layout and input
            // work.
            viewModel.RequestUpdateLayersVisuals += () =>
            {
                Dispatcher.InvokeAsync(UpdateLayersVisuals, DispatcherPriority.Background);
            };
            // Flushing runs synchronously, through Invoke when called off the UI thread, so the
            // animation has finished before the caller continues.
            viewModel.RequestFlushRotateAnimation += () =>
            {
                if (Dispatcher.CheckAccess())
                {
                    CompleteActiveRotateAnimation();
                }
                else
                {
                    Dispatcher.Invoke(CompleteActiveRotateAnimation);
                }
            };

            // Playing runs directly on the UI thread; otherwise it is queued at Send, the highest
            // dispatcher priority.
            viewModel.RequestPlayRotateAnimation += (deltaAngle, onCommitPreview) =>
            {
                if (Dispatcher.CheckAccess())
                {
                    PlayRotateAnimation(deltaAngle, onCommitPreview);
                }
                else
                {
                    Dispatcher.InvokeAsync(() => PlayRotateAnimation(deltaAngle, onCommitPreview), DispatcherPriority.Send);
                }
            };

            // Loaded priority defers the panel and scroll work until layout has run.
            viewModel.RequestEnsureDocumentTreeVisible += () => Dispatcher.InvokeAsync(() => EnsureDocumentTreeVisible(), DispatcherPriority.Loaded);
            viewModel.RequestEnsureThumbnailStripVisible += () => Dispatcher.InvokeAsync(() => 
            { 
                EnsureThumbnailStripVisible();
                if (viewModel.SelectedPage != null)
                    ThumbnailsListBox.ScrollIntoView(viewModel.SelectedPage);
            }, DispatcherPriority.Loaded);

            // Listen to zoom level changes to reset viewer scroll position back to top left
            viewModel.PropertyChanged += (s, e) =>
            {
                // The if-else chain below handles tool and panel reactions, and the separate check
                // after it schedules ruler refreshes, so one change can trigger both.
                if (e.PropertyName == nameof(viewModel.ZoomLevel))
                {
                    // Zooming back to 1.0 or below returns the viewer to its top-left.
                    if (viewModel.ZoomLevel <= 1.0)
                    {
                        // Reset scroll to top-left if zooming back to fit
                        ImageScrollViewer.ScrollToHome();
                    }
                }
                else if (e.PropertyName == nameof(viewModel.SelectedPage))
                {
                    // If navigating a spread, scroll back to top left for clean view
                    if (viewModel.DidSpreadChange)
                    {
                        if (ImageScrollViewer.HorizontalOffset > 0 || ImageScrollViewer.VerticalOffset > 0)
                            ImageScrollViewer.ScrollToHome();
                    }

                    if (viewModel.SelectedPage != null && !_isThumbnailStripCollapsed && ThumbnailStripBorder.Visibility == Visibility.Visible)
                    {
                        ThumbnailsListBox.ScrollIntoView(viewModel.SelectedPage);
                    }
                }
                else if (e.PropertyName == nameof(viewModel.IsScanning))
                {
                    // Both panels are shown when scanning starts. When it stops, the thumbnail
                    // strip is shown and scrolled to the selected page.
                    if (viewModel.IsScanning)
                    {
                        Dispatcher.InvokeAsync(() =>
                        {
                            EnsureDocumentTreeVisible();
                            EnsureThumbnailStripVisible();
                        }, DispatcherPriority.Loaded);
                    }
                    else
                    {
                        Dispatcher.InvokeAsync(() =>
                        {
                            EnsureThumbnailStripVisible();
                            if (viewModel.SelectedPage != null)
                                ThumbnailsListBox.ScrollIntoView(viewModel.SelectedPage);
                        }, DispatcherPriority.Loaded);
                    }
                }
                else if (e.PropertyName == nameof(viewModel.PreviewImageSource))
                {
                    // The page transition is skipped while a rotation animation plays.
                    if (viewModel.DidSpreadChange && !_isRotateAnimationPlaying)
                    {
                        PlayPageTransitionEffect();
                    }
                }
                else if (e.PropertyName == nameof(viewModel.IsCropModeActive))
                {
                    if (viewModel.IsCropModeActive)
                    {
                        // Initialize crop bounds upon activation
                        Dispatcher.InvokeAsync(() => InitCropBox(), DispatcherPriority.Loaded);
                    }
                }
                else if (e.PropertyName == nameof(viewModel.IsEraseModeActive))
                {
                    // Leaving erase mode discards the pending erase shapes and hides the brush
                    // cursor.
                    if (!viewModel.IsEraseModeActive)
                    {
                        EraseClearAll_Click(this, new RoutedEventArgs());
                        if (BrushCursorCircle != null) BrushCursorCircle.Visibility = Visibility.Collapsed;
                    }
                }
                else if (e.PropertyName == "ToolBrushSize" || e.PropertyName == "ToolEraseShape")
                {
                    // The brush cursor is refreshed at Background priority, and only while
                    // erasing.
                    if (viewModel.IsEraseModeActive)
                    {
                        Dispatcher.InvokeAsync(() => UpdateBrushCursorVisual(), DispatcherPriority.Background);
                    }
                }
                else if (e.PropertyName == nameof(viewModel.IsMarginGuidesVisible))
                {
                    if (MarginGuidesCanvas != null)
                    {
                        MarginGuidesCanvas.Visibility = viewModel.IsMarginGuidesVisible ? Visibility.Visible : Visibility.Collapsed;
                    }
                }
                else if (e.PropertyName == nameof(viewModel.IsSplitModeActive))
                {
                    if (viewModel.IsSplitModeActive)
                    {
                        Dispatcher.InvokeAsync(() => UpdateSplitVisuals(), DispatcherPriority.Loaded);
                    }
                }
                else if (e.PropertyName == nameof(viewModel.SplitDirectionIsVertical) || 
                         e.PropertyName == nameof(viewModel.SplitRatio))
                {
                    // A change of direction or ratio redraws the split overlay at once, without
                    // deferral.
                    if (viewModel.IsSplitModeActive)
                    {
                        UpdateSplitVisuals();
                    }
                }

                // Example: ZoomLevel then SelectedPage changing in one pass queue a single
                // callback, because the second change finds the queued flag already set. The flag
                // is cleared when the callback runs, before it redraws the rulers and any active
                // crop or split overlay.
                if (e.PropertyName == nameof(viewModel.ZoomLevel) ||
                    e.PropertyName == nameof(viewModel.SelectedPage) ||
                    e.PropertyName == nameof(viewModel.PreviewImageSource) ||
                    e.PropertyName == nameof(viewModel.CombinedPreviewRotation) ||
                    e.PropertyName == nameof(viewModel.EffectiveViewMode) ||
                    e.PropertyName == nameof(viewModel.PageViewWidth) ||
                    e.PropertyName == nameof(viewModel.PageViewHeight) ||
                    e.PropertyName == nameof(viewModel.PhysicalPageWidthCm) ||
                    e.PropertyName == nameof(viewModel.PhysicalPageHeightCm) ||
                    e.PropertyName == nameof(viewModel.MarginLeftCm) ||
                    e.PropertyName == nameof(viewModel.MarginRightCm) ||
                    e.PropertyName == nameof(viewModel.MarginTopCm) ||
                    e.PropertyName == nameof(viewModel.MarginBottomCm) ||
                    e.PropertyName == nameof(viewModel.IsMarginGuidesVisible) ||
                    e.PropertyName == nameof(viewModel.IsMarginSafeShadingVisible) ||
                    e.PropertyName == nameof(viewModel.IsRulerVisible) ||
                    e.PropertyName == nameof(viewModel.RulerUnit))
                {
                    // Update rulers/guides in a single deferred pass after the layout pass,
                    // and completely skip updating them if a rotation animation or rotation commit is actively playing.
                    if (!_isCommittingRotatePreview && !_isRotateAnimationPlaying && !_rulersUpdateQueued)
                    {
                        _rulersUpdateQueued = true;
                        Dispatcher.InvokeAsync(() =>
                        {
                            _rulersUpdateQueued = false;
                            UpdateRulersAndGuides();
                            if (viewModel.IsCropModeActive)
                            {
                                UpdateCropVisuals();
                            }
                            if (viewModel.IsSplitModeActive)
                            {
                                UpdateSplitVisuals();
                            }
                        }, DispatcherPriority.Loaded);
                    }
                }
            };

            // Connect rulers drag margins
            TopRuler.MarginsChanged += (start, end) =>
            {
                // The top ruler's two values become the left and right margins. Margin guides are
                // redrawn right away when the displayed image rectangle is known.
                if (DataContext is ScanWorkspaceViewModel vm)
                {
                    vm.MarginLeftCm = start;
                    vm.MarginRightCm = end;
                    
                    // Update inner margin guides on margin change
                    var displayedRect = GetImageDisplayedRect();
                    if (!displayedRect.IsEmpty) UpdateMarginGuidesVisuals(displayedRect);
                }
            };
            TopRuler.RulerDoubleClicked += () =>
            {
                // Double-clicking either ruler opens the margin flyout.
                if (DataContext is ScanWorkspaceViewModel vm)
                {
                    vm.IsMarginFlyoutOpen = true;
                }
            };
            LeftRuler.MarginsChanged += (start, end) =>
            {
                // The left ruler's two values become the top and bottom margins.
                if (DataContext is ScanWorkspaceViewModel vm)
                {
                    vm.MarginTopCm = start;
                    vm.MarginBottomCm = end;

                    // Update inner margin guides on margin change
                    var displayedRect = GetImageDisplayedRect();
                    if (!displayedRect.IsEmpty) UpdateMarginGuidesVisuals(displayedRect);
                }
            };
            LeftRuler.RulerDoubleClicked += () =>
            {
                if (DataContext is ScanWorkspaceViewModel vm)
                {
                    vm.IsMarginFlyoutOpen = true;
                }
            };

            // Connect scroll viewer changes
            ImageScrollViewer.ScrollChanged += (_, _) =>
            {
                // Rulers and the split overlay are positioned from the displayed image, so both
                // follow scrolling.
                UpdateRulersAndGuides();
                if (DataContext is ScanWorkspaceViewModel vm && vm.IsSplitModeActive)
                {
                    UpdateSplitVisuals();
                }
            };
            ImageScrollViewer.SizeChanged += (_, _) =>
            {
                // Keep viewport dimensions in sync with actual size for accurate fit logic.
                if (DataContext is ScanWorkspaceViewModel vm)
                {
                    // The view model receives the viewer's real size for its fit calculations.
                    vm.UpdateViewportDimensions(ImageScrollViewer.ActualWidth, ImageScrollViewer.ActualHeight);
                    if (vm.IsSplitModeActive)
                    {
                        UpdateSplitVisuals();
                    }
                }
                UpdateRulersAndGuides();
            };
            SplitCanvas.IsVisibleChanged += (s, e) =>
            {
                // Showing the split canvas schedules a redraw after layout, when its size is
                // known.
                if (SplitCanvas.Visibility == Visibility.Visible)
                {
                    Dispatcher.InvokeAsync(() => UpdateSplitVisuals(), DispatcherPriority.Loaded);
                }
            };
            SplitCanvas.SizeChanged += (s, e) =>
            {
                if (DataContext is ScanWorkspaceViewModel vm && vm.IsSplitModeActive)
                {
                    UpdateSplitVisuals();
                }
            };

            Loaded += (_, _) =>
            {
                // Passes the viewport size only once the viewer has a nonzero width.
                if (DataContext is ScanWorkspaceViewModel vm && ImageScrollViewer.ActualWidth > 0)
                {
                    vm.UpdateViewportDimensions(ImageScrollViewer.ActualWidth, ImageScrollViewer.ActualHeight);
                }
            };

            // Clear cursor rulers on mouse leave
            ImageScrollViewer.MouseLeave += (_, _) =>
            {
                // Leaving the viewer clears the cursor markers on both rulers.
                if (TopRuler != null) TopRuler.CursorPosition = null;
                if (LeftRuler != null) LeftRuler.CursorPosition = null;
            };
        }

        /// <summary>
        /// Registers this page's view model as the main window's active workspace. It does nothing
        /// unless the window's DataContext is a MainWindowViewModel and this page's is a
        /// ScanWorkspaceViewModel.
        /// </summary>
        private void AttachToMainWindow()
        {
            if (Window.GetWindow(this) is not Window win || win.DataContext is not MainWindowViewModel mainVM)
                return;
            if (DataContext is not ScanWorkspaceViewModel workspaceVM)
                return;

            _mainWindowViewModel = mainVM;
            mainVM.ActiveScanWorkspace = workspaceVM;
        }

        private void DetachFromMainWindow()
        {
            // Clears the main window's workspace only if it still points at this page's view
            // model, so a workspace registered by another page is kept. The stored window
            // reference is dropped either way.
            var mainVM = _mainWindowViewModel;
            if (mainVM is not null && mainVM.ActiveScanWorkspace == (DataContext as ScanWorkspaceViewModel))
                mainVM.ActiveScanWorkspace = null;
            _mainWindowViewModel = null;
        }
    }
}
