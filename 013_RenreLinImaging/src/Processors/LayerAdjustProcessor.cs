/*
 * Applies one whole-frame tone change, chosen once at construction, to each image passed to
 * Process. Process picks the operation from the lowercased mode, writes it into a new Mat, and
 * stores the outcome and elapsed time in LastResult, which each call replaces. If any step throws,
 * the error goes into LastResult and the caller gets a clone of the input, so a pipeline can keep
 * running.
 */
using System;
using System.Diagnostics;
using OpenCvSharp;

namespace RenreLin.Imaging.Processors
{
    /// <summary>
    /// Lớp điều chỉnh áp dụng một phép chỉnh sắc phổ thông lên toàn bộ khung hình.
    /// Hỗ trợ: Grayscale, Invert, Binarize (ngưỡng 128), High-Contrast (tương phản 1.6×).
    /// </summary>
    public class LayerAdjustProcessor : IImageProcessingStep
    {
        private readonly string _mode;

        public ImageProcessingResult LastResult { get; private set; } = new ImageProcessingResult();

        public LayerAdjustProcessor(string mode = "Grayscale")
        {
            // A null, empty or blank mode falls back to "Grayscale"; any other value is trimmed
            // but keeps its case, which is what appears in the result message.
            _mode = string.IsNullOrWhiteSpace(mode) ? "Grayscale" : mode.Trim();
        }

        public string Name => "Layer Adjustment";

        public Mat Process(Mat input)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                var output = new Mat();
                // Matching is case-insensitive against "invert", "highcontrast" and "binarize";
                // every other string, including unknown ones, takes the grayscale branch.
                switch (_mode.ToLowerInvariant())
                {
                    case "invert":
                        Cv2.BitwiseNot(input, output);
                        break;
                    // With alpha 1.6 and beta (1 - 1.6) * 127.5 = -76.5, pixel 100 maps to 83.5,
                    // pixel 200 to 243.5, and 127.5 stays fixed.
                    case "highcontrast":
                        // alpha tăng 1.6 + beta giảm để giữ midtone (centred contrast):
                        //   f'(x) = 1.6*(x-127.5) + 127.5 = 1.6x - 76.5  (xem BrightnessContrast).
                        output = new BrightnessContrastProcessor(1.6, (1.0 - 1.6) * 127.5).Process(input);
                        break;
                    case "binarize":
                        using (var gray = new Mat())
                        {
                            // Colour input is reduced to one luminance channel first, so the
                            // threshold acts on brightness rather than on each colour channel
                            // separately.
                            if (input.Channels() > 1)
                            Cv2.CvtColor(input, gray, ColorConversionCodes.BGR2GRAY);
                        else
                            input.CopyTo(gray);
                            using var bin = new Mat();
                            // Binary thresholding keeps only values strictly above 128: pixel 128
                            // becomes 0 and pixel 129 becomes 255.
                            Cv2.Threshold(gray, bin, 128, 255, ThresholdTypes.Binary);
                            // The mask is expanded back to three channels for colour input, so the
                            // output keeps the input's channel count.
                            if (input.Channels() > 1)
                                Cv2.CvtColor(bin, output, ColorConversionCodes.GRAY2BGR);
                            else
                                bin.CopyTo(output);
                        }
                        break;
                    case "grayscale":
                    default:
                        if (input.Channels() > 1)
                        {
                            using (var gray = new Mat())
                            {
                                Cv2.CvtColor(input, gray, ColorConversionCodes.BGR2GRAY);
                                // Converting back to BGR gives three equal channels, so later
                                // steps that expect colour still receive three channels.
                                Cv2.CvtColor(gray, output, ColorConversionCodes.GRAY2BGR);
                            }
                        }
                        else
                        {
                            input.CopyTo(output);
                        }
                        break;
                }

                // Duration is read here, so it covers the whole conversion but not the caller's
                // later work.
                LastResult = new ImageProcessingResult
                {
                    Success = true,
                    StepName = Name,
                    Duration = sw.Elapsed,
                    Message = $"Đã áp lớp điều chỉnh ({_mode})."
                };
                return output;
            }
            catch (Exception ex)
            {
                LastResult = new ImageProcessingResult
                {
                    Success = false,
                    StepName = Name,
                    Duration = sw.Elapsed,
                    Message = $"Lỗi áp lớp điều chỉnh ({_mode}): {ex.Message}"
                };
                // The caller receives a copy rather than the input itself, with LastResult.Success
                // false and the exception message recorded.
                return input.Clone();
            }
        }
    }
}
