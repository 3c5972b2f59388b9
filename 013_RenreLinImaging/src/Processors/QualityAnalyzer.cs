/*
 * Measures sharpness as the variance of the Laplacian on a grayscale copy and maps it to a 0–100
 * blur score held in LastResult. The image itself is never altered.
 */
using OpenCvSharp;
using System.Diagnostics;

namespace RenreLin.Imaging.Processors;

public class QualityAnalyzer : IImageProcessingStep
{
    public ImageProcessingResult LastResult { get; private set; } = new();
    private readonly double _blurThreshold;

    public QualityAnalyzer(double blurThreshold = 50.0)
    {
        _blurThreshold = blurThreshold;
    }

    public string Name => "Quality Analysis";

    public Mat Process(Mat input)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            using var gray = new Mat();
            if (input.Channels() > 1)
            {
                Cv2.CvtColor(input, gray, ColorConversionCodes.BGR2GRAY);
            }
            else
            {
                input.CopyTo(gray);
            }

            using var laplacian = new Mat();
            // A 64-bit float output keeps the negative edge responses that an 8-bit type would
            // clip.
            Cv2.Laplacian(gray, laplacian, MatType.CV_64F);

            Cv2.MeanStdDev(laplacian, out _, out var std);
            // Example: a standard deviation of 10 gives variance 100, and 100/5 gives a score of
            // 20, which is under the default threshold of 50. Any variance of 500 or more caps the
            // score at 100.
            double variance = std.Val0 * std.Val0;

            // Scale to 0-100 approx. Variance < 100 is generally blurred.
            double blurScore = Math.Min(100, variance / 5.0); 

            LastResult = new ImageProcessingResult
            {
                Success = true,
                StepName = Name,
                BlurScore = blurScore,
                Duration = sw.Elapsed,
                Message = blurScore < _blurThreshold ? $"⚠ Low quality (blur score: {blurScore:F1})" : $"Good quality (blur score: {blurScore:F1})"
            };
        }
        catch (Exception ex)
        {
            LastResult = new ImageProcessingResult { Success = false, StepName = Name, Duration = sw.Elapsed, Message = ex.Message };
        }
        // The same instance is returned on both paths, so a caller must not dispose it as if it
        // were a separate result.
        return input;
    }
}
