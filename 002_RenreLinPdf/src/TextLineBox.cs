namespace RenreLin.Pdf;

public record struct TextLineBox(string Text, double X, double Y, double Width, double Height)
{
    /// <summary>
    /// For example, X = 10 and Width = 50 give Right = 60.
    /// </summary>
    public readonly double Right => X + Width;
    public readonly double Bottom => Y + Height;
}
