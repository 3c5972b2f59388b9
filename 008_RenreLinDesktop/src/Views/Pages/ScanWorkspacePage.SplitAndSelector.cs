/*
 * Handles input for three image-overlay tools and for the duplex-merge dialog on the scan
 * workspace page. Pending erase shapes live in three lists shared with the rest of the page: brush
 * strokes, rectangles in stored page pixels, and the on-screen shapes in drawing order, which undo
 * walks backwards. The split and selector overlays are laid out again from the displayed image
 * rectangle whenever the view model or a drag changes them. Drags follow one pattern: the press
 * captures the mouse, moves act while it is captured, and the release frees it. Rectangle erasures
 * are mapped back through the page's rotation into unrotated pixel coordinates before the view
 * model applies them.
 */
using RenreLin.Application.Services;
using RenreLin.Imaging.Processors;
using RenreLin.ViewModels;
using Wpf.Ui;
using Wpf.Ui.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace RenreLin.Views.Pages
{
    /// <summary>
    /// ScanWorkspacePage — Custom Erase Tool, Split Tool and Region Selector Interactions.
    /// </summary>
    public partial class ScanWorkspacePage
    {

        /// <summary>
        /// Ends an erase gesture by committing a finished brush stroke or a dragged rectangle to
        /// the pending erase lists. Nothing happens unless the canvas still holds the mouse capture
        /// from the start of the gesture.
        /// </summary>
        private void EraseCanvas_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!(DataContext is ScanWorkspaceViewModel vm) || !vm.IsEraseModeActive) return;

            if (EraseCanvas.IsMouseCaptured)
            {
                EraseCanvas.ReleaseMouseCapture();
                _isDrawingErase = false;

                // Converting screen coordinates needs both the displayed image rectangle and the
                // page's pixel size. If either is unknown, the gesture is swallowed and nothing is
                // stored.
                var imgRect = GetImageDisplayedRect();
                var (pixW, pixH) = GetCurrentPagePixelDimensions(vm);
                if (imgRect.IsEmpty || pixW <= 0 || pixH <= 0)
                {
                    e.Handled = true;
                    return;
                }

                // Brings any rotation into 0..359 so negative angles map correctly. For example,
                // -90 gives ((-90 % 360) + 360) % 360 = 270. Values other than 90, 180 and 270
                // fall to the unrotated case below.
                int rotation = ((vm.SelectedPage?.Rotation ?? 0) % 360 + 360) % 360;

                // The tool shape is matched against the exact strings "Brush" and "Rectangle"; any
                // other value commits nothing.
                if (vm.ToolEraseShape == "Brush")
                {
                    // A stroke with no points is dropped. The count given to the view model is
                    // always the sum of both pending lists.
                    if (_currentStrokeData != null && _currentStrokeData.Points.Count > 0)
                    {
                        _activeEraseStrokes.Add(_currentStrokeData);
                        vm.EraseStrokesCount = _activeEraseStrokes.Count + _activeEraseRects.Count;
                    }
                    // Both stroke references are cleared whether or not the stroke was kept.
                    _currentStrokeLine = null;
                    _currentStrokeData = null;
                }
                else if (vm.ToolEraseShape == "Rectangle")
                {
                    EraseRectMarquee.Visibility = Visibility.Collapsed;
                    // Reorders the drag into a top-left origin with positive width and height, so
                    // dragging up or left gives the same box as dragging down or right.
                    var pos = e.GetPosition(EraseCanvas);
                    double x = Math.Min(_rectStartPoint.X, pos.X);
                    double y = Math.Min(_rectStartPoint.Y, pos.Y);
                    double w = Math.Max(_rectStartPoint.X, pos.X) - x;
                    double h = Math.Max(_rectStartPoint.Y, pos.Y) - y;

                    // A drag of 3 units or less on either axis counts as a click and leaves no
                    // rectangle.
                    if (w > 3 && h > 3)
                    {
                        // This translucent red dashed rectangle stays on screen as the preview of
                        // the pending erase. It is not hit-testable, so it never blocks input to
                        // the canvas beneath it.
                        var persistentRect = new System.Windows.Shapes.Rectangle
                        {
                            Width = w,
                            Height = h,
                            Stroke = new SolidColorBrush(Color.FromArgb(200, 255, 69, 58)),
                            StrokeThickness = 1.5,
                            StrokeDashArray = new DoubleCollection { 4, 2 },
                            Fill = new SolidColorBrush(Color.FromArgb(90, 255, 69, 58)),
                            IsHitTestVisible = false
                        };
                        Canvas.SetLeft(persistentRect, x);
                        Canvas.SetTop(persistentRect, y);
                        EraseStrokesContainer.Children.Add(persistentRect);
                        // Visuals are recorded in drawing order next to the data lists. Undo
                        // relies on this order to pop the matching data entry.
                        _eraseVisualElements.Add(persistentRect);

                        // Map to un-rotated storage coordinates
                        double normX = Math.Clamp((x - imgRect.X) / imgRect.Width, 0, 1);
                        double normY = Math.Clamp((y - imgRect.Y) / imgRect.Height, 0, 1);
                        double normX2 = Math.Clamp((x + w - imgRect.X) / imgRect.Width, 0, 1);
                        double normY2 = Math.Clamp((y + h - imgRect.Y) / imgRect.Height, 0, 1);

                        // The corners above are fractions of the displayed image clamped to 0..1,
                        // so any part of the drag outside the image is cut at its edge. Each case
                        // turns displayed fractions back into fractions of the unrotated page.
                        // Example at 90: displayed x 0.2..0.5 and y 0.1..0.3 become stored x
                        // 0.1..0.3 and y 0.5..0.8.
                        double sx1, sy1, sx2, sy2;
                        switch (rotation)
                        {
                            case 90:
                                sx1 = normY;
                                sy1 = 1.0 - normX2;
                                sx2 = normY2;
                                sy2 = 1.0 - normX;
                                break;
                            case 180:
                                sx1 = 1.0 - normX2;
                                sy1 = 1.0 - normY2;
                                sx2 = 1.0 - normX;
                                sy2 = 1.0 - normY;
                                break;
                            case 270:
                                sx1 = 1.0 - normY2;
                                sy1 = normX;
                                sx2 = 1.0 - normY;
                                sy2 = normX2;
                                break;
                            default:
                                sx1 = normX;
                                sy1 = normY;
                                sx2 = normX2;
                                sy2 = normY2;
                                break;
                        }

                        // Min and Abs keep the box ordered whichever corner comes first after
                        // mapping. Continuing the example with a 1000×2000 pixel page gives x 100,
                        // y 1000, width 200 and height 600.
                        int storedX = (int)Math.Round(Math.Min(sx1, sx2) * pixW);
                        int storedY = (int)Math.Round(Math.Min(sy1, sy2) * pixH);
                        int storedW = (int)Math.Round(Math.Abs(sx2 - sx1) * pixW);
                        int storedH = (int)Math.Round(Math.Abs(sy2 - sy1) * pixH);

                        // A drag lying wholly outside the image clamps to zero size. Its preview
                        // is then removed again so the visual list and the data lists stay in
                        // step.
                        if (storedW > 0 && storedH > 0)
                        {
                            _activeEraseRects.Add(new EraseRect(storedX, storedY, storedW, storedH));
                            vm.EraseStrokesCount = _activeEraseStrokes.Count + _activeEraseRects.Count;
                        }
                        else
                        {
                            EraseStrokesContainer.Children.Remove(persistentRect);
                            _eraseVisualElements.Remove(persistentRect);
                        }
                    }
                }
                e.Handled = true;
            }
        }

        /// <summary>
        /// Removes the most recent erase entry by taking the last visual off the canvas. The
        /// visual's type decides which list loses its last item: a Rectangle pops a rectangle, and
        /// anything else pops a brush stroke. Does nothing when no visuals are recorded.
        /// </summary>
        private void EraseUndoStroke_Click(object sender, RoutedEventArgs e)
        {
            if (_eraseVisualElements.Count > 0)
            {
                var last = _eraseVisualElements[_eraseVisualElements.Count - 1];
                _eraseVisualElements.RemoveAt(_eraseVisualElements.Count - 1);
                EraseStrokesContainer.Children.Remove(last);

                if (last is System.Windows.Shapes.Rectangle && _activeEraseRects.Count > 0)
                {
                    _activeEraseRects.RemoveAt(_activeEraseRects.Count - 1);
                }
                else if (_activeEraseStrokes.Count > 0)
                {
                    _activeEraseStrokes.RemoveAt(_activeEraseStrokes.Count - 1);
                }

                if (DataContext is ScanWorkspaceViewModel vm)
                    vm.EraseStrokesCount = _activeEraseStrokes.Count + _activeEraseRects.Count;
            }
        }

        /// <summary>
        /// Drops every pending erase shape and its visuals without changing the page image. It is
        /// also called on cancel, before apply, and when erase mode is switched off.
        /// </summary>
        private void EraseClearAll_Click(object sender, RoutedEventArgs e)
        {
            _activeEraseStrokes.Clear();
            _activeEraseRects.Clear();
            _eraseVisualElements.Clear();
            if (EraseStrokesContainer != null)
                EraseStrokesContainer.Children.Clear();

            if (DataContext is ScanWorkspaceViewModel vm)
                vm.EraseStrokesCount = 0;
        }

        /// <summary>
        /// Cancel first discards the pending shapes, then lets the view model leave erase mode,
        /// then hides the brush cursor circle.
        /// </summary>
        private void EraseCancel_Click(object sender, RoutedEventArgs e)
        {
            EraseClearAll_Click(sender, e);
            if (DataContext is ScanWorkspaceViewModel vm)
                vm.CancelEraseCommand.Execute(null);

            if (BrushCursorCircle != null)
                BrushCursorCircle.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Runs inside the dialog-guarded async wrapper. The pending strokes and rectangles are
        /// copied, and the mode is read, before clearing. This order matters because the clear
        /// empties the same lists the apply call must receive.
        /// </summary>
        private void EraseApply_Click(object sender, RoutedEventArgs e)
        {
            SafeDialogAsync(LocalizationService.Instance["swcs.S012"], async () =>
            {
                if (!(DataContext is ScanWorkspaceViewModel vm)) return;
                if (_activeEraseStrokes.Count == 0 && _activeEraseRects.Count == 0)
                {
                    vm.StatusText = Loc("ScanWorkspace.NoEraseRegion");
                    return;
                }

                var strokes = new List<EraseStroke>(_activeEraseStrokes);
                var rects = new List<EraseRect>(_activeEraseRects);
                string mode = vm.ToolEraseMode;

                EraseClearAll_Click(sender, e);
                await vm.ApplyEraseAsync(strokes, rects, mode);
            });
        }

        // Split Tool Interactions
        private void ViewModel_RequestShowMergeDuplexDialog(object? sender, EventArgs e)
        {
            // Opens the duplex-merge picker. Candidate pages come from the selected document, or
            // from every page of all documents when that document has fewer than two. If there are
            // still fewer than two, only a warning is shown.
            SafeDialogAsync(LocalizationService.Instance["swcs.S005"], async () =>
            {
                if (!(DataContext is ScanWorkspaceViewModel viewModel) || viewModel.SelectedPage == null)
                    return;

                var pages = viewModel.SelectedDocumentPages?.ToList() ?? new List<PageViewModel>();
                if (pages.Count < 2)
                {
                    pages = viewModel.Documents.SelectMany(d => d.Pages).ToList();
                }

                if (pages.Count < 2)
                {
                    var warningDialog = new ContentDialog
                    {
                        Title = Loc("ScanWorkspace.MergeDuplexNeedsTwoPagesTitle"),
                        Content = Loc("ScanWorkspace.MergeDuplexNeedsTwoPagesMessage"),
                        CloseButtonText = Loc("ScanWorkspace.Understood"),
                        DefaultButton = ContentDialogButton.Close
                    };
                    await _contentDialogService.ShowAsync(warningDialog, CancellationToken.None);
                    return;
                }

                // The suggested back page is the one after the current page, or else the one
                // before it. Example: with pages A, B, C and C selected, the suggestion is B. If
                // the selected page is not in the list (index -1), no default is suggested.
                int currentIndex = pages.IndexOf(viewModel.SelectedPage);
                PageViewModel? defaultBackPage = null;
                if (currentIndex >= 0 && currentIndex + 1 < pages.Count)
                    defaultBackPage = pages[currentIndex + 1];
                else if (currentIndex > 0)
                    defaultBackPage = pages[currentIndex - 1];

                var mergeControl = new DuplexMergeDialog(pages, viewModel.SelectedPage, defaultBackPage);

                var dialog = new ContentDialog
                {
                    Title = LocalizationService.Instance.GetString("DuplexMerge.Title"),
                    Content = mergeControl,
                    PrimaryButtonText = LocalizationService.Instance.GetString("DuplexMerge.ExecuteMerge"),
                    CloseButtonText = LocalizationService.Instance.GetString("Common.Cancel"),
                    DefaultButton = ContentDialogButton.Primary
                };

                var result = await _contentDialogService.ShowAsync(dialog, CancellationToken.None);
                // Only the primary button merges. A missing front or back page ends silently,
                // while choosing the same page for both shows an error and merges nothing.
                if (result == ContentDialogResult.Primary)
                {
                    var front = mergeControl.SelectedFrontPage;
                    var back = mergeControl.SelectedBackPage;

                    if (front == null || back == null) return;

                    if (front.Id == back.Id)
                    {
                        var errorDialog = new ContentDialog
                        {
                            Title = LocalizationService.Instance.GetString("DuplexMerge.SamePageErrorTitle"),
                            Content = LocalizationService.Instance.GetString("DuplexMerge.SamePageErrorMsg"),
                            CloseButtonText = LocalizationService.Instance.GetString("Common.Close")
                        };
                        await _contentDialogService.ShowAsync(errorDialog, CancellationToken.None);
                        return;
                    }

                    // The orientation and whether to delete the back page are read from the
                    // dialog's own controls.
                    await viewModel.MergeDuplexCustomAsync(front.Id, back.Id, mergeControl.IsHorizontal, mergeControl.DeleteBackPage);
                }
            });
        }

        /// <summary>
        /// Lays out the split overlay from the displayed image rectangle: two masks, the divider
        /// line, a drag handle and two percentage badges. When the canvas or the image has not been
        /// measured yet, it reschedules itself at Loaded priority instead of drawing with zero
        /// sizes.
        /// </summary>
        private void UpdateSplitVisuals()
        {
            if (!(DataContext is ScanWorkspaceViewModel vm) || !vm.IsSplitModeActive) return;
            if (ViewerImage == null || ViewerImage.Source == null) return;

            if (SplitCanvas == null || SplitCanvas.ActualWidth <= 0 || SplitCanvas.ActualHeight <= 0)
            {
                Dispatcher.InvokeAsync(UpdateSplitVisuals, System.Windows.Threading.DispatcherPriority.Loaded);
                return;
            }

            var imgRect = GetImageDisplayedRect(SplitCanvas);
            if (imgRect.IsEmpty || imgRect.Width <= 0 || imgRect.Height <= 0)
            {
                Dispatcher.InvokeAsync(UpdateSplitVisuals, System.Windows.Threading.DispatcherPriority.Loaded);
                return;
            }

            // The ratio is clamped to 0.05..0.95 for drawing so neither part collapses. Example:
            // an image at x 100 and width 400 with ratio 0.3 puts the line at 220. Part one is
            // then 120 wide, part two 280, and the badges read 30 and 70.
            double ratio = Math.Clamp(vm.SplitRatio, 0.05, 0.95);

            if (vm.SplitDirectionIsVertical)
            {
                // Vertical split: line runs top-to-bottom, dividing Left and Right
                double lineX = imgRect.X + (imgRect.Width * ratio);

                Canvas.SetLeft(SplitPart1Mask, imgRect.X);
                Canvas.SetTop(SplitPart1Mask, imgRect.Y);
                SplitPart1Mask.Width = Math.Max(0, lineX - imgRect.X);
                SplitPart1Mask.Height = imgRect.Height;

                Canvas.SetLeft(SplitPart2Mask, lineX);
                Canvas.SetTop(SplitPart2Mask, imgRect.Y);
                SplitPart2Mask.Width = Math.Max(0, imgRect.Right - lineX);
                SplitPart2Mask.Height = imgRect.Height;

                SplitLine.X1 = lineX;
                SplitLine.Y1 = imgRect.Y;
                SplitLine.X2 = lineX;
                SplitLine.Y2 = imgRect.Bottom;

                // The handle is offset by 16 from the line and from the image's vertical middle so
                // it straddles the divider.
                Canvas.SetLeft(SplitDragHandle, lineX - 16);
                Canvas.SetTop(SplitDragHandle, imgRect.Y + (imgRect.Height / 2) - 16);
                SplitHandleIcon.Symbol = Wpf.Ui.Controls.SymbolRegular.ArrowLeftRight24;

                Canvas.SetLeft(SplitPart1Badge, imgRect.X + 8);
                Canvas.SetTop(SplitPart1Badge, imgRect.Y + 8);
                SplitPart1BadgeText.Text = string.Format(LocalizationService.Instance.GetString("ScanWorkspace.SplitPage1LeftFormat"), Math.Round(ratio * 100));

                // The second badge sits 130 units in from the image's right edge, but never
                // further left than 8 units inside the image.
                Canvas.SetLeft(SplitPart2Badge, Math.Max(imgRect.X + 8, imgRect.Right - 130));
                Canvas.SetTop(SplitPart2Badge, imgRect.Y + 8);
                SplitPart2BadgeText.Text = string.Format(LocalizationService.Instance.GetString("ScanWorkspace.SplitPage2RightFormat"), Math.Round((1 - ratio) * 100));

                SplitCanvas.Cursor = Cursors.SizeWE;
            }
            else
            {
                // Horizontal split: line runs left-to-right, dividing Top and Bottom
                double lineY = imgRect.Y + (imgRect.Height * ratio);

                Canvas.SetLeft(SplitPart1Mask, imgRect.X);
                Canvas.SetTop(SplitPart1Mask, imgRect.Y);
                SplitPart1Mask.Width = imgRect.Width;
                SplitPart1Mask.Height = Math.Max(0, lineY - imgRect.Y);

                Canvas.SetLeft(SplitPart2Mask, imgRect.X);
                Canvas.SetTop(SplitPart2Mask, lineY);
                SplitPart2Mask.Width = imgRect.Width;
                SplitPart2Mask.Height = Math.Max(0, imgRect.Bottom - lineY);

                SplitLine.X1 = imgRect.X;
                SplitLine.Y1 = lineY;
                SplitLine.X2 = imgRect.Right;
                SplitLine.Y2 = lineY;

                Canvas.SetLeft(SplitDragHandle, imgRect.X + (imgRect.Width / 2) - 16);
                Canvas.SetTop(SplitDragHandle, lineY - 16);
                SplitHandleIcon.Symbol = Wpf.Ui.Controls.SymbolRegular.ArrowUpDown24;

                Canvas.SetLeft(SplitPart1Badge, imgRect.X + 8);
                Canvas.SetTop(SplitPart1Badge, imgRect.Y + 8);
                SplitPart1BadgeText.Text = string.Format(LocalizationService.Instance.GetString("ScanWorkspace.SplitPage1TopFormat"), Math.Round(ratio * 100));

                Canvas.SetLeft(SplitPart2Badge, imgRect.X + 8);
                // The bottom badge sits 28 units above the image's bottom but at least 36 below
                // its top, which keeps it under the top badge on short images.
                Canvas.SetTop(SplitPart2Badge, Math.Max(imgRect.Y + 36, imgRect.Bottom - 28));
                SplitPart2BadgeText.Text = string.Format(LocalizationService.Instance.GetString("ScanWorkspace.SplitPage2BottomFormat"), Math.Round((1 - ratio) * 100));

                SplitCanvas.Cursor = Cursors.SizeNS;
            }
        }

        /// <summary>
        /// Pressing captures the mouse so that moves keep reaching this canvas even outside it. The
        /// press point itself already moves the line.
        /// </summary>
        private void SplitCanvas_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!(DataContext is ScanWorkspaceViewModel vm) || !vm.IsSplitModeActive) return;

            var imgRect = GetImageDisplayedRect(SplitCanvas);
            if (imgRect.IsEmpty || imgRect.Width <= 0 || imgRect.Height <= 0) return;

            SplitCanvas.CaptureMouse();
            var p = e.GetPosition(SplitCanvas);
            UpdateSplitRatioFromPoint(p, imgRect, vm);
        }

        private void SplitCanvas_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (!(DataContext is ScanWorkspaceViewModel vm) || !vm.IsSplitModeActive) return;
            // Moves act only while this canvas holds the capture, that is, between press and
            // release.
            if (!SplitCanvas.IsMouseCaptured) return;

            var imgRect = GetImageDisplayedRect(SplitCanvas);
            if (imgRect.IsEmpty || imgRect.Width <= 0 || imgRect.Height <= 0) return;

            var p = e.GetPosition(SplitCanvas);
            UpdateSplitRatioFromPoint(p, imgRect, vm);
        }

        private void SplitCanvas_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (SplitCanvas.IsMouseCaptured)
            {
                SplitCanvas.ReleaseMouseCapture();
            }
        }

        /// <summary>
        /// Turns a pointer position into a fraction along the split axis of the displayed image.
        /// For example, x 300 over an image at x 100 with width 400 gives 0.5. The value is not
        /// clamped here and can fall outside 0..1 when dragging past the image; the visuals clamp
        /// it when drawn.
        /// </summary>
        private void UpdateSplitRatioFromPoint(Point p, Rect imgRect, ScanWorkspaceViewModel vm)
        {
            double ratio;
            if (vm.SplitDirectionIsVertical)
            {
                ratio = (p.X - imgRect.X) / imgRect.Width;
            }
            else
            {
                ratio = (p.Y - imgRect.Y) / imgRect.Height;
            }

            // The view model is updated first so that the redraw reads the new ratio.
            vm.UpdateSplitRatioFromDrag(ratio);
            UpdateSplitVisuals();
        }

        // Region Selector Interactions
        private void UpdateSelectorVisuals()
        {
            // Draws the region-of-interest box, its dimming mask, eight resize handles and a
            // dimensions badge from the view model's ROI in page pixels. The scale maps page
            // pixels to display units. If the page size is unknown, the displayed size stands in
            // for it, giving a scale of 1.
            if (!(DataContext is ScanWorkspaceViewModel vm) || !vm.IsSelectorToolActive) return;
            if (SelectorCanvas == null || SelectorCanvas.ActualWidth <= 0 || SelectorCanvas.ActualHeight <= 0) return;

            var imgRect = GetImageDisplayedRect();
            if (imgRect.IsEmpty || imgRect.Width <= 0 || imgRect.Height <= 0) return;

            var (pixW, pixH) = GetCurrentPagePixelDimensions(vm);
            if (pixW <= 0) pixW = (int)imgRect.Width;
            if (pixH <= 0) pixH = (int)imgRect.Height;

            double scaleX = imgRect.Width / pixW;
            double scaleY = imgRect.Height / pixH;

            // With no ROI, or one of zero size, every selector visual is hidden and the mask is
            // cleared.
            if (!vm.HasActiveRoi || vm.RoiWidth <= 0 || vm.RoiHeight <= 0)
            {
                SelectorMaskPath.Data = null;
                SelectorBoxRect.Visibility = Visibility.Collapsed;
                SelHandleTopLeft.Visibility = Visibility.Collapsed;
                SelHandleTopRight.Visibility = Visibility.Collapsed;
                SelHandleBottomLeft.Visibility = Visibility.Collapsed;
                SelHandleBottomRight.Visibility = Visibility.Collapsed;
                SelHandleTop.Visibility = Visibility.Collapsed;
                SelHandleBottom.Visibility = Visibility.Collapsed;
                SelHandleLeft.Visibility = Visibility.Collapsed;
                SelHandleRight.Visibility = Visibility.Collapsed;
                SelectorDimensionsBadge.Visibility = Visibility.Collapsed;
                return;
            }

            // Example: an image shown at x 20 and 500 wide for a 1000-pixel page gives scale 0.5,
            // so ROI x 200 is drawn at 120. Width and height are kept at 6 or more so tiny regions
            // stay visible.
            double vX = imgRect.X + (vm.RoiX * scaleX);
            double vY = imgRect.Y + (vm.RoiY * scaleY);
            double vW = Math.Max(6, vm.RoiWidth * scaleX);
            double vH = Math.Max(6, vm.RoiHeight * scaleY);

            SelectorBoxRect.Visibility = Visibility.Visible;
            Canvas.SetLeft(SelectorBoxRect, vX);
            Canvas.SetTop(SelectorBoxRect, vY);
            SelectorBoxRect.Width = vW;
            SelectorBoxRect.Height = vH;

            // Excluding the box from a full-canvas rectangle produces a mask with a hole, which
            // dims everything outside the selection.
            var combinedGeometry = new CombinedGeometry(
                GeometryCombineMode.Exclude,
                new RectangleGeometry(new Rect(0, 0, SelectorCanvas.ActualWidth, SelectorCanvas.ActualHeight)),
                new RectangleGeometry(new Rect(vX, vY, vW, vH))
            );
            SelectorMaskPath.Data = combinedGeometry;

            // Handles go on the four corners and on the four edge midpoints.
            ShowCenteredAt(SelHandleTopLeft, vX, vY);
            ShowCenteredAt(SelHandleTopRight, vX + vW, vY);
            ShowCenteredAt(SelHandleBottomLeft, vX, vY + vH);
            ShowCenteredAt(SelHandleBottomRight, vX + vW, vY + vH);
            ShowCenteredAt(SelHandleTop, vX + vW / 2, vY);
            ShowCenteredAt(SelHandleBottom, vX + vW / 2, vY + vH);
            ShowCenteredAt(SelHandleLeft, vX, vY + vH / 2);
            ShowCenteredAt(SelHandleRight, vX + vW, vY + vH / 2);

            SelectorDimensionsBadge.Visibility = Visibility.Visible;
            // The badge's x follows the box but stays between 10 and 140 short of the canvas's
            // right edge. Its y sits 26 above the box, but never higher than 8.
            Canvas.SetLeft(SelectorDimensionsBadge, Math.Clamp(vX, 10, Math.Max(10, SelectorCanvas.ActualWidth - 140)));
            Canvas.SetTop(SelectorDimensionsBadge, Math.Max(8, vY - 26));
        }

        /// <summary>
        /// Decides what a press at p will do. Corners are tested before edges, and edges before the
        /// interior, so a press within 10 units of a corner resizes two sides. Example: for a box
        /// at 50,50 of size 200×100, (55,48) gives TopLeft, (150,52) Top, (150,100) Move and
        /// (300,300) NewBox. Without an ROI the result is always NewBox.
        /// </summary>
        private SelectorDragMode HitTestSelectorHandle(Point p, Rect imgRect, ScanWorkspaceViewModel vm)
        {
            if (!vm.HasActiveRoi || vm.RoiWidth <= 0 || vm.RoiHeight <= 0)
                return SelectorDragMode.NewBox;

            var (pixW, pixH) = GetCurrentPagePixelDimensions(vm);
            if (pixW <= 0) pixW = (int)imgRect.Width;
            if (pixH <= 0) pixH = (int)imgRect.Height;

            double scaleX = imgRect.Width / pixW;
            double scaleY = imgRect.Height / pixH;

            double vX = imgRect.X + (vm.RoiX * scaleX);
            double vY = imgRect.Y + (vm.RoiY * scaleY);
            // Unlike the drawn box, width and height here have no 6-unit minimum, so the hit areas
            // follow the true scaled size.
            double vW = vm.RoiWidth * scaleX;
            double vH = vm.RoiHeight * scaleY;

            double tolerance = 10.0;

            bool Near(double x, double y) => Math.Abs(p.X - x) <= tolerance && Math.Abs(p.Y - y) <= tolerance;

            if (Near(vX, vY)) return SelectorDragMode.TopLeft;
            if (Near(vX + vW, vY)) return SelectorDragMode.TopRight;
            if (Near(vX, vY + vH)) return SelectorDragMode.BottomLeft;
            if (Near(vX + vW, vY + vH)) return SelectorDragMode.BottomRight;

            // An edge hit also requires the pointer to lie within that edge's span on the other
            // axis.
            if (Math.Abs(p.Y - vY) <= tolerance && p.X >= vX && p.X <= vX + vW) return SelectorDragMode.Top;
            if (Math.Abs(p.Y - (vY + vH)) <= tolerance && p.X >= vX && p.X <= vX + vW) return SelectorDragMode.Bottom;
            if (Math.Abs(p.X - vX) <= tolerance && p.Y >= vY && p.Y <= vY + vH) return SelectorDragMode.Left;
            if (Math.Abs(p.X - (vX + vW)) <= tolerance && p.Y >= vY && p.Y <= vY + vH) return SelectorDragMode.Right;

            if (p.X >= vX && p.X <= vX + vW && p.Y >= vY && p.Y <= vY + vH)
                return SelectorDragMode.Move;

            return SelectorDragMode.NewBox;
        }

        /// <summary>
        /// Starts a selector drag. It stores the hit mode, the press point and a snapshot of the
        /// ROI so later steps can be measured from the original box, then captures the mouse.
        /// </summary>
        private void SelectorCanvas_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!(DataContext is ScanWorkspaceViewModel vm) || !vm.IsSelectorToolActive) return;

            var imgRect = GetImageDisplayedRect();
            if (imgRect.IsEmpty || imgRect.Width <= 0 || imgRect.Height <= 0) return;

            var p = e.GetPosition(SelectorCanvas);
            _activeSelectorDragMode = HitTestSelectorHandle(p, imgRect, vm);
            _selectorDragStartPoint = p;
            _startRoiX = vm.RoiX;
            _startRoiY = vm.RoiY;
            _startRoiW = vm.RoiWidth;
            _startRoiH = vm.RoiHeight;

            SelectorCanvas.CaptureMouse();
        }
    }
}
