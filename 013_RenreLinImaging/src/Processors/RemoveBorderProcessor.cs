/*
 * Whitens everything outside the page. Otsu splits the lightly blurred grayscale into bright and
 * dark pixels, and the bright outer contour with the largest area is taken as the page. Pixels
 * outside that contour become white, and the image keeps its size. If no such contour exists, or
 * its bounding box is not wider than 20% of the width and taller than 20% of the height, an
 * unchanged clone is returned.
 */
using OpenCvSharp;
using System.Diagnostics;

namespace RenreLin.Imaging.Processors;

public class RemoveBorderProcessor : IImageProcessingStep
{
    public string Name => "Remove Border";
    public ImageProcessingResult LastResult { get; private set; } = new();

    public Mat Process(Mat input)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            using var gray = new Mat();
            if (input.Channels() > 1) Cv2.CvtColor(input, gray, ColorConversionCodes.BGR2GRAY);
            else input.CopyTo(gray);

            using var blurred = new Mat();
            // The 5x5 blur stops specks and noise from splitting the page into fragments before
            // thresholding.
            Cv2.GaussianBlur(gray, blurred, new Size(5, 5), 0);

            using var binary = new Mat();
            Cv2.Threshold(blurred, binary, 0, 255, ThresholdTypes.Otsu);

            // Only outer contours are retrieved, so dark text and holes inside the page don't
            // create extra regions.
            Cv2.FindContours(binary, out var contours, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);
            
            if (contours.Length > 0)
            {
                var largest = contours.OrderByDescending(c => Cv2.ContourArea(c)).First();
                var rect = Cv2.BoundingRect(largest);

                // Chỉ cắt nếu nhận diện được vùng chữ nhật lớn chiếm đa số khung hình (ví dụ > 20%)
                if (rect.Width > input.Width * 0.2 && rect.Height > input.Height * 0.2)
                {
                    Mat output = new Mat(input.Size(), input.Type(), Scalar.All(255));
                    using var mask = new Mat(input.Size(), MatType.CV_8UC1, Scalar.All(0));
                    // A thickness of -1 fills the contour, so the mask covers the whole page
                    // interior and not just its outline.
                    Cv2.DrawContours(mask, new[] { largest }, -1, Scalar.All(255), -1);
                    input.CopyTo(output, mask);

                    LastResult = new ImageProcessingResult { Success = true, StepName = Name, Duration = sw.Elapsed, Message = "Dark borders removed" };
                    return output;
                }
            }

            LastResult = new ImageProcessingResult { Success = true, StepName = Name, Duration = sw.Elapsed, Message = "No borders to remove" };
            return input.Clone();
        }
        catch (Exception ex)
        {
            LastResult = new ImageProcessingResult { Success = false, StepName = Name, Duration = sw.Elapsed, Message = ex.Message };
            return input.Clone();
        }
    }
}
