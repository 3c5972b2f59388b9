/*
 * Rotates the image by a fixed angle, where positive means clockwise. Angles within 0.001° of a
 * multiple of 90 use Cv2.Rotate, which is exact and swaps width and height for quarter turns. Any
 * other angle is resampled with a bilinear affine warp on a white background, either on an
 * enlarged canvas that holds the whole rotated page or inside the original frame, where the
 * corners are clipped. A failure returns a clone of the input.
 */
using OpenCvSharp;
using System.Diagnostics;

namespace RenreLin.Imaging.Processors;

public class ManualRotateProcessor : IImageProcessingStep
{
    public string Name => "Manual Rotate";
    public ImageProcessingResult LastResult { get; private set; } = new();

    private readonly double _angle;
    private readonly bool _expandCanvas;

    public ManualRotateProcessor(double angle, bool expandCanvas = true)
    {
        _angle = angle;
        _expandCanvas = expandCanvas;
    }

    public Mat Process(Mat input)
    {
        var sw = Stopwatch.StartNew();
        Mat output = new Mat();

        try
        {
            // Reduce angle into the range (-360, 360)
            double normalizedAngle = _angle % 360;
            
            // Values such as 360 or -720 reduce to 0 and are simply copied.
            if (Math.Abs(normalizedAngle) < 0.001)
            {
                input.CopyTo(output);
                LastResult = new ImageProcessingResult { Success = true, StepName = Name, Duration = sw.Elapsed, Message = "No rotation needed (0°)" };
                return output;
            }

            RotateFlags? flag = null;
            // Each turn is matched in both signs, since the % remainder keeps the sign of _angle:
            // for example, -270 is the same as +90.
            if (Math.Abs(normalizedAngle - 90) < 0.001 || Math.Abs(normalizedAngle - -270) < 0.001)
                flag = RotateFlags.Rotate90Clockwise;
            else if (Math.Abs(normalizedAngle - 180) < 0.001 || Math.Abs(normalizedAngle - -180) < 0.001)
                flag = RotateFlags.Rotate180;
            else if (Math.Abs(normalizedAngle - 270) < 0.001 || Math.Abs(normalizedAngle - -90) < 0.001)
                flag = RotateFlags.Rotate90Counterclockwise;

            if (flag.HasValue)
            {
                Cv2.Rotate(input, output, flag.Value);
            }
            else
            {
                // Rotate arbitrary angle around center
                double spinAngle = -normalizedAngle; // OpenCV positive angle is counter-clockwise
                // The centre uses float division, so it stays exact for odd sizes.
                Point2f center = new Point2f(input.Width / 2f, input.Height / 2f);
                using var rotMatrix = Cv2.GetRotationMatrix2D(center, spinAngle, 1.0);

                if (_expandCanvas)
                {
                    // Calculate new dimensions
                    double rad = Math.Abs(spinAngle) * Math.PI / 180.0;
                    double sin = Math.Abs(Math.Sin(rad));
                    double cos = Math.Abs(Math.Cos(rad));
                    // The result is the bounding box of the rotated rectangle. Example: for 100x50
                    // at 30°, cos 0.866 and sin 0.5 give width 86.6+25 → 112 and height 50+43.3 →
                    // 93.
                    int newWidth = (int)Math.Round(input.Width * cos + input.Height * sin);
                    int newHeight = (int)Math.Round(input.Width * sin + input.Height * cos);

                    // Re-center rotation matrix
                    rotMatrix.At<double>(0, 2) += (newWidth / 2.0 - center.X);
                    // This shifts the translation so the old centre lands on the new canvas
                    // centre: for the 112x93 example, that is +6 in x and +21.5 in y.
                    rotMatrix.At<double>(1, 2) += (newHeight / 2.0 - center.Y);

                    // Fill white background for scanned documents
                    Cv2.WarpAffine(input, output, rotMatrix, new Size(newWidth, newHeight), InterpolationFlags.Linear, BorderTypes.Constant, Scalar.All(255));
                }
                else
                {
                    Cv2.WarpAffine(input, output, rotMatrix, input.Size(), InterpolationFlags.Linear, BorderTypes.Constant, Scalar.All(255));
                }
            }

            LastResult = new ImageProcessingResult { Success = true, StepName = Name, Duration = sw.Elapsed, Message = $"Rotated {_angle:F1}°" };
            return output;
        }
        catch (Exception ex)
        {
            output = input.Clone();
            LastResult = new ImageProcessingResult { Success = false, StepName = Name, Duration = sw.Elapsed, Message = ex.Message };
            return output;
        }
    }
}
