/*
 * Draws the PNG pages that the OCR tests feed to the engine, using SkiaSharp. Draw renders black
 * text lines on a white page with the first font file found, and Rotate turns such a PNG by
 * quarter turns while keeping it centred.
 */
using SkiaSharp;

namespace RenreLin.Ocr.Tesseract.Tests;

internal static class TestPages
{
    // Installed by tesseract-ocr-eng / tesseract-ocr-vie.
    public const string Tessdata = "/usr/share/tesseract-ocr/5/tessdata";

    /// <summary>
    /// Tried in order: the first file that exists is used, and First throws if none does.
    /// </summary>
    private static readonly string[] Fonts =
    {
        "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf",
        "/usr/share/fonts/truetype/liberation/LiberationSans-Regular.ttf",
    };

    /// <summary>PNG of black lines of text on white, or a blank page when no lines are given.</summary>
    public static byte[] Draw(int width, int height, params string[] lines)
    {
        using var bitmap = new SKBitmap(width, height);
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.White);
            using var typeface = SKTypeface.FromFile(Fonts.First(File.Exists));
            using var font = new SKFont(typeface, 36);
            using var paint = new SKPaint { Color = SKColors.Black, IsAntialias = true };
            // Baselines start at y = 100 and step 70 px, at x = 60: two lines land at 100 and 170.
            for (int i = 0; i < lines.Length; i++)
                canvas.DrawText(lines[i], 60, 100 + i * 70, SKTextAlign.Left, font, paint);
        }

        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    /// <summary>PNG turned clockwise by a multiple of 90 degrees.</summary>
    public static byte[] Rotate(byte[] png, int degrees)
    {
        using var source = SKBitmap.Decode(png);
        // Quarter and three-quarter turns swap width and height: a 300 by 400 page turned 90
        // degrees becomes 400 by 300.
        bool swap = degrees % 180 != 0;
        using var turned = new SKBitmap(swap ? source.Height : source.Width, swap ? source.Width : source.Height);
        using (var canvas = new SKCanvas(turned))
        {
            canvas.Clear(SKColors.White);
            // Moving the origin to the new centre, rotating there and drawing the source centred
            // on that origin keeps the turned image filling the new bitmap.
            canvas.Translate(turned.Width / 2f, turned.Height / 2f);
            canvas.RotateDegrees(degrees);
            canvas.DrawBitmap(source, -source.Width / 2f, -source.Height / 2f, SKSamplingOptions.Default, null);
        }

        using var data = turned.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }
}
