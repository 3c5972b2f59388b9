namespace RenreLin.ViewModels;

/// <summary>Enumeration for identifying the type of document layer.</summary>
public enum LayerType
{
    /// <summary>
    /// Background is the only type that can't be deleted or moved.
    /// </summary>
    Background,
    Text,
    Stamp,
    Image,
    Annotation,
    Adjustment
}
