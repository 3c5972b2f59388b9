/*
 * Reduces noise while keeping edges by running a bilateral filter whose diameter and sigma both
 * grow with a strength fixed at construction. Each call writes its result to LastResult, and a
 * failure returns a clone of the input.
 */
using System.Diagnostics;
using OpenCvSharp;

namespace RenreLin.Imaging.Processors;

public class DenoiseProcessor : IImageProcessingStep
{
    private readonly int _strength;

    public ImageProcessingResult LastResult { get; private set; } = new ImageProcessingResult();

    public DenoiseProcessor(int strength = 2)
    {
        // Out-of-range strengths are pulled into 1..10 rather than rejected.
        _strength = Math.Clamp(strength, 1, 10);
    }

    public string Name => "Denoise";

    public Mat Process(Mat input)
    {
        var sw = Stopwatch.StartNew();
        var output = new Mat();
        try
        {
            // The diameter stays odd and within 3..9, and both sigmas stay within 5..25. Strength
            // 1 gives 3 and 5, the default 2 gives 5 and 6, and strength 4 or more caps the
            // diameter at 9.
            int kernelSize = Math.Clamp(_strength * 2 + 1, 3, 9);
            double sigma = Math.Clamp(_strength * 3.0, 5.0, 25.0);
            Cv2.BilateralFilter(input, output, kernelSize, sigma, sigma, BorderTypes.Reflect101);
            LastResult = new ImageProcessingResult
            {
                Success = true,
                StepName = Name,
                Duration = sw.Elapsed,
                Message = $"Denoised (strength={_strength})"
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
