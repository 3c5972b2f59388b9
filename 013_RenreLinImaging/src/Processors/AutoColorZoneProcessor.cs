using OpenCvSharp;
using System;
using System.Diagnostics;

namespace RenreLin.Imaging.Processors;

/// <summary>
/// Autonomous Color Discrimination (ACD) cho giai đoạn Tiền xử lý.
/// Nghiệp vụ: Tự động phân tích ảnh, đo lường độ rực rỡ (Colorfulness) trong không gian Opponent Colors.
/// Nếu ảnh xám/đơn sắc đen-trắng, tự động chuyển sang 1-channel (Grayscale) để giảm dung lượng.
/// Nếu ảnh có màu rực rỡ, giữ nguyên định dạng 3-channel Color.
/// </summary>
public class AutoColorZoneProcessor : IImageProcessingStep
{
    /// <summary>
    /// This is replaced on every Process call and describes only the latest image.
    /// </summary>
    public ImageProcessingResult LastResult { get; private set; } = new ImageProcessingResult();
    private readonly double _colorThreshold;

    public AutoColorZoneProcessor(double colorThreshold = 15.0)
    {
        _colorThreshold = colorThreshold;
    }

    public string Name => "Auto Color Detection";

    public Mat Process(Mat input)
    {
        Stopwatch sw = Stopwatch.StartNew();
        Mat output = new Mat();
        try
        {
            if (input.Channels() < 3)
            {
                LastResult = new ImageProcessingResult
                {
                    Success = true,
                    StepName = Name,
                    Duration = sw.Elapsed,
                    Message = "Ảnh đã là ảnh đơn sắc (Grayscale/BW)."
                };
                // A clone is returned so the caller owns the output separately from the input.
                return input.Clone();
            }

            // Tính toán Colorfulness bằng thuật toán Rg-Yb Opponent Colors
            Mat[] channels = Cv2.Split(input);
            Mat rg = new Mat();
            // Float output keeps negative differences, which an 8-bit result would clip to 0.
            Cv2.Subtract(channels[2], channels[1], rg, null, MatType.CV_32F); // Red - Green
            
            Mat yb = new Mat();
            Cv2.Add(channels[2], channels[1], yb, null, MatType.CV_32F);
            Cv2.Multiply(yb, new Scalar(0.5), yb);
            Cv2.Subtract(yb, channels[0], yb, null, MatType.CV_32F); // 0.5 * (R+G) - B

            // Tính giá trị trung bình và độ lệch chuẩn của từng kênh đối lập
            Cv2.MeanStdDev(rg, out _, out Scalar stdRg);
            Cv2.MeanStdDev(yb, out _, out Scalar stdYb);
            Cv2.MeanStdDev(rg, out Scalar meanRg, out _);
            Cv2.MeanStdDev(yb, out Scalar meanYb, out _);

            double stdRootRgYb = System.Math.Sqrt(stdRg.Val0 * stdRg.Val0 + stdYb.Val0 * stdYb.Val0);
            double meanRootRgYb = System.Math.Sqrt(meanRg.Val0 * meanRg.Val0 + meanYb.Val0 * meanYb.Val0);
            // For example, standard deviations of 10 and 0 with zero means give 10. With the
            // default threshold of 15, that image is converted to grayscale.
            double colorfulness = stdRootRgYb + 0.3 * meanRootRgYb;

            foreach (var ch in channels) ch.Dispose();
            rg.Dispose();
            yb.Dispose();

            // A value exactly equal to the threshold keeps the image in colour.
            if (colorfulness < _colorThreshold)
            {
                Cv2.CvtColor(input, output, ColorConversionCodes.BGR2GRAY);
                LastResult = new ImageProcessingResult
                {
                    Success = true,
                    StepName = Name,
                    Duration = sw.Elapsed,
                    Message = $"Tự động phát hiện ảnh đen trắng (Colorfulness: {colorfulness:F1} < {_colorThreshold:F1}) -> chuyển sang Grayscale để tối ưu dung lượng."
                };
            }
            else
            {
                output = input.Clone();
                LastResult = new ImageProcessingResult
                {
                    Success = true,
                    StepName = Name,
                    Duration = sw.Elapsed,
                    Message = $"Tự động phát hiện tài liệu màu (Colorfulness: {colorfulness:F1} ≥ {_colorThreshold:F1}) -> bảo lưu định dạng Color đầy đủ."
                };
            }
        }
        catch (Exception ex)
        {
            // On any failure the input is passed on unchanged as a copy, and Success is false.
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
