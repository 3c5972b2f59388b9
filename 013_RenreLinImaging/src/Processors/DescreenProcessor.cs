/*
 * Reduces halftone screen patterns by median-filtering the image and then re-sharpening it with an
 * unsharp mask built from a small Gaussian blur. It returns a new Mat and records the outcome in
 * LastResult. On an exception it returns a clone of the input instead.
 */
using OpenCvSharp;
using System;
using System.Diagnostics;

namespace RenreLin.Imaging.Processors;

/// <summary>
/// Khử hoa văn lưới in ấn (Moire) trên ảnh quét bản in báo/tạp chí.
/// Làm mịn bằng Median Blur rồi tăng nét lại bằng Unsharp Mask.
/// </summary>
public class DescreenProcessor : IImageProcessingStep
{
    public ImageProcessingResult LastResult { get; private set; } = new ImageProcessingResult();
    private readonly int _kernelSize;

    public DescreenProcessor(int kernelSize = 3)
    {
        // MedianBlur needs an odd aperture, so even sizes are bumped up by one, for example 4
        // becomes 5.
        _kernelSize = kernelSize % 2 == 0 ? kernelSize + 1 : kernelSize;
    }

    public string Name => "Descreen (Moire Removal)";

    public Mat Process(Mat input)
    {
        Stopwatch sw = Stopwatch.StartNew();
        Mat output = new Mat();
        try
        {
            using Mat smoothed = new Mat();
            Cv2.MedianBlur(input, smoothed, _kernelSize);

            using Mat gauss = new Mat();
            Cv2.GaussianBlur(smoothed, gauss, new Size(3, 3), 0.8, 0, BorderTypes.Reflect101);
            
            // 1.4·smoothed − 0.4·blurred equals smoothed + 0.4·(smoothed − blurred), which is an
            // unsharp mask with amount 0.4; for 8-bit images the results saturate to 0–255.
            Cv2.AddWeighted(smoothed, 1.4, gauss, -0.4, 0, output);

            LastResult = new ImageProcessingResult
            {
                Success = true,
                StepName = Name,
                Duration = sw.Elapsed,
                Message = "Đã khử nhiễu hoa văn (Moire) và làm mịn lưới in ấn."
            };
        }
        catch (Exception ex)
        {
            output = input.Clone();
            LastResult = new ImageProcessingResult
            {
                Success = false,
                StepName = Name,
                Duration = sw.Elapsed,
                Message = ex.Message
            };
        }
        return output;
    }
}
