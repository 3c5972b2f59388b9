/*
 * Drives the image pipeline and its processors on pages drawn with OpenCV: white pages with rows
 * of printed text, rotated copies, and pages with dark filled circles as punch holes. Some tests
 * go through ImagePipeline.Process, which reads an input file, applies a list of named operations
 * and writes the output. Others call processors directly on a Mat and read LastResult for what the
 * last call did. Files go into a per-instance temp directory.
 */
using OpenCvSharp;
using RenreLin.Domain.Enums;
using RenreLin.Imaging;
using RenreLin.Imaging.Processors;

namespace RenreLin.Imaging.Tests;

public class ImagePipelineTests : IDisposable
{
    private const int Dpi = 150;
    private readonly string _dir = Directory.CreateTempSubdirectory("renrelin-imaging-").FullName;
    private readonly ImagePipeline _pipeline = new();

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Draws a text line every 45 px from firstLine up to, but not including, lastLine, starting at
    /// x=150. The defaults give lines at 150, 195 and so on up to 1590, which is 33 lines.
    /// </summary>
    private static Mat TextPage(int firstLine = 150, int lastLine = 1600)
    {
        var page = new Mat(1754, 1240, MatType.CV_8UC3, Scalar.All(255));
        for (int y = firstLine; y < lastLine; y += 45)
            Cv2.PutText(page, "The quick brown fox jumps over the lazy dog 0123", new Point(150, y),
                HersheyFonts.HersheySimplex, 1.1, Scalar.All(0), 2);
        return page;
    }

    private string Save(Mat mat, string name)
    {
        var path = Path.Combine(_dir, name);
        Cv2.ImWrite(path, mat);
        return path;
    }

    /// <summary>
    /// Wraps an operation name and its parameter dictionary; a null dictionary becomes an empty
    /// one.
    /// </summary>
    private static PipelineOperation Op(string type, Dictionary<string, object>? parameters = null) =>
        new() { Type = type, Parameters = parameters ?? new Dictionary<string, object>() };

    private static Mat Rotated(Mat page, double angle)
    {
        // Rotates about the page centre without scaling and keeps the original size. Corners that
        // leave the frame are cut off, and the uncovered area is filled white.
        using var m = Cv2.GetRotationMatrix2D(new Point2f(page.Width / 2f, page.Height / 2f), angle, 1.0);
        var rotated = new Mat();
        Cv2.WarpAffine(page, rotated, m, page.Size(), InterpolationFlags.Linear, BorderTypes.Constant, Scalar.All(255));
        return rotated;
    }

    [Fact]
    public void Deskew_StraightensTiltedPages_ReplaysAFixedAngle_AndLeavesABlankPageAlone()
    {
        using var page = TextPage();
        foreach (var skew in new[] { 4.0, -2.5 })
        {
            // The page is rotated by -skew, and the pipeline is expected to report +skew within
            // 0.3 degrees. The written output must then measure within ±0.3 degrees of level.
            using var tilted = Rotated(page, -skew);
            var input = Save(tilted, "tilted.png");
            var output = Path.Combine(_dir, "straight.png");

            var result = _pipeline.Process(input, output, new List<PipelineOperation> { Op("Deskew", new() { ["MaxAngle"] = 15.0 }) });

            Assert.True(result.Success);
            Assert.InRange(result.DeskewAngle!.Value, skew - 0.3, skew + 0.3);
            using var straight = Cv2.ImRead(output);
            Assert.InRange(new DeskewProcessor().MeasureSkew(straight)!.Value, -0.3, 0.3);
        }

        using var tiltedBy3 = Rotated(page, -3);
        var measured = new DeskewProcessor();
        using var a = measured.Process(tiltedBy3);
        // A second processor receives the first one's measured angle as its second argument. It
        // must report the same angle and produce a straight page.
        var replay = new DeskewProcessor(15, measured.LastResult.DeskewAngle);
        using var b = replay.Process(tiltedBy3);
        Assert.Equal(measured.LastResult.DeskewAngle, replay.LastResult.DeskewAngle);
        Assert.InRange(new DeskewProcessor().MeasureSkew(b)!.Value, -0.3, 0.3);

        // A near-white page has nothing to measure: MeasureSkew returns null and Process reports
        // an angle of zero.
        using var blank = new Mat(800, 600, MatType.CV_8UC3, Scalar.All(250));
        var deskew = new DeskewProcessor();
        Assert.Null(deskew.MeasureSkew(blank));
        using var unchanged = deskew.Process(blank);
        Assert.Equal(0, deskew.LastResult.DeskewAngle);
    }

    private const int HoleRadius = 18; // 6 mm at 150 dpi
    private static readonly Point EdgeHole = new(70, 600);
    private static readonly Point CornerHole = new(70, 70);

    /// <summary>
    /// Text fills rows 300 to 1500 and starts at x=150, leaving the three holes at x=70 clear of
    /// it. The holes sit on the left edge at y=600, in the top-left corner, and at y=1200, where
    /// the protected zone below covers the third.
    /// </summary>
    private static Mat PunchedPage()
    {
        var page = TextPage(300, 1500);
        Cv2.Circle(page, EdgeHole, HoleRadius, Scalar.All(10), -1);
        Cv2.Circle(page, CornerHole, HoleRadius, Scalar.All(10), -1);
        Cv2.Circle(page, new Point(70, 1200), HoleRadius, Scalar.All(10), -1);
        return page;
    }

    /// <summary>
    /// Reads the gray value at a point, taking the second channel for three-channel images. At
    /// takes the row first, then the column.
    /// </summary>
    private static byte GrayAt(Mat mat, Point p) => mat.Channels() == 1 ? mat.At<byte>(p.Y, p.X) : mat.At<Vec3b>(p.Y, p.X).Item1;

    [Fact]
    public void HolePunch_RemovesHolesNearEdgesByScope_KeepsProtectedZonesAndHolesOfOtherSizeOrPlace()
    {
        using var page = PunchedPage();
        var input = Save(page, "punched.png");
        var output = Path.Combine(_dir, "clean.png");
        // At 150 dpi, the 5 to 12 mm diameter bounds span about 30 to 71 px, so the 36 px holes
        // qualify. The 15 mm margin is about 89 px, so holes at x=70 fall inside it. The protected
        // zone spans x 40 to 100 and y 1170 to 1230, which encloses the third hole.
        var op = Op("HolePunch", new()
        {
            ["MinDiameterMm"] = 5.0, ["MaxDiameterMm"] = 12.0, ["MarginMm"] = 15.0, ["Dpi"] = Dpi, ["Scope"] = "Both",
            ["ProtectedZones"] = "[{\"x\":40,\"y\":1170,\"w\":60,\"h\":60}]"
        });

        var result = _pipeline.Process(input, output, new List<PipelineOperation> { op });

        Assert.True(result.Success);
        // Two of the three holes are removed, and the protected one stays dark. The text area's
        // dark-pixel count is then compared with the input's to show no text was touched.
        Assert.Equal(2, result.RemovedHoles);
        using var clean = Cv2.ImRead(output);
        Assert.True(GrayAt(clean, EdgeHole) > 200);
        Assert.True(GrayAt(clean, CornerHole) > 200);
        Assert.True(GrayAt(clean, new Point(70, 1200)) < 50);
        using var gray = clean.CvtColor(ColorConversionCodes.BGR2GRAY);
        using var text = new Mat(gray, new Rect(150, 250, 1000, 1250));
        using var textBefore = new Mat(page.CvtColor(ColorConversionCodes.BGR2GRAY), new Rect(150, 250, 1000, 1250));
        Assert.Equal(Cv2.CountNonZero(textBefore.LessThan(128)), Cv2.CountNonZero(text.LessThan(128)));
        Assert.Null(HolePunchRemovalProcessor.ParseProtectedZonesJson("not json"));

        // Each scope is checked against whether it clears the edge hole and the corner hole.
        // Putting scope into both tuples makes a failure name the scope that broke.
        foreach (var (scope, edgeRemoved, cornerRemoved) in new[] { ("Edges", true, false), ("Corners", false, true), ("TearsOnly", false, false), ("All", true, true) })
        {
            using var scoped = HolePunchRemovalProcessor.FromParameters(new() { ["Dpi"] = Dpi, ["Scope"] = scope }).Process(page);
            Assert.Equal((scope, edgeRemoved, cornerRemoved), (scope, GrayAt(scoped, EdgeHole) > 200, GrayAt(scoped, CornerHole) > 200));
        }

        // Under the processor's defaults, a hole at mid page, one of 10 px diameter and one of 120
        // px diameter are all left in place.
        using var other = new Mat(1754, 1240, MatType.CV_8UC3, Scalar.All(255));
        Cv2.Circle(other, new Point(600, 800), HoleRadius, Scalar.All(10), -1);   // mid page
        Cv2.Circle(other, new Point(60, 400), 5, Scalar.All(10), -1);             // too small
        Cv2.Circle(other, new Point(80, 1000), 60, Scalar.All(10), -1);           // too large
        var step = new HolePunchRemovalProcessor(dpi: Dpi);
        using var kept = step.Process(other);
        Assert.Equal(0, step.LastResult.RemovedHoles);
    }

    [Theory]
    [InlineData(false, true)]
    [InlineData(true, false)]
    public void BlankPage_WhitePageIsBlankTextPageIsNot(bool withText, bool expectBlank)
    {
        // The blank case uses light gray 235 rather than pure white, plus a 40 px strip of random
        // noise along the top. Both blank flags must match the expectation.
        using var page = withText ? TextPage() : new Mat(1754, 1240, MatType.CV_8UC3, Scalar.All(235));
        if (!withText)
            Cv2.Randu(new Mat(page, new Rect(0, 0, 1240, 40)), Scalar.All(0), Scalar.All(255)); // noisy scanner edge
        var input = Save(page, "page.png");

        var result = _pipeline.Process(input, Path.Combine(_dir, "out.png"),
            new List<PipelineOperation> { Op("BlankPage", new() { ["Dpi"] = Dpi }) });

        Assert.True(result.Success);
        Assert.Equal(expectBlank, result.IsBlankPage);
        Assert.Equal(expectBlank, result.IsBlankForDelete);
    }

    [Fact]
    public void Pipeline_SeveralOperationsWriteOutputAndThumbnail()
    {
        using var page = PunchedPage();
        using var tilted = Rotated(page, -2);
        var input = Save(tilted, "scan.jpg");
        var output = Path.Combine(_dir, "processed", "scan.jpg");
        // The canvas grows by 10+30 px in width and 20+40 px in height, giving 1280×1814. The
        // thumbnail's longer side must be 200.
        var ops = new List<PipelineOperation>
        {
            Op("Deskew"),
            Op("HolePunch", new() { ["Dpi"] = Dpi }),
            Op("Despeckle", new() { ["Dpi"] = Dpi }),
            Op("ExpandCanvas", new() { ["Left"] = 10, ["Top"] = 20, ["Right"] = 30, ["Bottom"] = 40 }),
            Op("Watermark", new() { ["Text"] = "RenreLin" }),
        };

        var result = _pipeline.Process(input, output, ops, runQcAnalysis: true, dpi: Dpi);
        var thumb = _pipeline.GenerateThumbnail(output, Path.Combine(_dir, "thumbs"));

        // Joining the step messages into the assertion message shows which operation failed.
        Assert.True(result.Success, string.Join("; ", result.StepResults.Select(r => r.Message)));
        Assert.Equal((1240 + 40, 1754 + 60), (result.Width, result.Height));
        Assert.True(result.RemovedHoles >= 2);
        Assert.False(result.IsBlankPage);
        using var written = Cv2.ImRead(output);
        Assert.Equal(new Size(1280, 1814), written.Size());
        using var thumbMat = Cv2.ImRead(thumb);
        Assert.Equal(200, Math.Max(thumbMat.Width, thumbMat.Height));
    }

    [Theory]
    [InlineData(false, ColorMode.Grayscale)]
    [InlineData(true, ColorMode.Color)]
    public void ColorModeDetector_FindsRealColour(bool redStamp, ColorMode expected)
    {
        using var page = TextPage();
        if (redStamp)
            Cv2.Rectangle(page, new Rect(800, 1300, 250, 120), new Scalar(0, 0, 220), -1);
        Assert.Equal(expected, ImageColorModeDetector.Detect(Save(page, "page.jpg")));
    }

    [Theory]
    [InlineData("White", 255)]
    [InlineData("Black", 0)]
    public void CanvasExpand_FillsNewMarginWithColour(string fill, byte expected)
    {
        using var page = new Mat(100, 100, MatType.CV_8UC3, Scalar.All(128));
        // The arguments add 5 px to the width and 7 px to the height, so a 100×100 page becomes
        // 105×107. Row 106 lies in the added rows, and the centre keeps its value of 128.
        var step = new CanvasExpandProcessor(5, 0, 0, 7, fill);
        using var output = step.Process(page);
        Assert.Equal(new Size(105, 107), output.Size());
        Assert.Equal(expected, output.At<Vec3b>(106, 0).Item0);
        Assert.Equal(128, output.At<Vec3b>(50, 50).Item0);
    }

    [Fact]
    public void Pipeline_ReportsFailureWhenOutputCannotBeWritten()
    {
        using var page = TextPage();
        var input = Save(page, "page.png");
        // A directory with the output file's name makes every write fail. Each of the three entry
        // points must report that as a failure instead of throwing.
        var blocked = Directory.CreateDirectory(Path.Combine(_dir, "taken.png")).FullName;

        Assert.False(_pipeline.Process(input, blocked, new List<PipelineOperation> { Op("Despeckle") }).Success);
        Assert.False(_pipeline.ApplyDirectTransform(input, blocked, Op("Rotate", new() { ["Angle"] = 90 })).Success);
        Assert.False(_pipeline.SaveScannedOriginalAndThumbnail(input, [], blocked, string.Empty, ColorMode.Color, out _));
    }

    [Fact]
    public void AutoColorZone_KeepsBluePageInColour()
    {
        using var page = TextPage();
        // The rectangle is blue in BGR order. The processor must keep three channels for a page
        // with a large coloured area.
        Cv2.Rectangle(page, new Rect(200, 200, 800, 600), new Scalar(200, 60, 0), -1);
        var step = new AutoColorZoneProcessor();
        using var output = step.Process(page);
        Assert.Equal(3, output.Channels());
    }

    [Fact]
    public void ManualRotate_ExpandsCanvasForObtuseAngle()
    {
        using var page = new Mat(100, 200, MatType.CV_8UC3, Scalar.All(128));
        // Rotating a 200×100 image by 135° needs a bounding box of 200·0.707 + 100·0.707 ≈ 212 px
        // in both directions, so the canvas grows to 212×212.
        var step = new ManualRotateProcessor(135);
        using var output = step.Process(page);
        Assert.True(step.LastResult.Success, step.LastResult.Message);
        Assert.Equal(new Size(212, 212), output.Size());
    }

    [Fact]
    public void FourChannelImages_FillOpaqueWhiteAndMerge()
    {
        // The page is four-channel white with an opaque black line at row 50. Erasing over the
        // line and removing lines must each leave opaque white there. Merging with a three-channel
        // back image places the two side by side, giving width 200 with four channels.
        using var page = new Mat(100, 100, MatType.CV_8UC4, Scalar.All(255));
        Cv2.Line(page, new Point(0, 50), new Point(99, 50), new Scalar(0, 0, 0, 255), 2);
        using var erased = new EraseProcessor(new(), new() { new EraseRect(0, 40, 100, 20) }).Process(page);
        using var cleaned = new LineRemovalProcessor().Process(page);
        Assert.Equal(new Vec4b(255, 255, 255, 255), erased.At<Vec4b>(50, 50));
        Assert.Equal(new Vec4b(255, 255, 255, 255), cleaned.At<Vec4b>(50, 50));

        using var back = new Mat(100, 100, MatType.CV_8UC3, Scalar.All(0));
        using var merged = DuplexMergeHelper.MergeTwoImages(page, back);
        Assert.Equal((200, 4), (merged.Width, merged.Channels()));
    }
}
