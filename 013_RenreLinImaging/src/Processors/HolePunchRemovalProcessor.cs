/*
 * Finds dark blobs on a scanned page and paints over those that look like punched holes near the
 * page edges or tears coming in from the border, using the surrounding paper colour. Process
 * thresholds a grayscale copy and takes its outer contours. It skips any contour whose box
 * overlaps a protected zone, then judges the rest with IsHole plus a position check, or with
 * IsTear, depending on whether the contour touches the image border and on the scope. Millimetre
 * sizes become pixels through the DPI. FromParameters builds an instance from a loosely typed
 * dictionary and is the only path that sets protected zones.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using OpenCvSharp;

namespace RenreLin.Imaging.Processors;

/// <summary>
/// Xoá lỗ bấm: vết tròn tối đường kính [min, max] mm (theo DPI) trong dải lề mép giấy,
/// tô lại bằng màu giấy xung quanh. Scope chọn lỗ ở mép, ở góc, vết rách mép, hoặc tất cả.
/// Vùng bảo vệ (px) không bao giờ bị đụng tới.
/// </summary>
public class HolePunchRemovalProcessor : IImageProcessingStep
{
    /// <summary>
    /// Minimum of 4πA/P², which is 1 for a perfect circle and lower for ragged or elongated shapes.
    /// </summary>
    private const double MinCircularity = 0.7;
    /// <summary>
    /// Share of a candidate's filled outline that must be dark.
    /// </summary>
    private const double MinFillRatio = 0.85;

    private readonly double _minDiameterMm;
    private readonly double _maxDiameterMm;
    private readonly double _marginMm;
    private readonly int _dpi;
    private readonly HoleDetectionScope _scope;
    private IReadOnlyList<Rect>? _protectedZones;

    public ImageProcessingResult LastResult { get; private set; } = new ImageProcessingResult();

    public HolePunchRemovalProcessor(double holeDiameterMmMin = 5, double holeDiameterMmMax = 12, double marginMm = 15,
        int dpi = 300, HoleDetectionScope scope = HoleDetectionScope.Both)
    {
        // The bounds may come in either order: the smaller becomes the minimum, floored at 0.5 mm,
        // so (12, 5) gives 5..12. The margin is at least 1 mm, and a non-positive DPI becomes 300.
        _minDiameterMm = Math.Max(0.5, Math.Min(holeDiameterMmMin, holeDiameterMmMax));
        _maxDiameterMm = Math.Max(holeDiameterMmMin, holeDiameterMmMax);
        _marginMm = Math.Max(1, marginMm);
        _dpi = dpi > 0 ? dpi : 300;
        _scope = scope;
    }

    public string Name => "Hole Punch Removal";

    public static HolePunchRemovalProcessor FromParameters(Dictionary<string, object> parameters)
    {
        var scopeText = GetString(parameters, "Scope")?.Trim() ?? string.Empty;
        // Matching is case-insensitive. A name that fails is retried with "Only" appended, so
        // "edges" becomes EdgesOnly. IsDefined rejects numeric text that is not a member, and
        // anything unmatched gives Both.
        var scope = Enum.TryParse<HoleDetectionScope>(scopeText, true, out var s) && Enum.IsDefined(s) ? s
            : Enum.TryParse(scopeText + "Only", true, out s) && Enum.IsDefined(s) ? s
            : HoleDetectionScope.Both;

        // Missing or unparsable numbers fall back to the constructor's defaults, and Dpi is
        // rounded to an integer.
        var processor = new HolePunchRemovalProcessor(
            GetNumber(parameters, "MinDiameterMm", 5),
            GetNumber(parameters, "MaxDiameterMm", 12),
            GetNumber(parameters, "MarginMm", 15),
            (int)Math.Round(GetNumber(parameters, "Dpi", 300)),
            scope);
        processor._protectedZones = ParseProtectedZonesJson(GetString(parameters, "ProtectedZones"));
        return processor;
    }

    /// <summary>Vùng bảo vệ dạng JSON <c>[{"x":..,"y":..,"w":..,"h":..}]</c> (px) → danh sách Rect; null khi trống/lỗi.</summary>
    public static IReadOnlyList<Rect>? ParseProtectedZonesJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Array)
                return null;

            var zones = new List<Rect>();
            foreach (var el in doc.RootElement.EnumerateArray())
            {
                // A missing or non-numeric field, or a non-object entry, reads as 0, and numbers
                // are rounded. An element lacking w or h therefore fails the size check below and
                // is dropped.
                int Read(string name) => el.ValueKind == JsonValueKind.Object && el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number
                    ? (int)Math.Round(v.GetDouble()) : 0;
                var rect = new Rect(Read("x"), Read("y"), Read("w"), Read("h"));
                if (rect.Width > 0 && rect.Height > 0)
                    zones.Add(rect);
            }
            // An empty list is returned as null, so IsProtected skips the check.
            return zones.Count > 0 ? zones : null;
        }
        catch (JsonException)
        {
            // Malformed JSON also yields null, meaning no zones.
            return null;
        }
    }

    public Mat Process(Mat input)
    {
        var sw = Stopwatch.StartNew();
        // Erasing happens on this copy, so the input is not modified. If an exception occurs
        // mid-loop, the copy keeps the erasures already made.
        var output = input.Clone();
        try
        {
            using var gray = new Mat();
            if (input.Channels() == 3) Cv2.CvtColor(input, gray, ColorConversionCodes.BGR2GRAY);
            else if (input.Channels() == 4) Cv2.CvtColor(input, gray, ColorConversionCodes.BGRA2GRAY);
            else input.CopyTo(gray);

            using var dark = new Mat();
            Cv2.Threshold(gray, dark, 0, 255, ThresholdTypes.BinaryInv | ThresholdTypes.Otsu);

            // At 300 DPI, pxPerMm ≈ 11.81, rMin ≈ 25.1 px (5 mm less 15%), rMax ≈ 81.5 px (12 mm
            // plus 15%), margin ≈ 177 px and pad = 6.
            double pxPerMm = _dpi / 25.4;
            double rMin = _minDiameterMm / 2 * pxPerMm * 0.85;
            double rMax = _maxDiameterMm / 2 * pxPerMm * 1.15;
            double margin = _marginMm * pxPerMm;
            int pad = Math.Max(2, (int)Math.Round(pxPerMm * 0.5));

            // Both covers edges and corners, All adds tears, and TearsOnly looks for tears alone.
            bool wantEdges = _scope is HoleDetectionScope.Both or HoleDetectionScope.EdgesOnly or HoleDetectionScope.All;
            bool wantCorners = _scope is HoleDetectionScope.Both or HoleDetectionScope.CornersOnly or HoleDetectionScope.All;
            bool wantTears = _scope is HoleDetectionScope.TearsOnly or HoleDetectionScope.All;

            // External retrieval returns only outermost contours, so marks inside another dark
            // region are not examined separately.
            Cv2.FindContours(dark, out Point[][] contours, out _, RetrievalModes.External, ContourApproximationModes.ApproxNone);

            int holes = 0, tears = 0;
            foreach (var contour in contours)
            {
                var box = Cv2.BoundingRect(contour);
                if (IsProtected(box))
                    continue;

                // A hole must lie fully inside the image; a blob reaching the border can only be
                // judged as a tear.
                bool touchesBorder = box.X <= 0 || box.Y <= 0 || box.Right >= gray.Width || box.Bottom >= gray.Height;
                if (!touchesBorder && (wantEdges || wantCorners) && IsHole(contour, box, dark, rMin, rMax))
                {
                    double cx = box.X + box.Width / 2.0, cy = box.Y + box.Height / 2.0;
                    // The box centre's distance to the nearer left/right edge and to the nearer
                    // top/bottom edge decides: near both is a corner, near one is an edge, near
                    // neither is left alone. For example, at 300 DPI a centre at (100, 1500) on a
                    // 2480×3508 page is an edge hole.
                    bool nearX = Math.Min(cx, gray.Width - cx) <= margin;
                    bool nearY = Math.Min(cy, gray.Height - cy) <= margin;
                    bool corner = nearX && nearY;
                    bool edge = (nearX || nearY) && !corner;
                    if ((edge && wantEdges) || (corner && wantCorners))
                    {
                        Erase(output, gray, contour, box, pad);
                        holes++;
                    }
                }
                else if (touchesBorder && wantTears && IsTear(box, gray.Width, gray.Height, margin))
                {
                    Erase(output, gray, contour, box, pad);
                    tears++;
                }
            }

            // RemovedHoles counts holes and tears together, and Message stays null when nothing
            // was erased.
            LastResult = new ImageProcessingResult
            {
                Success = true, StepName = Name, Duration = sw.Elapsed, RemovedHoles = holes + tears,
                Message = holes + tears > 0 ? $"Đã xoá {holes} lỗ bấm, {tears} vết rách mép" : null
            };
        }
        catch (Exception ex)
        {
            // Even on failure the output copy is still returned.
            LastResult = new ImageProcessingResult { Success = false, StepName = Name, Duration = sw.Elapsed, Message = ex.Message };
        }
        return output;
    }

    private static bool IsHole(Point[] contour, Rect box, Mat dark, double rMin, double rMax)
    {
        double area = Cv2.ContourArea(contour);
        // Radius of the circle with the same area, compared with the pixel bounds computed in
        // Process.
        double radius = Math.Sqrt(area / Math.PI);
        if (radius < rMin || radius > rMax)
            return false;

        // The box must be roughly square, with width/height within 0.7..1.4; Max(1, …) prevents
        // division by zero.
        double aspect = box.Width / (double)Math.Max(1, box.Height);
        if (aspect < 0.7 || aspect > 1.4)
            return false;

        double perimeter = Cv2.ArcLength(contour, true);
        if (perimeter <= 0 || 4 * Math.PI * area / (perimeter * perimeter) < MinCircularity)
            return false;

        // Lỗ bấm đặc (không phải chữ "O" rỗng).
        using var mask = new Mat(box.Height, box.Width, MatType.CV_8UC1, Scalar.All(0));
        // The offset shifts the contour into box-local coordinates so the filled outline lands in
        // the box-sized mask.
        Cv2.DrawContours(mask, new[] { contour }, 0, Scalar.All(255), -1, LineTypes.Link8, null, int.MaxValue, new Point(-box.X, -box.Y));
        using var darkRoi = new Mat(dark, box);
        using var inside = new Mat();
        Cv2.BitwiseAnd(darkRoi, mask, inside);
        // At least 85% of the filled outline must be dark. With Max(1, …), an empty mask cannot
        // pass.
        return Cv2.CountNonZero(inside) >= MinFillRatio * Math.Max(1, Cv2.CountNonZero(mask));
    }

    private static bool IsTear(Rect box, int width, int height, double margin)
    {
        // Vết rách: mảng tối ăn vào từ mép giấy, nông (≤ lề) và ngắn (≤ 2 lề).
        bool horizontalEdge = box.Y <= 0 || box.Bottom >= height;
        bool verticalEdge = box.X <= 0 || box.Right >= width;
        // A corner tear touches both a horizontal and a vertical edge and must fit within
        // margin×margin.
        if (horizontalEdge && verticalEdge)
            return box.Width <= margin && box.Height <= margin;
        // On the top or bottom edge, depth is the height and length the width; on the left or
        // right edge they swap. With a 177 px margin, a 300×150 box at the top counts as a tear.
        return horizontalEdge
            ? box.Height <= margin && box.Width <= 2 * margin
            : box.Width <= margin && box.Height <= 2 * margin;
    }

    /// <summary>
    /// The intersection of the two rectangles has positive width only when they overlap.
    /// </summary>
    private bool IsProtected(Rect box) => _protectedZones != null && _protectedZones.Any(z => (z & box).Width > 0);

    private static void Erase(Mat output, Mat gray, Point[] contour, Rect box, int pad)
    {
        // Works in the box grown by 4·pad on each side (24 px at pad 6), clipped to the image, so
        // the region includes paper around the mark.
        var area = new Rect(box.X - pad * 4, box.Y - pad * 4, box.Width + pad * 8, box.Height + pad * 8) & new Rect(0, 0, gray.Width, gray.Height);
        using var mask = new Mat(area.Height, area.Width, MatType.CV_8UC1, Scalar.All(0));
        Cv2.DrawContours(mask, new[] { contour }, 0, Scalar.All(255), -1, LineTypes.Link8, null, int.MaxValue, new Point(-area.X, -area.Y));
        // The filled mask is dilated by pad pixels so the mark's rim is covered as well.
        FillInpaintHelper.DilateMask(mask, pad);
        // Both ROIs are views over the same area, so filling outRoi writes directly into output.
        using var outRoi = new Mat(output, area);
        using var grayRoi = new Mat(gray, area);
        FillInpaintHelper.FillWithLocalPaperColor(outRoi, mask, grayRoi);
    }

    private static double GetNumber(Dictionary<string, object> parameters, string key, double defaultValue)
    {
        if (!parameters.TryGetValue(key, out var val) || val == null)
            return defaultValue;
        // JSON numbers are read directly, and other JSON values are parsed as invariant-culture
        // text. Other IConvertible values also go through invariant-culture text, and any failure
        // yields the default.
        if (val is JsonElement je)
            return je.ValueKind == JsonValueKind.Number ? je.GetDouble()
                : double.TryParse(je.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var fromJson) ? fromJson : defaultValue;
        return val is IConvertible c && double.TryParse(c.ToString(CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed)
            ? parsed : defaultValue;
    }

    private static string? GetString(Dictionary<string, object> parameters, string key)
    {
        if (!parameters.TryGetValue(key, out var val) || val == null)
            return null;
        // JSON strings give their value, other JSON kinds their raw text, and other objects their
        // ToString().
        return val is JsonElement je ? (je.ValueKind == JsonValueKind.String ? je.GetString() : je.ToString()) : val.ToString();
    }
}
