using OpenCvSharp;
using System;

namespace RenreLin.Imaging.Processors;

/// <summary>
/// Helper chung cho mọi bước tẩy chữ — tránh tái tạo artefact từ pixel trong mask.
/// </summary>
internal static class FillInpaintHelper
{
    /// <summary>Nếu mask diện tích quá lớn thì không dùng Inpaint (tránh hàng nghìn pixel bị lan).</summary>
    private const double MaxInpaintAreaRatio = 0.02;

    /// <summary>Padding mask trước khi lấp màu giấy — tránh lưu ảnh giữ viền nét mờ.</summary>
    private const int PaperSamplePad = 6;

    /// <summary>
    /// Inpaint hoặc fallback lấp màu giấy — không cho phép pixel mask giữ nội dung gốc.
    /// </summary>
    public static void Fill(Mat image, Mat mask, Mat gray)
    {
        try
        {
            long maskPixels = Cv2.CountNonZero(mask);
            if (maskPixels <= 0) return;

            bool tooLarge = maskPixels > (long)((long)image.Rows * image.Cols * MaxInpaintAreaRatio);
            if (image.Channels() == 3 && !tooLarge)
            {
                Cv2.Inpaint(image, mask, image, 5, InpaintTypes.Telea);
            }
            else
            {
                FillWithLocalPaperColor(image, mask, gray);
            }
        }
        catch { }
    }

    public static void FillWithLocalPaperColor(Mat image, Mat mask, Mat gray)
    {
        byte paper = EstimateLocalPaperLevel(gray, mask);

        if (image.Channels() == 3)
        {
            image.SetTo(new Scalar(paper, paper, paper), mask);
        }
        else if (image.Channels() == 1)
        {
            image.SetTo(new Scalar(paper), mask);
        }
        else
        {
            image.SetTo(new Scalar(paper, paper, paper, 255), mask);
        }
    }

    public static byte EstimateLocalPaperLevel(Mat gray, Mat mask)
    {
        try
        {
            if (gray.Empty() || mask.Empty()) return 255;

            Cv2.FindContours(mask, out Point[][] contours, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);
            if (contours.Length == 0) return 255;

            int minX = int.MaxValue, minY = int.MaxValue, maxX = int.MinValue, maxY = int.MinValue;
            foreach (var contour in contours)
            {
                var rect = Cv2.BoundingRect(contour);
                minX = Math.Min(minX, Math.Max(0, rect.X - PaperSamplePad));
                minY = Math.Min(minY, Math.Max(0, rect.Y - PaperSamplePad));
                maxX = Math.Max(maxX, Math.Min(gray.Width, rect.Right + PaperSamplePad));
                maxY = Math.Max(maxY, Math.Min(gray.Height, rect.Bottom + PaperSamplePad));
            }

            if (maxX <= minX || maxY <= minY) return 255;

            var sampleRect = new Rect(minX, minY, maxX - minX, maxY - minY);
            using var graySample = new Mat(gray, sampleRect);
            using var nonTextMask = new Mat(mask, sampleRect).Clone();
            Cv2.BitwiseNot(nonTextMask, nonTextMask);

            int sampleArea = Cv2.CountNonZero(nonTextMask);
            if (sampleArea <= 0) return 255;

            using var hist = new Mat();
            Cv2.CalcHist(new[] { graySample }, new[] { 0 }, nonTextMask, hist, 1, new[] { 256 }, new[] { new Rangef(0, 256) });

            // Giấy = mức xám tại ngưỡng 80% số pixel khu vực trống.
            long targetCount = (long)(sampleArea * 0.8);
            long cumulative = 0;
            for (int i = 0; i < 256; i++)
            {
                cumulative += (long)hist.At<float>(i);
                if (cumulative >= targetCount)
                    return (byte)i;
            }
        }
        catch { }
        return 255;
    }

    public static void DilateMask(Mat mask, int padPx)
    {
        if (padPx <= 0 || mask.Empty()) return;
        int k = padPx * 2 + 1;
        using var kernel = Cv2.GetStructuringElement(MorphShapes.Ellipse, new Size(k, k));
        Cv2.Dilate(mask, mask, kernel);
    }
}
