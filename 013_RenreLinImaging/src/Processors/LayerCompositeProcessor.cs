/*
 * Flattens one image file from disk onto the input frame using a blend mode and an opacity.
 * Process reads the file with its alpha channel, resizes it to the frame size, and splits off the
 * alpha. It narrows the work to the bounding box of non-zero alpha, blends each channel in float
 * through BlendChannel, and writes the result into a clone of the input. Every exit goes through
 * Finish, which records the outcome in LastResult. A missing, unreadable, fully transparent or
 * out-of-range overlay counts as a successful no-op; only empty input and exceptions are failures.
 */
using System;
using System.Diagnostics;
using System.IO;
using OpenCvSharp;

namespace RenreLin.Imaging.Processors
{
    /// <summary>
    /// Hợp nhất lớp hình ảnh (visual layer flattening). Đọc một tệp lớp trên đĩa (PNG có kênh
    /// alpha nếu có, hoặc BMP/JPEG không trong suốt) rồi dán lên ảnh đầu vào với alpha và chế
    /// độ hoà trộn cho trước.
    ///
    /// Chế độ hoà trộn hỗ trợ: Normal, Multiply, Screen, Darken, Lighten, Difference, Overlay.
    /// Tham số opacity (0..1) áp thêm lên alpha của lớp.
    /// </summary>
    public class LayerCompositeProcessor : IImageProcessingStep
    {
        private readonly string _overlayPath;
        private readonly string _blendMode;
        private readonly double _opacity;

        public ImageProcessingResult LastResult { get; private set; } = new ImageProcessingResult();

        public LayerCompositeProcessor(string overlayPath, string blendMode = "Normal", double opacity = 1.0)
        {
            _overlayPath = overlayPath ?? string.Empty;
            _blendMode = string.IsNullOrWhiteSpace(blendMode) ? "Normal" : blendMode.Trim();
            // Zero or negative opacity becomes 1.0 (fully applied), and values above 1 clamp to 1,
            // so 0.5 stays 0.5 but 2.0 becomes 1.0.
            _opacity = opacity <= 0 ? 1.0 : Math.Clamp(opacity, 0.0, 1.0);
        }

        public string Name => "Layer Composite";

        public Mat Process(Mat input)
        {
            var sw = Stopwatch.StartNew();
            // Each return path hands back a Mat distinct from the input (a clone or the cloned
            // output), so the caller owns and disposes it.
            if (input.Empty())
            {
                return Finish(input.Clone(), false, "Ảnh đầu vào trống.", sw);
            }

            if (string.IsNullOrEmpty(_overlayPath) || !File.Exists(_overlayPath))
            {
                // Không có lớp thì trả ảnh gốc (no-op).
                return Finish(input.Clone(), true, $"Không tìm thấy tệp lớp: {_overlayPath}", sw);
            }

            Mat? overlay = null;
            Mat? resizedOverlay = null;
            bool ownsResized = false;
            Mat[]? overlayChannels = null;
            Mat? overlayBgr = null;
            Mat? alpha = null;
            try
            {
                // Unchanged mode keeps a PNG's fourth channel; the other modes would drop it.
                overlay = Cv2.ImRead(_overlayPath, ImreadModes.Unchanged);
                if (overlay.Empty())
                {
                    return Finish(input.Clone(), true, $"Không đọc được tệp lớp: {_overlayPath}", sw);
                }

                resizedOverlay = overlay;
                if (overlay.Size() != input.Size())
                {
                    resizedOverlay = new Mat();
                    // Area interpolation is used when either overlay dimension is larger than the
                    // frame (shrinking), Linear otherwise; a 1920×1080 overlay on a 1280×720 frame
                    // uses Area.
                    var interp = overlay.Width > input.Width || overlay.Height > input.Height
                        ? InterpolationFlags.Area
                        : InterpolationFlags.Linear;
                    Cv2.Resize(overlay, resizedOverlay, input.Size(), 0, 0, interp);
                    ownsResized = true;
                }

                // Tách BGR và alpha của lớp. PNG có 4 kênh (BGRA), BMP/JPEG chỉ 3 kênh.
                overlayChannels = Cv2.Split(resizedOverlay);
                // Only a four-channel overlay supplies alpha; three-channel files leave alpha null
                // and later get a constant 255 mask.
                if (overlayChannels.Length == 4)
                {
                    alpha = overlayChannels[3];
                    overlayBgr = new Mat();
                    Cv2.Merge(new[] { overlayChannels[0], overlayChannels[1], overlayChannels[2] }, overlayBgr);
                }
                else
                {
                    overlayBgr = resizedOverlay;
                }

                // Nếu alpha hoàn toàn rỗng (toàn 0), ảnh gốc không đổi -> trả luôn để tiết kiệm thời gian.
                if (alpha is not null)
                {
                    // A fully transparent overlay exits here, before any blending is done.
                    using var nonZero = alpha.FindNonZero();
                    if (nonZero is null || nonZero.Empty())
                    {
                        return Finish(input.Clone(), true, "Lớp rỗng, không có gì để hợp nhất.", sw);
                    }
                }

                // Crop vùng bounding-box của alpha != 0 để giảm chi phí tính toán.
                Rect roi;
                if (alpha is not null)
                {
                    using var nz = alpha.FindNonZero();
                    // If only pixels with x 10..49 and y 20..29 are non-zero, the box is Rect(10,
                    // 20, 40, 10).
                    roi = Cv2.BoundingRect(nz);
                }
                else
                {
                    roi = new Rect(0, 0, resizedOverlay.Width, resizedOverlay.Height);
                }

                // The overlay was resized to the frame, so this mainly guards against a box
                // falling outside the frame bounds.
                roi = roi.Intersect(new Rect(0, 0, input.Width, input.Height));
                if (roi.Width <= 0 || roi.Height <= 0)
                {
                    return Finish(input.Clone(), true, "Lớp nằm ngoài phạm vi ảnh, không có gì để hợp nhất.", sw);
                }

                // Pixels outside the box are never touched, so they keep the input values in this
                // clone.
                var output = input.Clone();

                using var baseRoi = new Mat(input, roi);
                using var overlayRoi = new Mat(overlayBgr, roi);
                // Without alpha, every pixel in the box is fully covered, scaled only by opacity.
                using var alphaRoi = alpha is not null ? new Mat(alpha, roi) : new Mat(roi.Size, MatType.CV_8UC1, Scalar.All(255));

                // Blend theo từng kênh.
                int channels = baseRoi.Channels();
                using var baseOverlay = new Mat();

                // The overlay's channel count is made to match the base: an equal count is copied,
                // BGR is reduced to gray for a one-channel base, and gray is expanded to BGR
                // otherwise.
                if (overlayRoi.Channels() == channels)
                {
                    overlayRoi.CopyTo(baseOverlay);
                }
                else if (overlayRoi.Channels() == 3)
                {
                    Cv2.CvtColor(overlayRoi, baseOverlay, ColorConversionCodes.BGR2GRAY);
                }
                else
                {
                    Cv2.CvtColor(overlayRoi, baseOverlay, ColorConversionCodes.GRAY2BGR);
                }

                var baseCh = Cv2.Split(baseRoi);
                var overlayCh = Cv2.Split(baseOverlay);
                var outCh = new Mat[channels];
                try
                {
                    for (int c = 0; c < channels; c++)
                    {
                        // Math.Min keeps the overlay index in range if the overlay has fewer
                        // channels than the base.
                        outCh[c] = BlendChannel(baseCh[c], overlayCh[Math.Min(c, overlayCh.Length - 1)], alphaRoi, _blendMode, _opacity);
                    }

                    using var merged = new Mat();
                    Cv2.Merge(outCh, merged);
                    // The sub-matrix shares memory with output, so copying into it writes the
                    // blended box directly into the returned image.
                    using var dstRoi = new Mat(output, roi);
                    // Each blended channel is 8-bit, so an input of another depth gets a type
                    // conversion before the copy.
                    if (merged.Type() == dstRoi.Type())
                    {
                        merged.CopyTo(dstRoi);
                    }
                    else
                    {
                        using var converted = new Mat();
                        merged.ConvertTo(converted, dstRoi.Type());
                        converted.CopyTo(dstRoi);
                    }
                }
                finally
                {
                    // Split allocates new Mats, which are released here; outCh entries can be null
                    // if a blend threw partway through.
                    foreach (var m in baseCh) m.Dispose();
                    foreach (var m in overlayCh) m.Dispose();
                    foreach (var m in outCh) m?.Dispose();
                }

                return Finish(output, true, $"Đã hợp nhất lớp (chế độ {_blendMode}, độ mờ {_opacity:P0}, vùng {roi.Width}×{roi.Height}).", sw);
            }
            catch (Exception ex)
            {
                return Finish(input.Clone(), false, $"Lỗi hợp nhất lớp: {ex.Message}", sw);
            }
            finally
            {
                // Alpha is one of the split channels, so the loop skips it and it is released once
                // below.
                if (overlayChannels is not null)
                {
                    foreach (var m in overlayChannels)
                    {
                        if (!ReferenceEquals(m, alpha)) m.Dispose();
                    }
                }
                alpha?.Dispose();
                // overlayBgr is only separately owned when it was merged from a BGRA overlay;
                // otherwise it is the same object as resizedOverlay.
                if (!ReferenceEquals(overlayBgr, resizedOverlay) && overlayBgr is not null) overlayBgr.Dispose();
                // When no resize happened, resizedOverlay is the same object as overlay, which is
                // released on the next line.
                if (ownsResized) resizedOverlay?.Dispose();
                overlay?.Dispose();
            }
        }

        /// <summary>
        /// Works on one 8-bit channel: it computes the blend-mode value in float, mixes it with the
        /// base by alpha times opacity, and returns a new CV_8UC1 Mat that the caller must dispose.
        /// </summary>
        private static Mat BlendChannel(Mat base8, Mat overlay8, Mat alpha8, string mode, double opacity)
        {
            // Tính toán trên float 32-bit.
            using var baseF = new Mat();
            base8.ConvertTo(baseF, MatType.CV_32FC1);
            using var overF = new Mat();
            overlay8.ConvertTo(overF, MatType.CV_32FC1);
            // oneF is a constant 255 plane used for 255 - x inversions, and zeroF is a constant 1
            // plane used for 1 - a.
            using var oneF = new Mat(baseF.Size(), MatType.CV_32FC1, Scalar.All(255));
            using var zeroF = new Mat(baseF.Size(), MatType.CV_32FC1, Scalar.All(1));
            using var tmpInv1 = new Mat();
            using var tmpInv2 = new Mat();
            using var blended = new Mat();

            switch (mode.ToLowerInvariant())
            {
                case "multiply":
                    // Multiply computes base*over/255: base 128 with over 255 stays 128, and base
                    // 128 with over 64 gives about 32.1.
                    Cv2.Multiply(baseF, overF, blended, 1.0 / 255.0);
                    break;
                case "screen":
                    // out = base + over - base*over/255
                    Cv2.Subtract(oneF, baseF, tmpInv1);
                    Cv2.Subtract(oneF, overF, tmpInv2);
                    using (var invTemp = new Mat())
                    {
                        Cv2.Multiply(tmpInv1, tmpInv2, invTemp, 1.0 / 255.0);
                        Cv2.Subtract(oneF, invTemp, blended);
                    }
                    break;
                case "darken":
                    // Darken and Lighten pick the per-pixel minimum or maximum of the two values;
                    // Difference takes their absolute difference.
                    Cv2.Min(baseF, overF, blended);
                    break;
                case "lighten":
                    Cv2.Max(baseF, overF, blended);
                    break;
                case "difference":
                    Cv2.Absdiff(baseF, overF, blended);
                    break;
                case "overlay":
                    // base < 128 ? 2*base*over/255 : 255 - 2*(255-base)*(255-over)/255
                    using (var midGray = new Mat(baseF.Size(), MatType.CV_32FC1, Scalar.All(128)))
                    using (var wLow = new Mat())
                    using (var wHigh = new Mat())
                    using (var lowMask = new Mat())
                    {
                        // For base 64 and over 200, the low branch gives 2*64*200/255 ≈ 100.4; for
                        // base 200 and over 64, the high branch gives 255 - 2*55*191/255 ≈ 172.6.
                        Cv2.Multiply(baseF, overF, wLow, 2.0 / 255.0);
                        Cv2.Subtract(oneF, baseF, tmpInv1);
                        Cv2.Subtract(oneF, overF, tmpInv2);
                        using (var highProd = new Mat())
                        {
                            Cv2.Multiply(tmpInv1, tmpInv2, highProd, 2.0 / 255.0);
                            Cv2.Subtract(oneF, highProd, wHigh); // 255 - ...
                        }
                        // The mask is 255 where base < 128, so the low formula overwrites the high
                        // result only on dark base pixels.
                        Cv2.Compare(baseF, midGray, lowMask, CmpTypes.LT); // base<128
                        wHigh.CopyTo(blended);
                        wLow.CopyTo(blended, lowMask);
                    }
                    break;
                default: // Normal
                    // Normal mode uses the overlay value unchanged, so the mix below is a plain
                    // alpha blend.
                    overF.CopyTo(blended);
                    break;
            }

            // Pha trộn tuyến tính với độ mờ chung.
            using var alphaF = new Mat();
            // The weight a = alpha * opacity / 255: with alpha 255 and opacity 0.5, a = 0.5, so
            // base 100 and Normal overlay 200 give 150.
            alpha8.ConvertTo(alphaF, MatType.CV_32FC1, opacity / 255.0);
            using var inv = new Mat();
            Cv2.Subtract(zeroF, alphaF, inv);

            using var basePart = new Mat();
            Cv2.Multiply(baseF, inv, basePart);
            using var overPart = new Mat();
            Cv2.Multiply(blended, alphaF, overPart);

            using var sum = new Mat();
            Cv2.Add(basePart, overPart, sum);

            var result = new Mat();
            // Converting to 8-bit rounds and saturates, so any float result outside 0..255 is
            // clamped.
            sum.ConvertTo(result, MatType.CV_8UC1);
            return result;
        }

        /// <summary>
        /// Stores the outcome and elapsed time in LastResult and passes the given Mat straight
        /// through, so each exit of Process records its result.
        /// </summary>
        private Mat Finish(Mat output, bool success, string message, Stopwatch sw)
        {
            LastResult = new ImageProcessingResult
            {
                Success = success,
                StepName = Name,
                Duration = sw.Elapsed,
                Message = message
            };
            return output;
        }
    }
}
