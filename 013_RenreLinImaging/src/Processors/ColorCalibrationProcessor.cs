using OpenCvSharp;
using System;
using System.Diagnostics;

namespace RenreLin.Imaging.Processors;

/// <summary>
/// Cân chỉnh màu sắc tự động (Auto White Balance) theo giả định Gray World.
/// Nghiệp vụ: Triệt tiêu màu ám khi quét ảnh chụp tài liệu bằng camera (ánh đèn vàng, xanh lơ)
/// bằng cách cân bằng giá trị trung bình của từng kênh màu.
/// </summary>
public class ColorCalibrationProcessor : IImageProcessingStep
{
    public ImageProcessingResult LastResult { get; private set; } = new ImageProcessingResult();

    public string Name => "Color Calibration (Auto White Balance)";

    public Mat Process(Mat input)
    {
        Stopwatch sw = Stopwatch.StartNew();
        Mat output = new Mat();
        try
        {
            // With fewer than three channels there is nothing to balance. A copy is returned so
            // the caller always gets a Mat it owns, and the result is reported as success.
            if (input.Channels() < 3)
            {
                LastResult = new ImageProcessingResult
                {
                    Success = true,
                    StepName = Name,
                    Duration = sw.Elapsed,
                    Message = "Ảnh không có kênh màu (Grayscale/BW), bỏ qua cân chỉnh màu sắc."
                };
                return input.Clone();
            }

            // Channels 0, 1 and 2 are taken as B, G, R. A fourth channel, if present, is merged
            // back unscaled.
            Mat[] channels = Cv2.Split(input);
            double meanB = channels[0].Mean().Val0;
            double meanG = channels[1].Mean().Val0;
            double meanR = channels[2].Mean().Val0;
            double globalMean = (meanB + meanG + meanR) / 3.0;

            // A zero mean would divide by zero, so the channels are merged back unchanged.
            // Example: means 100, 120, 140 give a global mean of 120 and gains 1.2, 1.0 and 0.857.
            if (meanB > 0 && meanG > 0 && meanR > 0)
            {
                double alphaB = globalMean / meanB;
                double alphaG = globalMean / meanG;
                double alphaR = globalMean / meanR;

                // A depth of -1 keeps the channel type. On 8-bit data, scaled values above 255
                // saturate.
                channels[0].ConvertTo(channels[0], -1, alphaB, 0);
                channels[1].ConvertTo(channels[1], -1, alphaG, 0);
                channels[2].ConvertTo(channels[2], -1, alphaR, 0);
            }

            Cv2.Merge(channels, output);
            foreach (var ch in channels) ch.Dispose();

            LastResult = new ImageProcessingResult
            {
                Success = true,
                StepName = Name,
                Duration = sw.Elapsed,
                Message = "Đã cân chỉnh màu sắc tự động (Auto White Balance) chuẩn xác."
            };
        }
        catch (Exception ex)
        {
            // On failure a copy of the input is passed on so the pipeline continues, and the error
            // is kept in LastResult.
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
