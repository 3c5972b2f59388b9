/*
 * Tests TesseractGeometryOracle on synthetic text pages. Analyze is given a callback that renders
 * the page turned by a given number of degrees, and it returns a hint with rotation, confidence
 * and skew, or null. The tests need the tessdata folder that TestPages provides.
 */
using RenreLin.Imaging;

namespace RenreLin.Ocr.Tesseract.Tests;

public class TesseractGeometryOracleTests
{
    private static readonly string[] Paragraph =
    {
        "Scanned documents are stored in the archive",
        "after every page has been checked by the",
        "operator and the barcode separator sheets",
        "have been removed from the final batch of",
        "records that the customer sent to us today",
        "together with the signed delivery receipt",
    };

    [Fact]
    public void FindsPageTurnedByNinetyDegrees()
    {
        // The page lies turned a quarter counter-clockwise; turning it 90° clockwise makes it upright.
        var turned = TestPages.Rotate(TestPages.Draw(1100, 560, Paragraph), 270);
        using var oracle = new TesseractGeometryOracle { DataPath = TestPages.Tessdata, Languages = "eng" };

        var hint = oracle.Analyze(degrees => TestPages.Rotate(turned, degrees));

        Assert.NotNull(hint);
        Assert.Equal(90, hint!.Rotation);
        // Confidence and skew are checked within ranges, not as exact values.
        Assert.InRange(hint.RotationConfidence, 0.55, 0.95);
        Assert.InRange(hint.SkewAngle, -1.0, 1.0);
    }

    [Fact]
    public void SettingChangedDuringAnalysisLeavesItAndTheNextOneWorking()
    {
        var turned = TestPages.Rotate(TestPages.Draw(1100, 560, Paragraph), 270);
        using var oracle = new TesseractGeometryOracle { DataPath = TestPages.Tessdata, Languages = "eng" };

        // The passes after 0° run while the analysis holds the pool gate.
        var hint = oracle.Analyze(degrees =>
        {
            // Changing DataPath in the middle of an analysis, here to the same folder with a
            // trailing slash, must not spoil that result or the next call.
            if (degrees != 0) oracle.DataPath = TestPages.Tessdata + "/";
            return TestPages.Rotate(turned, degrees);
        });

        Assert.Equal(90, hint?.Rotation);
        Assert.Equal(90, oracle.Analyze(degrees => TestPages.Rotate(TestPages.Rotate(TestPages.Draw(1100, 561, Paragraph), 270), degrees))?.Rotation);
    }

    [Fact]
    public void WithoutTessdataGivesNoHint()
    {
        // Without a DataPath the oracle reports that it is unavailable, and Analyze returns null.
        using var oracle = new TesseractGeometryOracle();

        Assert.False(oracle.IsAvailable);
        Assert.Null(oracle.Analyze(_ => TestPages.Draw(400, 200, "text")));
    }
}
