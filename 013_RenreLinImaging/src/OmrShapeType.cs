namespace RenreLin.Imaging;

/// <summary>
/// Hình dạng ô lưới OMR.
/// </summary>
public enum OmrShapeType
{
    /// <summary>
    /// Explicit values keep each member's number fixed even if members are reordered.
    /// </summary>
    Square = 0,
    Circle = 1,
    Auto   = 2,
}
