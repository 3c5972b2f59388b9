/*
 * Runs the scan viewer's pointer handling, rotate and page-turn animations, and the documents
 * tree's selection and page drag-and-drop. Left-button down, move and up share _scrollStartPoint
 * and _scrollStartOffset to pan the view while the mouse is captured, and the wheel pans or zooms
 * around the cursor. PlayRotateAnimation commits the rotation at once, measures the image before
 * and after, then animates a reverse angle and a compensating scale back to identity.
 * CompleteActiveRotateAnimation clears those transforms, and _activeRotateVersion makes stale
 * Completed events do nothing. Rendering drops to low quality with no shadow during a rotation,
 * and a debounced timer brings both back.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Microsoft.Extensions.Logging;
using RenreLin.Application.Services;
using RenreLin.Domain.Enums;
using RenreLin.ViewModels;

namespace RenreLin.Views.Pages;

public partial class ScanWorkspacePage : Page
{
    /// <summary>
    /// Starts a hand-pan unless the click belongs to something else: crop or erase mode, a layer
    /// drag in progress, the visible transform handles, or a visible non-background layer. Only
    /// when none of these apply does it record the start point and offset and capture the mouse,
    /// which PreviewMouseMove then uses to pan.
    /// </summary>
    private void ImageScrollViewer_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is ScanWorkspaceViewModel vm && (vm.IsCropModeActive || vm.IsEraseModeActive))
            return;

        if (_activeLayerDragMode is not LayerDragMode.None)
            return;

        if (DataContext is ScanWorkspaceViewModel viewModel
            && viewModel.CurrentPageLayers.Count > 0
            && LayersCanvas is not null)
        {
            if (e.OriginalSource is DependencyObject source
                && LayerTransformCanvas is { Visibility: Visibility.Visible } transformCanvas
                && IsDescendantOf(source, transformCanvas))
            {
                return;
            }

            var pt = e.GetPosition(LayersCanvas);
            // Takes the first visible non-background layer whose box contains the point. A rotated
            // layer is tested by turning the point back by -RotationAngle about the layer centre,
            // so a plain axis-aligned box check works. For a 100×50 layer at (0,0) turned 90°, the
            // centre is (50,25).
            var hit = viewModel.CurrentPageLayers
                .Where(l => l.LayerType is not LayerType.Background && l.IsVisible)
                .FirstOrDefault(l =>
                {
                    var testPt = pt;
                    // Angles within 0.01° are treated as unrotated, which skips the matrix work.
                    if (Math.Abs(l.RotationAngle) > 0.01)
                    {
                        var centerX = l.X + l.Width / 2.0;
                        var centerY = l.Y + l.Height / 2.0;
                        var matrix = Matrix.Identity;
                        matrix.RotateAt(-l.RotationAngle, centerX, centerY);
                        testPt = matrix.Transform(pt);
                    }

                    return testPt.X >= l.X
                        && testPt.X <= l.X + l.Width
                        && testPt.Y >= l.Y
                        && testPt.Y <= l.Y + l.Height;
                });

            // A hit leaves the press to the layer handlers, so no pan starts.
            if (hit is not null)
                return;
        }

        if (sender is ScrollViewer sv)
        {
            _scrollStartPoint = e.GetPosition(sv);
            _scrollStartOffset = new Point(sv.HorizontalOffset, sv.VerticalOffset);
            // Capture keeps move events coming after the cursor leaves the viewer, and
            // IsMouseCaptured is the flag that the move and up handlers test.
            sv.CaptureMouse();
        }
    }

    private void ImageScrollViewer_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        // Both rulers are updated based on the top ruler's visibility alone.
        if (TopRuler != null && LeftRuler != null && TopRuler.Visibility == Visibility.Visible)
        {
            var pTop = e.GetPosition(TopRuler);
            TopRuler.CursorPosition = pTop.X;
            
            var pLeft = e.GetPosition(LeftRuler);
            LeftRuler.CursorPosition = pLeft.Y;
        }

        if (sender is ScrollViewer sv && sv.IsMouseCaptured)
        {
            var p = e.GetPosition(sv);
            // The delta is start minus current, so dragging the cursor 30 px right lowers the
            // horizontal offset by 30 and the page follows the hand.
            var dx = _scrollStartPoint.X - p.X;
            var dy = _scrollStartPoint.Y - p.Y;

            sv.ScrollToHorizontalOffset(_scrollStartOffset.X + dx);
            sv.ScrollToVerticalOffset(_scrollStartOffset.Y + dy);
        }
    }

    private void ImageScrollViewer_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (sender is ScrollViewer sv && sv.IsMouseCaptured)
            sv.ReleaseMouseCapture();
    }

    /// <summary>
    /// Only an exact modifier match counts, so Ctrl+Shift falls through to plain vertical
    /// scrolling. Every branch marks the event handled, so the ScrollViewer's own wheel scrolling
    /// never runs, even when nothing can scroll.
    /// </summary>
    private void ImageScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (Keyboard.Modifiers == ModifierKeys.Control)
        {
            if (sender is ScrollViewer sv && DataContext is ScanWorkspaceViewModel vm)
            {
                // Each notch moves the zoom by a fixed 0.1, whatever the size of Delta.
                double delta = e.Delta > 0 ? 0.1 : -0.1;
                var mousePos = e.GetPosition(sv);
                ZoomAtCursor(sv, vm, delta, mousePos);
            }
            else if (DataContext is ScanWorkspaceViewModel viewModel)
            {
                if (e.Delta > 0) { if (viewModel.ZoomInCommand.CanExecute(null)) viewModel.ZoomInCommand.Execute(null); }
                else if (e.Delta < 0) { if (viewModel.ZoomOutCommand.CanExecute(null)) viewModel.ZoomOutCommand.Execute(null); }
            }
            e.Handled = true;
        }
        else if (Keyboard.Modifiers == ModifierKeys.Shift)
        {
            if (sender is ScrollViewer sv)
            {
                if (e.Delta > 0) sv.LineLeft();
                else if (e.Delta < 0) sv.LineRight();
            }
            e.Handled = true;
        }
        else
        {
            if (sender is ScrollViewer sv && sv.ScrollableHeight > 0)
            {
                // Two lines per notch makes the wheel move twice the default distance.
                if (e.Delta > 0) { sv.LineUp(); sv.LineUp(); }
                else { sv.LineDown(); sv.LineDown(); }
            }
            e.Handled = true;
        }
    }

    /// <summary>
    /// Keeps the image point under the cursor fixed across a zoom. It divides the content position
    /// (offset plus cursor minus centring padding) by the old zoom, then multiplies by the new one.
    /// Example: at zoom 1.5 with offset 300, cursor 200 and no padding, the point is 500/1.5 =
    /// 333.33. At 1.6 it lands at 533.33, so the offset becomes 333.33.
    /// </summary>
    private void ZoomAtCursor(ScrollViewer scrollViewer, ScanWorkspaceViewModel viewModel, double delta, Point mousePos)
    {
        var oldZoom = viewModel.ZoomLevel;
        // Rounding to two decimals stops repeated 0.1 steps from drifting, and the clamp holds the
        // zoom between 0.1 and 5.0.
        var newZoom = Math.Clamp(Math.Round(oldZoom + delta, 2), 0.1, 5.0);

        // At either limit the clamp gives back the same zoom, so nothing changes.
        if (Math.Abs(newZoom - oldZoom) < 0.0001)
            return;

        // At or below 100% the page is sent to the top-left instead of being anchored, and
        // IsFitToView is left as it is.
        if (newZoom <= 1.0)
        {
            viewModel.ZoomLevel = newZoom;
            scrollViewer.ScrollToHome();
            return;
        }

        // When the content is smaller than the viewport, it is treated as centred and the padding
        // is half the gap. Otherwise the padding is zero.
        var offsetX = Math.Max(0, (scrollViewer.ViewportWidth - scrollViewer.ExtentWidth) / 2.0);
        var offsetY = Math.Max(0, (scrollViewer.ViewportHeight - scrollViewer.ExtentHeight) / 2.0);

        var scaledOffsetX = scrollViewer.HorizontalOffset + mousePos.X - offsetX;
        var scaledOffsetY = scrollViewer.VerticalOffset + mousePos.Y - offsetY;

        var originalX = scaledOffsetX / oldZoom;
        var originalY = scaledOffsetY / oldZoom;

        viewModel.IsFitToView = false;
        viewModel.ZoomLevel = newZoom;
        // Forces layout so the extent reflects the new zoom. Without it, the padding below would
        // be computed from the old size.
        scrollViewer.UpdateLayout();

        var newOffsetX = Math.Max(0, (scrollViewer.ViewportWidth - scrollViewer.ExtentWidth) / 2.0);
        var newOffsetY = Math.Max(0, (scrollViewer.ViewportHeight - scrollViewer.ExtentHeight) / 2.0);

        var targetHorizontalOffset = originalX * newZoom + newOffsetX - mousePos.X;
        var targetVerticalOffset = originalY * newZoom + newOffsetY - mousePos.Y;

        scrollViewer.ScrollToHorizontalOffset(targetHorizontalOffset);
        scrollViewer.ScrollToVerticalOffset(targetVerticalOffset);
    }

    /// <summary>
    /// Fades the page in from 35% to full opacity over 160 ms. The fade is skipped while a rotation
    /// is playing.
    /// </summary>
    private void PlayPageTransitionEffect()
    {
        if (ViewerImage is null || _isRotateAnimationPlaying)
            return;

        var opacityAnim = new DoubleAnimation
        {
            From = 0.35,
            To = 1.0,
            Duration = TimeSpan.FromMilliseconds(160),
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
        };

        ViewerImage.BeginAnimation(OpacityProperty, opacityAnim);
    }

    /// <summary>
    /// Debounces the return to full quality. Every call restarts one shared 220 ms timer, so
    /// HighQuality scaling and the cached drop shadow come back only after that much quiet time. A
    /// tick during a rotation stops the timer and leaves low quality on until the next call.
    /// </summary>
    private void ScheduleRestoreHighQualityRendering()
    {
        if (_restoreHighQualityTimer == null)
        {
            _restoreHighQualityTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromMilliseconds(220)
            };
            _restoreHighQualityTimer.Tick += (_, _) =>
            {
                _restoreHighQualityTimer.Stop();

                if (_isRotateAnimationPlaying)
                    return;

                if (ViewerImage is not null)
                    RenderOptions.SetBitmapScalingMode(ViewerImage, BitmapScalingMode.HighQuality);

                if (ViewerPaperBorder is not null && _cachedPaperDropShadow is not null)
                    ViewerPaperBorder.Effect = _cachedPaperDropShadow;
            };
        }

        _restoreHighQualityTimer.Stop();
        _restoreHighQualityTimer.Start();
    }

    /// <summary>
    /// The version is bumped first so any Completed handler from an animation being cut short finds
    /// a mismatch and does nothing. The commit and the playing flag are cleared before the
    /// transforms are reset.
    /// </summary>
    private void CompleteActiveRotateAnimation()
    {
        _activeRotateVersion++;

        var commit = _activeRotateCommit;
        _activeRotateCommit = null;
        _isRotateAnimationPlaying = false;

        try
        {
            if (ViewerRotateAnimationTransform is not null)
            {
                // Passing null removes the running animation. Without it, the animated value would
                // override the Angle = 0 set next.
                ViewerRotateAnimationTransform.BeginAnimation(RotateTransform.AngleProperty, null);
                ViewerRotateAnimationTransform.Angle = 0;
            }

            if (MarginRotateAnimationTransform is not null)
            {
                MarginRotateAnimationTransform.BeginAnimation(RotateTransform.AngleProperty, null);
                MarginRotateAnimationTransform.Angle = 0;
            }

            if (ViewerRotateScaleTransform is not null)
            {
                ViewerRotateScaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                ViewerRotateScaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                ViewerRotateScaleTransform.ScaleX = 1;
                ViewerRotateScaleTransform.ScaleY = 1;
            }

            if (MarginRotateScaleTransform is not null)
            {
                MarginRotateScaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                MarginRotateScaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                MarginRotateScaleTransform.ScaleX = 1;
                MarginRotateScaleTransform.ScaleY = 1;
            }

            if (commit is not null)
            {
                // The flag is raised only while the commit callback runs, and the finally block
                // clears it even if the callback throws.
                _isCommittingRotatePreview = true;
                try
                {
                    commit();
                }
                finally
                {
                    _isCommittingRotatePreview = false;
                }

                // Layout is refreshed first so the scroll, ruler, layer, crop and split updates
                // see the committed geometry.
                ImageWrapperGrid?.UpdateLayout();
                ImageScrollViewer?.UpdateLayout();
                FocusPageInViewportAfterTransform();
                UpdateRulersAndGuides();
                UpdateLayersVisuals();
                if (DataContext is ScanWorkspaceViewModel vm)
                {
                    if (vm.IsCropModeActive)
                        InitCropBox();
                    if (vm.IsSplitModeActive)
                        UpdateSplitVisuals();
                }
            }

            ScheduleRestoreHighQualityRendering();
        }
        catch
        {
            _isRotateAnimationPlaying = false;
            ScheduleRestoreHighQualityRendering();
        }
    }

    /// <summary>
    /// After a transform, the view goes to the top-left when fitting or at 100% or less. Otherwise,
    /// if the content overflows, it is centred. Example: an extent of 2000 in an 800 viewport gives
    /// an offset of 600.
    /// </summary>
    private void FocusPageInViewportAfterTransform()
    {
        if (ImageScrollViewer is null)
            return;

        if (DataContext is ScanWorkspaceViewModel viewModel
            && (viewModel.IsFitToView || viewModel.ZoomLevel <= 1.0))
        {
            if (ImageScrollViewer.HorizontalOffset > 0 || ImageScrollViewer.VerticalOffset > 0)
                ImageScrollViewer.ScrollToHome();

            return;
        }

        if (ImageScrollViewer.ExtentWidth > ImageScrollViewer.ViewportWidth
            || ImageScrollViewer.ExtentHeight > ImageScrollViewer.ViewportHeight)
        {
            var targetHorizontalOffset = Math.Max(0, (ImageScrollViewer.ExtentWidth - ImageScrollViewer.ViewportWidth) / 2.0);
            var targetVerticalOffset = Math.Max(0, (ImageScrollViewer.ExtentHeight - ImageScrollViewer.ViewportHeight) / 2.0);

            ImageScrollViewer.ScrollToHorizontalOffset(targetHorizontalOffset);
            ImageScrollViewer.ScrollToVerticalOffset(targetVerticalOffset);
        }
    }

    /// <summary>
    /// Returns the image's rectangle in wrapper coordinates, including any transforms in between.
    /// It returns Rect.Empty when either control is missing or the image is 1 px or smaller, and
    /// the untransformed rectangle when the transform throws or gives a degenerate result.
    /// </summary>
    private Rect MeasureDisplayedImageBoundsInWrapper()
    {
        if (ViewerImage is null || ImageWrapperGrid is null)
            return Rect.Empty;

        var width = ViewerImage.ActualWidth;
        var height = ViewerImage.ActualHeight;
        if (width <= 1 || height <= 1)
            return Rect.Empty;

        try
        {
            var bounds = ViewerImage.TransformToVisual(ImageWrapperGrid)
                .TransformBounds(new Rect(0, 0, width, height));

            return bounds.Width > 1 && bounds.Height > 1 ? bounds : new Rect(0, 0, width, height);
        }
        catch
        {
            return new Rect(0, 0, width, height);
        }
    }

    private void PlayRotateAnimation(double deltaAngle, Action onCommitPreview)
    {
        // Any unfinished animation is completed first, so its transforms are reset before new ones
        // start.
        if (_activeRotateCommit is not null || _isRotateAnimationPlaying)
            CompleteActiveRotateAnimation();

        // Without the transforms, the change is applied with no animation.
        if (ViewerRotateAnimationTransform is null || ViewerRotateScaleTransform is null)
        {
            onCommitPreview?.Invoke();
            UpdateRulersAndGuides();
            return;
        }

        // A pending restore is stopped so high quality can't come back mid-animation. The shadow
        // is cached for ScheduleRestoreHighQualityRendering to put back.
        _restoreHighQualityTimer?.Stop();
        if (ViewerImage is not null)
            RenderOptions.SetBitmapScalingMode(ViewerImage, BitmapScalingMode.LowQuality);

        if (ViewerPaperBorder?.Effect != null)
        {
            _cachedPaperDropShadow = ViewerPaperBorder.Effect;
            ViewerPaperBorder.Effect = null;
        }

        try
        {
            // The bounds are measured before the commit here, and after it below, to size the
            // starting scale.
            var originalBounds = MeasureDisplayedImageBoundsInWrapper();

            if (onCommitPreview is not null)
            {
                _isCommittingRotatePreview = true;
                try
                {
                    onCommitPreview();
                }
                finally
                {
                    _isCommittingRotatePreview = false;
                }
            }

            ImageWrapperGrid?.UpdateLayout();
            ImageScrollViewer?.UpdateLayout();
            FocusPageInViewportAfterTransform();
            UpdateRulersAndGuides();
            UpdateLayersVisuals();
            if (DataContext is ScanWorkspaceViewModel vmAfterRotate)
            {
                if (vmAfterRotate.IsCropModeActive)
                    InitCropBox();
                if (vmAfterRotate.IsSplitModeActive)
                    UpdateSplitVisuals();
            }

            var targetBounds = MeasureDisplayedImageBoundsInWrapper();

            var absDelta = Math.Abs(deltaAngle);
            var isQuarterTurn = Math.Abs(absDelta - 90.0) < 0.01;

            var startScaleX = 1.0;
            var startScaleY = 1.0;

            // A quarter turn swaps axes, so the old height is compared with the new width.
            // Example: an old 400×600 image with a new 450×300 gives 600/450 = 1.33 and 400/300 =
            // 1.33. The clamp to 0.35–2.85 limits the jump, and only an exact ±90° turn crosses
            // the axes.
            if (originalBounds.Width > 1 && originalBounds.Height > 1 && targetBounds.Width > 1 && targetBounds.Height > 1)
            {
                if (isQuarterTurn)
                {
                    startScaleX = Math.Clamp(originalBounds.Height / targetBounds.Width, 0.35, 2.85);
                    startScaleY = Math.Clamp(originalBounds.Width / targetBounds.Height, 0.35, 2.85);
                }
                else
                {
                    startScaleX = Math.Clamp(originalBounds.Width / targetBounds.Width, 0.35, 2.85);
                    startScaleY = Math.Clamp(originalBounds.Height / targetBounds.Height, 0.35, 2.85);
                }
            }

            // The closure captures this version, so only the newest animation's Completed event
            // finishes the work.
            var version = ++_activeRotateVersion;
            _activeRotateCommit = null;

            _isRotateAnimationPlaying = true;
            var duration = TimeSpan.FromMilliseconds(120);
            var easing = new CubicEase { EasingMode = EasingMode.EaseOut };

            // Running from -deltaAngle to 0 starts the committed image at its old orientation and
            // turns it into place over 120 ms.
            var rotateAnim = new DoubleAnimation
            {
                From = -deltaAngle,
                To = 0,
                Duration = duration,
                EasingFunction = easing
            };
            rotateAnim.Completed += (_, _) =>
            {
                if (_activeRotateVersion == version)
                    CompleteActiveRotateAnimation();
            };

            var scaleXAnim = new DoubleAnimation
            {
                From = startScaleX,
                To = 1.0,
                Duration = duration,
                EasingFunction = easing
            };
            var scaleYAnim = new DoubleAnimation
            {
                From = startScaleY,
                To = 1.0,
                Duration = duration,
                EasingFunction = easing
            };

            // The same animation objects drive the viewer and margin transforms so they move in
            // step. The margin transforms are optional.
            ViewerRotateScaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, scaleXAnim);
            ViewerRotateScaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, scaleYAnim);
            MarginRotateScaleTransform?.BeginAnimation(ScaleTransform.ScaleXProperty, scaleXAnim);
            MarginRotateScaleTransform?.BeginAnimation(ScaleTransform.ScaleYProperty, scaleYAnim);

            ViewerRotateAnimationTransform.BeginAnimation(RotateTransform.AngleProperty, rotateAnim);
            MarginRotateAnimationTransform?.BeginAnimation(RotateTransform.AngleProperty, rotateAnim);
        }
        catch
        {
            CompleteActiveRotateAnimation();
        }
    }

    /// <summary>
    /// Clicking the companion page makes it the selected page.
    /// </summary>
    private void CompanionPage_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is ScanWorkspaceViewModel vm && vm.CompanionPage != null)
        {
            vm.SelectedPage = vm.CompanionPage;
        }
    }

    /// <summary>
    /// A single click selects the card's page. A double click also switches to single-page view.
    /// </summary>
    private void ContinuousFlowPageCard_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.DataContext is PageViewModel page)
        {
            if (DataContext is ScanWorkspaceViewModel vm)
            {
                vm.SelectedPage = page;
                if (e.ClickCount == 2)
                {
                    vm.ViewMode = DocumentViewMode.SinglePage;
                }
            }
        }
    }

    /// <summary>
    /// Scrolls the tree's inner ScrollViewer two lines per notch. The event is left unhandled when
    /// nothing can scroll.
    /// </summary>
    private void DocumentsTreeView_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (sender is DependencyObject depObj)
        {
            var sv = FindDescendant<ScrollViewer>(depObj);
            if (sv != null && sv.ScrollableHeight > 0)
            {
                if (e.Delta > 0) { sv.LineUp(); sv.LineUp(); }
                else { sv.LineDown(); sv.LineDown(); }
                e.Handled = true;
            }
        }
    }

    private void DocumentsTreeView_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // The position is taken relative to the root, the same reference MouseMove uses, so the
        // difference between them is meaningful.
        _dragStartPoint = e.GetPosition(null);
    }

    private void DocumentsTreeView_MouseMove(object sender, MouseEventArgs e)
    {
        var mousePos = e.GetPosition(null);
        var diff = _dragStartPoint - mousePos;

        // A drag starts only with the left button held and past the system minimum drag distance.
        // DoDragDrop blocks until the drop ends.
        if (e.LeftButton == MouseButtonState.Pressed &&
            (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance ||
             Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance))
        {
            var treeView = (TreeView)sender;
            var treeViewItem = FindAncestor<TreeViewItem>((DependencyObject)e.OriginalSource);

            if (treeViewItem != null && treeViewItem.DataContext is PageViewModel page)
            {
                // This custom format string is what DragOver and Drop look for.
                var dataObj = new DataObject("ScanWorkspacePage_PageFormat", page);
                DragDrop.DoDragDrop(treeViewItem, dataObj, DragDropEffects.Move);
            }
        }
    }

    private void DocumentsTreeView_DragOver(object sender, DragEventArgs e)
    {
        // Move is allowed only when the custom format is present and the sender isn't the event
        // source.
        if (!e.Data.GetDataPresent("ScanWorkspacePage_PageFormat") || sender == e.Source)
        {
            e.Effects = DragDropEffects.None;
        }
        else
        {
            e.Effects = DragDropEffects.Move;
        }
        e.Handled = true;
    }

    private void DocumentsTreeView_Drop(object sender, DragEventArgs e)
    {
        // A drop on a document node moves the page into that document. A drop on another page's
        // node moves it into that page's document relative to it. Dropping a page on itself, or
        // off any tree item, does nothing.
        SafeDialogAsync(LocalizationService.Instance["swcs.S004"], async () =>
        {
            if (e.Data.GetDataPresent("ScanWorkspacePage_PageFormat"))
            {
                var droppedPage = e.Data.GetData("ScanWorkspacePage_PageFormat") as PageViewModel;
                var treeView = (TreeView)sender;
                var targetNode = FindAncestor<TreeViewItem>((DependencyObject)e.OriginalSource);

                if (droppedPage != null && DataContext is ScanWorkspaceViewModel vm && targetNode is not null)
                {
                    var targetData = targetNode.DataContext;
                    if (targetData is DocumentNode targetDoc)
                    {
                        await vm.MovePageToDocumentAsync(droppedPage.Page, targetDoc.Document.Id);
                    }
                    else if (targetData is PageViewModel targetPage)
                    {
                        if (droppedPage.Id != targetPage.Id)
                        {
                            await vm.MovePageToDocumentAndInsertAsync(droppedPage.Page, targetPage.DocumentId, targetPage.Id);
                        }
                    }
                }
            }
        });
    }

    /// <summary>
    /// Keeps the view model's selection matching the tree. Choosing a document keeps the current
    /// page if it belongs there. Otherwise it takes the first non-deleted page, then any first
    /// page, or null if the document is empty.
    /// </summary>
    private void DocumentsTreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        var dc = DataContext;
        if (dc is not ScanWorkspaceViewModel viewModel) return;

        if (e.NewValue is DocumentNode selectedDocument)
        {
            viewModel.SelectedDocument = selectedDocument.Document;
            viewModel.SelectedDocumentNode = selectedDocument;

            if (viewModel.SelectedPage == null || !selectedDocument.Pages.Any(p => p.Id == viewModel.SelectedPage.Id))
            {
                viewModel.SelectedPage = selectedDocument.Pages.FirstOrDefault(p => !p.IsDeleted) ?? selectedDocument.Pages.FirstOrDefault();
            }
        }
        else if (e.NewValue is PageViewModel pageVm)
        {
            viewModel.SelectedPage = pageVm;

            // The parent document is found by page Id. If no document holds the page, the document
            // selection stays unchanged.
            var parentDocNode = viewModel.Documents.FirstOrDefault(d => d.Pages.Any(p => p.Id == pageVm.Id));
            if (parentDocNode is not null)
            {
                viewModel.SelectedDocument = parentDocNode.Document;
                viewModel.SelectedDocumentNode = parentDocNode;
            }
        }
    }
}
