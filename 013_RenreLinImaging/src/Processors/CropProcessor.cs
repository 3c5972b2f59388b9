/*
 * Cuts a fixed rectangle out of the image. When the rectangle spills past any edge, it instead
 * builds a canvas of the requested size in a fill colour and copies in only the part that overlaps
 * the source. Success always returns a new Mat; failure returns a clone of the input.
 */
using OpenCvSharp;
using System.Diagnostics;

namespace RenreLin.Imaging.Processors;

public class CropProcessor : IImageProcessingStep
{
    public string Name => "Crop";
    public ImageProcessingResult LastResult { get; private set; } = new();

    private readonly int _x;
    private readonly int _y;
    private readonly int _w;
    private readonly int _h;
    private readonly string _fillColor;

    public CropProcessor(int x, int y, int w, int h, string fillColor = "White")
    {
        _x = x;
        _y = y;
        _w = w;
        _h = h;
        _fillColor = fillColor;
    }

    public Mat Process(Mat input)
    {
        var sw = Stopwatch.StartNew();
        Mat output = new Mat();

        try
        {
            // Each side is raised to at least 10 px, so a zero or negative size still yields a
            // 10x10 result.
            int finalW = Math.Max(10, _w);
            int finalH = Math.Max(10, _h);

            bool isInside = _x >= 0 && _y >= 0 && _x + finalW <= input.Width && _y + finalH <= input.Height;

            if (isInside)
            {
                // Standard crop
                var roi = new Rect(_x, _y, finalW, finalH);
                // Clone detaches the result, because a ROI Mat shares the input's pixel buffer.
                output = new Mat(input, roi).Clone();
            }
            else
            {
                // Expand canvas crop (fill with color, center original image)
                Scalar fillScalar = CanvasExpandProcessor.GetFillScalar(input, _fillColor);

                // Example: for a 100x80 input with x=-20, y=10 and a 50x50 crop, the overlap is
                // source columns 0..29 and rows 10..59, and it is written at canvas offset (20,
                // 0).
                output = new Mat(finalH, finalW, input.Type(), fillScalar);

                // Calculate intersection between source and target crop area
                int intersectX = Math.Clamp(_x, 0, input.Width);
                int intersectY = Math.Clamp(_y, 0, input.Height);
                int intersectEndX = Math.Clamp(_x + finalW, 0, input.Width);
                int intersectEndY = Math.Clamp(_y + finalH, 0, input.Height);

                int copyW = intersectEndX - intersectX;
                int copyH = intersectEndY - intersectY;

                // With no overlap at all, the output is a plain fill-coloured canvas.
                if (copyW > 0 && copyH > 0)
                {
                    int targetX = intersectX - _x;
                    int targetY = intersectY - _y;

                    using var srcRoi = new Mat(input, new Rect(intersectX, intersectY, copyW, copyH));
                    using var destRoi = new Mat(output, new Rect(targetX, targetY, copyW, copyH));
                    srcRoi.CopyTo(destRoi);
                }
            }

            LastResult = new ImageProcessingResult 
            { 
                Success = true, 
                StepName = Name, 
                Duration = sw.Elapsed, 
                Message = $"Cropped/Expanded to {finalW}x{finalH} at ({_x}, {_y})" 
            };

            return output;
        }
        catch (Exception ex)
        {
            output = input.Clone();
            LastResult = new ImageProcessingResult { Success = false, StepName = Name, Duration = sw.Elapsed, Message = ex.Message };
            return output;
        }
    }
}
