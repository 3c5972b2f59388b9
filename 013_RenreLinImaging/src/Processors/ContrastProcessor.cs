/*
 * Adjusts contrast and brightness linearly: each output value is alpha times the input value plus
 * beta, saturated to the input's own depth. The outcome goes to LastResult, and on any exception
 * the input is cloned and returned instead.
 */
using System.Diagnostics;
using OpenCvSharp;

namespace RenreLin.Imaging.Processors;

public class ContrastProcessor : IImageProcessingStep
{
    private readonly double _alpha;
    private readonly double _beta;

    public ImageProcessingResult LastResult { get; private set; } = new ImageProcessingResult();

    public ContrastProcessor(double alpha = 1.1, double beta = 0)
    {
        _alpha = alpha;
        _beta = beta;
    }

    public string Name => "Contrast Enhancement";

    public Mat Process(Mat input)
    {
        var sw = Stopwatch.StartNew();
        var output = new Mat();
        try
        {
            // Depth -1 keeps the input type. For 8-bit data with the defaults (1.1, 0), 200
            // becomes 220 and 240 saturates to 255 instead of wrapping.
            input.ConvertTo(output, -1, _alpha, _beta);
            LastResult = new ImageProcessingResult
            {
                Success = true,
                StepName = Name,
                Duration = sw.Elapsed,
                Message = $"Contrast adjusted (α={_alpha:F1}, β={_beta:F0})"
            };
        }
        catch (Exception ex)
        {
            output = input.Clone();
            LastResult = new ImageProcessingResult
            {
                Success = false, StepName = Name, Duration = sw.Elapsed, Message = ex.Message
            };
        }
        return output;
    }
}
