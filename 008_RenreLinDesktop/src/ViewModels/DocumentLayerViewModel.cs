/*
 * Holds the editable state of one document layer as observable properties generated by the MVVM
 * toolkit, so bound views refresh when a value changes. Position, size and rotation feed a
 * formatted dimensions string, opacity is mirrored as a 0 to 100 integer, and the layer type
 * selects a localized badge, an icon symbol name and whether deleting or moving is allowed. Fields
 * for text, image, stamp, adjustment and annotation layers all live on this one type, and Clone
 * copies every one of them into a new instance.
 */
using System.Runtime.CompilerServices;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using RenreLin.Application.Services;

namespace RenreLin.ViewModels;

/// <summary>
/// View model representing a document layer (Background, Text, Stamp, Image, Annotation or Adjustment) with its own XYWH coordinate system.
/// </summary>
public partial class DocumentLayerViewModel : ObservableObject
{
    public DocumentLayerViewModel()
    {
        // The default name is looked up once, in the language active at construction; the handler
        // below does not rename the layer when the language changes.
        _name = LocalizationService.Instance.GetString("Layers.NewLayer");
        // TypeBadgeText is computed on each read, so raising its change notification makes
        // bindings fetch the badge again in the new language; the lambda captures this instance,
        // keeping it reachable from the service's event.
        LocalizationService.Instance.LanguageChanged += (_, _) => OnPropertyChanged(nameof(TypeBadgeText));
    }

    [ObservableProperty] private Guid _id = Guid.NewGuid();
    [ObservableProperty] private string _name;
    [ObservableProperty] private LayerType _layerType = LayerType.Text;
    [ObservableProperty] private bool _isVisible = true;
    /// <summary>
    /// The attribute raises OpacityPercent's notification whenever Opacity is set, including when
    /// the set comes through OpacityPercent itself.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(OpacityPercent))] private double _opacity = 1.0;

    /// <summary>Opacity expressed as 0..100 integer for easier data binding in UI sliders and text boxes.</summary>
    public int OpacityPercent
    {
        // Math.Round uses banker's rounding by default, so 0.456 gives 46 but 0.125 gives 12.5,
        // which rounds to 12.
        get => (int)Math.Round(Opacity * 100);
        set
        {
            // Only this setter clamps: 150 becomes 100 (Opacity 1.0) and -5 becomes 0, while
            // assigning Opacity directly is not limited.
            int clamped = Math.Clamp(value, 0, 100);
            Opacity = clamped / 100.0;
        }
    }

    [ObservableProperty] private LayerBlendMode _blendMode = LayerBlendMode.Normal;
    [ObservableProperty] private bool _isLocked;
    [ObservableProperty] private bool _isPositionLocked;
    [ObservableProperty] private bool _isSelected;

    // Coordinate parameters
    [ObservableProperty, NotifyPropertyChangedFor(nameof(DimensionsText))] private double _x = 50;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(DimensionsText))] private double _y = 50;
    /// <summary>
    /// With the defaults this reads "240 × 80 px (0°)", and a width of 240.6 shows as 241 because
    /// the string rounds each value.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(DimensionsText))] private double _width = 240;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(DimensionsText))] private double _height = 80;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(DimensionsText))] private double _rotationAngle;

    /// <summary>Formatted string containing dimensions (e.g. "240 × 80 px (0°)").</summary>
    public string DimensionsText => $"{Math.Round(Width)} × {Math.Round(Height)} px ({Math.Round(RotationAngle)}°)";

    /// <summary>Text Badge string mapping to localization for matching layer tags.</summary>
    public string TypeBadgeText => LayerType switch
    {
        LayerType.Background => LocalizationService.Instance.GetString("Layers.BadgeBackground"),
        LayerType.Text => LocalizationService.Instance.GetString("Layers.BadgeText"),
        LayerType.Stamp => LocalizationService.Instance.GetString("Layers.BadgeStamp"),
        LayerType.Image => LocalizationService.Instance.GetString("Layers.BadgeImage"),
        LayerType.Annotation => LocalizationService.Instance.GetString("Layers.BadgeAnnotation"),
        LayerType.Adjustment => LocalizationService.Instance.GetString("Layers.BadgeAdjustment"),
        _ => LocalizationService.Instance.GetString("Layers.BadgeLayer"),
    };

    /// <summary>Symbol string identifying layer type icon in list row items.</summary>
    public string TypeIconSymbol => LayerType switch
    {
        LayerType.Background => "Document24",
        LayerType.Text => "TextCaseTitle24",
        LayerType.Stamp => "Certificate24",
        LayerType.Image => "Image24",
        LayerType.Annotation => "Pen24",
        LayerType.Adjustment => "Wand24",
        _ => "Layer24",
    };

    /// <summary>The background layer can neither be deleted nor moved.</summary>
    public bool CanDelete => LayerType != LayerType.Background;
    /// <summary>
    /// Both flags are recomputed from LayerType on every read, so a Background layer reports false
    /// for each.
    /// </summary>
    public bool CanMove => LayerType != LayerType.Background;

    // Rich-text overlay parameters
    [ObservableProperty] private string _text = "VĂN BẢN MẪU";
    [ObservableProperty] private string _fontFamilyName = "Be Vietnam Pro";
    [ObservableProperty] private double _fontSize = 28.0;
    /// <summary>
    /// Colors are kept as hex strings and are not parsed or validated here.
    /// </summary>
    [ObservableProperty] private string _textColorHex = "#FFE53935";
    [ObservableProperty] private bool _isBold = true;
    [ObservableProperty] private bool _isItalic;
    [ObservableProperty] private bool _hasBorder = true;
    [ObservableProperty] private string _borderColorHex = "#FFE53935";
    [ObservableProperty] private double _borderThicknessValue = 2.0;

    // Image/signature layer draw source
    [ObservableProperty] private ImageSource? _imageSource;
    /// <summary>
    /// ImageSource and ImagePath are independent, so setting one leaves the other unchanged.
    /// </summary>
    [ObservableProperty] private string? _imagePath;

    // Stamp metadata
    [ObservableProperty] private string? _stampPresetName;

    // Adjustment layer type
    [ObservableProperty] private LayerAdjustmentType _adjustmentType = LayerAdjustmentType.None;

    // Annotation layer metadata
    [ObservableProperty] private string _annotationType = "Pen";
    [ObservableProperty] private string _annotationColorHex = "#FFE53935";

    // Thumbnail of the layer image, stamp or text
    [ObservableProperty] private ImageSource? _thumbnailSource;

    /// <summary>Creates an unlocked, unselected copy with a new id and the given name, offset by 20 px.</summary>
    public DocumentLayerViewModel Clone(string newName)
    {
        // The copy gets a fresh Id, cleared lock and selection flags, and a position moved 20 px
        // right and down, so a layer at (50, 50) yields one at (70, 70). Image and thumbnail
        // references are assigned as they are, so both layers point to the same objects. A cloned
        // Background layer stays a Background layer.
        return new DocumentLayerViewModel
        {
            Id = Guid.NewGuid(),
            Name = newName,
            LayerType = LayerType,
            IsVisible = IsVisible,
            Opacity = Opacity,
            BlendMode = BlendMode,
            IsLocked = false,
            IsPositionLocked = false,
            IsSelected = false,
            X = X + 20,
            Y = Y + 20,
            Width = Width,
            Height = Height,
            RotationAngle = RotationAngle,
            Text = Text,
            FontFamilyName = FontFamilyName,
            FontSize = FontSize,
            TextColorHex = TextColorHex,
            IsBold = IsBold,
            IsItalic = IsItalic,
            HasBorder = HasBorder,
            BorderColorHex = BorderColorHex,
            BorderThicknessValue = BorderThicknessValue,
            ImageSource = ImageSource,
            ImagePath = ImagePath,
            StampPresetName = StampPresetName,
            AdjustmentType = AdjustmentType,
            AnnotationType = AnnotationType,
            AnnotationColorHex = AnnotationColorHex,
            ThumbnailSource = ThumbnailSource
        };
    }
}
