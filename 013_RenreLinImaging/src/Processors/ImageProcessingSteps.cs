/*
 * Provides independent image steps that each take a Mat and return a new Mat, so they can be
 * chained in a pipeline. Every step times itself with a Stopwatch and stores the outcome in
 * LastResult, which is replaced on each call and so describes only the latest Process call. On any
 * exception a step disposes its partial output and returns a clone of the input with Success
 * false. The caller therefore always receives a separate Mat to own and dispose, and the chain
 * continues with the image unchanged.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using OpenCvSharp;

namespace RenreLin.Imaging.Processors
{
    public class ResizeProcessor : IImageProcessingStep
    {
        private readonly int _targetWidth;
        private readonly int _targetHeight;
        private readonly bool _keepAspectRatio;

        /// <summary>
        /// Starts as an empty result, so reading it before the first Process call yields Success
        /// false and no step name.
        /// </summary>
        public ImageProcessingResult LastResult { get; private set; } = new ImageProcessingResult();

        public ResizeProcessor(int targetWidth, int targetHeight, bool keepAspectRatio = true)
        {
            _targetWidth = targetWidth;
            _targetHeight = targetHeight;
            _keepAspectRatio = keepAspectRatio;
        }

        public string Name => "Resize";

        public Mat Process(Mat input)
        {
            var sw = Stopwatch.StartNew();
            var output = new Mat();
            try
            {
                int newWidth = _targetWidth;
                int newHeight = _targetHeight;

                // Scales by the smaller of the two ratios so the image fits inside the target box:
                // 2000x1000 into 800x800 uses 0.4 and becomes 800x400. The int cast truncates any
                // fractions.
                if (_keepAspectRatio)
                {
                    double ratioW = (double)_targetWidth / input.Width;
                    double ratioH = (double)_targetHeight / input.Height;
                    double ratio = Math.Min(ratioW, ratioH);
                    newWidth = (int)(input.Width * ratio);
                    newHeight = (int)(input.Height * ratio);
                }

                // Area interpolation averages source pixels, which suits shrinking.
                Cv2.Resize(input, output, new Size(newWidth, newHeight), 0, 0, InterpolationFlags.Area);

                LastResult = new ImageProcessingResult
                {
                    Success = true,
                    StepName = Name,
                    Duration = sw.Elapsed,
                    Message = $"Resized to {newWidth}x{newHeight} (was {input.Width}x{input.Height})"
                };
                return output;
            }
            catch (Exception ex)
            {
                output.Dispose();
                output = input.Clone();
                LastResult = new ImageProcessingResult
                {
                    Success = false,
                    StepName = Name,
                    Duration = sw.Elapsed,
                    Message = ex.Message
                };
                return output;
            }
        }
    }

    public class BrightnessContrastProcessor : IImageProcessingStep
    {
        private readonly double _alpha;
        private readonly double _beta;

        public ImageProcessingResult LastResult { get; private set; } = new ImageProcessingResult();

        public BrightnessContrastProcessor(double alpha = 1.0, double beta = 0)
        {
            _alpha = alpha;
            _beta = beta;
        }

        public string Name => "Brightness & Contrast";

        public Mat Process(Mat input)
        {
            var sw = Stopwatch.StartNew();
            var output = new Mat();
            try
            {
                // Depth -1 keeps the input's depth, and each value becomes alpha*value+beta,
                // saturated for 8-bit images. With alpha 1.5 and beta 10, 100 becomes 160 and 200
                // saturates at 255.
                input.ConvertTo(output, -1, _alpha, _beta);
                LastResult = new ImageProcessingResult
                {
                    Success = true,
                    StepName = Name,
                    Duration = sw.Elapsed,
                    Message = $"Adjusted brightness (β={_beta:F0}) & contrast (α={_alpha:F2})"
                };
                return output;
            }
            catch (Exception ex)
            {
                output.Dispose();
                output = input.Clone();
                LastResult = new ImageProcessingResult
                {
                    Success = false,
                    StepName = Name,
                    Duration = sw.Elapsed,
                    Message = ex.Message
                };
                return output;
            }
        }
    }

    public class GrayscaleProcessor : IImageProcessingStep
    {
        public ImageProcessingResult LastResult { get; private set; } = new ImageProcessingResult();

        public string Name => "Grayscale";

        public Mat Process(Mat input)
        {
            var sw = Stopwatch.StartNew();
            var output = new Mat();
            try
            {
                // Colour input is converted as BGR. Single-channel input is copied rather than
                // returned, so the output is still a separate Mat.
                if (input.Channels() > 1)
                {
                    Cv2.CvtColor(input, output, ColorConversionCodes.BGR2GRAY);
                }
                else
                {
                    input.CopyTo(output);
                }

                LastResult = new ImageProcessingResult
                {
                    Success = true,
                    StepName = Name,
                    Duration = sw.Elapsed,
                    Message = "Converted to Grayscale"
                };
                return output;
            }
            catch (Exception ex)
            {
                output.Dispose();
                output = input.Clone();
                LastResult = new ImageProcessingResult
                {
                    Success = false,
                    StepName = Name,
                    Duration = sw.Elapsed,
                    Message = ex.Message
                };
                return output;
            }
        }
    }

    public class SharpenProcessor : IImageProcessingStep
    {
        private readonly double _strength;

        public ImageProcessingResult LastResult { get; private set; } = new ImageProcessingResult();

        public SharpenProcessor(double strength = 1.0)
        {
            // Strength is clamped to 0.1–5.0, so 0 still sharpens slightly and 10 acts as 5.
            _strength = Math.Clamp(strength, 0.1, 5.0);
        }

        public string Name => "Sharpen";

        public Mat Process(Mat input)
        {
            var sw = Stopwatch.StartNew();
            var output = new Mat();
            try
            {
                using var blurred = new Mat();
                Cv2.GaussianBlur(input, blurred, new Size(5, 5), 1.5);
                // Unsharp masking computes output = (1+s)*input − s*blurred. With s=1, a pixel of
                // 120 whose blurred value is 100 becomes 140, pushing edges away from their
                // surroundings.
                Cv2.AddWeighted(input, 1.0 + _strength, blurred, -_strength, 0, output);

                LastResult = new ImageProcessingResult
                {
                    Success = true,
                    StepName = Name,
                    Duration = sw.Elapsed,
                    Message = $"Sharpened (strength={_strength:F1})"
                };
                return output;
            }
            catch (Exception ex)
            {
                output.Dispose();
                output = input.Clone();
                LastResult = new ImageProcessingResult
                {
                    Success = false,
                    StepName = Name,
                    Duration = sw.Elapsed,
                    Message = ex.Message
                };
                return output;
            }
        }
    }

    public class RemoveBackgroundProcessor : IImageProcessingStep
    {
        public ImageProcessingResult LastResult { get; private set; } = new ImageProcessingResult();

        public string Name => "Remove Background";

        public Mat Process(Mat input)
        {
            var sw = Stopwatch.StartNew();
            var output = new Mat();
            try
            {
                // Colour images are flattened only in the Lab lightness channel, so hue and
                // saturation stay as they were.
                if (input.Channels() > 1)
                {
                    using var lab = new Mat();
                    Cv2.CvtColor(input, lab, ColorConversionCodes.BGR2Lab);
                    var channels = Cv2.Split(lab);
                    using var flattened = FlattenBackground(channels[0]);
                    // The flattened lightness is written back into the split channel before
                    // merging; the split channels are disposed once the merge and conversion are
                    // done.
                    flattened.CopyTo(channels[0]);
                    Cv2.Merge(channels, lab);
                    Cv2.CvtColor(lab, output, ColorConversionCodes.Lab2BGR);
                    foreach (var ch in channels) ch.Dispose();
                }
                else
                {
                    // A single-channel image is flattened directly, and the new Mat that
                    // FlattenBackground returns becomes the output.
                    output = FlattenBackground(input);
                }

                LastResult = new ImageProcessingResult
                {
                    Success = true,
                    StepName = Name,
                    Duration = sw.Elapsed,
                    Message = "Background removed / flattened"
                };
                return output;
            }
            catch (Exception ex)
            {
                output.Dispose();
                output = input.Clone();
                LastResult = new ImageProcessingResult
                {
                    Success = false,
                    StepName = Name,
                    Duration = sw.Elapsed,
                    Message = ex.Message
                };
                return output;
            }
        }
        /// <summary>
        /// Estimates the background with a closing (dilate, then erode) by a 35x35 rectangle, which
        /// removes dark details narrower than the kernel, such as text strokes. It then divides the
        /// image by that background, scaled to 255. For example, ink at 100 on a background of 200
        /// becomes about 128, while background at 200 becomes 255. The caller owns the returned
        /// Mat.
        /// </summary>
        private Mat FlattenBackground(Mat gray)
        {
            using var kernel = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(35, 35));
            using var background = new Mat();
            Cv2.Dilate(gray, background, kernel);
            Cv2.Erode(background, background, kernel);

            var normalized = new Mat();
            Cv2.Divide(gray, background, normalized, 255);
            return normalized;
        }
    }
}
