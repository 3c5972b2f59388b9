using OpenCvSharp;
using System.Diagnostics;

namespace RenreLin.Imaging.Processors;

/// <summary>Nới khung ảnh: thêm lề trái/trên/phải/dưới (px) tô bằng màu chọn.</summary>
public class CanvasExpandProcessor : IImageProcessingStep
{
    public string Name => "Expand Canvas";
    public ImageProcessingResult LastResult { get; private set; } = new();

    private readonly int _left;
    private readonly int _top;
    private readonly int _right;
    private readonly int _bottom;
    private readonly string _fillColor;

    /// <summary>
    /// Negative margins are clamped to 0, so this step can only grow the image, never crop it.
    /// </summary>
    public CanvasExpandProcessor(int left, int top, int right, int bottom, string fillColor = "White")
    {
        _left = Math.Max(0, left);
        _top = Math.Max(0, top);
        _right = Math.Max(0, right);
        _bottom = Math.Max(0, bottom);
        _fillColor = fillColor;
    }

    public Mat Process(Mat input)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            var output = new Mat();
            // OpenCV order is top, bottom, left, right.
            Cv2.CopyMakeBorder(input, output, _top, _bottom, _left, _right, BorderTypes.Constant, GetFillScalar(input, _fillColor));
            LastResult = new ImageProcessingResult
            {
                Success = true, StepName = Name, Duration = sw.Elapsed,
                Message = $"Expanded canvas to {output.Width}x{output.Height} (L{_left} T{_top} R{_right} B{_bottom}, {_fillColor})"
            };
            return output;
        }
        catch (Exception ex)
        {
            LastResult = new ImageProcessingResult { Success = false, StepName = Name, Duration = sw.Elapsed, Message = ex.Message };
            return input.Clone();
        }
    }

    /// <summary>Màu tô theo tên ("White", "Black", "Gray", "Auto" = màu trung bình viền ảnh, "#RRGGBB").</summary>
    public static Scalar GetFillScalar(Mat input, string fillColor)
    {
        var name = (fillColor ?? string.Empty).Trim();
        if (name.Equals("Black", StringComparison.OrdinalIgnoreCase))
            return Scalar.All(0);
        if (name.Equals("Gray", StringComparison.OrdinalIgnoreCase) || name.Equals("Grey", StringComparison.OrdinalIgnoreCase))
            return Scalar.All(128);
        // "Auto" needs more than 2 px per side so the inner rectangle is non-empty. Smaller images
        // fall through to white.
        if ((name.Equals("Auto", StringComparison.OrdinalIgnoreCase) || name.Equals("Edge", StringComparison.OrdinalIgnoreCase))
            && input.Width > 2 && input.Height > 2)
        {
            // The mask covers only the 1-px outer frame: all 255, then the inner part is zeroed.
            using var mask = new Mat(input.Size(), MatType.CV_8UC1, Scalar.All(255));
            using (var inner = new Mat(mask, new Rect(1, 1, input.Width - 2, input.Height - 2)))
                inner.SetTo(Scalar.All(0));
            // Per-channel mean of the frame pixels, so the fill matches the image's channel
            // layout.
            return Cv2.Mean(input, mask);
        }
        // Only the exact "#RRGGBB" form is accepted. Other lengths or bad hex fall through to
        // white.
        if (name.StartsWith('#') && name.Length == 7 && int.TryParse(name[1..], System.Globalization.NumberStyles.HexNumber, null, out var rgb))
        {
            int r = (rgb >> 16) & 0xFF, g = (rgb >> 8) & 0xFF, b = rgb & 0xFF;
            // A gray image gets the luma of the colour, e.g. #FF0000 → round(0.299·255) = 76.
            return input.Channels() == 1
                ? Scalar.All(Math.Round(0.299 * r + 0.587 * g + 0.114 * b))
                : new Scalar(b, g, r, 255);
        }
        // Null, empty, "White" and unknown names all give 255.
        return Scalar.All(255);
    }
}
