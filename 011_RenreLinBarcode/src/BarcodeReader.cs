using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using ZXing;

namespace RenreLin.Barcode;

/// <summary>A barcode read from a page: its text and ZXing format name.</summary>
public sealed class BarcodeResult
{
    public string Value { get; set; } = string.Empty;
    public string Format { get; set; } = string.Empty;
}

/// <summary>
/// Reads every barcode on a page image with ZXing. Codes repeated on the page
/// (separator sheets print several copies) are returned once.
/// </summary>
public sealed class BarcodeReader
{
    public IReadOnlyList<BarcodeResult> ReadFromFile(string path, IReadOnlyCollection<BarcodeFormat>? formats = null)
    {
        using var image = Image.Load<L8>(path);
        // L8 stores one byte per pixel, so Width × Height bytes hold the whole image in the Gray8
        // layout the luminance source below expects.
        var pixels = new byte[image.Width * image.Height];
        image.CopyPixelDataTo(pixels);

        var reader = new BarcodeReaderGeneric();
        reader.Options.TryHarder = true;
        if (formats != null)
        {
            reader.Options.PossibleFormats = formats.ToList();
        }

        var source = new RGBLuminanceSource(pixels, image.Width, image.Height, RGBLuminanceSource.BitmapFormat.Gray8);
        // DecodeMultiple gives null when nothing is found, so a page with no codes returns an
        // empty list rather than throwing.
        var results = reader.DecodeMultiple(source) ?? Array.Empty<Result>();

        // Two hits count as one only when both text and format match, so the same text in
        // different symbologies is kept twice.
        return results
            .Select(r => new BarcodeResult { Value = r.Text, Format = r.BarcodeFormat.ToString() })
            .DistinctBy(r => (r.Value, r.Format))
            .ToList();
    }
}
