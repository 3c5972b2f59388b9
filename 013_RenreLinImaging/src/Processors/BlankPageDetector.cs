using System.Diagnostics;
using OpenCvSharp;

namespace RenreLin.Imaging.Processors;

/// <summary>
/// Nhận trang trắng: độ sáng trung bình (so với màu giấy, %) của 16 vùng lấy mẫu (lưới 4×4, bỏ lề).
/// Điểm ≥ threshold ⇒ trang trắng; ≥ deleteThreshold ⇒ trắng hẳn, có thể xoá. Không đổi ảnh.
/// </summary>
public class BlankPageDetector : IImageProcessingStep
{
    private const int AnalyzeMaxSide = 1000;
    private const int Grid = 4;
    private const double MarginMm = 10;

    private readonly int _threshold;
    private readonly double _deleteThreshold;
    private readonly int _dpi;

    public ImageProcessingResult LastResult { get; private set; } = new ImageProcessingResult();

    public BlankPageDetector(int threshold = 97, double deleteThreshold = 98.5, int dpi = 300)
    {
        _threshold = threshold;
        _deleteThreshold = deleteThreshold;
        _dpi = dpi > 0 ? dpi : 300;
    }

    public string Name => "Blank Page Detection";

    public Mat Process(Mat input)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            // The score is rounded to 2 decimals before both threshold checks. Scores run 0..100
            // and deleteThreshold ≥ threshold is expected.
            var score = Math.Round(MeasureBlankScore(input), 2);
            var isBlank = score >= _threshold;
            var forDelete = score >= _deleteThreshold;
            LastResult = new ImageProcessingResult
            {
                Success = true, StepName = Name, Duration = sw.Elapsed,
                BlankScore = score, IsBlankPage = isBlank, IsBlankForDelete = forDelete,
                Message = isBlank ? $"Trang trắng ({score:F1}%)" : null
            };
        }
        catch (Exception ex)
        {
            LastResult = new ImageProcessingResult { Success = false, StepName = Name, Duration = sw.Elapsed, Message = ex.Message };
        }
        // Always returns an unchanged copy. Only LastResult carries the verdict.
        return input.Clone();
    }

    private double MeasureBlankScore(Mat input)
    {
        using var gray = new Mat();
        if (input.Channels() == 3) Cv2.CvtColor(input, gray, ColorConversionCodes.BGR2GRAY);
        else if (input.Channels() == 4) Cv2.CvtColor(input, gray, ColorConversionCodes.BGRA2GRAY);
        else input.CopyTo(gray);

        // Bỏ lề (bóng mép giấy, lỗ bấm) trước khi lấy mẫu.
        int marginX = Math.Min((int)(MarginMm * _dpi / 25.4), gray.Width / 10);
        // At 300 dpi the 10 mm margin is (int)(10·300/25.4) = 118 px. It is capped at a tenth of
        // each side, so small images still keep 80% of their width and height.
        int marginY = Math.Min((int)(MarginMm * _dpi / 25.4), gray.Height / 10);
        using var page = new Mat(gray, new Rect(marginX, marginY, gray.Width - 2 * marginX, gray.Height - 2 * marginY));

        // Limits the longer side to 1000 px, e.g. 3272 → scale ≈ 0.306. The Max(Grid, …) floor
        // keeps every grid cell at least 1 px.
        double scale = Math.Min(1.0, AnalyzeMaxSide / (double)Math.Max(page.Width, page.Height));
        using var small = new Mat();
        if (scale < 1.0)
            Cv2.Resize(page, small, new Size(Math.Max(Grid, (int)(page.Width * scale)), Math.Max(Grid, (int)(page.Height * scale))), 0, 0, InterpolationFlags.Area);
        else
            page.CopyTo(small);

        // Màu giấy = phân vị 95% độ xám (không tối hơn 128: trang đen không phải trang trắng).
        using var hist = new Mat();
        Cv2.CalcHist(new[] { small }, new[] { 0 }, null, hist, 1, new[] { 256 }, new[] { new Rangef(0, 256) });
        // Paper tone is the first gray level where 95% of the pixels are reached.
        long target = (long)(small.Total() * 0.95), cumulative = 0;
        int paper = 255;
        for (int i = 0; i < 256; i++)
        {
            cumulative += (long)hist.At<float>(i);
            // Floor of 128: a dark page can't be normalised to its own tone and scored as blank.
            if (cumulative >= target) { paper = Math.Max(i, 128); break; }
        }

        using var relative = new Mat();
        // Percent of paper tone. With paper 240, a pixel of 120 gives 50 and a pixel of 240 gives
        // 100.
        small.ConvertTo(relative, MatType.CV_32F, 100.0 / paper);
        // Pixels brighter than the paper are clipped to 100, so the score never exceeds 100.
        Cv2.Min(relative, 100.0, relative);

        double sum = 0;
        // Integer cell size. With width 1003, cellW is 250 and the last 3 columns are not sampled.
        int cellW = small.Width / Grid, cellH = small.Height / Grid;
        for (int gy = 0; gy < Grid; gy++)
            for (int gx = 0; gx < Grid; gx++)
            {
                using var cell = new Mat(relative, new Rect(gx * cellW, gy * cellH, cellW, cellH));
                sum += Cv2.Mean(cell).Val0;
            }
        return sum / (Grid * Grid);
    }
}
