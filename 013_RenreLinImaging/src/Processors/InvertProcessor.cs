using OpenCvSharp;
using System;
using System.Diagnostics;

namespace RenreLin.Imaging.Processors;

/// <summary>
/// Thao tác đảo ngược màu (âm bản/negative) cho toàn bộ ảnh (Invert Color).
/// Nghiệp vụ: Giúp chuyển đổi ảnh tài liệu sang dạng âm bản (ghi trắng, nền đen) 
/// để thuận tiện cho việc phân tích hoặc chuẩn bị dữ liệu cho các thuật toán nhận diện (OMR/OCR).
/// </summary>
public class InvertProcessor : IImageProcessingStep
{
    public ImageProcessingResult LastResult { get; private set; } = new ImageProcessingResult();

    public string Name => "Invert Color (Negative)";

    public Mat Process(Mat input)
    {
        Stopwatch sw = Stopwatch.StartNew();
        Mat output = new Mat();
        try
        {
            // Every channel is inverted, including alpha if present. On 8-bit data each value
            // becomes 255 − v (for example 30 becomes 225), so applying the step twice restores
            // the image.
            Cv2.BitwiseNot(input, output);
            
            LastResult = new ImageProcessingResult
            {
                Success = true,
                StepName = Name,
                Duration = sw.Elapsed,
                Message = "Đã đảo ngược màu (âm bản) thành công."
            };
        }
        catch (Exception ex)
        {
            // On failure a copy of the input is passed on, and the error is kept in LastResult.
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
