/*
 * Whitens every pixel whose HSV value falls in the hue band of one chosen colour, leaving all
 * other pixels as they were. Process writes only into a clone, so the caller's Mat is never
 * changed. Grayscale input comes back as a plain clone, and the outcome and timing are stored in
 * LastResult. On an exception, a fresh unmodified clone is returned and Success is set to false.
 */
using OpenCvSharp;
using System;
using System.Diagnostics;

namespace RenreLin.Imaging.Processors;

public enum DropoutColor
{
    Red = 0,
    Green = 1,
    Blue = 2,
    Yellow = 3
}

/// <summary>
/// Thuật toán loại bỏ màu (Color Dropout) trên không gian màu HSV.
/// Giúp loại bỏ các dấu mộc đỏ, xanh, bút highlight vàng mà vẫn giữ nguyên màu đen của mực viết.
/// </summary>
public class ColorDropoutProcessor : IImageProcessingStep
{
    public ImageProcessingResult LastResult { get; private set; } = new ImageProcessingResult();
    private readonly DropoutColor _color;
    private readonly int _tolerance;

    public ColorDropoutProcessor(DropoutColor color = DropoutColor.Red, int tolerance = 30)
    {
        _color = color;
        _tolerance = System.Math.Clamp(tolerance, 10, 80);
    }

    public string Name => $"Color Dropout ({_color})";

    public Mat Process(Mat input)
    {
        Stopwatch sw = Stopwatch.StartNew();
        // Starting from a clone lets the mask-based SetTo below change only the matched pixels and
        // keep everything else.
        Mat output = input.Clone();
        try
        {
            if (input.Channels() < 3)
            {
                LastResult = new ImageProcessingResult
                {
                    Success = true,
                    StepName = Name,
                    Duration = sw.Elapsed,
                    Message = "Ảnh không phải màu (Grayscale/BW), bỏ qua Color Dropout."
                };
                return output;
            }

            using Mat hsv = new Mat();
            // The hue thresholds below use OpenCV's 8-bit HSV scale, where hue runs from 0 to 179
            // (degrees halved), so Blue's 90–135 is roughly 180°–270°.
            Cv2.CvtColor(input, hsv, ColorConversionCodes.BGR2HSV);

            using Mat mask = new Mat();
            switch (_color)
            {
                // Red hue wraps around both ends of the 0–179 circle, so a low band and a high
                // band are thresholded and ORed into one mask.
                case DropoutColor.Red:
                    using (Mat lowMask = new Mat())
                    using (Mat highMask = new Mat())
                    {
                        // Saturation and value floors of 50 leave out dark ink and near-white
                        // paper, because their hue is not meaningful.
                        Cv2.InRange(hsv, new Scalar(0, 50, 50), new Scalar(10, 255, 255), lowMask);
                        Cv2.InRange(hsv, new Scalar(170, 50, 50), new Scalar(180, 255, 255), highMask);
                        Cv2.BitwiseOr(lowMask, highMask, mask);
                    }
                    break;
                case DropoutColor.Green:
                    Cv2.InRange(hsv, new Scalar(35, 40, 40), new Scalar(85, 255, 255), mask);
                    break;
                case DropoutColor.Blue:
                    Cv2.InRange(hsv, new Scalar(90, 50, 50), new Scalar(135, 255, 255), mask);
                    break;
                case DropoutColor.Yellow:
                    Cv2.InRange(hsv, new Scalar(20, 50, 50), new Scalar(35, 255, 255), mask);
                    break;
            }

            // A four-component white is written here; OpenCV uses only as many components as the
            // Mat has channels.
            output.SetTo(new Scalar(255, 255, 255, 255), mask);

            LastResult = new ImageProcessingResult
            {
                Success = true,
                StepName = Name,
                Duration = sw.Elapsed,
                Message = $"Đã loại bỏ màu {_color} thành công."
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
