namespace RenreLin.ViewModels;

/// <summary>Enumeration for document adjustment layers.</summary>
public enum LayerAdjustmentType
{
    /// <summary>
    /// Default for every layer, including layers that aren't adjustment layers.
    /// </summary>
    None,
    Grayscale,
    Negative,
    Sepia,
    Dither,
    UnderlineErase
}
