/*
 * Renders synthetic 1240×1754 grayscale pages, the size of A4 at 150 dpi. The tests check that
 * BarcodeReader decodes a Code 128 symbol and reports its format. They also check that
 * PatchCodeReader classifies bar patterns drawn in either orientation, and finds nothing on a page
 * with a single thick bar. Each test writes PNGs into its own temp directory, which is deleted on
 * dispose.
 */
using RenreLin.Barcode;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using ZXing;
using ZXing.Common;

namespace RenreLin.Barcode.Tests;

public class BarcodeReaderTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("renrelin-barcode-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Starts from an all-white page, lets the caller draw on it, and saves under a unique name so
    /// files never collide.
    /// </summary>
    private string SavePage(Action<Image<L8>> draw)
    {
        using var page = new Image<L8>(1240, 1754, new L8(255));
        draw(page);
        var path = Path.Combine(_dir, Guid.NewGuid() + ".png");
        page.SaveAsPng(path);
        return path;
    }

    /// <summary>
    /// Paints a black w×h rectangle with its top-left corner at (x, y). The image indexer takes the
    /// column first, then the row.
    /// </summary>
    private static void Fill(Image<L8> image, int x, int y, int w, int h)
    {
        for (var iy = y; iy < y + h; iy++)
            for (var ix = x; ix < x + w; ix++)
                image[ix, iy] = new L8(0);
    }

    [Fact]
    public void ReadFromFile_ReadsPlainBarcodeWithItsFormat()
    {
        var writer = new BarcodeWriterGeneric
        {
            Format = BarcodeFormat.CODE_128,
            Options = new EncodingOptions { Width = 600, Height = 150, Margin = 20 }
        };
        var matrix = writer.Encode("HS-2024-0001");
        var path = SavePage(page =>
        {
            // The encoded matrix is copied at an offset of (200, 300), leaving white page around
            // it as a quiet zone.
            for (var y = 0; y < matrix.Height; y++)
                for (var x = 0; x < matrix.Width; x++)
                    if (matrix[x, y]) page[200 + x, 300 + y] = new L8(0);
        });

        var result = Assert.Single(new BarcodeReader().ReadFromFile(path));

        Assert.Equal("HS-2024-0001", result.Value);
        Assert.Equal("CODE_128", result.Format);
    }

    [Theory]
    [InlineData("WNWN", false, PatchCodeType.Patch2)]
    [InlineData("WNWW", true, PatchCodeType.PatchT)]
    public void PatchCodeReader_ReadsBarPattern(string pattern, bool horizontal, PatchCodeType expected)
    {
        var path = SavePage(page =>
        {
            var pos = 400;
            foreach (var bar in pattern)
            {
                // Wide bars are 25 px and narrow bars 10 px, each followed by a 25 px gap. For
                // WNWN starting at 400, the bars begin at 400, 450, 485 and 535.
                var width = bar == 'W' ? 25 : 10;
                // Horizontal patterns stack 600 px long bars down the page, while vertical ones
                // lay them side by side across it.
                if (horizontal) Fill(page, 300, pos, 600, width);
                else Fill(page, pos, 300, width, 600);
                pos += width + 25;
            }
        });

        var result = Assert.Single(new PatchCodeReader(new BarcodeReader()).ReadFromFile(path));

        Assert.Equal(expected, result.Type);
    }

    [Fact]
    public void PatchCodeReader_FindsNoneOnPlainPage()
    {
        // A single 40 px thick bar must not be read as any patch code.
        var path = SavePage(page => Fill(page, 100, 100, 1000, 40));

        Assert.Empty(new PatchCodeReader(new BarcodeReader()).ReadFromFile(path));
    }
}
