/*
 * Lets the user edit a crop rectangle and draw erase marks over the page image. The crop rectangle
 * is kept as fractions of the displayed image (_cropRelX/Y/W/H). Pressing the mouse saves the
 * starting rectangle and the grabbed handle, moving recomputes the rectangle from those saved
 * values, and releasing ends the drag. Applying the crop maps the fractions back through the page
 * rotation to source pixels before calling the view model. Erasing records each brush stroke
 * twice: as a polyline in screen space and as a list of source-pixel points, while rectangle mode
 * only drags a marquee. Every handler returns early unless the view model's matching mode flag is
 * set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using RenreLin.Application.Services;
using RenreLin.Domain.Enums;
using RenreLin.ViewModels;

namespace RenreLin.Views.Pages;

public partial class ScanWorkspacePage : Page
{
    // ─── CROP RECT STATE (relative 0.0 → 1.0 khung hình thật) ──────────────────

    private void CropCanvas_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        // When crop mode is off the handler returns without marking the event handled, so other
        // handlers still receive it.
        if (DataContext is not ScanWorkspaceViewModel vm || !vm.IsCropModeActive) return;
        var imgRect = GetImageDisplayedRect();
        // Every relative coordinate below divides by the displayed width or height, so a zero or
        // empty rectangle must stop here.
        if (imgRect.IsEmpty || imgRect.Width <= 0 || imgRect.Height <= 0) return;

        var currentPoint = e.GetPosition(CropCanvas);

        // Without mouse capture no drag is in progress, so the handler only sets a hover cursor
        // from the handle under the pointer. Any result with no matching case shows the cross
        // cursor.
        if (!CropCanvas.IsMouseCaptured)
        {
            var hoverHandle = HitTestCropHandle(currentPoint, imgRect);
            CropCanvas.Cursor = hoverHandle switch
            {
                CropDragHandle.TopLeft or CropDragHandle.BottomRight => Cursors.SizeNWSE,
                CropDragHandle.TopRight or CropDragHandle.BottomLeft => Cursors.SizeNESW,
                CropDragHandle.Top or CropDragHandle.Bottom => Cursors.SizeNS,
                CropDragHandle.Left or CropDragHandle.Right => Cursors.SizeWE,
                CropDragHandle.Move => Cursors.SizeAll,
                _ => Cursors.Cross
            };
            return;
        }

        // Di chuyển/Kéo resize khung nháp trong thời gian thực (Live Drag)
        var dx = (currentPoint.X - _cropDragStartPoint.X) / imgRect.Width;
        // dx and dy are the pointer's travel since the press, as fractions of the displayed image.
        // For example, 50 px across a 500 px wide image gives dx = 0.1.
        var dy = (currentPoint.Y - _cropDragStartPoint.Y) / imgRect.Height;

        // These default bounds allow the rectangle to reach well beyond the image, from -3 to 4
        // image widths or heights, and apply when the viewport can't be measured.
        double minRelX = -3.0, maxRelX = 4.0, minRelY = -3.0, maxRelY = 4.0;

        // When the scroll viewer is larger than 50 px each way, the bounds become its visible area
        // inset by 14 px, converted to image fractions. For example, an inset left edge at canvas
        // x=20 with the image at x=120 and 400 px wide gives minRelX = (20-120)/400 = -0.25.
        if (ImageScrollViewer != null && ImageScrollViewer.ActualWidth > 50 && ImageScrollViewer.ActualHeight > 50)
        {
            // If TranslatePoint throws, for example when the two elements share no visual
            // ancestor, the catch keeps the default bounds.
            try
            {
                const double hoverZone = 14.0;
                Point topLeftInCanvas = ImageScrollViewer.TranslatePoint(new Point(hoverZone, hoverZone), CropCanvas);
                Point bottomRightInCanvas = ImageScrollViewer.TranslatePoint(new Point(ImageScrollViewer.ActualWidth - hoverZone, ImageScrollViewer.ActualHeight - hoverZone), CropCanvas);

                minRelX = (topLeftInCanvas.X - imgRect.X) / imgRect.Width;
                minRelY = (topLeftInCanvas.Y - imgRect.Y) / imgRect.Height;
                maxRelX = (bottomRightInCanvas.X - imgRect.X) / imgRect.Width;
                maxRelY = (bottomRightInCanvas.Y - imgRect.Y) / imgRect.Height;
            }
            catch { }
        }

        switch (_activeCropHandle)
        {
            case CropDragHandle.Move:
                // Move keeps the size and shifts only the origin, with the upper limit reduced by
                // the width so the far edge stays inside the bounds. Math.Max keeps the clamp's
                // minimum at or below its maximum when the rectangle is wider than the bounds,
                // because Math.Clamp throws otherwise.
                double moveRelX = Math.Clamp(_dragStartRelX + dx, minRelX, Math.Max(minRelX, maxRelX - _cropRelW));
                double moveRelY = Math.Clamp(_dragStartRelY + dy, minRelY, Math.Max(minRelY, maxRelY - _cropRelH));
                _cropRelX = moveRelX;
                _cropRelY = moveRelY;
                break;

            case CropDragHandle.NewBox:
                // A new box spans from the press point to the current point. It is normalised with
                // Min and Max so that dragging in any direction gives left < right and top <
                // bottom.
                var startRelX = (_cropDragStartPoint.X - imgRect.X) / imgRect.Width;
                var startRelY = (_cropDragStartPoint.Y - imgRect.Y) / imgRect.Height;
                var currRelX = (currentPoint.X - imgRect.X) / imgRect.Width;
                var currRelY = (currentPoint.Y - imgRect.Y) / imgRect.Height;

                double l = Math.Min(startRelX, currRelX);
                double t = Math.Min(startRelY, currRelY);
                double r = Math.Max(startRelX, currRelX);
                double b = Math.Max(startRelY, currRelY);

                // Each axis is clamped into the bounds with a minimum span of 0.02, which is 2% of
                // the displayed image dimension.
                l = Math.Clamp(l, minRelX, maxRelX - 0.02);
                r = Math.Clamp(r, l + 0.02, maxRelX);
                t = Math.Clamp(t, minRelY, maxRelY - 0.02);
                b = Math.Clamp(b, t + 0.02, maxRelY);

                ApplyAspectRatioLockRel(ref l, ref t, ref r, ref b);

                _cropRelX = l;
                _cropRelY = t;
                // Math.Max keeps the stored size at least 0.02 even if the aspect lock shrank it.
                _cropRelW = Math.Max(0.02, r - l);
                _cropRelH = Math.Max(0.02, b - t);
                break;

            default:
                // Resizing starts from the edges saved at the press. Only the edges that belong to
                // the grabbed handle move, and each moving edge stays at least 0.02 from its
                // opposite edge.
                double l_r0 = _dragStartRelX;
                double t_r0 = _dragStartRelY;
                double r_r0 = _dragStartRelX + _dragStartRelW;
                double b_r0 = _dragStartRelY + _dragStartRelH;

                if (_activeCropHandle == CropDragHandle.TopLeft || _activeCropHandle == CropDragHandle.Left || _activeCropHandle == CropDragHandle.BottomLeft)
                    l_r0 = Math.Clamp(_dragStartRelX + dx, minRelX, r_r0 - 0.02);
                if (_activeCropHandle == CropDragHandle.TopRight || _activeCropHandle == CropDragHandle.Right || _activeCropHandle == CropDragHandle.BottomRight)
                    r_r0 = Math.Clamp(_dragStartRelX + _dragStartRelW + dx, l_r0 + 0.02, maxRelX);
                if (_activeCropHandle == CropDragHandle.TopLeft || _activeCropHandle == CropDragHandle.Top || _activeCropHandle == CropDragHandle.TopRight)
                    t_r0 = Math.Clamp(_dragStartRelY + dy, minRelY, b_r0 - 0.02);
                if (_activeCropHandle == CropDragHandle.BottomLeft || _activeCropHandle == CropDragHandle.Bottom || _activeCropHandle == CropDragHandle.BottomRight)
                    b_r0 = Math.Clamp(_dragStartRelY + _dragStartRelH + dy, t_r0 + 0.02, maxRelY);

                // The edges before the lock are kept for the check below. Top isn't saved because
                // the lock never changes it.
                double l_pre = l_r0, r_pre = r_r0, b_pre = b_r0;
                ApplyAspectRatioLockRel(ref l_r0, ref t_r0, ref r_r0, ref b_r0);

                // If the lock pushed an edge past both the bounds and its pre-lock position, this
                // frame is dropped and the rectangle keeps its previous value. For example,
                // pre-lock right 0.9 with max 0.95 and a locked right of 1.1 is rejected.
                if (l_r0 < Math.Min(minRelX, l_pre) || r_r0 > Math.Max(maxRelX, r_pre) || b_r0 > Math.Max(maxRelY, b_pre)) break;

                _cropRelX = l_r0;
                _cropRelY = t_r0;
                _cropRelW = Math.Max(0.02, r_r0 - l_r0);
                _cropRelH = Math.Max(0.02, b_r0 - t_r0);
                break;
        }

        // The visuals are redrawn on every drag frame, and the event is marked handled.
        UpdateCropVisuals();
        e.Handled = true;
    }

    /// <summary>
    /// Adjusts the edges so the displayed rectangle matches the selected aspect ratio, and never
    /// changes top. An unknown ratio name gives null and leaves the edges unchanged.
    /// </summary>
    private void ApplyAspectRatioLockRel(ref double left, ref double top, ref double right, ref double bottom)
    {
        if (DataContext is not ScanWorkspaceViewModel vm) return;
        var imgRect = GetImageDisplayedRect();
        if (imgRect.IsEmpty || imgRect.Width <= 0 || imgRect.Height <= 0) return;

        // Each ratio is width over height in displayed pixels. "Original" uses the displayed
        // image's own shape, which makes relative width equal relative height.
        double? ratio = vm.ToolCropAspectRatio switch
        {
            "1:1" => 1.0,
            "4:3" => 4.0 / 3.0,
            "16:9" => 16.0 / 9.0,
            "A4" => 0.7071135624381276,
            "A3" => 0.7071135624381276,
            "Letter" => 0.7727272727272728,
            "Legal" => 0.6071428571428571,
            "Original" => imgRect.Height > 0 ? (imgRect.Width / imgRect.Height) : null,
            _ => null
        };

        if (ratio.HasValue && ratio.Value > 0)
        {
            // Converts the pixel ratio into a ratio of fractions: relW/relH = ratio × H/W. For
            // example, 16:9 on an 800×600 display gives 1.333, so relH 0.3 yields relW 0.4, which
            // is 320×180 px.
            double pixelRatio = ratio.Value * (imgRect.Height / imgRect.Width);
            double newRelW = right - left;
            double newRelH = bottom - top;

            // The Left and Right handles derive height from width by moving bottom. Every other
            // handle value, including NewBox and None, derives width from height.
            if (_activeCropHandle == CropDragHandle.Left || _activeCropHandle == CropDragHandle.Right)
            {
                double heightPx = newRelW / pixelRatio;
                bottom = top + heightPx;
            }
            else
            {
                double widthPx = newRelH * pixelRatio;
                // The left-side corners keep the right edge fixed and move left, while the others
                // keep left fixed and move right.
                if (_activeCropHandle == CropDragHandle.TopLeft || _activeCropHandle == CropDragHandle.BottomLeft)
                    left = right - widthPx;
                else
                    right = left + widthPx;
            }
        }
    }

    /// <summary>
    /// Saves the press point and the current rectangle, so move events compute from fixed start
    /// values instead of accumulating error. Capturing the mouse keeps moves arriving outside the
    /// canvas and tells the move handler that a drag is active.
    /// </summary>
    private void CropCanvas_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is not ScanWorkspaceViewModel vm || !vm.IsCropModeActive) return;
        var imgRect = GetImageDisplayedRect();
        // Only emptiness is checked here, while the move handler also rejects zero sizes before
        // dividing.
        if (imgRect.IsEmpty) return;

        _cropDragStartPoint = e.GetPosition(CropCanvas);
        _dragStartRelX = _cropRelX;
        _dragStartRelY = _cropRelY;
        _dragStartRelW = _cropRelW;
        _dragStartRelH = _cropRelH;

        _activeCropHandle = HitTestCropHandle(_cropDragStartPoint, imgRect);
        CropCanvas.CaptureMouse();
        e.Handled = true;
    }

    private void CropCanvas_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Acts only on a drag this canvas captured. Resetting the handle to None means later
        // aspect-ratio changes take the derive-width-from-height branch.
        if (CropCanvas.IsMouseCaptured)
        {
            CropCanvas.ReleaseMouseCapture();
            _activeCropHandle = CropDragHandle.None;
            UpdateCropVisuals();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Sets the rectangle to the whole displayed image, from 0 to 1 on each axis.
    /// </summary>
    private void CropSelectAll_Click(object sender, RoutedEventArgs e)
    {
        _cropRelX = 0.0;
        _cropRelY = 0.0;
        _cropRelW = 1.0;
        _cropRelH = 1.0;
        UpdateCropVisuals();
    }

    private void CropAspectRatio_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // An item with no string tag is stored as "Free". For any other value the lock is applied
        // to the current rectangle at once, using the current handle, which is normally None after
        // a mouse-up.
        if (CropAspectRatioComboBox?.SelectedItem is ComboBoxItem item && DataContext is ScanWorkspaceViewModel vm)
        {
            vm.ToolCropAspectRatio = item.Tag as string ?? "Free";

            if (vm.ToolCropAspectRatio != "Free")
            {
                double l = _cropRelX, t = _cropRelY, r = _cropRelX + _cropRelW, b = _cropRelY + _cropRelH;
                ApplyAspectRatioLockRel(ref l, ref t, ref r, ref b);
                _cropRelX = l; _cropRelY = t; _cropRelW = r - l; _cropRelH = b - t;
                UpdateCropVisuals();
            }
        }
    }

    /// <summary>
    /// Runs inside SafeDialogAsync with a localized title and turns the displayed fractions into a
    /// source-pixel crop.
    /// </summary>
    private void CropApply_Click(object sender, RoutedEventArgs e)
        => SafeDialogAsync(LocalizationService.Instance["swcs.S011"], async () =>
        {
            if (DataContext is not ScanWorkspaceViewModel vm || vm.SelectedPage == null) return;
            var (origW, origH) = GetCurrentPagePixelDimensions(vm);
            // If the page dimensions are unknown, crop mode is cancelled through the command
            // instead of applying anything.
            if (origW <= 0 || origH <= 0) { vm.CancelCropCommand.Execute(null); return; }

            // Normalises any rotation into 0–359, so -90 becomes (-90 + 360) % 360 = 270. Values
            // other than 90, 180 or 270 use the unrotated mapping.
            int rotateSteps = ((vm.SelectedPage.Rotation % 360) + 360) % 360;
            double dispL, dispT, dispW, dispH;
            switch (rotateSteps)
            {
                // The rectangle is drawn on the rotated display, so it is mapped back to the
                // unrotated image. For 90°, x=0.1, w=0.2, y=0.3, h=0.4 gives L=0.3, T=1-0.3=0.7,
                // W=0.4, H=0.2.
                case 90:
                    dispL = _cropRelY; dispT = 1.0 - (_cropRelX + _cropRelW);
                    dispW = _cropRelH; dispH = _cropRelW;
                    break;
                case 180:
                    dispL = 1.0 - (_cropRelX + _cropRelW); dispT = 1.0 - (_cropRelY + _cropRelH);
                    dispW = _cropRelW; dispH = _cropRelH;
                    break;
                case 270:
                    dispL = 1.0 - (_cropRelY + _cropRelH); dispT = _cropRelX;
                    dispW = _cropRelH; dispH = _cropRelW;
                    break;
                default:
                    dispL = _cropRelX; dispT = _cropRelY;
                    dispW = _cropRelW; dispH = _cropRelH;
                    break;
            }

            // Fractions are scaled by source pixel size and rounded, so 0.3 of a 2000 px width
            // gives 600.
            int cropX = (int)Math.Round(dispL * origW);
            int cropY = (int)Math.Round(dispT * origH);
            int cropW = (int)Math.Round(dispW * origW);
            int cropH = (int)Math.Round(dispH * origH);

            // Width and height are raised to at least 10 px, while the position is passed on as
            // computed.
            cropW = Math.Max(10, cropW);
            cropH = Math.Max(10, cropH);

            await vm.ApplyCropRectAsync(cropX, cropY, cropW, cropH);
        });

    // ─── FIT CROP TO STANDARD PAPER SIZE ─────────────────────────────────────────
    private void CropExpandToPaper_Click(object sender, RoutedEventArgs e)
    {
        // Builds a centred rectangle with the proportions of a paper size at the page DPI, using
        // 300 when the page DPI isn't positive.
        if (DataContext is not ScanWorkspaceViewModel vm || vm.SelectedPage == null) return;

        var (origW, origH) = GetCurrentPagePixelDimensions(vm);
        if (origW <= 0 || origH <= 0) return;

        int pageDpi = vm.SelectedPage.Dpi > 0 ? vm.SelectedPage.Dpi : 300;

        int rotateSteps = ((vm.SelectedPage.Rotation % 360) + 360) % 360;
        // A 90° or 270° rotation swaps the visible width and height relative to the source.
        int visibleW = (rotateSteps == 90 || rotateSteps == 270) ? origH : origW;
        int visibleH = (rotateSteps == 90 || rotateSteps == 270) ? origW : origH;

        // Only A3, Letter, Legal and A5 pass through. Any other selection, including Free or 16:9,
        // uses A4.
        string selectedPaper = vm.ToolCropAspectRatio switch
        {
            "A3" => "A3",
            "Letter" => "Letter",
            "Legal" => "Legal",
            "A5" => "A5",
            _ => "A4"
        };

        // A square image counts as portrait.
        bool isLandscape = visibleW > visibleH;
        var (paperPxW, paperPxH) = PaperDimensions.GetSizePx(selectedPaper, pageDpi, isLandscape);

        // Fractions of the visible image, which exceed 1 when the paper is larger than the scan.
        double relW = (double)paperPxW / visibleW;
        double relH = (double)paperPxH / visibleH;

        // When the paper is smaller than the image on both axes, both fractions are scaled by the
        // larger factor so the rectangle covers the whole image. For example, 0.8 and 0.5 are
        // scaled by 2 to give 1.6 and 1.0.
        if (relW < 1.0 && relH < 1.0)
        {
            double scaleUp = Math.Max(1.0 / relW, 1.0 / relH);
            relW *= scaleUp;
            relH *= scaleUp;
        }

        // Centring gives a negative origin whenever a fraction exceeds 1.
        _cropRelW = relW;
        _cropRelH = relH;
        _cropRelX = (1.0 - relW) / 2.0;
        _cropRelY = (1.0 - relH) / 2.0;

        // Zooms out if the new rectangle wouldn't fit in the viewport.
        EnsureCropRectFitsViewport(vm, relW, relH);
        UpdateCropVisuals();
    }

    /// <summary>
    /// Changes only the zoom and leaves the rectangle itself untouched.
    /// </summary>
    private void CropFitToView_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is ScanWorkspaceViewModel vm)
        {
            EnsureCropRectFitsViewport(vm, _cropRelW, _cropRelH);
            UpdateCropVisuals();
        }
    }

    /// <summary>
    /// Lowers ZoomLevel when the rectangle at its current display size is larger than the viewport
    /// minus 72 px, with a floor of 150 px. For example, zoom 1.0 with a 1200×800 crop in a
    /// 1000×700 viewer gives min(928/1200, 628/800) ≈ 0.773, so zoom becomes 0.77.
    /// </summary>
    private void EnsureCropRectFitsViewport(ScanWorkspaceViewModel viewModel, double relW, double relH)
    {
        var imgRect = GetImageDisplayedRect();
        if (imgRect.IsEmpty || imgRect.Width <= 0 || imgRect.Height <= 0) return;

        // A missing viewer, or one 100 px or smaller, is treated as not yet laid out.
        if (ImageScrollViewer == null || ImageScrollViewer.ActualWidth <= 100 || ImageScrollViewer.ActualHeight <= 100)
            return;

        double cropPxWidth = relW * imgRect.Width;
        double cropPxHeight = relH * imgRect.Height;

        double maxVisibleW = Math.Max(150.0, ImageScrollViewer.ActualWidth - 72.0);
        double maxVisibleH = Math.Max(150.0, ImageScrollViewer.ActualHeight - 72.0);

        if (cropPxWidth > maxVisibleW || cropPxHeight > maxVisibleH)
        {
            double scaleToFitViewport = Math.Min(maxVisibleW / cropPxWidth, maxVisibleH / cropPxHeight);

            // Factors of 0.98 or more are ignored, and because the factor is below 1 this method
            // only ever zooms out, clamped to 0.10–5.00.
            if (scaleToFitViewport < 0.98)
            {
                double targetZoom = viewModel.ZoomLevel * scaleToFitViewport;
                double clampedZoom = Math.Clamp(Math.Round(targetZoom, 2), 0.10, 5.00);
                viewModel.ZoomLevel = clampedZoom;
            }
        }
    }

    // ─── TOOL Ổ NÉ DRAWING & RECT SELECTION HANDLERS ─────────────────────────────

    /// <summary>
    /// Cập nhật vòng tròn dao xóa trên MousePos (Brush Cursor).
    /// </summary>
    private void UpdateBrushCursorVisual(Point? mousePos = null)
    {
        // Sizes a circle to the brush footprint in screen pixels and centres it on the pointer.
        if (DataContext is not ScanWorkspaceViewModel vm || !vm.IsEraseModeActive || BrushCursorCircle == null)
            return;

        if (vm.ToolEraseShape != "Brush")
        {
            BrushCursorCircle.Visibility = Visibility.Collapsed;
            return;
        }

        var imgRect = GetImageDisplayedRect();
        // The circle is hidden when no image is shown.
        if (imgRect.IsEmpty || imgRect.Width <= 0) { BrushCursorCircle.Visibility = Visibility.Collapsed; return; }

        var (origW, origH) = GetCurrentPagePixelDimensions(vm);
        if (origW <= 0 || origH <= 0) return;

        int rotation = ((vm.SelectedPage?.Rotation ?? 0) % 360 + 360) % 360;
        int visibleW = (rotation == 90 || rotation == 270) ? origH : origW;
        // scale is screen pixels per source pixel, using the source height as visible width for
        // 90° or 270°. For example, a 3000 px dimension shown 600 px wide gives 0.2, so a 50 px
        // brush becomes 10 px.
        double scale = imgRect.Width / visibleW;

        // The circle is never smaller than 4 px, so it stays visible for tiny brushes.
        double dotSize = Math.Max(4.0, vm.ToolBrushSize * scale);
        BrushCursorCircle.Width = dotSize;
        BrushCursorCircle.Height = dotSize;

        // With no point passed in, the current mouse position relative to EraseCanvas is used.
        var pos = mousePos ?? Mouse.GetPosition(EraseCanvas);
        Canvas.SetLeft(BrushCursorCircle, pos.X - (dotSize / 2));
        Canvas.SetTop(BrushCursorCircle, pos.Y - (dotSize / 2));
        BrushCursorCircle.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Converts a screen point to source-pixel coordinates. The point is first clamped into the
    /// image, so off-image points land on its border, and then the rotation is undone as in
    /// CropApply_Click.
    /// </summary>
    private Imaging.Processors.ErasePoint ScreenToImagePixel(Point p, Rect imgRect, int rotation, int origW, int origH)
    {
        double relX = Math.Clamp((p.X - imgRect.X) / imgRect.Width, 0.0, 1.0);
        double relY = Math.Clamp((p.Y - imgRect.Y) / imgRect.Height, 0.0, 1.0);

        double displayedX, displayedY;
        switch (rotation)
        {
            // For example, at 90° relX 0.25 and relY 0.5 become (0.5, 0.75), which on a 2000×3000
            // source is (1000, 2250).
            case 90:
                displayedX = relY;
                displayedY = 1.0 - relX;
                break;
            case 180:
                displayedX = 1.0 - relX;
                displayedY = 1.0 - relY;
                break;
            case 270:
                displayedX = 1.0 - relY;
                displayedY = relX;
                break;
            default:
                displayedX = relX;
                displayedY = relY;
                break;
        }

        // The result is returned in unrounded source pixels.
        return new Imaging.Processors.ErasePoint(displayedX * origW, displayedY * origH);
    }

    private void EraseCanvas_MouseEnter(object sender, MouseEventArgs e)
    {
        UpdateBrushCursorVisual(e.GetPosition(EraseCanvas));
    }

    /// <summary>
    /// Hides the brush circle when the pointer leaves the canvas.
    /// </summary>
    private void EraseCanvas_MouseLeave(object sender, MouseEventArgs e)
    {
        if (BrushCursorCircle != null)
            BrushCursorCircle.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Starts an erase action. Brush mode opens a stroke, rectangle mode opens a marquee, and any
    /// other shape starts nothing but still marks the event handled.
    /// </summary>
    private void EraseCanvas_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is not ScanWorkspaceViewModel vm || !vm.IsEraseModeActive) return;
        var imgRect = GetImageDisplayedRect();
        if (imgRect.IsEmpty || imgRect.Width <= 0 || imgRect.Height <= 0) return;

        var (origW, origH) = GetCurrentPagePixelDimensions(vm);
        if (origW <= 0 || origH <= 0) return;

        int rotation = ((vm.SelectedPage?.Rotation ?? 0) % 360 + 360) % 360;
        int visibleW = (rotation == 90 || rotation == 270) ? origH : origW;
        double scale = imgRect.Width / visibleW;

        Point currentPos = e.GetPosition(EraseCanvas);

        if (vm.ToolEraseShape == "Brush")
        {
            // Uses the same scale as the cursor circle, so the stroke matches its diameter except
            // for the 2 px minimum instead of 4 px.
            double dotThickness = Math.Max(2.0, vm.ToolBrushSize * scale);

            // The translucent red polyline is only on-screen feedback. It is added to the
            // container and also tracked in _eraseVisualElements.
            _currentStrokeLine = new Polyline
            {
                Stroke = new SolidColorBrush(Color.FromArgb(160, 255, 69, 58)),
                StrokeThickness = dotThickness,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                IsHitTestVisible = false
            };
            _currentStrokeLine.Points.Add(currentPos);
            EraseStrokesContainer.Children.Add(_currentStrokeLine);
            _eraseVisualElements.Add(_currentStrokeLine);

            // The parallel stroke data keeps its size and points in source pixels, starting with
            // the converted press point.
            _currentStrokeData = new Imaging.Processors.EraseStroke
            {
                Size = vm.ToolBrushSize,
                Points = new List<Imaging.Processors.ErasePoint>
                {
                    ScreenToImagePixel(currentPos, imgRect, rotation, origW, origH)
                }
            };

            // The move handler extends the stroke only while both this flag and the mouse capture
            // are set.
            _isDrawingErase = true;
            EraseCanvas.CaptureMouse();
        }
        else if (vm.ToolEraseShape == "Rectangle")
        {
            // The anchor point is saved and a zero-size marquee appears at the press point.
            _rectStartPoint = currentPos;
            _isDrawingErase = true;
            Canvas.SetLeft(EraseRectMarquee, currentPos.X);
            Canvas.SetTop(EraseRectMarquee, currentPos.Y);
            EraseRectMarquee.Width = 0;
            EraseRectMarquee.Height = 0;
            EraseRectMarquee.Visibility = Visibility.Visible;
            EraseCanvas.CaptureMouse();
        }

        UpdateBrushCursorVisual(currentPos);
        e.Handled = true;
    }

    private void EraseCanvas_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (DataContext is not ScanWorkspaceViewModel vm || !vm.IsEraseModeActive) return;

        Point currentPos = e.GetPosition(EraseCanvas);
        // The brush circle follows the pointer even when nothing is being drawn.
        UpdateBrushCursorVisual(currentPos);

        // Without an active, captured drawing, the move is treated as hover only.
        if (!_isDrawingErase || !EraseCanvas.IsMouseCaptured) return;

        var imgRect = GetImageDisplayedRect();
        if (imgRect.IsEmpty || imgRect.Width <= 0 || imgRect.Height <= 0) return;

        var (origW, origH) = GetCurrentPagePixelDimensions(vm);
        if (origW <= 0 || origH <= 0) return;

        int rotation = ((vm.SelectedPage?.Rotation ?? 0) % 360 + 360) % 360;

        if (vm.ToolEraseShape == "Brush" && _currentStrokeLine != null && _currentStrokeData != null)
        {
            // Points within 1.5 px of the last point on both axes are skipped for both lists,
            // which keeps them at equal length.
            if (_currentStrokeLine.Points.Count > 0)
            {
                var last = _currentStrokeLine.Points[_currentStrokeLine.Points.Count - 1];
                if (Math.Abs(last.X - currentPos.X) < 1.5 && Math.Abs(last.Y - currentPos.Y) < 1.5)
                    return;
            }

            // Points are added in pairs, so index i in the polyline matches index i in the stroke
            // data.
            _currentStrokeLine.Points.Add(currentPos);
            _currentStrokeData.Points.Add(ScreenToImagePixel(currentPos, imgRect, rotation, origW, origH));
        }
        else if (vm.ToolEraseShape == "Rectangle")
        {
            // Min and Abs give the marquee a non-negative size for any drag direction. It stays in
            // screen coordinates and isn't converted to pixels here.
            var x = Math.Min(_rectStartPoint.X, currentPos.X);
            var y = Math.Min(_rectStartPoint.Y, currentPos.Y);
            var w = Math.Abs(_rectStartPoint.X - currentPos.X);
            var h = Math.Abs(_rectStartPoint.Y - currentPos.Y);

            Canvas.SetLeft(EraseRectMarquee, x);
            Canvas.SetTop(EraseRectMarquee, y);
            EraseRectMarquee.Width = w;
            EraseRectMarquee.Height = h;
        }
        // The event is marked handled for both brush and rectangle drags.
        e.Handled = true;
    }
}
