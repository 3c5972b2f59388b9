/*
 * Draws text onto a copy of the image and blends that copy with the original so the text appears
 * semi-transparent. The anchor point is computed from the measured text size and a fixed 30-pixel
 * margin for the chosen position. The blend weight is _opacity. On an exception an unmodified
 * clone is returned and the error is recorded in LastResult.
 */
using OpenCvSharp;
using System;
using System.Diagnostics;

namespace RenreLin.Imaging.Processors;

/// <summary>
/// Thao tác đóng dấu ghi chú số hóa (Watermark / Imprint).
/// Hỗ trợ in chữ định vị tại góc hoặc chính giữa ảnh, bán trong suốt.
/// </summary>
public class WatermarkProcessor : IImageProcessingStep
{
    public ImageProcessingResult LastResult { get; private set; } = new ImageProcessingResult();
    private readonly string _text;
    private readonly WatermarkPosition _position;
    private readonly double _opacity;
    private readonly Scalar _color;
    private readonly double _fontScale;

    public WatermarkProcessor(string text, WatermarkPosition position = WatermarkPosition.BottomRight, double opacity = 0.6, Scalar? color = null, double fontScale = 1.0)
    {
        // Blank text is replaced by the local time at construction, so every image this instance
        // processes gets the same timestamp.
        _text = string.IsNullOrWhiteSpace(text) ? DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") : text;
        _position = position;
        // Opacity is kept between 0.1 and 1.0, where 1.0 draws fully opaque text.
        _opacity = System.Math.Clamp(opacity, 0.1, 1.0);
        _color = color ?? new Scalar(128, 128, 128); // Gray default
        _fontScale = System.Math.Max(0.5, fontScale);
    }

    public string Name => "Digital Imprinter / Watermark";

    public Mat Process(Mat input)
    {
        Stopwatch sw = Stopwatch.StartNew();
        Mat output = input.Clone();
        try
        {
            HersheyFonts font = HersheyFonts.HersheySimplex;
            // Thickness is twice the scale, truncated, and at least 1: scale 1.0 gives 2, and
            // scale 0.7 gives 1.
            int thickness = System.Math.Max(1, (int)(_fontScale * 2));
            Size textSize = Cv2.GetTextSize(_text, font, _fontScale, thickness, out int baseline);

            Point target;
            int margin = 30;
            switch (_position)
            {
                case WatermarkPosition.TopLeft:
                    // PutText anchors at the text's bottom-left corner, so top positions add the
                    // text height to keep the glyphs below the margin.
                    target = new Point(margin, textSize.Height + margin);
                    break;
                case WatermarkPosition.TopRight:
                    target = new Point(input.Width - textSize.Width - margin, textSize.Height + margin);
                    break;
                case WatermarkPosition.BottomLeft:
                    target = new Point(margin, input.Height - margin);
                    break;
                case WatermarkPosition.Center:
                // Diagonal is drawn exactly like Center, as level text. For a 1000×800 image and
                // 200×20 text, the anchor is (400, 410).
                case WatermarkPosition.Diagonal:
                    target = new Point((input.Width - textSize.Width) / 2, (input.Height + textSize.Height) / 2);
                    break;
                default: // BottomRight
                    target = new Point(input.Width - textSize.Width - margin, input.Height - margin);
                    break;
            }

            using Mat textLayer = input.Clone();
            Cv2.PutText(textLayer, _text, target, font, _fontScale, _color, thickness, LineTypes.AntiAlias);

            // textLayer differs from input only under the glyphs, so other pixels pass through
            // unchanged. At 0.6 opacity, gray 128 over white 255 gives 0.6·128 + 0.4·255 ≈ 179.
            Cv2.AddWeighted(textLayer, _opacity, input, 1.0 - _opacity, 0, output);

            LastResult = new ImageProcessingResult
            {
                Success = true,
                StepName = Name,
                Duration = sw.Elapsed,
                Message = $"Đã in dấu kỹ thuật số: \"{_text}\""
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
