/*
 * Carries a page's detected rotation and skew angles, each with a confidence, plus an evidence
 * note.
 */
namespace RenreLin.Imaging;

public sealed class PageGeometryHint
{
    public int Rotation { get; init; }

    public double RotationConfidence { get; init; }

    public double SkewAngle { get; init; }

    public double SkewConfidence { get; init; }

    public string Evidence { get; init; } = string.Empty;
}
