/*
 * Holds one metadata field's badge as observable properties, keeping its rectangle in source-image
 * pixels and deriving its canvas rectangle from them in UpdateCanvasPlacement.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace RenreLin.ViewModels;

public partial class MetadataVisualBadge : ObservableObject
{
    [ObservableProperty]
    private int _index;

    [ObservableProperty]
    private Guid _fieldId;

    [ObservableProperty]
    private string _fieldName = string.Empty;

    [ObservableProperty]
    private string _label = string.Empty;

    [ObservableProperty]
    private string _value = string.Empty;

    /// <summary>
    /// ImageX, ImageY, ImageWidth and ImageHeight are in original-image pixels and are the input
    /// for the Canvas values.
    /// </summary>
    [ObservableProperty]
    private int _imageX;

    [ObservableProperty]
    private int _imageY;

    [ObservableProperty]
    private int _imageWidth;

    [ObservableProperty]
    private int _imageHeight;

    [ObservableProperty]
    private double _canvasLeft;

    [ObservableProperty]
    private double _canvasTop;

    [ObservableProperty]
    private double _canvasWidth;

    [ObservableProperty]
    private double _canvasHeight;

    [ObservableProperty]
    private bool _isSelected;

    public void UpdateCanvasPlacement(
        double displayWidth,
        double displayHeight,
        double originalImageWidth,
        double originalImageHeight)
    {
        // A non-positive size would divide by zero or give a negative scale, so the badge
        // collapses to an empty rectangle at the origin.
        if (originalImageWidth <= 0 || originalImageHeight <= 0 || displayWidth <= 0 || displayHeight <= 0)
        {
            CanvasLeft = 0;
            CanvasTop = 0;
            CanvasWidth = 0;
            CanvasHeight = 0;
            return;
        }

        // Each axis scales on its own; a 2000x1000 image shown at 500x250 gives 0.25 for both.
        double scaleX = displayWidth / originalImageWidth;
        double scaleY = displayHeight / originalImageHeight;

        CanvasLeft = ImageX * scaleX;
        CanvasTop = ImageY * scaleY;
        // Floors of 12 by 8 keep small fields visible: a 20-pixel width at scale 0.25 gives 5,
        // shown as 12.
        CanvasWidth = Math.Max(12, ImageWidth * scaleX);
        CanvasHeight = Math.Max(8, ImageHeight * scaleY);
    }
}
