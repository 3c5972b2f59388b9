using CommunityToolkit.Mvvm.ComponentModel;
namespace RenreLin.ViewModels
{
    /// <summary>Layer type in the page layer stack.</summary>
    public enum LayerType
    {
        Background,
        Text,
        Stamp,
        Image,
        Annotation,
        Adjustment,
    }

    /// <summary>Blend mode for layer compositing.</summary>
    public enum LayerBlendMode
    {
        /// <summary>
        /// Normal is 0, the default of any unassigned blend mode.
        /// </summary>
        Normal,
        Multiply,
        Screen,
        Overlay,
        Darken,
        Lighten,
        Difference,
    }

    /// <summary>Non-destructive adjustment applied on top of layers below.</summary>
    public enum LayerAdjustmentType
    {
        /// <summary>
        /// None is 0, so a default adjustment value is None.
        /// </summary>
        None,
        Grayscale,
        Invert,
        HighContrast,
        Binarize,
    }
}
