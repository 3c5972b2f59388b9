using OpenCvSharp;
using System.Diagnostics;

namespace RenreLin.Imaging.Processors;

/// <summary>
/// "Cắt bỏ nền": gỡ trang khỏi nền quét xung quanh và XUẤT LUÔN ẢNH ĐÃ CẮT theo cỡ trang
/// (khác với CropProcessor thủ công).
///
/// THUẬT TOÁN: tách trang khỏi nền bằng một bản nền mịn cục bộ (Blur cỡ lớn) rồi ngưỡng Otsu
/// trên phần chênh lệch, kết hợp ngưỡng độ sáng theo trung vị; đóng mặt nạ → lấy vùng liên thông
/// lớn nhất. Vùng đó tối hơn P90 quá nhiều hoặc cắt quá ít → KHÔNG cắt (trả nguyên ảnh + nhãn lý do).
/// </summary>
public class AutoCropProcessor : IImageProcessingStep
{
    public string Name => "Auto Crop";
    public ImageProcessingResult LastResult { get; private set; } = new();

    /// <summary>Cạnh dài tối đa cho bản phân tích; đầu ra vẫn ở kích thước gốc.</summary>
    private const int AnalyzeMaxSide = 1200;

    /// <summary>Tỷ lệ diện tích bị cắt ít hơn mức này ⇒ để nguyên ảnh.</summary>
    private const double MinAreaReduction = 0.03;

    public Mat Process(Mat input)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            // Analysis runs on a copy whose longer side is at most AnalyzeMaxSide. For example, a
            // 4000x3000 scan gives shrink 0.3 and a 1200x900 copy. Images already within the limit
            // keep shrink 1.0.
            double shrink = 1.0;
            if (Math.Max(input.Width, input.Height) > AnalyzeMaxSide)
                shrink = (double)AnalyzeMaxSide / Math.Max(input.Width, input.Height);

            using var small = new Mat();
            if (shrink < 1.0)
                Cv2.Resize(input, small, new Size((int)(input.Width * shrink), (int)(input.Height * shrink)),
                    0, 0, InterpolationFlags.Area);
            else
                input.CopyTo(small);

            using var gray = new Mat();
            if (small.Channels() > 1) Cv2.CvtColor(small, gray, ColorConversionCodes.BGR2GRAY);
            else small.CopyTo(gray);

            double p90 = Percentile(gray, 0.9);
            double median = Percentile(gray, 0.5);

            // Nền mịn cục bộ → chênh lệch so với nền → ngưỡng Otsu
            int blurSize = OddClamp(Math.Min(gray.Width, gray.Height) / 10, 15, 151);
            using var background = new Mat();
            Cv2.Blur(gray, background, new Size(blurSize, blurSize));
            using var diff = new Mat();
            // The subtraction uses CV_16S so pixels darker than the local background keep their
            // negative difference instead of being clipped to zero.
            Cv2.Subtract(gray, background, diff, null, dtype: MatType.CV_16S);
            using var shifted = new Mat();
            // Adding 128 centres "equal to background" at mid-grey. Differences beyond ±128
            // saturate to 0 or 255.
            diff.ConvertTo(shifted, MatType.CV_8UC1, 1, 128);
            using var localMask = new Mat();
            // Otsu picks the split itself, so the 0 passed as the threshold is ignored.
            Cv2.Threshold(shifted, localMask, 0, 255, ThresholdTypes.Otsu);

            // Ngưỡng độ sáng theo trung vị: loại phần quá tối
            double brightThreshold = Math.Max(60, median - 45);
            using var brightMask = new Mat();
            Cv2.Threshold(gray, brightMask, brightThreshold, 255, ThresholdTypes.Binary);
            using var pour = new Mat();
            Cv2.BitwiseAnd(localMask, brightMask, pour);

            // Closing bridges gaps such as text lines inside the page. For example, a shorter side
            // of 900 gives 22, made odd as 23.
            int radius = OddClamp(Math.Max(5, Math.Min(gray.Width, gray.Height) / 40), 5, 31);
            using var structure = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(radius, radius));
            using var closed = new Mat();
            Cv2.MorphologyEx(pour, closed, MorphTypes.Close, structure);

            using var labels = new Mat();
            using var stats = new Mat();
            using var centroids = new Mat();
            int count = Cv2.ConnectedComponentsWithStats(closed, labels, stats, centroids, PixelConnectivity.Connectivity8);
            int pick = -1;
            long pickArea = 0;
            // Label 0 is the background, so the search starts at 1. Column 4 of stats is the area;
            // columns 0..3 are left, top, width and height.
            for (int i = 1; i < count; i++)
            {
                long area = stats.At<int>(i, 4);
                if (area > pickArea) { pickArea = area; pick = i; }
            }
            // This happens when the closed mask has no foreground at all.
            if (pick < 0) return NoCrop(input, sw, "Không xác định được vùng giấy");

            var sx = stats.At<int>(pick, 0);
            var sy = stats.At<int>(pick, 1);
            var sw2 = stats.At<int>(pick, 2);
            var sh2 = stats.At<int>(pick, 3);
            var rect = new Rect(sx, sy, sw2, sh2).Intersect(new Rect(0, 0, gray.Cols, gray.Rows));
            if (rect.Width <= 0 || rect.Height <= 0) return NoCrop(input, sw, "Vùng giấy không hợp lệ");

            // Vùng QUÁ TỐI so với P90 chắc chắn không phải trang → bỏ qua cắt
            using (var region = new Mat(gray, rect))
            {
                // The mean covers the whole bounding rectangle, not only the component's own
                // pixels.
                double inside = Cv2.Mean(region).Val0;
                if (inside < p90 - 40)
                    return NoCrop(input, sw, $"Vùng lớn nhất không phải giấy (độ sáng {inside:F0} < {p90 - 40:F0})");
            }

            long imageArea = (long)small.Width * small.Height;
            // Both areas are measured on the reduced copy, so the ratio does not depend on shrink.
            long paperArea = (long)sw2 * sh2;
            double removed = 1.0 - (double)paperArea / imageArea;
            if (removed < MinAreaReduction)
                return NoCrop(input, sw, $"Vùng giấy chiếm {paperArea * 100.0 / imageArea:F1}% khung quét (dưới ngưỡng cắt {MinAreaReduction:P0})");

            // Quy về toạ độ ảnh thật
            int pad = Math.Max(2, (int)(2.0 / Math.Max(shrink, 1e-6) * 0.5));
            // Dividing by shrink maps reduced coordinates back to the original image. The pad is
            // then widened on every side and clipped to the image.
            int x = Math.Max(0, (int)(sx / shrink) - pad);
            int y = Math.Max(0, (int)(sy / shrink) - pad);
            int w2 = Math.Min(input.Width - x, (int)(sw2 / shrink) + pad * 2);
            int h2 = Math.Min(input.Height - y, (int)(sh2 / shrink) + pad * 2);
            if (w2 <= 16 || h2 <= 16) return NoCrop(input, sw, "Vùng cắt quá nhỏ");

            var crop = new Rect(x, y, w2, h2).Intersect(new Rect(0, 0, input.Width, input.Height));
            if (crop.Width <= 16 || crop.Height <= 16) return NoCrop(input, sw, "Vùng cắt không hợp lệ");
            using var cropped = new Mat(input, crop);
            // The ROI Mat shares the input's buffer. Clone gives the caller an independent image.
            var output = cropped.Clone();
            LastResult = new ImageProcessingResult
            {
                Success = true,
                StepName = Name,
                Duration = sw.Elapsed,
                Message = $"Đã cắt nền: {w2}x{h2} (từ {input.Width}x{input.Height}, bỏ {removed:P0} diện tích)"
            };
            return output;
        }
        catch (Exception ex)
        {
            // On any exception the input comes back uncropped, with Success false and the
            // exception text as the message.
            return NoCrop(input, sw, ex.Message, success: false);
        }
    }

    /// <summary>
    /// This returns the same input instance, not a copy. The result message explains why the image
    /// was left uncropped.
    /// </summary>
    private Mat NoCrop(Mat input, Stopwatch sw, string note, bool success = true)
    {
        // Giữ nguyên kích thước + nhãn rõ: worker giải thích LÝ DO không cắt lên panel
        LastResult = new ImageProcessingResult
        {
            Success = success,
            StepName = Name,
            Duration = sw.Elapsed,
            Message = "Giữ nguyên kích thước — " + note
        };
        return input;
    }

    /// <summary>
    /// Even values are raised by one so kernel sizes stay odd. The limits used here are odd, so the
    /// result never exceeds max.
    /// </summary>
    private static int OddClamp(int value, int min, int max)
    {
        var clamped = Math.Clamp(value, min, max);
        return clamped % 2 == 0 ? clamped + 1 : clamped;
    }

    /// <summary>Phân vị độ xám (q trong 0..1) từ histogram 256 mức; lỗi thì trả 245.</summary>
    private static double Percentile(Mat gray, double q)
    {
        try
        {
            using var hist = new Mat();
            Cv2.CalcHist(new[] { gray }, new[] { 0 }, null, hist, 1, new[] { 256 }, new[] { new Rangef(0, 256) });
            // For example, with q 0.5 on 1200x900 the target is 540000. An empty image gives
            // target 0, which returns 0.
            long target = (long)((long)gray.Rows * gray.Cols * q);
            long cumulative = 0;
            for (int i = 0; i < 256; i++)
            {
                cumulative += (long)hist.At<float>(i);
                if (cumulative >= target) return i;
            }
            // Reached only if the summed histogram counts fall short of the target.
            return 255;
        }
        catch
        {
            return 245;
        }
    }
}
