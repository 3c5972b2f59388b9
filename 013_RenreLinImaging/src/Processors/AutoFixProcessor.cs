using OpenCvSharp;
using System.Diagnostics;

namespace RenreLin.Imaging.Processors;

/// <summary>
/// "Sửa nhanh": chạy một chuỗi sửa lỗi phổ biến trên một ảnh đã quét sẵn bằng tay.
/// Thứ tự: cắt nền → nhận trang trắng → hướng → chỉnh nghiêng → xoá lỗ kẹp → khử nhiễu nền.
/// Bước nào lỗi thì bỏ qua, không bao giờ làm hỏng bản scan.
/// </summary>
public class AutoFixProcessor : IImageProcessingStep
{
    public ImageProcessingResult LastResult { get; private set; } = new();
    private readonly IPageGeometryOracle? _oracle;
    private readonly int _dpi;

    public AutoFixProcessor(IPageGeometryOracle? oracle = null, int dpi = 300)
    {
        _oracle = oracle;
        _dpi = dpi > 0 ? dpi : 300;
    }

    public string Name => "Auto Fix";

    /// <summary>
    /// Runs each step on the previous step's output. A step that throws is noted and skipped, and
    /// the chain goes on with the last good image.
    /// </summary>
    public Mat Process(Mat input)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            IImageProcessingStep[] steps =
            {
                new AutoCropProcessor(),
                new BlankPageDetector(threshold: 97, deleteThreshold: 98.5, dpi: _dpi),
                new OrientationDetector(_dpi, oracle: _oracle),
                new DeskewProcessor(oracle: _oracle),
                new HolePunchRemovalProcessor(dpi: _dpi),
                new DespeckleProcessor(dpi: _dpi)
            };
            var notes = new List<string>();
            // Work on a copy so the caller's input is never disposed by the chain.
            Mat current = input.Clone();
            foreach (var step in steps)
            {
                Mat next;
                try { next = step.Process(current); }
                catch (Exception ex) { notes.Add(step.Name + ": lỗi " + ex.Message); continue; }
                // Free the previous intermediate once a step returns a different Mat. A step that
                // returns the same Mat keeps it as current.
                if (!ReferenceEquals(next, current) && !ReferenceEquals(current, input)) current.Dispose();
                current = next;
                var msg = step.LastResult?.Message;
                // Only non-empty step messages are joined, with " · ", into the summary.
                if (!string.IsNullOrWhiteSpace(msg)) notes.Add(msg);
            }
            LastResult = new ImageProcessingResult
            {
                Success = true,
                StepName = Name,
                Duration = sw.Elapsed,
                Message = "Sửa nhanh: " + (notes.Count > 0 ? string.Join(" · ", notes) : "không có thay đổi")
            };
            return current;
        }
        catch (Exception ex)
        {
            LastResult = new ImageProcessingResult { Success = false, StepName = Name, Duration = sw.Elapsed, Message = ex.Message };
            return input.Clone();
        }
    }
}
