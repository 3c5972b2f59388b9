/*
 * Mirrors an image about the configured axis as one pipeline step. It returns a new Mat and
 * records the result in LastResult. If an exception occurs, a clone of the input is returned
 * instead.
 */
using OpenCvSharp;
using System;
using System.Diagnostics;

namespace RenreLin.Imaging.Processors;

public enum FlipDirection
{
    Horizontal = 0,
    Vertical = 1,
    Both = 2
}

public class FlipProcessor : IImageProcessingStep
{
    public ImageProcessingResult LastResult { get; private set; } = new ImageProcessingResult();
    private readonly FlipDirection _direction;

    public FlipProcessor(FlipDirection direction = FlipDirection.Horizontal)
    {
        _direction = direction;
    }

    public string Name => $"Flip ({_direction})";

    public Mat Process(Mat input)
    {
        Stopwatch sw = Stopwatch.StartNew();
        Mat output = new Mat();
        try
        {
            // Vertical maps to FlipMode.X, which flips about the x axis (upside down). Both flips
            // about both axes. Horizontal, and any value not listed, falls through to FlipMode.Y,
            // a left-right mirror.
            FlipMode flipMode = _direction switch
            {
                FlipDirection.Vertical => FlipMode.X,
                FlipDirection.Both => FlipMode.XY,
                _ => FlipMode.Y
            };
            Cv2.Flip(input, output, flipMode);
            
            LastResult = new ImageProcessingResult
            {
                Success = true,
                StepName = Name,
                Duration = sw.Elapsed,
                Message = $"Ảnh đã được lật theo hướng {_direction}"
            };
        }
        catch (Exception ex)
        {
            output = input.Clone();
            LastResult = new ImageProcessingResult
            {
                Success = false,
                StepName = Name,
                Duration = sw.Elapsed,
                Message = ex.Message
            };
        }
        return output;
    }
}
