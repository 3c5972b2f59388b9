namespace RenreLin.Imaging.Processors;

using System.Diagnostics;
using OpenCvSharp;

/// <summary>
/// Ước lượng & sửa hướng trang TRƯỚC deskew, chỉ xoay 90/180/270.
/// (A) TRỤC: so phương sai chuẩn hóa của hai lược đồ chiếu và số vạch dài ngang/dọc ⇒ chữ ngang hay dọc.
/// (B) CHIỀU: trên từng dòng, so độ tập trung mép dưới/mép trên của các thành phần liên thông
///     và lượng mực ở dải trên/dưới ⇒ thuận hay lộn ngược.
/// Tùy chọn trọng tài OCR xác nhận góc xoay. Mọi phân tích chạy trên ảnh thu nhỏ (cạnh dài ≤ 1000 px).
/// </summary>
public class OrientationDetector : IImageProcessingStep
{
    private readonly int _dpi;
    private readonly double _minConfidenceToRotate;
    private double _analysisDpi;

    private const int MinTextLines = 5;
    private const double AxisDominance = 1.12;
    private const double MinAxisVariance = 0.35;
    private const int MinLinesForFlipVote = 6;
    private const double AlignmentMargin = 0.15;
    private const int MaxLinesAnalyzed = 32;
    private const double MinHorizontalLineFill = 0.06;
    private const double MinVerticalLineFill = 0.06;
    private const double OracleRotationMinConfidence = 0.55;

    public ImageProcessingResult LastResult { get; private set; } = new();

    public OrientationDetector(int dpi = 300, double minConfidenceToRotate = 0.85,
        IPageGeometryOracle? oracle = null)
    {
        _dpi = Math.Clamp(dpi, 75, 1200);
        _minConfidenceToRotate = Math.Clamp(minConfidenceToRotate, 0.0, 1.0);
        _oracle = oracle;
    }

    public string Name => "Orientation Detection";

    public Mat Process(Mat input)
    {
        var sw = Stopwatch.StartNew();
        var result = input.Clone();
        // The hint is cleared at the start so that a skipped or failed call never exposes the
        // previous call's hint.
        LastGeometryHint = null; // reset hint qua từng call

        try
        {
            double scale = 1.0;
            if (input.Width > 1000 || input.Height > 1000)
                scale = 1000.0 / Math.Max(input.Width, input.Height);
            // FindLineBlobs reads this value, so it must be set before any blob search. For
            // example, 3508 px at 300 dpi gives a scale of 0.285 and 85.5 dpi.
            _analysisDpi = _dpi * scale;

            using var small = new Mat();
            if (scale < 1.0)
            {
                Cv2.Resize(input, small, new Size((int)(input.Width * scale), (int)(input.Height * scale)),
                    0, 0, InterpolationFlags.Area);
            }
            else
            {
                input.CopyTo(small);
            }

            using var roi = ExcludeBorder(small, 0.05);

            using var gray = new Mat();
            if (roi.Channels() > 1) Cv2.CvtColor(roi, gray, ColorConversionCodes.BGR2GRAY);
            else roi.CopyTo(gray);

            using var bin = new Mat();
            // The inverted Otsu threshold makes ink nonzero on a black background, and every count
            // that follows relies on that.
            Cv2.Threshold(gray, bin, 0, 255, ThresholdTypes.BinaryInv | ThresholdTypes.Otsu);

            // This is the fraction of ink pixels. Below 0.2% there is too little text, and above
            // 50% the page is mostly dark or a photo.
            double whiteRatio = (double)Cv2.CountNonZero(bin) / (bin.Rows * bin.Cols);
            if (whiteRatio < 0.002 || whiteRatio > 0.5)
                return Skip(result, sw, "Không đủ nội dung chữ để xác định hướng (giữ nguyên 0°)");

            // Bảng biểu: vạch kẻ làm lệch lược đồ chiếu — không có trọng tài thì giữ nguyên 0°,
            // đưa sang review thay vì xoay nhầm.
            if (_oracle == null && HasSignificantTableStructure(bin))
                return Skip(result, sw,
                    "Phát hiện cấu trúc bảng biểu — giữ nguyên 0°, cần review");

            // (A) Trục chữ: phương sai chuẩn hóa của hai lược đồ chiếu, cộng số vạch dài theo mỗi chiều.
            // Lược đồ theo hàng có đỉnh rõ (dòng chữ xen khoảng trắng) ⇒ chữ ngang; ngược lại ⇒ chữ dọc.
            var (prCol, prRow) = ProjectionVariances(bin);
            double varCol = prCol, varRow = prRow;
            double vMin = Math.Min(varCol, varRow), vMax = Math.Max(varCol, varRow);
            // When both variances are zero the ratio is 1, which means no preference. When only
            // the smaller one is zero the ratio is the maximum double value.
            double axisRatio = vMin > 1e-9 ? vMax / vMin : (vMax > 0 ? double.MaxValue : 1.0);
            bool vertical = false;
            var hLines = FindLineBlobs(bin, horizontal: true);
            var vLines = FindLineBlobs(bin, horizontal: false);
            // Ít hơn 2 vạch dài ⇒ chưa rõ trục.
            bool unknownAxis = hLines.Count + vLines.Count < 2;
            if (!unknownAxis)
            {
                // Counts of long strokes decide the axis before the projection ratio. Line lengths
                // break a tie only when both the counts and the ratio are inconclusive.
                if (hLines.Count <= 1 && vLines.Count >= 2) vertical = true;
                else if (vLines.Count <= 1 && hLines.Count >= 2) vertical = false;
                else if (axisRatio >= 1.2) vertical = varRow > varCol;
                else
                {
                    double maxH = hLines.Count > 0 ? hLines.Max(r => r.Width) : 0;
                    double maxV = vLines.Count > 0 ? vLines.Max(r => r.Height) : 0;
                    vertical = maxV > maxH;
                }
            }
            else if (axisRatio >= AxisDominance && Math.Max(varCol, varRow) >= MinAxisVariance)
            {
                // Không đủ vạch dài nhưng hai lược đồ chiếu đủ chênh ⇒ vẫn quyết định được trục.
                vertical = varRow > varCol;
                unknownAxis = false;
            }
            if (unknownAxis && _oracle == null)
                return Skip(result, sw,
                    $"Không phân biệt được chữ ngang/dọc (chỉ thấy {hLines.Count} dòng ngang, " +
                    $"{vLines.Count} dòng dọc) — giữ nguyên 0°, cần review");
            // For example, an axis ratio of 1.12 gives 0.85, 2.37 gives 0.90, and 3.62 or more
            // gives 0.95. A ratio below 1.12 drops just under 0.85, which blocks the forced
            // vertical rotation below.
            double axisConfidence = Math.Clamp(0.85 + 0.10 * Math.Min(1.0, (axisRatio - AxisDominance) / 2.5), 0.0, 0.95);

            using var rotated = new Mat();
            var flipSrc = bin; var flipLines = hLines;
            if (vertical)
            {
                // The binary image is turned so that vertical text runs horizontally. The line
                // blobs are searched again because the coordinates in hLines no longer apply.
                Cv2.Rotate(bin, rotated, RotateFlags.Rotate90Clockwise);
                flipSrc = rotated;
                flipLines = FindLineBlobs(flipSrc, horizontal: true);
            }

            var flip = AnalyzeFlip(flipSrc, flipLines);
            bool flipped = false; double flipConfidence = 0.0;
            double analyzed = flip.StrongDown + flip.StrongUp;
            double score = flip.StrongDown + 0.5 * flip.WeakDown;
            double upScore = flip.StrongUp + 0.5 * flip.WeakUp;
            double total = score + upScore;
            if (analyzed >= 3 && total > 0)
            {
                // For example, StrongDown 8, StrongUp 1 and WeakDown 2 give score 9 and upScore 1,
                // so frac is 0.9. With enough lines this is flipped with confidence 0.80 + 0.16 ×
                // 0.9 = 0.944.
                double frac = score / total;
                int dominant = Math.Max(flip.StrongDown, flip.StrongUp);
                bool strongEnough = analyzed >= 6 && analyzed >= 0.4 * Math.Max(1, flip.LinesAnalyzed) && dominant >= 5;
                if (strongEnough && (frac >= 0.85 || frac <= AlignmentMargin))
                {
                    flipped = frac >= 0.85;
                    double dominantFrac = flipped ? frac : 1.0 - frac;
                    flipConfidence = 0.80 + 0.16 * dominantFrac;
                }
                else if (frac >= 0.7 || frac <= 0.3)
                {
                    flipped = frac >= 0.7;
                    double dominantFrac = flipped ? frac : 1.0 - frac;
                    // The medium band maps frac 0.7 to 0.50 and frac 1.0 to 0.70. It can never
                    // reach the default threshold of 0.85 by itself.
                    flipConfidence = 0.50 + 0.20 * ((dominantFrac - 0.7) / 0.3);
                }
            }
            flipConfidence = Math.Clamp(flipConfidence, 0.0, 0.96);
            // A flip is capped at 0.8 unless the bottom bands hold more than 10% more ink than the
            // top bands.
            if (flipped && flip.BottomInk <= flip.TopInk * 1.1 && flipConfidence > 0.8)
                flipConfidence = 0.8;

            // Vertical text that is not flipped needs 90° clockwise, and flipped vertical text
            // needs 270°. Horizontal text needs 180° when flipped and 0° otherwise.
            int detected = unknownAxis ? 0 : (vertical ? (flipped ? 270 : 90) : (flipped ? 180 : 0));
            double confidence = unknownAxis ? 0.0 : Math.Min(axisConfidence, flipConfidence);
            bool rotate = !unknownAxis && detected != 0 && confidence >= _minConfidenceToRotate;

            // Trục dọc đã chắc nhưng chiều 90/270 chưa đủ tin cậy ⇒ vẫn xoay theo hướng đoán,
            // đánh dấu cần kiểm tra lại.
            bool forcedVertical = false;
            // A vertical axis at full axis confidence is rotated even when the 90/270 choice is
            // weak. The confidence is then raised to at least 0.55.
            if (!rotate && vertical && axisConfidence >= 0.85)
            {
                rotate = true; forcedVertical = true;
                confidence = Math.Max(confidence, OracleRotationMinConfidence);
            }
            int correction = rotate ? detected : 0;

            // Có trọng tài OCR thì kết quả đủ tin cậy của trọng tài thay
            // dự đoán từ lược đồ chiếu; không đủ tin cậy thì bỏ lượt xoay cưỡng bức trục dọc.
            bool oracleVerified = false;
            string oracleEvidence = string.Empty;
            if (_oracle != null)
            {
                // The oracle receives the downscaled image from before the border crop, together
                // with the projection axis, or Unknown when the axis was undecided.
                var hint = TryOracle(small, unknownAxis ? PageAxisHint.Unknown :
                    (vertical ? PageAxisHint.Vertical : PageAxisHint.Horizontal));
                LastGeometryHint = hint;
                const double OracleRotationMinConfidence = 0.55; // softened: 0.70→0.55
                if (hint != null && hint.RotationConfidence >= OracleRotationMinConfidence)
                {
                    correction = hint.Rotation;
                    detected = hint.Rotation;
                    confidence = hint.RotationConfidence;
                    forcedVertical = false;
                    oracleVerified = true;
                    oracleEvidence = hint.Evidence;
                }
                else if (forcedVertical)
                {
                    // Xoay cưỡng bức trục dọc mà trọng tài không xác nhận ⇒ không xoay
                    correction = 0;
                    detected = 0;
                    confidence = 0.0;
                    forcedVertical = false;
                    oracleEvidence = "trọng tài không đọc được chữ ⇒ không xoay";
                }
            }

            if (correction != 0)
            {
                var rotateFlag = correction switch
                {
                    90 => RotateFlags.Rotate90Clockwise,
                    180 => RotateFlags.Rotate180,
                    270 => RotateFlags.Rotate90Counterclockwise,
                    _ => RotateFlags.Rotate180
                };
                var rotated2 = new Mat();
                // The full-resolution input is rotated, not the analysis copy.
                Cv2.Rotate(input, rotated2, rotateFlag);
                // The earlier clone is disposed so that only one full-size result is kept.
                result.Dispose();
                result = rotated2;
            }

            string diag = $" [H={hLines.Count} V={vLines.Count} " +
                          $"tỉ lệ lược đồ={vMax / Math.Max(vMin, 1e-9):F2} dòng={flip.LinesAnalyzed} " +
                          $"đáy={flip.BottomAlign:P0} đỉnh={flip.TopAlign:P0} " +
                          $"mạnh↓{flip.StrongDown}↑{flip.StrongUp} yếu↓{flip.WeakDown}↑{flip.WeakUp}]";
            if (oracleVerified)
                diag += $" [OCR: {oracleEvidence}]";

            string msg;
            if (forcedVertical)
                msg = $"Trang bị quay dọc — đã xoay {correction}° (chưa chắc chiều 90/270, cần kiểm tra lại)" + diag;
            else if (correction != 0)
                msg = $"Đã tự động xoay {correction}° (tin cậy {confidence:F2})" + diag;
            else if (detected != 0)
                msg = $"Nghi trang bị lộn ngược (cần xoay {detected}°) nhưng chưa đủ tin cậy " +
                      $"({confidence:F2} < {_minConfidenceToRotate:F2}) — giữ nguyên, cần review" + diag;
            else
                msg = $"Hướng tài liệu đã đúng 0° (tin cậy {confidence:F2})" + diag;

            LastResult = new ImageProcessingResult
            {
                Success = true,
                StepName = Name,
                RotationAngle = correction,
                DetectedRotation = detected,
                RotationConfidence = Math.Round(confidence, 3),
                Duration = sw.Elapsed,
                Message = msg
            };
        }
        catch (Exception ex)
        {
            // After an exception, result is still the unrotated clone of the input.
            LastResult = new ImageProcessingResult
            {
                Success = false,
                StepName = Name,
                Duration = sw.Elapsed,
                Message = ex.Message,
                RotationConfidence = 0.0,
                DetectedRotation = 0
            };
        }

        return result;
    }

    // ===== Oracle integration =====
    private readonly IPageGeometryOracle? _oracle;
    public PageGeometryHint? LastGeometryHint { get; private set; }

    /// <summary>
    /// Gọi oracle sau khi projection stage đã tính axis decision. Trả hint hoặc null
    /// nếu oracle lỗi (fallback safe).
    /// </summary>
    private PageGeometryHint? TryOracle(Mat small, PageAxisHint axis)
    {
        try
        {
            using var gray = new Mat();
            if (small.Channels() > 1) Cv2.CvtColor(small, gray, ColorConversionCodes.BGR2GRAY);
            else small.CopyTo(gray);

            // The oracle can request any of the four orientations as PNG bytes. Degrees are
            // normalized so that -90 maps to 270, and values that are not right angles fall back
            // to the unrotated image.
            byte[] Rotator(int degrees)
            {
                using var rotated = new Mat();
                switch ((degrees % 360 + 360) % 360)
                {
                    case 90:
                        Cv2.Rotate(gray, rotated, RotateFlags.Rotate90Clockwise);
                        break;
                    case 180:
                        Cv2.Rotate(gray, rotated, RotateFlags.Rotate180);
                        break;
                    case 270:
                        Cv2.Rotate(gray, rotated, RotateFlags.Rotate90Counterclockwise);
                        break;
                    default:
                        gray.CopyTo(rotated);
                        break;
                }
                // PNG compression level 1 favours encoding speed over size.
                Cv2.ImEncode(".png", rotated, out var pngBytes, new[] { new ImageEncodingParam(ImwriteFlags.PngCompression, 1) });
                return pngBytes;
            }

            return _oracle!.Analyze(Rotator, axis);
        }
        catch (Exception)
        {
            // Any oracle error gives null, which the caller treats as having no hint.
            return null;
        }
    }

    /// <summary>
    /// Skipping counts as success with a rotation of 0, not as an error.
    /// </summary>
    private Mat Skip(Mat result, Stopwatch sw, string message)
    {
        LastResult = new ImageProcessingResult
        {
            Success = true,
            StepName = Name,
            RotationAngle = 0,
            DetectedRotation = 0,
            RotationConfidence = 0.0,
            Duration = sw.Elapsed,
            Message = message
        };
        return result;
    }

    private static Mat ExcludeBorder(Mat src, double marginRatio)
    {
        int mx = Math.Max(1, (int)(src.Width * marginRatio));
        int my = Math.Max(1, (int)(src.Height * marginRatio));
        // When a 5% margin would leave less than 50 px on either side, the whole image is kept.
        if (src.Width - mx * 2 < 50 || src.Height - my * 2 < 50) return src.Clone();
        return new Mat(src, new Rect(mx, my, src.Width - mx * 2, src.Height - my * 2)).Clone();
    }

    /// <summary>
    /// (Phương sai chuẩn hóa của lược đồ theo hàng, của lược đồ theo cột).
    /// Chữ ngang ⇒ lược đồ theo hàng có đỉnh rõ ⇒ phần tử đầu lớn; chữ dọc ⇒ phần tử sau lớn.
    /// </summary>
    private static (double colVar, double rowVar) ProjectionVariances(Mat binary)
    {
        try
        {
            using var dim0 = new Mat();   // reduce along x ⇒ 1 ROW   : chiếu DỌC (tổng theo từng cột)
            using var dim1 = new Mat();   // reduce along y ⇒ 1 COL    : chiếu NGANG (tổng theo từng hàng)
            Cv2.Reduce(binary, dim0, ReduceDimension.Row, ReduceTypes.Sum, MatType.CV_32S);
            Cv2.Reduce(binary, dim1, ReduceDimension.Column, ReduceTypes.Sum, MatType.CV_32S);
            // The projections are chosen by shape, so a mix-up in the Reduce dimension cannot swap
            // them.
            var vertProj = dim0.Cols == 1 ? dim0 : dim1;
            var horProj  = ReferenceEquals(vertProj, dim0) ? dim1 : dim0;
            double colVar = NormalizedVariance(vertProj);   // var/mean² của lược đồ 1 cột (tổng theo từng hàng)
            double rowVar = NormalizedVariance(horProj);    // var/mean² của lược đồ 1 hàng (tổng theo từng cột)
            return (colVar, rowVar);
        }
        catch { return (0.0, 0.0); }
    }

    private static double NormalizedVariance(Mat projection)
    {
        Cv2.MeanStdDev(projection, out Scalar mean, out Scalar std);
        if (mean.Val0 <= 1e-6) return 0.0;
        // The squared coefficient of variation does not depend on the amount of ink. For example,
        // mean 10 and std 5 give 0.25.
        double cv = std.Val0 / mean.Val0;
        return cv * cv;
    }

    private List<Rect> FindLineBlobs(Mat binary, bool horizontal)
    {
        var blobs = new List<Rect>();
        try
        {
            // Sizes scale with the analysis DPI but have floors. At 85.5 dpi this gives a kernel
            // of 15, a minimum length of 30 and a thickness of 3 to 30.
            int lineLen = Math.Max(15, (int)Math.Round(25 * _analysisDpi / 300.0));
            int minLen  = Math.Max(30, (int)(50 * _analysisDpi / 300.0));
            int minThick = Math.Max(3, (int)(5 * _analysisDpi / 300.0));
            int maxThick = Math.Max(30, (int)(80 * _analysisDpi / 300.0));

            var k = horizontal ? new Size(lineLen, 2) : new Size(2, lineLen);
            using var kernel = Cv2.GetStructuringElement(MorphShapes.Rect, k);
            using var thick = new Mat();
            // A long thin kernel merges neighbouring characters into one blob per text line.
            Cv2.Dilate(binary, thick, kernel);     // bắt đứt nét KHÔNG erode (nét mảnh mờ vốn gầy)

            Cv2.FindContours(thick, out Point[][] contours, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);
            var bounds = new Rect(0, 0, binary.Cols, binary.Rows);
            double minInk = horizontal ? MinHorizontalLineFill : MinVerticalLineFill;

            foreach (var c in contours)
            {
                var r = Cv2.BoundingRect(c);
                int along = horizontal ? r.Width : r.Height;
                int across = horizontal ? r.Height : r.Width;
                if (along < minLen || across < minThick || across > maxThick) continue;

                var roiRect = r.Intersect(bounds);
                if (roiRect.Width <= 0 || roiRect.Height <= 0) continue;
                using var roi = new Mat(binary, roiRect);
                // Ink fill is measured on the binary image before dilation, inside the blob's box.
                double ink = (double)Cv2.CountNonZero(roi) / (roiRect.Width * roiRect.Height);
                if (ink < minInk) continue;            // vạch rỗng dày — không phải đường mực
                blobs.Add(r);
            }
        }
        catch { }
        return blobs;
    }

    private sealed class FlipAnalysis
    {
        public double BottomAlign;
        public double TopAlign;
        public int LinesAnalyzed;
        public int StrongDown;
        public int StrongUp;
        public int WeakDown;
        public int WeakUp;
        /// <summary>Tổng mực dải trên/dưới của các dòng — chỉ dùng để hạ tin cậy khi lật, không là ngưỡng cứng.</summary>
        public long TopInk;
        public long BottomInk;
    }

    /// <summary>Per-line component statistics for flip detection.</summary>
    private readonly record struct Comp(int Top, int Height, long Area);

    /// <summary>
    /// Bỏ phiếu chiều trên từng dòng: so độ tập trung mép dưới/mép trên của các thành phần liên thông
    /// (diện tích chặn ở 4× trung vị) và lượng mực ở dải trên/dưới của băng chữ.
    /// </summary>
    private static FlipAnalysis AnalyzeFlip(Mat binary, List<Rect> lines)
    {
        var result = new FlipAnalysis();
        // With fewer than six lines every count stays zero. The caller then requires at least 3
        // analysed votes, so it never flips.
        if (lines.Count < MinLinesForFlipVote) return result;

        // Tối đa MaxLinesAnalyzed dòng có diện tích lớn nhất, xét theo thứ tự từ trên xuống.
        var ordered = lines
            .Where(r => r.Width > 10 && r.Height > 3)
            .OrderByDescending(r => (long)r.Width * r.Height)
            .Take(MaxLinesAnalyzed)
            .OrderBy(r => r.Y)
            .ToList();
        if (ordered.Count < MinLinesForFlipVote) return result;

        double weightedBottom = 0.0, weightedTop = 0.0, totalWeight = 0.0;
        long topInkTotal = 0, bottomInkTotal = 0;
        int analyzedCount = 0;

        var bounds = new Rect(0, 0, binary.Cols, binary.Rows);
        foreach (var line in ordered)
        {
            var rect = line.Intersect(bounds);
            if (rect.Width < 10 || rect.Height < 5) continue;

            using var lineMat = new Mat(binary, rect);

            // Thành phần liên thông trong dòng (bỏ thành phần quá nhỏ)
            var comps = ComponentStats(lineMat, rect.Height);
            if (comps.Count < 4) continue;
            // A line is counted once it has four or more components, even if the band or area
            // checks below reject it. This count feeds the caller's 40% rule.
            analyzedCount++;
            int bandTop = comps.Min(c => c.Top);
            int bandBottom = comps.Max(c => c.Top + c.Height);
            int bandHeight = bandBottom - bandTop;
            if (bandHeight < 5) continue;
            // Chặn diện tích ở 4× trung vị để thành phần lớn (vạch kẻ, nhãn) không lấn át.
            double cap = MedianArea(comps) * 4.0;
            double lineArea = comps.Sum(c => (double)Math.Min(c.Area, cap));
            if (lineArea <= 0) continue;
            // For example, a band height of 25 gives a window of 3 rows, and a height of 10 still
            // gives 2.
            int nW = Math.Max(2, (int)Math.Round(bandHeight * 0.12));   // 12% chiều cao BĂNG-CHỮ thuần
            var hist = new double[bandHeight + 1];
            var histTop = new double[bandHeight + 1];
            foreach (var c in comps)
            {
                double a = Math.Min(c.Area, cap);
                int bot = Math.Clamp(c.Top + c.Height - bandTop, 0, bandHeight);
                int top = Math.Clamp(c.Top - bandTop, 0, bandHeight);
                hist[bot] += a;
                histTop[top] += a;
            }
            // This is the largest share of capped component area whose bottom edges fall within nW
            // consecutive rows.
            double frac = SlidingWindowMax(hist, nW) / lineArea;
            double fracTop = SlidingWindowMax(histTop, nW) / lineArea;
            weightedBottom += frac * lineArea;
            weightedTop += fracTop * lineArea;
            totalWeight += lineArea;

            // Mực ở dải 22% chiều cao băng chữ phía trên / phía dưới.
            int k = Math.Max(2, (int)Math.Round(bandHeight * 0.22));
            int topInk = 0;
            int bottomInk = 0;
            if (k * 2 < bandHeight)
            {
                using var topSlice = new Mat(lineMat, new Rect(0, bandTop, lineMat.Width, k));
                using var bottomSlice = new Mat(lineMat, new Rect(0, bandBottom - k, lineMat.Width, k));
                topInk = Cv2.CountNonZero(topSlice);
                bottomInk = Cv2.CountNonZero(bottomSlice);
            }
            topInkTotal += topInk;
            bottomInkTotal += bottomInk;
            double d = frac - fracTop;
            int strong;
            // A strong vote needs an edge-concentration gap of at least 0.15 and a winning share
            // of at least 0.72. A concentrated bottom edge votes for upright and a concentrated
            // top edge votes for flipped.
            if (d >= AlignmentMargin && frac >= 0.72) strong = -1;
            else if (-d >= AlignmentMargin && fracTop >= 0.72) strong = 1;
            else strong = 0;
            if (strong == 0) continue;

            // Phiếu mạnh khi mực dải trên/dưới cùng chiều với độ tập trung mép; còn lại là phiếu yếu.
            int weak;
            // A weak vote is cast when one band has more than 1.3× the ink of the other. Heavier
            // top ink points toward upright.
            if (topInk > bottomInk * 1.3) weak = -1;
            else if (bottomInk > topInk * 1.3) weak = 1;
            else weak = 0;

            // When the two signs agree the vote is strong. When the ink is neutral or disagrees, a
            // weak vote still goes in the edge direction.
            if (weak == strong) { if (strong > 0) result.StrongDown++; else result.StrongUp++; continue; }
            if (weak == 0)       { if (strong > 0) result.WeakDown++;  else result.WeakUp++; continue; }
            if (strong > 0) result.WeakDown++; else result.WeakUp++;    // strong ⊗ weak
        }

        result.LinesAnalyzed = analyzedCount;
        result.BottomAlign = totalWeight > 0 ? weightedBottom / totalWeight : 0.0;
        result.TopAlign = totalWeight > 0 ? weightedTop / totalWeight : 0.0;
        result.TopInk = topInkTotal;
        result.BottomInk = bottomInkTotal;
        return result;
    }

    /// <summary>
    /// Thành phần liên thông (8-liên thông) trong một dòng, bỏ thành phần có diện tích
    /// nhỏ hơn max(3, 0.15 × chiều cao dòng).
    /// </summary>
    private static List<Comp> ComponentStats(Mat lineMat, int lineHeight)
    {
        var comps = new List<Comp>();
        try
        {
            using var labels = new Mat();
            using var stats = new Mat();
            using var cents = new Mat();
            int n = Cv2.ConnectedComponentsWithStats(lineMat, labels, stats, cents, PixelConnectivity.Connectivity8);
            // The minimum area reuses 0.15 as a fraction of the line height. For example, a height
            // of 40 drops components smaller than 6 px.
            long minArea = Math.Max(3, (long)(lineHeight * AlignmentMargin));
            // Label 0 is the background.
            for (int i = 1; i < n; i++)
            {
                long area = stats.At<int>(i, (int)ConnectedComponentsTypes.Area);
                if (area < minArea) continue;
                int top = stats.At<int>(i, (int)ConnectedComponentsTypes.Top);
                int h = stats.At<int>(i, (int)ConnectedComponentsTypes.Height);
                comps.Add(new Comp(top, h, area));
            }
        }
        catch { }
        return comps;
    }

    private static double WeightedMedian(List<Comp> comps, Func<Comp, int> selector)
    {
        var ordered = comps.OrderBy(selector).ToList();
        double total = ordered.Sum(c => c.Area);
        double cum = 0;
        foreach (var c in ordered)
        {
            cum += c.Area;
            if (cum >= total / 2.0) return selector(c);
        }
        return ordered.Count > 0 ? selector(ordered[^1]) : 0;
    }

    private static double MedianArea(List<Comp> comps)
    {
        // An empty list gives 1, and the floor of 1 keeps the area cap positive. With an even
        // count this returns the upper median.
        if (comps.Count == 0) return 1;
        var sorted = comps.Select(c => c.Area).OrderBy(a => a).ToList();
        return Math.Max(1, sorted[sorted.Count / 2]);
    }

    /// <summary>
    /// Maximum sum over any window of size <paramref name="window"/> (mark-concentration at the peak row).
    /// </summary>
    private static double SlidingWindowMax(double[] hist, int window)
    {
        if (hist.Length == 0) return 0;
        // A window longer than the histogram sums the whole histogram.
        window = Math.Clamp(window, 1, hist.Length);
        double sum = 0;
        for (int i = 0; i < window; i++) sum += hist[i];
        double best = sum;
        for (int i = window; i < hist.Length; i++)
        {
            sum += hist[i] - hist[i - window];
            if (sum > best) best = sum;
        }
        return best;
    }

    /// <summary>Phát hiện cấu trúc bảng biểu (vạch kẻ ngang/dọc dài) — tránh xoay nhầm.</summary>
    private static bool HasSignificantTableStructure(Mat binary)
    {
        try
        {
            // Only straight runs at least a quarter of the page long, and at least 50 px, survive
            // the opening. It takes at least three horizontal runs and two vertical runs to count
            // as a table.
            int minHLineLen = Math.Max(50, binary.Width / 4);
            int minVLineLen = Math.Max(50, binary.Height / 4);
            using var hKernel = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(minHLineLen, 1));
            using var hMat = new Mat();
            Cv2.MorphologyEx(binary, hMat, MorphTypes.Open, hKernel);
            Cv2.FindContours(hMat, out var hCont, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);
            int hCount = hCont.Count(c => Cv2.BoundingRect(c).Width >= minHLineLen);
            using var vKernel = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(1, minVLineLen));
            using var vMat = new Mat();
            Cv2.MorphologyEx(binary, vMat, MorphTypes.Open, vKernel);
            Cv2.FindContours(vMat, out var vCont, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);
            int vCount = vCont.Count(c => Cv2.BoundingRect(c).Height >= minVLineLen);
            // Bảng thật: ít nhất 3 vạch ngang dài + ít nhất 2 vạch dọc dài
            return hCount >= 3 && vCount >= 2;
        }
        catch { return false; }
    }
}
