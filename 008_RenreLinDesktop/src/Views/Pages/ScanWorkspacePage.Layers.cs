/*
 * Handles pointer and keyboard editing on the scan workspace: a region-of-interest selector drawn
 * over the page image, and a stack of overlay layers that can be selected, moved, resized, rotated
 * and nudged. Layer mouse-down handlers store a drag mode, the starting pointer position and the
 * starting geometry in shared fields, then capture the mouse. Move handlers compute new geometry
 * from the total offset since that start rather than summing small steps, and mouse-up clears the
 * mode and releases capture. Selector edits are converted from canvas units to image pixels and
 * sent through the view model's SetRoiRect, while layer edits write straight to the selected
 * layer's properties. After each layer change, UpdateLayersVisuals rebuilds the overlay elements
 * and repositions the selection frame and its handles.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using RenreLin.ViewModels;

namespace RenreLin.Views.Pages;

public partial class ScanWorkspacePage
{
    // --- Interactive VectorSelector Mouse Interactions ---
    
    private void SelectorCanvas_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        // Nothing happens unless a ScanWorkspaceViewModel is the DataContext and the selector tool
        // is on, so other tools keep their own mouse behaviour.
        var vm = DataContext as ScanWorkspaceViewModel;
        if (vm == null || !vm.IsSelectorToolActive)
        {
            return;
        }

        // The returned rectangle is used as the image's displayed bounds in SelectorCanvas
        // coordinates; its X and Y are subtracted from pointer positions below. An empty or
        // zero-sized rectangle would make the scale factors zero or undefined, so the handler
        // stops.
        var imageRect = GetImageDisplayedRect(null); // Retrieves dynamically
        if (imageRect.IsEmpty || imageRect.Width <= 0 || imageRect.Height <= 0)
        {
            return;
        }

        var mousePos = e.GetPosition(SelectorCanvas);

        // Update mouse cursor dynamically
        if (!SelectorCanvas.IsMouseCaptured)
        {
            // With no capture there is no drag in progress, so a move only updates the hover
            // cursor to match the handle under the pointer; Cross is the fallback for any position
            // that is not a handle.
            var hitMode = HitTestSelectorHandle(mousePos, imageRect, vm);
            SelectorCanvas.Cursor = hitMode switch
            {
                SelectorDragMode.TopLeft or SelectorDragMode.BottomRight => Cursors.SizeNWSE,
                SelectorDragMode.TopRight or SelectorDragMode.BottomLeft => Cursors.SizeNESW,
                SelectorDragMode.Top or SelectorDragMode.Bottom => Cursors.SizeNS,
                SelectorDragMode.Left or SelectorDragMode.Right => Cursors.SizeWE,
                SelectorDragMode.Move => Cursors.SizeAll,
                _ => Cursors.Cross
            };
            return;
        }

        // Page size in real image pixels. If it is unknown (zero or less), the displayed size is
        // used, which makes both scale factors 1 and treats canvas units as pixels.
        var (pixelWidth, pixelHeight) = GetCurrentPagePixelDimensions(vm);
        if (pixelWidth <= 0) pixelWidth = (int)imageRect.Width;
        if (pixelHeight <= 0) pixelHeight = (int)imageRect.Height;

        // Displayed units per image pixel. Example: an image 2000 pixels wide shown 500 units wide
        // gives scaleX 0.25, so a 10-unit mouse move below becomes a 40-pixel delta.
        double scaleX = imageRect.Width / pixelWidth;
        double scaleY = imageRect.Height / pixelHeight;

        // Calculate mouse delta in image pixel coordinate space
        double deltaPixelX = (mousePos.X - _selectorDragStartPoint.X) / scaleX;
        double deltaPixelY = (mousePos.Y - _selectorDragStartPoint.Y) / scaleY;

        // Each case starts again from the ROI stored at drag start plus the total delta, so
        // rounding never builds up over many move events. The 10-pixel minimum keeps the box from
        // collapsing or flipping.
        switch (_activeSelectorDragMode)
        {
            case SelectorDragMode.Move:
                {
                    // The whole box keeps its size and is held inside the page. Example: page
                    // width 2000 and ROI width 500 limit X to 0..1500; Math.Max(0, ...) keeps the
                    // upper bound from going negative when the box is wider than the page.
                    int newX = Math.Clamp((int)(_startRoiX + deltaPixelX), 0, Math.Max(0, pixelWidth - _startRoiW));
                    int newY = Math.Clamp((int)(_startRoiY + deltaPixelY), 0, Math.Max(0, pixelHeight - _startRoiH));
                    vm.SetRoiRect(newX, newY, _startRoiW, _startRoiH);
                    break;
                }
            case SelectorDragMode.NewBox:
                {
                    // A new box is drawn from the press point to the current point, both turned
                    // into image pixels and held inside the page. Example: press at canvas X 100
                    // with the image left edge at 50 and scaleX 0.25 gives pixel X 200.
                    int pStartX = Math.Clamp((int)((_selectorDragStartPoint.X - imageRect.X) / scaleX), 0, pixelWidth);
                    int pStartY = Math.Clamp((int)((_selectorDragStartPoint.Y - imageRect.Y) / scaleY), 0, pixelHeight);
                    int pCurrentX = Math.Clamp((int)((mousePos.X - imageRect.X) / scaleX), 0, pixelWidth);
                    int pCurrentY = Math.Clamp((int)((mousePos.Y - imageRect.Y) / scaleY), 0, pixelHeight);

                    // Taking the min corner and absolute size lets the user drag in any direction.
                    // Width and height are then raised to at least 10, so a simple click still
                    // produces a 10x10 box.
                    int finalX = Math.Min(pStartX, pCurrentX);
                    int finalY = Math.Min(pStartY, pCurrentY);
                    int finalW = Math.Max(10, Math.Abs(pCurrentX - pStartX));
                    int finalH = Math.Max(10, Math.Abs(pCurrentY - pStartY));

                    vm.SetRoiRect(finalX, finalY, finalW, finalH);
                    break;
                }
            case SelectorDragMode.TopLeft:
                {
                    // The left and top edges move while the bottom-right corner stays fixed.
                    // Example: ROI X 100, width 300 means the right edge is at 400; X is capped at
                    // 390, so the width is 400 - newX and never drops below 10.
                    int newX = Math.Clamp((int)(_startRoiX + deltaPixelX), 0, _startRoiX + _startRoiW - 10);
                    int newY = Math.Clamp((int)(_startRoiY + deltaPixelY), 0, _startRoiY + _startRoiH - 10);
                    int newW = (_startRoiX + _startRoiW) - newX;
                    int newH = (_startRoiY + _startRoiH) - newY;
                    vm.SetRoiRect(newX, newY, newW, newH);
                    break;
                }
            case SelectorDragMode.TopRight:
                {
                    int newY = Math.Clamp((int)(_startRoiY + deltaPixelY), 0, _startRoiY + _startRoiH - 10);
                    // The right edge moves while X stays fixed, so width runs from 10 up to the
                    // space left between the ROI's left edge and the page's right edge.
                    int newW = Math.Clamp((int)(_startRoiW + deltaPixelX), 10, pixelWidth - _startRoiX);
                    int newH = (_startRoiY + _startRoiH) - newY;
                    vm.SetRoiRect(_startRoiX, newY, newW, newH);
                    break;
                }
            case SelectorDragMode.BottomLeft:
                {
                    int newX = Math.Clamp((int)(_startRoiX + deltaPixelX), 0, _startRoiX + _startRoiW - 10);
                    int newW = (_startRoiX + _startRoiW) - newX;
                    // The bottom edge grows or shrinks from the fixed top, limited to the page
                    // height left below the ROI's Y.
                    int newH = Math.Clamp((int)(_startRoiH + deltaPixelY), 10, pixelHeight - _startRoiY);
                    vm.SetRoiRect(newX, _startRoiY, newW, newH);
                    break;
                }
            case SelectorDragMode.BottomRight:
                {
                    int newW = Math.Clamp((int)(_startRoiW + deltaPixelX), 10, pixelWidth - _startRoiX);
                    int newH = Math.Clamp((int)(_startRoiH + deltaPixelY), 10, pixelHeight - _startRoiY);
                    vm.SetRoiRect(_startRoiX, _startRoiY, newW, newH);
                    break;
                }
            case SelectorDragMode.Top:
                {
                    // Only the top edge moves; the bottom edge at _startRoiY + _startRoiH stays
                    // fixed and the height takes up the difference.
                    int newY = Math.Clamp((int)(_startRoiY + deltaPixelY), 0, _startRoiY + _startRoiH - 10);
                    int newH = (_startRoiY + _startRoiH) - newY;
                    vm.SetRoiRect(_startRoiX, newY, _startRoiW, newH);
                    break;
                }
            case SelectorDragMode.Bottom:
                {
                    int newH = Math.Clamp((int)(_startRoiH + deltaPixelY), 10, pixelHeight - _startRoiY);
                    vm.SetRoiRect(_startRoiX, _startRoiY, _startRoiW, newH);
                    break;
                }
            case SelectorDragMode.Left:
                {
                    // Only the left edge moves; the right edge at _startRoiX + _startRoiW stays
                    // fixed and the width takes up the difference.
                    int newX = Math.Clamp((int)(_startRoiX + deltaPixelX), 0, _startRoiX + _startRoiW - 10);
                    int newW = (_startRoiX + _startRoiW) - newX;
                    vm.SetRoiRect(newX, _startRoiY, newW, _startRoiH);
                    break;
                }
            case SelectorDragMode.Right:
                {
                    int newW = Math.Clamp((int)(_startRoiW + deltaPixelX), 10, pixelWidth - _startRoiX);
                    vm.SetRoiRect(_startRoiX, _startRoiY, newW, _startRoiH);
                    break;
                }
        }

        // Update selector layer visually
        UpdateSelectorVisuals();
    }

    /// <summary>
    /// Ends a selector drag by releasing capture and clearing the mode, so later moves only change
    /// the hover cursor again.
    /// </summary>
    private void SelectorCanvas_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (SelectorCanvas.IsMouseCaptured)
        {
            SelectorCanvas.ReleaseMouseCapture();
        }

        _activeSelectorDragMode = SelectorDragMode.None;
    }

    /// <summary>
    /// Rebuilds every overlay element from the view model's current page layers, then places the
    /// selection frame, handles and size badge around the selected layer. The handlers below call
    /// it after each change, so it runs on every drag step.
    /// </summary>
    private void UpdateLayersVisuals()
    {
        var vm = DataContext as ScanWorkspaceViewModel;
        if (vm == null || LayersVisualContainer == null || LayerTransformCanvas == null)
        {
            return;
        }

        // Children are cleared and created again on each call, so nothing is kept from the
        // previous drawing and the element order always follows the layer list.
        LayersVisualContainer.Children.Clear();

        if (vm.SelectedPage == null || vm.CurrentPageLayers.Count == 0)
        {
            LayerTransformCanvas.Visibility = Visibility.Collapsed;
            return;
        }

        // Draw from the bottom of the list upwards so the top layer ends up on top
        foreach (var layer in vm.CurrentPageLayers
                     .Where(l => l.LayerType != LayerType.Background && l.IsVisible)
                     .Reverse()
                     .ToList())
        {
            FrameworkElement element = null;

            if (layer.LayerType == LayerType.Text)
            {
                // Text layers become a transparent Border at least 10x10 holding a centred,
                // wrapping TextBlock, with the layer's opacity applied to the whole box.
                var border = new Border
                {
                    Width = Math.Max(10, layer.Width),
                    Height = Math.Max(10, layer.Height),
                    Opacity = layer.Opacity,
                    Background = Brushes.Transparent
                };

                if (layer.HasBorder)
                {
                    // Red is used only when the converter returns null for the stored colour
                    // string.
                    var borderBrush = (Brush)new BrushConverter().ConvertFromString(layer.BorderColorHex) ?? Brushes.Red;
                    border.BorderBrush = borderBrush;
                    border.BorderThickness = new Thickness(layer.BorderThicknessValue);
                    border.CornerRadius = new CornerRadius(4);
                }

                var textBlock = new TextBlock
                {
                    Text = layer.Text,
                    FontFamily = new FontFamily(layer.FontFamilyName),
                    FontSize = Math.Max(8, layer.FontSize),
                    FontWeight = layer.IsBold ? FontWeights.Bold : FontWeights.Normal,
                    FontStyle = layer.IsItalic ? FontStyles.Italic : FontStyles.Normal,
                    Foreground = (Brush)new BrushConverter().ConvertFromString(layer.TextColorHex) ?? Brushes.Red,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextWrapping = TextWrapping.Wrap,
                    TextAlignment = TextAlignment.Center
                };

                border.Child = textBlock;
                element = border;
            }
            else if (layer.LayerType == LayerType.Stamp || layer.LayerType == LayerType.Image)
            {
                // Stamp and image layers share one path: a uniformly stretched Image, so the
                // picture keeps its aspect ratio inside the layer's box.
                element = new Image
                {
                    Source = layer.ImageSource,
                    Width = Math.Max(10, layer.Width),
                    Height = Math.Max(10, layer.Height),
                    Stretch = Stretch.Uniform,
                    Opacity = layer.Opacity
                };
            }
            else if (layer.LayerType == LayerType.Annotation)
            {
                element = new Border
                {
                    Width = Math.Max(10, layer.Width),
                    Height = Math.Max(10, layer.Height),
                    Background = (Brush)new BrushConverter().ConvertFromString(layer.AnnotationColorHex) ?? Brushes.Red,
                    Opacity = layer.Opacity,
                    CornerRadius = new CornerRadius(layer.AnnotationType == "Redaction" ? 0 : 4)
                };
            }
            else if (layer.LayerType == LayerType.Adjustment)
            {
                var adjustmentRect = new Rectangle
                {
                    Width = Math.Max(10, layer.Width),
                    Height = Math.Max(10, layer.Height)
                };
                // The grey fill's alpha grows with opacity and the element opacity is then applied
                // again. Example: opacity 0.5 gives alpha 35 of 255, drawn at half opacity on top
                // of that.
                adjustmentRect.Fill = new SolidColorBrush(Color.FromArgb((byte)(layer.Opacity * 70), 128, 128, 128));
                adjustmentRect.Opacity = layer.Opacity;
                element = adjustmentRect;
            }

            if (element != null)
            {
                Canvas.SetLeft(element, layer.X);
                Canvas.SetTop(element, layer.Y);

                // Angles within 0.01 degrees of zero count as unrotated. Other layers turn about
                // their own centre because the transform origin is the element's middle.
                if (Math.Abs(layer.RotationAngle) > 0.01)
                {
                    element.RenderTransformOrigin = new Point(0.5, 0.5);
                    element.RenderTransform = new RotateTransform(layer.RotationAngle);
                }

                LayersVisualContainer.Children.Add(element);
            }
        }

        var selected = vm.SelectedLayer;
        if (selected != null && selected.LayerType != LayerType.Background && selected.IsVisible)
        {
            LayerTransformCanvas.Visibility = Visibility.Visible;

            double x = selected.X;
            double y = selected.Y;
            // The frame uses the same 10-unit minimum as the drawn elements, so it lines up with
            // what is on screen.
            double w = Math.Max(10, selected.Width);
            double h = Math.Max(10, selected.Height);

            Canvas.SetLeft(LayerBBoxRect, x);
            Canvas.SetTop(LayerBBoxRect, y);
            LayerBBoxRect.Width = w;
            LayerBBoxRect.Height = h;

            Canvas.SetLeft(LayerMoveHandle, x);
            Canvas.SetTop(LayerMoveHandle, y);
            LayerMoveHandle.Width = w;
            LayerMoveHandle.Height = h;

            // Corner handles
            Canvas.SetLeft(LayerHandleTL, x - 5);
            Canvas.SetTop(LayerHandleTL, y - 5);
            Canvas.SetLeft(LayerHandleTR, x + w - 5);
            Canvas.SetTop(LayerHandleTR, y - 5);
            Canvas.SetLeft(LayerHandleBL, x - 5);
            Canvas.SetTop(LayerHandleBL, y + h - 5);
            Canvas.SetLeft(LayerHandleBR, x + w - 5);
            Canvas.SetTop(LayerHandleBR, y + h - 5);

            // Edge handles
            Canvas.SetLeft(LayerHandleTop, x + w / 2 - 10);
            Canvas.SetTop(LayerHandleTop, y - 3);
            Canvas.SetLeft(LayerHandleBottom, x + w / 2 - 10);
            Canvas.SetTop(LayerHandleBottom, y + h - 3);
            Canvas.SetLeft(LayerHandleLeft, x - 3);
            Canvas.SetTop(LayerHandleLeft, y + h / 2 - 10);
            Canvas.SetLeft(LayerHandleRight, x + w - 3);
            Canvas.SetTop(LayerHandleRight, y + h / 2 - 10);

            // Rotation handle above the top edge
            LayerRotateStem.X1 = x + w / 2;
            LayerRotateStem.Y1 = y;
            LayerRotateStem.X2 = x + w / 2;
            LayerRotateStem.Y2 = y - 24;
            Canvas.SetLeft(LayerRotateHandle, x + w / 2 - 7);
            Canvas.SetTop(LayerRotateHandle, y - 24 - 7);

            // The size badge sits 8 units below the frame, shifted 55 units left of the frame's
            // centre line.
            Canvas.SetLeft(LayerInfoBadge, x + w / 2 - 55);
            Canvas.SetTop(LayerInfoBadge, y + h + 8);
            LayerInfoBadgeText.Text = selected.DimensionsText;

            // The whole overlay turns by the layer's angle about the same centre the layer element
            // uses, so the frame and handles follow a rotated layer.
            LayerTransformCanvas.RenderTransform = new RotateTransform(selected.RotationAngle, x + w / 2, y + h / 2);
            return;
        }

        // Reached when there is no selection, or the selected layer is a background or hidden
        // layer, so the overlay is hidden.
        LayerTransformCanvas.Visibility = Visibility.Collapsed;
    }

    private void LayersCanvas_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        var vm = DataContext as ScanWorkspaceViewModel;
        if (vm == null)
        {
            return;
        }

        // While crop, erase, split or the selector is active, layer handling is skipped and those
        // tools get the mouse.
        if (vm.IsCropModeActive || vm.IsEraseModeActive || vm.IsSplitModeActive || vm.IsSelectorToolActive)
        {
            return;
        }

        var curPos = e.GetPosition(LayersCanvas);

        // With no drag in progress, the move only updates the hover cursor: SizeAll over a layer
        // that can be moved, Arrow elsewhere.
        if (_activeLayerDragMode == LayerDragMode.None)
        {
            var targetLayer = vm.CurrentPageLayers
                .Where(l => l.LayerType != LayerType.Background && l.IsVisible)
                .FirstOrDefault(l =>
                {
                    var pt = curPos;
                    // For a rotated layer the pointer is rotated backwards about the layer's
                    // centre, which brings it into the layer's unrotated frame so a plain box test
                    // works. Example: a 100x50 layer at 0,0 turned 90 degrees is tested as if it
                    // were not turned.
                    if (Math.Abs(l.RotationAngle) > 0.01)
                    {
                        var center = new Point(l.X + l.Width / 2.0, l.Y + l.Height / 2.0);
                        var m = Matrix.Identity;
                        m.RotateAt(-l.RotationAngle, center.X, center.Y);
                        pt = m.Transform(curPos);
                    }
                    return pt.X >= l.X && pt.X <= l.X + l.Width &&
                           pt.Y >= l.Y && pt.Y <= l.Y + l.Height;
                });

            if (targetLayer != null && !targetLayer.IsLocked && !targetLayer.IsPositionLocked)
            {
                LayersCanvas.Cursor = Cursors.SizeAll;
            }
            else
            {
                LayersCanvas.Cursor = Cursors.Arrow;
            }
            return;
        }

        if (vm.SelectedLayer == null)
        {
            return;
        }

        if (_activeLayerDragMode == LayerDragMode.Move)
        {
            double deltaX = curPos.X - _layerDragStartMouse.X;
            double deltaY = curPos.Y - _layerDragStartMouse.Y;

            // Position comes from the start position plus the total pointer offset, rounded to
            // whole units, so the layer tracks the pointer without drift.
            vm.SelectedLayer.X = Math.Round(_layerOrigX + deltaX);
            vm.SelectedLayer.Y = Math.Round(_layerOrigY + deltaY);

            UpdateLayersVisuals();
            e.Handled = true;
        }
        else if (_activeLayerDragMode == LayerDragMode.Resize)
        {
            // Resize offsets are measured along the canvas axes, taken from the start point saved
            // by the handle press.
            double deltaX = curPos.X - _layerDragStartMouse.X;
            double deltaY = curPos.Y - _layerDragStartMouse.Y;

            double newW = _layerOrigW;
            double newH = _layerOrigH;
            double newX = _layerOrigX;
            double newY = _layerOrigY;

            // Each handle tag chooses which edges move, with a 20-unit minimum. For left and top
            // handles the opposite edge stays fixed. Example: X 100, width 200 dragged 30 left
            // gives width 230 and X 70; dragged 250 right gives width 20 and X 280, so the right
            // edge stays at 300. An unknown tag leaves the stored size unchanged.
            switch (_activeLayerResizeHandleTag)
            {
                case "BR":
                    newW = Math.Max(20, _layerOrigW + deltaX);
                    newH = Math.Max(20, _layerOrigH + deltaY);
                    break;
                case "BL":
                    newW = Math.Max(20, _layerOrigW - deltaX);
                    newH = Math.Max(20, _layerOrigH + deltaY);
                    newX = _layerOrigX + (_layerOrigW - newW);
                    break;
                case "TR":
                    newW = Math.Max(20, _layerOrigW + deltaX);
                    newH = Math.Max(20, _layerOrigH - deltaY);
                    newY = _layerOrigY + (_layerOrigH - newH);
                    break;
                case "TL":
                    newW = Math.Max(20, _layerOrigW - deltaX);
                    newH = Math.Max(20, _layerOrigH - deltaY);
                    newX = _layerOrigX + (_layerOrigW - newW);
                    newY = _layerOrigY + (_layerOrigH - newH);
                    break;
                case "Top":
                    newH = Math.Max(20, _layerOrigH - deltaY);
                    newY = _layerOrigY + (_layerOrigH - newH);
                    break;
                case "Bottom":
                    newH = Math.Max(20, _layerOrigH + deltaY);
                    break;
                case "Left":
                    newW = Math.Max(20, _layerOrigW - deltaX);
                    newX = _layerOrigX + (_layerOrigW - newW);
                    break;
                case "Right":
                    newW = Math.Max(20, _layerOrigW + deltaX);
                    break;
            }

            vm.SelectedLayer.Width = Math.Round(newW);
            vm.SelectedLayer.Height = Math.Round(newH);
            vm.SelectedLayer.X = Math.Round(newX);
            vm.SelectedLayer.Y = Math.Round(newY);

            UpdateLayersVisuals();
            e.Handled = true;
        }
        else if (_activeLayerDragMode == LayerDragMode.Rotate)
        {
            // The angle comes from the direction of the pointer as seen from the layer's centre,
            // so it is absolute, not added to the old angle.
            double vecX = curPos.X - _layerCenterPoint.X;
            double vecY = curPos.Y - _layerCenterPoint.Y;

            // Angle calculation in degrees (atan2 returns radians)
            // Notice that 0 degrees means pointing upwards
            double angleDeg = Math.Atan2(vecY, vecX) * (180.0 / Math.PI) + 90.0;

            // Normalize angle to -180..180 range
            while (angleDeg > 180) angleDeg -= 360;
            while (angleDeg < -180) angleDeg += 360;

            // Proximity snapping for clean alignment
            if (Math.Abs(angleDeg) < 3.0) angleDeg = 0.0;
            else if (Math.Abs(angleDeg - 45.0) < 3.0) angleDeg = 45.0;
            else if (Math.Abs(angleDeg + 45.0) < 3.0) angleDeg = -45.0;
            else if (Math.Abs(angleDeg - 90.0) < 3.0) angleDeg = 90.0;
            else if (Math.Abs(angleDeg + 90.0) < 3.0) angleDeg = -90.0;

            vm.SelectedLayer.RotationAngle = Math.Round(angleDeg);
            UpdateLayersVisuals();
            e.Handled = true;
        }
    }

    private void LayersCanvas_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        var vm = DataContext as ScanWorkspaceViewModel;
        if (vm == null)
        {
            return;
        }

        // Check if other active tools are engaged (delegate to them)
        if (vm.IsCropModeActive || vm.IsEraseModeActive || vm.IsSplitModeActive || vm.IsSelectorToolActive)
        {
            return;
        }

        var clickPoint = e.GetPosition(LayersCanvas);

        // Same rotated-box hit test as the hover check, so the layer under the cursor is the one
        // selected.
        var targetLayer = vm.CurrentPageLayers
            .Where(l => l.LayerType != LayerType.Background && l.IsVisible)
            .FirstOrDefault(l =>
            {
                var pt = clickPoint;
                if (Math.Abs(l.RotationAngle) > 0.01)
                {
                    var center = new Point(l.X + l.Width / 2.0, l.Y + l.Height / 2.0);
                    var m = Matrix.Identity;
                    m.RotateAt(-l.RotationAngle, center.X, center.Y);
                    pt = m.Transform(clickPoint);
                }
                return pt.X >= l.X && pt.X <= l.X + l.Width &&
                       pt.Y >= l.Y && pt.Y <= l.Y + l.Height;
            });

        if (targetLayer != null)
        {
            // A click selects even a locked layer. Focus moves to LayersCanvas so its key handler
            // gets arrows, Delete and Escape next.
            vm.SelectLayerCommand.Execute(targetLayer);
            LayersCanvas.Focus(); // Focus for keyboard events
            // A drag starts only on a layer that is neither locked nor position-locked. Only then
            // is the event marked handled, so a click on a locked layer is also passed on.
            if (!targetLayer.IsLocked && !targetLayer.IsPositionLocked)
            {
                _activeLayerDragMode = LayerDragMode.Move;
                _layerDragStartMouse = clickPoint;
                _layerOrigX = targetLayer.X;
                _layerOrigY = targetLayer.Y;
                // Capture keeps move and up events coming to LayersCanvas even after the pointer
                // leaves it, which the mouse-up handler depends on to end the drag.
                LayersCanvas.CaptureMouse();
                e.Handled = true;
            }
        }
    }

    private void LayerMoveHandle_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Moving from the handle inside the selection frame follows the same lock rules as
        // clicking on the layer itself.
        if (DataContext is not ScanWorkspaceViewModel vm || vm.SelectedLayer == null || vm.SelectedLayer.IsLocked || vm.SelectedLayer.IsPositionLocked)
        {
            return;
        }

        _activeLayerDragMode = LayerDragMode.Move;
        _layerDragStartMouse = e.GetPosition(LayersCanvas);
        _layerOrigX = vm.SelectedLayer.X;
        _layerOrigY = vm.SelectedLayer.Y;
        LayersCanvas.CaptureMouse();
        LayersCanvas.Focus();
        e.Handled = true;
    }

    private void LayerResizeHandle_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Only IsLocked is checked here, so a position-locked layer can still be resized; resizing
        // from a left or top handle does shift its X or Y.
        if (DataContext is not ScanWorkspaceViewModel vm || vm.SelectedLayer == null || vm.SelectedLayer.IsLocked)
        {
            return;
        }

        // The handle's Tag string selects the edges that move; a sender with no string Tag does
        // not start a drag.
        if (sender is FrameworkElement fe && fe.Tag is string tag)
        {
            _activeLayerDragMode = LayerDragMode.Resize;
            _activeLayerResizeHandleTag = tag;
            _layerDragStartMouse = e.GetPosition(LayersCanvas);
            _layerOrigX = vm.SelectedLayer.X;
            _layerOrigY = vm.SelectedLayer.Y;
            _layerOrigW = vm.SelectedLayer.Width;
            _layerOrigH = vm.SelectedLayer.Height;
            LayersCanvas.CaptureMouse();
            e.Handled = true;
        }
    }

    private void LayerRotateHandle_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is not ScanWorkspaceViewModel vm || vm.SelectedLayer == null || vm.SelectedLayer.IsLocked)
        {
            return;
        }

        _activeLayerDragMode = LayerDragMode.Rotate;
        _layerDragStartMouse = e.GetPosition(LayersCanvas);
        _layerOrigAngle = vm.SelectedLayer.RotationAngle;

        // Pivot point at center of layer
        _layerCenterPoint = new Point(
            vm.SelectedLayer.X + vm.SelectedLayer.Width / 2.0,
            vm.SelectedLayer.Y + vm.SelectedLayer.Height / 2.0);

        LayersCanvas.CaptureMouse();
        e.Handled = true;
    }

    /// <summary>
    /// Ends any layer drag and redraws once more so the final rounded geometry is shown; plain
    /// clicks with no drag are passed on untouched.
    /// </summary>
    private void LayersCanvas_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_activeLayerDragMode != LayerDragMode.None)
        {
            _activeLayerDragMode = LayerDragMode.None;
            LayersCanvas.ReleaseMouseCapture();
            UpdateLayersVisuals();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Arrow keys nudge the selected layer by 1 unit, or by 10 with Shift held. Delete runs the
    /// delete command for any layer except a background. Escape passes null to the select command.
    /// </summary>
    private void LayersCanvas_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        var vm = DataContext as ScanWorkspaceViewModel;
        // Only IsLocked blocks these keys, so a position-locked layer still moves with the arrows.
        if (vm == null || vm.SelectedLayer == null || vm.SelectedLayer.IsLocked)
        {
            return;
        }

        // Shift key customizes Step sizes
        double step = (Keyboard.Modifiers & ModifierKeys.Shift) != 0 ? 10.0 : 1.0;
        bool handled = false;

        switch (e.Key)
        {
            case Key.Left:
                vm.SelectedLayer.X -= step;
                handled = true;
                break;
            case Key.Right:
                vm.SelectedLayer.X += step;
                handled = true;
                break;
            case Key.Up:
                vm.SelectedLayer.Y -= step;
                handled = true;
                break;
            case Key.Down:
                vm.SelectedLayer.Y += step;
                handled = true;
                break;
            case Key.Delete:
                if (vm.SelectedLayer.LayerType != LayerType.Background)
                {
                    vm.DeleteLayerCommand.Execute(null);
                    handled = true;
                }
                break;
            case Key.Escape:
                vm.SelectLayerCommand.Execute(null);
                handled = true;
                break;
        }

        // Redraw and mark the key handled only when one of the listed keys acted, so other keys
        // pass through.
        if (handled)
        {
            UpdateLayersVisuals();
            e.Handled = true;
        }
    }

    private void ScanWorkspacePage_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Page-level key presses are forwarded to the shared workspace key handler.
        HandleWorkspacePreviewKeyDown(e);
    }
}
