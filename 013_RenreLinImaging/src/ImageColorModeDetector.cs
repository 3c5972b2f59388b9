using OpenCvSharp;
using RenreLin.Domain.Enums;

namespace RenreLin.Imaging;

/// <summary>Kiểm tra ảnh trên đĩa có thật sự là ảnh màu hay chỉ là ảnh xám lưu dạng 3 kênh.</summary>
public static class ImageColorModeDetector
{
    private const int AnalyzeMaxSide = 512;
    private const int ChromaThreshold = 30;
    private const double MinColorRatio = 0.005;

    /// <summary>
    /// Returns Grayscale for unreadable files, files with fewer than three channels, and any OpenCV
    /// failure; it never throws.
    /// </summary>
    public static ColorMode Detect(string path)
    {
        try
        {
            // AnyColor keeps single-channel files single-channel, so true grayscale is caught here
            // without any pixel analysis.
            using var bgr = Cv2.ImRead(path, ImreadModes.AnyColor);
            if (bgr.Empty() || bgr.Channels() < 3)
                return ColorMode.Grayscale;

            // Only ever downscales, with the longest side capped at 512. For example, 4000x3000
            // gives scale 0.128 and becomes 512x384.
            double scale = Math.Min(1.0, AnalyzeMaxSide / (double)Math.Max(bgr.Width, bgr.Height));
            using var small = new Mat();
            Cv2.Resize(bgr, small, new Size(Math.Max(1, (int)(bgr.Width * scale)), Math.Max(1, (int)(bgr.Height * scale))), 0, 0, InterpolationFlags.Area);

            // Độ lệch kênh lớn nhất (max - min của B, G, R) trên từng điểm ảnh.
            var ch = small.Split();
            try
            {
                using var max = new Mat();
                using var min = new Mat();
                Cv2.Max(ch[0], ch[1], max);
                Cv2.Max(max, ch[2], max);
                Cv2.Min(ch[0], ch[1], min);
                Cv2.Min(min, ch[2], min);
                using var chroma = new Mat();
                Cv2.Subtract(max, min, chroma);
                using var colored = new Mat();
                // Binary marks pixels whose channel spread exceeds 30. At 512x384 (196,608
                // pixels), at least 984 such pixels (0.5%) make the image Color.
                Cv2.Threshold(chroma, colored, ChromaThreshold, 255, ThresholdTypes.Binary);
                return Cv2.CountNonZero(colored) >= small.Total() * MinColorRatio ? ColorMode.Color : ColorMode.Grayscale;
            }
            finally
            {
                foreach (var c in ch) c.Dispose();
            }
        }
        catch
        {
            return ColorMode.Grayscale;
        }
    }
}
