using OpenCvSharp;
using System;

namespace RenreLin.Imaging.Processors;

/// <summary>
/// Thuật toán cắt ảnh tài liệu scan ngang hoặc dọc chứa nhiều trang (Flatbed Scanner merge).
/// Giúp tách biệt trang trước và trang sau trước khi nhận diện thông tin.
/// </summary>
public static class ImageSplitHelper
{
    /// <summary>
    /// Cắt ảnh thành 2 phần.
    /// </summary>
    /// <param name="input">Ảnh đầu vào chứa 2 trang scan</param>
    /// <param name="isVerticalSplit">True: Cắt đôi theo chiều dọc trái-phải. False: Cắt đôi theo chiều ngang trên-dưới.</param>
    /// <param name="splitRatio">Tỷ lệ cắt (0.02 - 0.98). Mặc định 0.5 (Cắt đôi chính giữa).</param>
    /// <returns>Tuple (AnhPhan1, AnhPhan2)</returns>
    public static (Mat Part1, Mat Part2) SplitImage(Mat input, bool isVerticalSplit = true, double splitRatio = 0.5)
    {
        if (input.Empty()) throw new ArgumentException("Ảnh đầu vào trống.");
        // The ratio is limited to 0.02–0.98 so that neither part becomes a near-empty sliver.
        double ratio = System.Math.Clamp(splitRatio, 0.02, 0.98);

        if (isVerticalSplit)
        {
            int splitX = (int)System.Math.Round(input.Width * ratio);
            // After rounding, the cut is kept within 1..Width−1 so both parts are at least one
            // pixel wide. Example: Width 1000 with ratio 0.5 gives 500 | 500. A width of 1 gives
            // the range 1..0, and Math.Clamp throws.
            splitX = System.Math.Clamp(splitX, 1, input.Width - 1);

            var rect1 = new Rect(0, 0, splitX, input.Height);
            var rect2 = new Rect(splitX, 0, input.Width - splitX, input.Height);

            // Clone gives each part its own data, independent of the input. The caller owns and
            // disposes both parts.
            Mat mat1 = new Mat(input, rect1).Clone();
            Mat mat2 = new Mat(input, rect2).Clone();
            return (mat1, mat2);
        }
        else
        {
            int splitY = (int)System.Math.Round(input.Height * ratio);
            // Same rule as the vertical case: both parts are at least one row high. A height of 1
            // makes Math.Clamp throw.
            splitY = System.Math.Clamp(splitY, 1, input.Height - 1);

            var rect1 = new Rect(0, 0, input.Width, splitY);
            var rect2 = new Rect(0, splitY, input.Width, input.Height - splitY);

            Mat mat1 = new Mat(input, rect1).Clone();
            Mat mat2 = new Mat(input, rect2).Clone();
            return (mat1, mat2);
        }
    }
}
