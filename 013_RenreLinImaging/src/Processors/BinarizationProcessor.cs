/*
 * Turns an image into a black-and-white Mat. It first reduces the image to one grayscale channel,
 * then applies one of three thresholding modes chosen by the method string given at construction.
 * Each call stores its success flag, elapsed time and a message in LastResult, which the caller
 * reads after Process returns. If anything throws, the step reports failure and returns a clone of
 * the input, so the caller always gets a Mat separate from the input. The file also declares plain
 * erase-shape data: points, strokes made of points with a brush size, and integer rectangles.
 */
using System.Diagnostics;
using OpenCvSharp;

namespace RenreLin.Imaging.Processors;

public class BinarizationProcessor : IImageProcessingStep
{
    private readonly string _method;
    private readonly int _threshold;

    public ImageProcessingResult LastResult { get; private set; } = new ImageProcessingResult();

    public BinarizationProcessor(string method = "Otsu", int threshold = 128)
    {
        _method = method;
        _threshold = threshold;
    }

    public string Name => "Binarization";

    public Mat Process(Mat input)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            using var gray = new Mat();
            // Multi-channel input is treated as BGR. Single-channel input is copied, so gray is
            // always a disposable Mat distinct from input.
            if (input.Channels() > 1)
                Cv2.CvtColor(input, gray, ColorConversionCodes.BGR2GRAY);
            else
                input.CopyTo(gray);

            var output = new Mat();
            // The match ignores case, and any unrecognized method name falls through to Otsu.
            switch (_method.ToLower())
            {
                case "adaptive":
                    // Uses a Gaussian-weighted local threshold over a 15x15 neighbourhood: a pixel
                    // turns white only when it is brighter than its weighted local mean minus 8,
                    // so uneven lighting does not swamp the result.
                    Cv2.AdaptiveThreshold(gray, output, 255, AdaptiveThresholdTypes.GaussianC, ThresholdTypes.Binary, 15, 8);
                    break;
                case "fixed":
                    // Pixels strictly above _threshold become 255 and all others 0; with the
                    // default 128, a pixel of 128 goes black.
                    Cv2.Threshold(gray, output, _threshold, 255, ThresholdTypes.Binary);
                    break;
                case "otsu":
                default:
                    // The 0 passed here is ignored, because Otsu picks the cutoff from the image
                    // histogram.
                    Cv2.Threshold(gray, output, 0, 255, ThresholdTypes.Otsu);
                    break;
            }

            LastResult = new ImageProcessingResult
            {
                Success = true,
                StepName = Name,
                Duration = sw.Elapsed,
                Message = $"Binarized ({_method})"
            };
            return output;
        }
        catch (Exception ex)
        {
            LastResult = new ImageProcessingResult
            {
                Success = false, StepName = Name, Duration = sw.Elapsed, Message = ex.Message
            };
            return input.Clone();
        }
    }
}

public class ErasePoint
{
    public double X { get; set; }
    public double Y { get; set; }
    public ErasePoint() { }
    public ErasePoint(double x, double y) { X = x; Y = y; }
}

public class EraseStroke
{
    /// <summary>
    /// Brush size defaults to 30 when a stroke is created without one.
    /// </summary>
    public int Size { get; set; } = 30;
    public List<ErasePoint> Points { get; set; } = new();
    public EraseStroke() { }
    public EraseStroke(int size, List<ErasePoint> points) { Size = size; Points = points; }
}

public class EraseRect
{
    public int X { get; set; }
    public int Y { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public EraseRect() { }
    public EraseRect(int x, int y, int width, int height) { X = x; Y = y; Width = width; Height = height; }
}
