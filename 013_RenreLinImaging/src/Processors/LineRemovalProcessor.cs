/*
 * Finds long horizontal and vertical strokes by morphologically opening a binarized copy, then
 * paints those strokes white in a clone of the input. Dark lines become white foreground through
 * grayscale conversion and an inverted adaptive threshold. Each enabled direction is opened with a
 * one-pixel-thick kernel _minLineLength long and ORed into one mask, which is widened slightly
 * before use. On an exception a fresh clone is returned and the error is stored in LastResult.
 */
using OpenCvSharp;
using System;
using System.Diagnostics;

namespace RenreLin.Imaging.Processors;

/// <summary>
/// Thuật toán Morphological xóa các đường kẻ bảng biểu (grid lines) trên ảnh tài liệu.
/// </summary>
public class LineRemovalProcessor : IImageProcessingStep
{
    public ImageProcessingResult LastResult { get; private set; } = new ImageProcessingResult();
    private readonly int _minLineLength;
    private readonly bool _removeHorizontal;
    private readonly bool _removeVertical;

    public LineRemovalProcessor(int minLineLength = 40, bool removeHorizontal = true, bool removeVertical = true)
    {
        // Lengths below 20 are raised to 20, so a request of 10 still uses a 20-pixel kernel.
        _minLineLength = System.Math.Max(20, minLineLength);
        _removeHorizontal = removeHorizontal;
        _removeVertical = removeVertical;
    }

    public string Name => "Line Removal";

    public Mat Process(Mat input)
    {
        Stopwatch sw = Stopwatch.StartNew();
        Mat output = input.Clone();
        try
        {
            using Mat gray = new Mat();
            if (input.Channels() > 1)
                Cv2.CvtColor(input, gray, ColorConversionCodes.BGR2GRAY);
            else
                input.CopyTo(gray);

            using Mat binary = new Mat();
            // Inverted Adaptive Threshold to get lines as white objects on black background
            Cv2.AdaptiveThreshold(gray, binary, 255, AdaptiveThresholdTypes.MeanC, ThresholdTypes.BinaryInv, 15, -2);

            using Mat removedLines = new Mat(input.Size(), MatType.CV_8UC1, Scalar.All(0));

            if (_removeHorizontal)
            {
                using Mat hKernel = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(_minLineLength, 1));
                using Mat hLines = new Mat();
                // Erode followed by dilate is an opening: only foreground runs at least the
                // kernel's length along this axis survive. With length 40, a 15-pixel letter
                // stroke disappears while a 300-pixel table rule is restored at full size.
                Cv2.Erode(binary, hLines, hKernel);
                Cv2.Dilate(hLines, hLines, hKernel);

                // Each direction's result is accumulated into the shared mask, so turning both off
                // leaves the mask all zero and the output equal to the input.
                Cv2.BitwiseOr(removedLines, hLines, removedLines);
            }

            if (_removeVertical)
            {
                using Mat vKernel = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(1, _minLineLength));
                using Mat vLines = new Mat();
                Cv2.Erode(binary, vLines, vKernel);
                Cv2.Dilate(vLines, vLines, vKernel);

                Cv2.BitwiseOr(removedLines, vLines, removedLines);
            }

            // Expand lines slightly (2x2) to clean up seam artifacts
            using var expandKernel = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(2, 2));
            // Growing the mask by a pixel also covers anti-aliased line edges that the threshold
            // missed.
            Cv2.Dilate(removedLines, removedLines, expandKernel);

            // Set pixels under lines to pure background white (255, 255, 255)
            if (output.Channels() == 3)
            {
                // The mask was created at input.Size(), so it lines up pixel for pixel with
                // output.
                output.SetTo(new Scalar(255, 255, 255), removedLines);
            }
            else
            {
                output.SetTo(Scalar.All(255), removedLines);
            }

            LastResult = new ImageProcessingResult
            {
                Success = true,
                StepName = Name,
                Duration = sw.Elapsed,
                Message = "Đã loại bỏ các đường kẻ bảng biểu thành công."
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
