/*
 * Straightens a scanned page by choosing a skew angle and rotating the image about its centre.
 * Process takes the angle from the constructor's fixed value, else from a hint stored by
 * UseGeometryHint, else from MeasureSkew. MeasureSkew scores trial rotations of a downscaled
 * binary copy by how sharply its row sums change. Only when measuring finds nothing does Process
 * ask the oracle. A stored hint stays in use for later Process calls until UseGeometryHint
 * replaces or clears it, and every call records its outcome in LastResult.
 */
using System.Diagnostics;
using OpenCvSharp;

namespace RenreLin.Imaging.Processors;

/// <summary>
/// Chỉnh nghiêng trang: đo góc nghiêng dòng chữ bằng lược đồ chiếu ngang (trong ±maxAngle),
/// hoặc dùng góc cố định / góc nghiêng từ oracle rồi xoay ảnh về thẳng.
/// Góc dương = dòng chữ đi xuống về bên phải.
/// </summary>
public class DeskewProcessor : IImageProcessingStep
{
    /// <summary>
    /// Longest side, in pixels, of the copy MeasureSkew analyses; larger pages are shrunk to it
    /// before the many trial rotations.
    /// </summary>
    private const int AnalyzeMaxSide = 1000;
    private const double MinHintConfidence = 0.5;

    private readonly double _maxAngle;
    private readonly double? _fixedAngle;
    private readonly IPageGeometryOracle? _oracle;
    /// <summary>
    /// Null means no accepted hint; a non-null value makes Process skip measuring.
    /// </summary>
    private double? _hintAngle;

    public ImageProcessingResult LastResult { get; private set; } = new ImageProcessingResult();

    public DeskewProcessor(double maxAngle = 15, double? fixedAngle = null, IPageGeometryOracle? oracle = null)
    {
        // The sign is dropped and the value clamped to 0.5..45 degrees, e.g. -60 becomes 45 and
        // 0.1 becomes 0.5.
        _maxAngle = Math.Clamp(Math.Abs(maxAngle), 0.5, 45);
        _fixedAngle = fixedAngle;
        _oracle = oracle;
    }

    public string Name => "Deskew";

    public void UseGeometryHint(PageGeometryHint hint)
    {
        // A low-confidence or out-of-range hint clears any earlier hint rather than keeping it.
        _hintAngle = hint.SkewConfidence >= MinHintConfidence && Math.Abs(hint.SkewAngle) <= _maxAngle
            ? hint.SkewAngle
            : null;
    }

    public Mat Process(Mat input)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            string source = _fixedAngle.HasValue ? "fixed" : _hintAngle.HasValue ? "oracle hint" : "measured";
            // Null-coalescing stops at the first value, so MeasureSkew runs only when there is
            // neither a fixed angle nor a hint.
            double? angle = _fixedAngle ?? _hintAngle ?? MeasureSkew(input);
            if (angle == null && _oracle is { IsAvailable: true })
            {
                angle = AskOracle(input);
                source = "oracle";
            }

            // Angles under 0.05° count as already straight. A non-fixed angle beyond maxAngle is
            // ignored, while a fixed angle is used at any size.
            if (angle == null || Math.Abs(angle.Value) < 0.05 || (!_fixedAngle.HasValue && Math.Abs(angle.Value) > _maxAngle))
            {
                LastResult = new ImageProcessingResult
                {
                    Success = true, StepName = Name, Duration = sw.Elapsed, DeskewAngle = 0,
                    Message = angle == null ? "Deskew skipped (no text lines found)" : $"No deskew needed ({angle.Value:F2}°)"
                };
                // Returns a copy even when nothing changes, so the returned Mat is always separate
                // from the input.
                return input.Clone();
            }

            var output = Rotate(input, angle.Value);
            LastResult = new ImageProcessingResult
            {
                Success = true, StepName = Name, Duration = sw.Elapsed, DeskewAngle = angle.Value,
                Message = $"Deskewed {angle.Value:F2}° ({source})"
            };
            return output;
        }
        catch (Exception ex)
        {
            LastResult = new ImageProcessingResult { Success = false, StepName = Name, Duration = sw.Elapsed, Message = ex.Message };
            // On any failure the page passes through unrotated and LastResult records Success =
            // false with the exception message.
            return input.Clone();
        }
    }

    /// <summary>Đo góc nghiêng mà không đổi ảnh; null khi trang không có đủ nét chữ.</summary>
    public double? MeasureSkew(Mat input)
    {
        using var binary = ToAnalysisBinary(input);
        int ink = Cv2.CountNonZero(binary);
        long total = (long)binary.Rows * binary.Cols;
        // Ink is the non-zero pixels of the inverted binary. Fewer than 200 ink pixels, or ink on
        // more than half the page, yields null.
        if (ink < 200 || ink > total / 2)
            return null;

        double best = 0, bestScore = double.MinValue;
        // Coarse pass in 0.5° steps over ±maxAngle, which is 61 angles when maxAngle is 15; the
        // 1e-9 lets the last step reach +maxAngle despite floating-point drift.
        for (double a = -_maxAngle; a <= _maxAngle + 1e-9; a += 0.5)
        {
            var score = ProjectionScore(binary, a);
            if (score > bestScore) { bestScore = score; best = a; }
        }

        // Fine pass in 0.05° steps within ±0.5° of the coarse best (21 candidates), skipping
        // angles beyond maxAngle. Because bestScore carries over, a fine angle replaces the coarse
        // one only if its score is strictly higher.
        double coarse = best;
        for (double a = coarse - 0.5; a <= coarse + 0.5 + 1e-9; a += 0.05)
        {
            if (Math.Abs(a) > _maxAngle) continue;
            var score = ProjectionScore(binary, a);
            if (score > bestScore) { bestScore = score; best = a; }
        }

        return Math.Round(best, 2);
    }

    private double? AskOracle(Mat input)
    {
        try
        {
            using var gray = ToGray(input);
            // The callback renders the grayscale page turned by 90, 180 or 270 degrees as PNG
            // bytes. gray is disposed when AskOracle returns, so the callback works only while
            // Analyze runs.
            var hint = _oracle!.Analyze(degrees =>
            {
                using var rotated = new Mat();
                // Normalises any integer to 0..359, e.g. -90 becomes 270. Any other value yields
                // the page unturned.
                switch ((degrees % 360 + 360) % 360)
                {
                    case 90: Cv2.Rotate(gray, rotated, RotateFlags.Rotate90Clockwise); break;
                    case 180: Cv2.Rotate(gray, rotated, RotateFlags.Rotate180); break;
                    case 270: Cv2.Rotate(gray, rotated, RotateFlags.Rotate90Counterclockwise); break;
                    default: gray.CopyTo(rotated); break;
                }
                Cv2.ImEncode(".png", rotated, out var png);
                return png;
            });
            // Same acceptance rule as UseGeometryHint: confidence of at least 0.5 and an angle
            // within ±maxAngle.
            return hint != null && hint.SkewConfidence >= MinHintConfidence && Math.Abs(hint.SkewAngle) <= _maxAngle
                ? hint.SkewAngle
                : null;
        }
        catch
        {
            // Any oracle failure counts as no angle, so Process skips deskewing instead of
            // failing.
            return null;
        }
    }

    private static Mat Rotate(Mat input, double angle)
    {
        var center = new Point2f(input.Width / 2f, input.Height / 2f);
        using var m = Cv2.GetRotationMatrix2D(center, angle, 1.0);
        var output = new Mat();
        // Keeps the original size, so rotated corners are cut off, and fills uncovered areas with
        // 255.
        Cv2.WarpAffine(input, output, m, input.Size(), InterpolationFlags.Linear, BorderTypes.Constant, Scalar.All(255));
        return output;
    }

    private static double ProjectionScore(Mat binary, double angle)
    {
        var center = new Point2f(binary.Width / 2f, binary.Height / 2f);
        using var m = Cv2.GetRotationMatrix2D(center, angle, 1.0);
        using var rotated = new Mat();
        // Nearest-neighbour keeps the image strictly binary, and the zero border adds no ink.
        Cv2.WarpAffine(binary, rotated, m, binary.Size(), InterpolationFlags.Nearest, BorderTypes.Constant, Scalar.All(0));
        using var rows = new Mat();
        // Reducing over columns yields one column holding each row's ink sum.
        Cv2.Reduce(rotated, rows, ReduceDimension.Column, ReduceTypes.Sum, MatType.CV_64F);
        rows.GetArray(out double[] sums);
        // The score is the sum of squared differences between neighbouring row sums, and it peaks
        // when text lines run level and rows switch sharply between ink and gaps. For example,
        // sums 0, 10, 0 score 200, while 5, 5, 5 score 0.
        double score = 0;
        for (int i = 1; i < sums.Length; i++)
        {
            var d = sums[i] - sums[i - 1];
            score += d * d;
        }
        return score;
    }

    private static Mat ToAnalysisBinary(Mat input)
    {
        using var gray = ToGray(input);
        // The scale is capped at 1: a 2000×1500 page gives 0.5 and is resized to 1000×750 with
        // area averaging, while smaller pages are copied unchanged.
        double scale = Math.Min(1.0, AnalyzeMaxSide / (double)Math.Max(gray.Width, gray.Height));
        using var small = new Mat();
        if (scale < 1.0)
            Cv2.Resize(gray, small, new Size(Math.Max(1, (int)(gray.Width * scale)), Math.Max(1, (int)(gray.Height * scale))), 0, 0, InterpolationFlags.Area);
        else
            gray.CopyTo(small);
        var binary = new Mat();
        Cv2.Threshold(small, binary, 0, 255, ThresholdTypes.BinaryInv | ThresholdTypes.Otsu);
        return binary;
    }

    private static Mat ToGray(Mat input)
    {
        var gray = new Mat();
        // 3 channels are read as BGR and 4 as BGRA, and anything else is copied unchanged; the
        // caller disposes the result.
        if (input.Channels() == 3) Cv2.CvtColor(input, gray, ColorConversionCodes.BGR2GRAY);
        else if (input.Channels() == 4) Cv2.CvtColor(input, gray, ColorConversionCodes.BGRA2GRAY);
        else input.CopyTo(gray);
        return gray;
    }
}
