/*
 * Handles the scan workspace page's tool palette scrolling, its viewer resize propagation, its
 * rulers and margin guides, and its crop box overlay. A size change of the viewer image pushes the
 * displayed size into the view model and the overlay canvases, then queues ruler, layer and
 * mode-specific redraws at Loaded priority. Image bounds are mapped into each ruler's and each
 * overlay canvas's coordinate space through TransformToVisual. Margin drags share
 * _activeMarginDrag, _marginDragStartPoint and _dragStartMarginVal, which are set on button down
 * and cleared on button up. The crop box lives as fractions of the displayed image
 * (_cropRelX/Y/W/H), so drawing and hit-testing recompute pixels from the current layout each
 * time.
 */
using System;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using RenreLin.Application.Services;
using RenreLin.ViewModels;
using RenreLin.Views.Controls;

namespace RenreLin.Views.Pages
{
    public partial class ScanWorkspacePage : System.Windows.Controls.Page
    {
        private void ToolPaletteScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Only a change of vertical offset closes the popups; a ScrollChanged raised only by a
            // viewport or extent change, or by horizontal scrolling, has VerticalChange 0 and
            // leaves them open.
            if (e.VerticalChange != 0)
            {
                // Close all inline popups from tool palette
                BrightnessContrastToggle.IsChecked = false;
                DenoiseSharpenToggle.IsChecked = false;
                CleanToggle.IsChecked = false;
                ProfileToggle.IsChecked = false;
                MarginRulerToggle.IsChecked = false;
            }
        }

        private void ToolPaletteScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Forward wheel ticks to palette list manually
            if (sender is System.Windows.Controls.ScrollViewer sv)
            {
                // Scrolls a fixed 40 px per wheel event whatever the Delta magnitude: wheel up
                // (Delta > 0) moves offset 100 to 60, wheel down moves it to 140.
                sv.ScrollToVerticalOffset(sv.VerticalOffset - (e.Delta > 0 ? 40 : -40));
                // Marking the tunneling event handled also marks its bubbling MouseWheel pair, so
                // the ScrollViewer's default wheel scroll does not run on top of the 40-pixel
                // step.
                e.Handled = true;
            }
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            // The base handler runs first, then the workspace shortcut handler sees each key in
            // the tunneling phase, before focused child controls get it.
            base.OnPreviewKeyDown(e);
            this.HandleWorkspacePreviewKeyDown(e);
        }

        private void ViewerImage_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            var vm = DataContext as ScanWorkspaceViewModel;
            if (vm != null)
            {
                // A zero size (image collapsed or not yet measured) is skipped, so the view model
                // and overlays never receive 0 and keep their last usable size.
                if (ViewerImage.ActualWidth > 0 && ViewerImage.ActualHeight > 0)
                {
                    vm.CanvasDisplayWidth = ViewerImage.ActualWidth;
                    vm.CanvasDisplayHeight = ViewerImage.ActualHeight;
                    if (LayersCanvas != null)
                    {
                        // Overlay canvases are sized to the image so that coordinates computed
                        // against the image line up with what is drawn on them.
                        LayersCanvas.Width = ViewerImage.ActualWidth;
                        LayersCanvas.Height = ViewerImage.ActualHeight;
                    }
                    if (MetadataVisualCanvas != null)
                    {
                        MetadataVisualCanvas.Width = ViewerImage.ActualWidth;
                        MetadataVisualCanvas.Height = ViewerImage.ActualHeight;
                    }
                    // Viewport-anchored badge placement
                    vm.RefreshVisualBadgesPlacement();
                }

                // At most one mode redraw is queued, with crop taking precedence over erase and
                // erase over split; rulers and layers are queued in every case.
                if (vm.IsCropModeActive)
                {
                    // Loaded priority runs below Render, where layout happens, so the queued
                    // redraw reads transforms that already reflect the new size.
                    Dispatcher.InvokeAsync(() => UpdateCropVisuals(), DispatcherPriority.Loaded);
                }
                else if (vm.IsEraseModeActive)
                {
                    Dispatcher.InvokeAsync(() => UpdateBrushCursorVisual(null), DispatcherPriority.Loaded);
                }
                else if (vm.IsSplitModeActive)
                {
                    Dispatcher.InvokeAsync(() => UpdateSplitVisuals(), DispatcherPriority.Loaded);
                }

                Dispatcher.InvokeAsync(() => UpdateRulersAndGuides(), DispatcherPriority.Loaded);
                Dispatcher.InvokeAsync(() => UpdateLayersVisuals(), DispatcherPriority.Loaded);
            }
        }

        /// <summary>
        /// Returns the displayed bounds of the viewer image relative to the given visual,
        /// or to the first visible overlay canvas when none is given.
        /// </summary>
        private Rect GetImageDisplayedRect(Visual? relativeTo = null)
        {
            if (ViewerImage == null || ViewerImage.Source == null ||
                ViewerImage.ActualWidth <= 0 || ViewerImage.ActualHeight <= 0)
            {
                return Rect.Empty;
            }

            try
            {
                // The target is chosen in order: explicit argument, visible split canvas, visible
                // crop canvas, visible margin guides canvas, the image wrapper grid, and
                // CropCanvas only when ImageWrapperGrid is null.
                Visual? target = relativeTo
                    ?? (SplitCanvas != null && SplitCanvas.IsVisible ? SplitCanvas : null)
                    ?? (CropCanvas != null && CropCanvas.IsVisible ? CropCanvas : null)
                    ?? (MarginGuidesCanvas != null && MarginGuidesCanvas.IsVisible ? MarginGuidesCanvas : null)
                    ?? (Visual?)ImageWrapperGrid
                    ?? CropCanvas;

                // TransformBounds returns the axis-aligned bounding box of the transformed image,
                // so under rotation the rect covers the rotated image's extent rather than its
                // edges.
                return ViewerImage.TransformToVisual(target).TransformBounds(new Rect(0, 0, ViewerImage.ActualWidth, ViewerImage.ActualHeight));
            }
            catch
            {
                // TransformToVisual throws when the two visuals share no common ancestor, such as
                // before the page is connected; callers treat Rect.Empty as "skip this redraw".
                return Rect.Empty;
            }
        }

        /// <summary>
        /// Returns the scan page's actual scaled boundary dimensions in pixels (W, H).
        /// </summary>
        private (int Width, int Height) GetCurrentPagePixelDimensions(ScanWorkspaceViewModel? vm)
        {
            // Page model dimensions win when both are positive; a missing or zero value in either
            // falls through to the image source.
            int imgW = vm?.SelectedPage?.Width ?? 0;
            int imgH = vm?.SelectedPage?.Height ?? 0;

            if (imgW <= 0 || imgH <= 0)
            {
                if (ViewerImage?.Source is BitmapSource bitmap)
                {
                    // For a bitmap source, PixelWidth/PixelHeight give true pixel counts
                    // regardless of DPI.
                    imgW = bitmap.PixelWidth;
                    imgH = bitmap.PixelHeight;
                }
                else if (ViewerImage?.Source != null)
                {
                    // A non-bitmap ImageSource reports Width/Height in device-independent units,
                    // and the cast truncates, so 612.7 becomes 612.
                    imgW = (int)ViewerImage.Source.Width;
                    imgH = (int)ViewerImage.Source.Height;
                }

                if (vm?.SelectedPage != null && imgW > 0 && imgH > 0)
                {
                    // Fills in only the page fields that are still non-positive, so later calls
                    // take the first path and existing values are never overwritten.
                    if (vm.SelectedPage.Width <= 0) vm.SelectedPage.Width = imgW;
                    if (vm.SelectedPage.Height <= 0) vm.SelectedPage.Height = imgH;
                }
            }

            return (imgW, imgH);
        }

        private void UpdateRulersAndGuides()
        {
            if (TopRuler == null || LeftRuler == null || ViewerImage == null) return;

            // Redraws are skipped while the rotate animation plays, leaving the rulers as they
            // were until a later call after the animation.
            if (_isRotateAnimationPlaying)
            {
                return;
            }

            var vm = DataContext as ScanWorkspaceViewModel;
            if (vm == null || vm.SelectedPage == null || ViewerImage.Source == null ||
                ViewerImage.ActualWidth <= 0 || ViewerImage.ActualHeight <= 0 ||
                vm.IsContinuousFlowView)
            {
                // Any missing prerequisite, or continuous flow view, resets both rulers' page
                // length to 0 and hides the guides, so no values from a previous page stay
                // applied.
                TopRuler.PageVisualLength = 0;
                LeftRuler.PageVisualLength = 0;
                if (MarginGuidesCanvas != null) MarginGuidesCanvas.Visibility = Visibility.Collapsed;
                return;
            }

            if (MarginGuidesCanvas != null)
            {
                MarginGuidesCanvas.Visibility = vm.IsMarginGuidesVisible ? Visibility.Visible : Visibility.Collapsed;
            }

            try
            {
                // Each ruler gets the image bounds in its own coordinates: if the image starts 120
                // px into the top ruler and is 800 px wide, PageStartOffset is 120 and
                // PageVisualLength is 800, paired with the page's physical width in cm and its
                // left and right margins.
                var targetTop = ViewerImage.TransformToVisual(TopRuler).TransformBounds(new Rect(0, 0, ViewerImage.ActualWidth, ViewerImage.ActualHeight));
                var targetLeft = ViewerImage.TransformToVisual(LeftRuler).TransformBounds(new Rect(0, 0, ViewerImage.ActualWidth, ViewerImage.ActualHeight));

                TopRuler.PageStartOffset = targetTop.Left;
                TopRuler.PageVisualLength = targetTop.Width;
                TopRuler.PagePhysicalLength = vm.PhysicalPageWidthCm;
                TopRuler.MarginStart = vm.MarginLeftCm;
                TopRuler.MarginEnd = vm.MarginRightCm;

                LeftRuler.PageStartOffset = targetLeft.Top;
                LeftRuler.PageVisualLength = targetLeft.Height;
                LeftRuler.PagePhysicalLength = vm.PhysicalPageHeightCm;
                LeftRuler.MarginStart = vm.MarginTopCm;
                LeftRuler.MarginEnd = vm.MarginBottomCm;

                if (vm.IsMarginGuidesVisible)
                {
                    // Guides need the image rect in MarginGuidesCanvas coordinates, which differ
                    // from the ruler spaces computed above.
                    Rect imgRect = GetImageDisplayedRect(MarginGuidesCanvas);
                    if (!imgRect.IsEmpty && imgRect.Width > 0 && imgRect.Height > 0)
                    {
                        UpdateMarginGuidesVisuals(imgRect);
                    }
                }
            }
            catch
            {
            }
        }

        private void UpdateMarginGuidesVisuals(Rect imgRect)
        {
            if (MarginGuidesCanvas == null || DataContext is not ScanWorkspaceViewModel vm) return;

            if (!vm.IsMarginGuidesVisible || imgRect.IsEmpty || imgRect.Width <= 0 || imgRect.Height <= 0)
            {
                MarginGuidesCanvas.Visibility = Visibility.Collapsed;
                return;
            }

            MarginGuidesCanvas.Visibility = Visibility.Visible;

            // A 1 cm floor on page size keeps the divisions below away from zero.
            double physWcm = Math.Max(1.0, vm.PhysicalPageWidthCm);
            double physHcm = Math.Max(1.0, vm.PhysicalPageHeightCm);

            // Right and bottom are bounded by what the opposite margin leaves; Math.Max(0, ...)
            // keeps each upper bound at least 0 so Math.Clamp never gets max below min. Example
            // for a 21 cm width: left 25 clamps to 20.5, then right 3 clamps to 21 − 20.5 − 0.2 =
            // 0.3.
            double mL = Math.Clamp(vm.MarginLeftCm, 0, Math.Max(0, physWcm - 0.5));
            double mR = Math.Clamp(vm.MarginRightCm, 0, Math.Max(0, physWcm - mL - 0.2));
            double mT = Math.Clamp(vm.MarginTopCm, 0, Math.Max(0, physHcm - 0.5));
            double mB = Math.Clamp(vm.MarginBottomCm, 0, Math.Max(0, physHcm - mT - 0.2));

            // Guides sit proportionally across the displayed image. With Left 50, Width 840, a 21
            // cm page and 2.1 cm margins: guideX1 = 50 + 0.1 × 840 = 134, and guideX2 = 50 + (18.9
            // / 21) × 840 = 806.
            double guideX1 = imgRect.Left + (mL / physWcm) * imgRect.Width;
            double guideX2 = imgRect.Left + ((physWcm - mR) / physWcm) * imgRect.Width;
            double guideY1 = imgRect.Top + (mT / physHcm) * imgRect.Height;
            double guideY2 = imgRect.Top + ((physHcm - mB) / physHcm) * imgRect.Height;

            // Vertical guides span the full displayed image height, and horizontal guides span its
            // full width.
            MarginGuideLeft.X1 = guideX1; MarginGuideLeft.Y1 = imgRect.Top;
            MarginGuideLeft.X2 = guideX1; MarginGuideLeft.Y2 = imgRect.Bottom;

            MarginGuideRight.X1 = guideX2; MarginGuideRight.Y1 = imgRect.Top;
            MarginGuideRight.X2 = guideX2; MarginGuideRight.Y2 = imgRect.Bottom;

            MarginGuideTop.X1 = imgRect.Left; MarginGuideTop.Y1 = guideY1;
            MarginGuideTop.X2 = imgRect.Right; MarginGuideTop.Y2 = guideY1;

            MarginGuideBottom.X1 = imgRect.Left; MarginGuideBottom.Y1 = guideY2;
            MarginGuideBottom.X2 = imgRect.Right; MarginGuideBottom.Y2 = guideY2;

            // Badges sit 35 px left of or 12 px above their guide but are kept inside the image:
            // left ≥ Left + 2, right ≤ Right − 72, top ≥ Top + 2, bottom ≤ Bottom − 24.
            Canvas.SetLeft(MarginBadgeLeft, Math.Max(imgRect.Left + 2, guideX1 - 35));
            Canvas.SetTop(MarginBadgeLeft, imgRect.Top + 24);
            // Labels show the view model's unclamped margin values, while the guide positions use
            // the clamped ones.
            MarginBadgeLeftText.Text = LocalizationService.Instance.Format("swcI.T001", vm.MarginLeftCm);

            Canvas.SetLeft(MarginBadgeRight, Math.Min(imgRect.Right - 72, guideX2 - 35));
            Canvas.SetTop(MarginBadgeRight, imgRect.Top + 24);
            MarginBadgeRightText.Text = LocalizationService.Instance.Format("swcI.T002", vm.MarginRightCm);

            Canvas.SetLeft(MarginBadgeTop, imgRect.Left + 20);
            Canvas.SetTop(MarginBadgeTop, Math.Max(imgRect.Top + 2, guideY1 - 12));
            MarginBadgeTopText.Text = LocalizationService.Instance.Format("swcI.T003", vm.MarginTopCm);

            Canvas.SetLeft(MarginBadgeBottom, imgRect.Left + 20);
            Canvas.SetTop(MarginBadgeBottom, Math.Min(imgRect.Bottom - 24, guideY2 - 12));
            MarginBadgeBottomText.Text = LocalizationService.Instance.Format("swcI.T004", vm.MarginBottomCm);

            if (vm.IsMarginSafeShadingVisible)
            {
                // Safe-area size is floored at 0 in case the guides cross.
                double safeW = Math.Max(0, guideX2 - guideX1);
                double safeH = Math.Max(0, guideY2 - guideY1);

                var outerRect = new RectangleGeometry(imgRect);
                var innerRect = new RectangleGeometry(new Rect(guideX1, guideY1, safeW, safeH));

                // Exclude of the safe area from the full image leaves a frame covering only the
                // margins.
                MarginShadingPath.Data = new CombinedGeometry(GeometryCombineMode.Exclude, outerRect, innerRect);
            }
        }

        private void MarginGuidesCanvas_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (DataContext is not ScanWorkspaceViewModel vm || !vm.IsMarginGuidesVisible) return;

            if (e.OriginalSource is not DependencyObject dObj) return;

            // The dragged edge is the string Tag of the Border ancestor returned by FindAncestor
            // for the hit element; hits with no such Tag start no drag and fall through.
            var parentBorder = FindAncestor<Border>(dObj);
            string? edge = parentBorder?.Tag as string;

            if (edge != null)
            {
                // Start point and start margin are recorded so each move computes the margin from
                // the drag origin instead of adding increments, keeping rounding from
                // accumulating.
                _activeMarginDrag = edge;
                _marginDragStartPoint = e.GetPosition(MarginGuidesCanvas);
                _dragStartMarginVal = edge switch
                {
                    "Left" => vm.MarginLeftCm,
                    "Right" => vm.MarginRightCm,
                    "Top" => vm.MarginTopCm,
                    "Bottom" => vm.MarginBottomCm,
                    _ => 0
                };

                // Capture keeps move and up events arriving while the pointer leaves the canvas
                // mid-drag.
                MarginGuidesCanvas.CaptureMouse();
                e.Handled = true;
            }
        }

        private void MarginGuidesCanvas_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (_activeMarginDrag != null && DataContext is ScanWorkspaceViewModel vm)
            {
                // Only the rect's size is used below, so whichever canvas GetImageDisplayedRect
                // picks as its space does not change the scale.
                var imgRect = GetImageDisplayedRect();
                if (imgRect.IsEmpty || imgRect.Width <= 0 || imgRect.Height <= 0) return;

                System.Windows.Point currentPoint = e.GetPosition(MarginGuidesCanvas);

                double dxScreen = currentPoint.X - _marginDragStartPoint.X;
                double dyScreen = currentPoint.Y - _marginDragStartPoint.Y;

                double physWcm = Math.Max(1.0, vm.PhysicalPageWidthCm);
                double physHcm = Math.Max(1.0, vm.PhysicalPageHeightCm);

                // Screen-to-cm scale, e.g. 840 px over 21 cm gives 40 px/cm, so a 20 px drag of
                // the left guide to the right turns 2.0 cm into 2.5 cm.
                double pxPerCmX = imgRect.Width / physWcm;
                double pxPerCmY = imgRect.Height / physHcm;

                switch (_activeMarginDrag)
                {
                    case "Left":
                        {
                            double newVal = _dragStartMarginVal + (dxScreen / pxPerCmX);
                            // Each margin is kept at least 0.2 cm, leaves 0.5 cm between it and
                            // the opposite margin, and is rounded to 0.1 cm.
                            vm.MarginLeftCm = Math.Round(Math.Clamp(newVal, 0.2, physWcm - vm.MarginRightCm - 0.5), 1);
                        }
                        break;
                    case "Right":
                        {
                            // Right and bottom subtract the delta, because moving those guides
                            // outward (right or down) shrinks their margin.
                            double newVal = _dragStartMarginVal - (dxScreen / pxPerCmX);
                            vm.MarginRightCm = Math.Round(Math.Clamp(newVal, 0.2, physWcm - vm.MarginLeftCm - 0.5), 1);
                        }
                        break;
                    case "Top":
                        {
                            double newVal = _dragStartMarginVal + (dyScreen / pxPerCmY);
                            vm.MarginTopCm = Math.Round(Math.Clamp(newVal, 0.2, physHcm - vm.MarginBottomCm - 0.5), 1);
                        }
                        break;
                    case "Bottom":
                        {
                            double newVal = _dragStartMarginVal - (dyScreen / pxPerCmY);
                            vm.MarginBottomCm = Math.Round(Math.Clamp(newVal, 0.2, physHcm - vm.MarginTopCm - 0.5), 1);
                        }
                        break;
                }

                // Redrawing synchronously makes the guide follow the pointer during the drag.
                UpdateRulersAndGuides();
                e.Handled = true;
            }
        }

        private void MarginGuidesCanvas_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Capture is released only when this canvas started a drag, so other clicks pass
            // through untouched.
            if (_activeMarginDrag != null)
            {
                _activeMarginDrag = null;
                MarginGuidesCanvas.ReleaseMouseCapture();
                e.Handled = true;
            }
        }

        // ── IMAGE CROP (FULL BOX ADJUSTING & RESIZING) ──

        private void InitCropBox()
        {
            // Until layout yields an image rect of at least 10 × 10 px, the method re-queues
            // itself at Background priority, which is below Loaded, and keeps retrying with no
            // limit.
            var imgRect = GetImageDisplayedRect();
            if (imgRect.IsEmpty || imgRect.Width < 10 || imgRect.Height < 10)
            {
                Dispatcher.InvokeAsync(() => InitCropBox(), DispatcherPriority.Background);
                return;
            }

            // Default box is inset 7.5% on every side, leaving 85% of each dimension.
            _cropRelX = 0.075;
            _cropRelY = 0.075;
            _cropRelW = 0.85;
            _cropRelH = 0.85;

            var vm = DataContext as ScanWorkspaceViewModel;
            // Any ratio other than "Free", "Original" included, is applied by
            // ApplyAspectRatioLockRel on edge coordinates, which are then converted back to
            // position and size.
            if (vm != null && vm.ToolCropAspectRatio != "Free")
            {
                double l = _cropRelX;
                double t = _cropRelY;
                double r = _cropRelX + _cropRelW;
                double b = _cropRelY + _cropRelH;
                this.ApplyAspectRatioLockRel(ref l, ref t, ref r, ref b);
                _cropRelX = l; _cropRelY = t; _cropRelW = r - l; _cropRelH = b - t;
            }

            UpdateCropVisuals();
        }

        private void UpdateCropVisuals()
        {
            // Requires the crop canvas to be laid out; otherwise the call draws nothing and a
            // later size change redraws it.
            if (CropCanvas.ActualWidth <= 0 || CropCanvas.ActualHeight <= 0) return;

            var imgRect = GetImageDisplayedRect();
            if (imgRect.IsEmpty || imgRect.Width <= 0 || imgRect.Height <= 0) return;

            // Fractions map onto the displayed image: with X 100, Width 800 and relX 0.075, x =
            // 160 and w = 0.85 × 800 = 680, with a 10 px floor on size.
            double x = imgRect.X + _cropRelX * imgRect.Width;
            double y = imgRect.Y + _cropRelY * imgRect.Height;
            double w = Math.Max(10, _cropRelW * imgRect.Width);
            double h = Math.Max(10, _cropRelH * imgRect.Height);

            // The mask's outer rect extends 4000 px past both the canvas and the crop box, so the
            // dimming still covers content when the box or a zoomed view reaches beyond the
            // canvas.
            double viewL = Math.Min(0, x) - 4000.0;
            double viewT = Math.Min(0, y) - 4000.0;
            double viewR = Math.Max(CropCanvas.ActualWidth, x + w) + 4000.0;
            double viewB = Math.Max(CropCanvas.ActualHeight, y + h) + 4000.0;

            var outerRect = new RectangleGeometry(new Rect(viewL, viewT, viewR - viewL, viewB - viewT));
            var innerRect = new RectangleGeometry(new Rect(x, y, w, h));
            CropMaskPath.Data = new CombinedGeometry(GeometryCombineMode.Exclude, outerRect, innerRect);

            if (CropExpandedMarginPath != null)
            {
                // A fraction outside 0..1 (0.001 tolerance) means the box reaches past the page;
                // the part of the box beyond the page is then drawn separately.
                bool isOutsidePage = _cropRelX < -0.001 || _cropRelY < -0.001 || (_cropRelX + _cropRelW) > 1.001 || (_cropRelY + _cropRelH) > 1.001;
                if (isOutsidePage)
                {
                    var pageRect = new RectangleGeometry(imgRect);
                    CropExpandedMarginPath.Data = new CombinedGeometry(GeometryCombineMode.Exclude, innerRect, pageRect);
                    CropExpandedMarginPath.Visibility = Visibility.Visible;
                }
                else
                {
                    CropExpandedMarginPath.Visibility = Visibility.Collapsed;
                }
            }

            Canvas.SetLeft(CropBoxRect, x);
            Canvas.SetTop(CropBoxRect, y);
            CropBoxRect.Width = w;
            CropBoxRect.Height = h;

            // Two horizontal and two vertical lines split the box into thirds.
            double gridY1 = y + h / 3;
            double gridY2 = y + 2 * h / 3;
            double gridX1 = x + w / 3;
            double gridX2 = x + 2 * w / 3;

            CropGridH1.X1 = x; CropGridH1.Y1 = gridY1; CropGridH1.X2 = x + w; CropGridH1.Y2 = gridY1;
            CropGridH2.X1 = x; CropGridH2.Y1 = gridY2; CropGridH2.X2 = x + w; CropGridH2.Y2 = gridY2;
            CropGridV1.X1 = gridX1; CropGridV1.Y1 = y; CropGridV1.X2 = gridX1; CropGridV1.Y2 = y + h;
            CropGridV2.X1 = gridX2; CropGridV2.Y1 = y; CropGridV2.X2 = gridX2; CropGridV2.Y2 = y + h;

            // Corner handles are placed 5 px up and left of each corner; edge handles sit 12 px
            // before the edge midpoint along the edge and 3 px across it.
            Canvas.SetLeft(HandleTopLeft, x - 5); Canvas.SetTop(HandleTopLeft, y - 5);
            Canvas.SetLeft(HandleTopRight, x + w - 5); Canvas.SetTop(HandleTopRight, y - 5);
            Canvas.SetLeft(HandleBottomLeft, x - 5); Canvas.SetTop(HandleBottomLeft, y + h - 5);
            Canvas.SetLeft(HandleBottomRight, x + w - 5); Canvas.SetTop(HandleBottomRight, y + h - 5);
            Canvas.SetLeft(HandleTop, x + w / 2 - 12); Canvas.SetTop(HandleTop, y - 3);
            Canvas.SetLeft(HandleBottom, x + w / 2 - 12); Canvas.SetTop(HandleBottom, y + h - 3);
            Canvas.SetLeft(HandleLeft, x - 3); Canvas.SetTop(HandleLeft, y + h / 2 - 12);
            Canvas.SetLeft(HandleRight, x + w - 3); Canvas.SetTop(HandleRight, y + h / 2 - 12);

            if (DataContext is ScanWorkspaceViewModel vm)
            {
                var (imgW, imgH) = GetCurrentPagePixelDimensions(vm);
                if (imgW > 0 && imgH > 0)
                {
                    // Rotation is normalised into 0..359, negatives included: −90 gives (−90 +
                    // 360) % 360 = 270.
                    int rot = ((vm.SelectedPage?.Rotation ?? 0) % 360 + 360) % 360;
                    // Quarter turns swap the axes. A 2480 × 3508 page at 90° is shown 3508 wide,
                    // so relW 0.85 gives round(2981.8) = 2982 px.
                    int currentDispW = (rot == 90 || rot == 270) ? imgH : imgW;
                    int currentDispH = (rot == 90 || rot == 270) ? imgW : imgH;

                    int cropW = (int)Math.Round(_cropRelW * currentDispW);
                    int cropH = (int)Math.Round(_cropRelH * currentDispH);

                    string dims = $"{cropW} × {cropH} px";
                    // The ratio label is appended only for fixed ratios, not for "Free" or
                    // "Original".
                    if (vm.ToolCropAspectRatio != "Free" && vm.ToolCropAspectRatio != "Original")
                    {
                        dims += $" ({vm.ToolCropAspectRatio})";
                    }

                    CropDimensionsBadgeText.Text = dims;
                    vm.ToolCropDimensionsText = dims;

                    // The badge size is taken as 95 × 22, and it starts just below the box's
                    // bottom-right corner.
                    double bW = 95, bH = 22;
                    double bLeft = x + w - bW - 5;
                    double bTop = y + h + 6;

                    if (ImageScrollViewer != null && ImageScrollViewer.ActualWidth > 100 && ImageScrollViewer.ActualHeight > 100)
                    {
                        try
                        {
                            // The visible viewport corners, inset for the badge size, are mapped
                            // into crop canvas coordinates so the badge is clamped to what is on
                            // screen.
                            var vpTopLeft = ImageScrollViewer.TranslatePoint(new System.Windows.Point(10, 10), CropCanvas);
                            var vpBottomRight = ImageScrollViewer.TranslatePoint(new System.Windows.Point(ImageScrollViewer.ActualWidth - bW - 15, ImageScrollViewer.ActualHeight - bH - 10), CropCanvas);

                            // Below the viewport, the badge moves inside the box above its bottom
                            // edge; the top check runs afterwards, so it wins when both apply.
                            if (bTop > vpBottomRight.Y) bTop = y + h - bH - 6;
                            if (bTop < vpTopLeft.Y) bTop = vpTopLeft.Y + 6;
                            if (bLeft > vpBottomRight.X) bLeft = vpBottomRight.X;
                            if (bLeft < vpTopLeft.X) bLeft = vpTopLeft.X;
                        }
                        catch { }
                    }
                    else
                    {
                        // Without a usable scroll viewer, only the canvas bottom and left edges
                        // are checked.
                        if (bTop + bH + 3 > CropCanvas.ActualHeight) bTop = y + h - bH - 4;
                        if (bLeft < 0) bLeft = 6;
                    }

                    Canvas.SetLeft(CropDimensionsBadge, bLeft);
                    Canvas.SetTop(CropDimensionsBadge, bTop);
                }
            }
        }


        private CropDragHandle HitTestCropHandle(System.Windows.Point p, Rect imgRect)
        {
            // With no image rect, every press counts as starting a new box.
            if (imgRect.IsEmpty) return CropDragHandle.NewBox;

            double cx = imgRect.X + _cropRelX * imgRect.Width;
            double cy = imgRect.Y + _cropRelY * imgRect.Height;
            double cw = _cropRelW * imgRect.Width;
            double ch = _cropRelH * imgRect.Height;

            // Corners are tested first with a 14 px square tolerance, so a point 8 px right of and
            // 6 px below the top-left corner is TopLeft, even though it is also within the top
            // edge's range.
            double hitTol = 14;
            if (Math.Abs(p.X - cx) <= hitTol && Math.Abs(p.Y - cy) <= hitTol) return CropDragHandle.TopLeft;
            if (Math.Abs(p.X - (cx + cw)) <= hitTol && Math.Abs(p.Y - cy) <= hitTol) return CropDragHandle.TopRight;
            if (Math.Abs(p.X - cx) <= hitTol && Math.Abs(p.Y - (cy + ch)) <= hitTol) return CropDragHandle.BottomLeft;
            if (Math.Abs(p.X - (cx + cw)) <= hitTol && Math.Abs(p.Y - (cy + ch)) <= hitTol) return CropDragHandle.BottomRight;

            double edgeTol = 10;
            // Edges use 10 px across the edge and must fall within the box's span along it.
            if (Math.Abs(p.Y - cy) <= edgeTol && p.X >= cx && p.X <= cx + cw) return CropDragHandle.Top;
            if (Math.Abs(p.Y - (cy + ch)) <= edgeTol && p.X >= cx && p.X <= cx + cw) return CropDragHandle.Bottom;
            if (Math.Abs(p.X - cx) <= edgeTol && p.Y >= cy && p.Y <= cy + ch) return CropDragHandle.Left;
            if (Math.Abs(p.X - (cx + cw)) <= edgeTol && p.Y >= cy && p.Y <= cy + ch) return CropDragHandle.Right;

            // The strict interior moves the box, and anything else starts a new box.
            if (p.X > cx && p.X < cx + cw && p.Y > cy && p.Y < cy + ch) return CropDragHandle.Move;

            return CropDragHandle.NewBox;
        }
    }
}
