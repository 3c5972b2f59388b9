/*
 * Defines the data passed around an image-cleanup pipeline, plus a small optical mark reader.
 * PipelineOperation describes a requested step by type and loosely typed parameters.
 * ImageProcessingResult records one step's outcome and measurements, and PipelineResult gathers a
 * page's step results with page-level quality figures. OmrReader binarizes an image and measures
 * the ink fraction inside caller-supplied zones to decide which options are marked, while
 * AutoDetectBoxes proposes near-square rectangles that can serve as such zones. OmrGroupResult
 * then picks the chosen values from a group's marks.
 */
using OpenCvSharp;

namespace RenreLin.Imaging
{
    public class PipelineOperation
    {
        public string Type { get; set; } = string.Empty;
        /// <summary>
        /// Parameter values are untyped objects, so each consumer must cast them to the type it
        /// expects.
        /// </summary>
        public Dictionary<string, object> Parameters { get; set; } = new Dictionary<string, object>();
    }

    public class ImageProcessingResult
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
        public string StepName { get; set; } = string.Empty;
        public System.TimeSpan Duration { get; set; }
        public string? OutputPath { get; set; }

        // Instrumentation for auto-cleanup decisions
        public double? RotationAngle { get; set; }
        public double? DeskewAngle { get; set; }
        public double? BlankScore { get; set; }
        public double? BlurScore { get; set; }
        public bool? IsBlankPage { get; set; }
        public bool? IsBlankForDelete { get; set; }
        public double? RotationConfidence { get; set; }
        public int? DetectedRotation { get; set; }
        public int? RemovedSpeckles { get; set; }
        public int? RemovedHoles { get; set; }
    }

    public class PipelineResult
    {
        public string OriginalPath { get; set; } = string.Empty;
        public string ProcessedPath { get; set; } = string.Empty;
        public string? ThumbnailPath { get; set; }
        public bool Success { get; set; }
        public System.TimeSpan TotalDuration { get; set; }
        /// <summary>
        /// ImagingDiagnostics.RecordPipeline walks this list to accumulate per-step timings,
        /// skipping null entries.
        /// </summary>
        public List<ImageProcessingResult> StepResults { get; set; } = new List<ImageProcessingResult>();

        // Auto-cleanup/quality decision fields
        public double? BlankScore { get; set; }
        public bool IsBlankPage { get; set; }
        public bool IsBlankForDelete { get; set; }
        public double? BlurScore { get; set; }
        public double? DeskewAngle { get; set; }
        public double? ResidualSkewAngle { get; set; }
        public double? RotationAngle { get; set; }
        public double? RotationConfidence { get; set; }
        public int? DetectedRotation { get; set; }
        public int RemovedSpeckles { get; set; }
        public int RemovedHoles { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
    }

    // --- OMR (Optical Mark Recognition) Models ---
    public class OmrOptionZone
    {
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public string Id { get; set; } = string.Empty; // Ví dụ: "Q1_A", "Q1_B"
        public string Value { get; set; } = string.Empty; // Đáp án: "A", "B", "C", "D"
        public OmrShapeType Shape { get; set; } = OmrShapeType.Auto; // Phát hiện hình dạng thông minh
    }

    public class OmrMarkResult
    {
        public string OptionId { get; set; } = string.Empty;
        public string Value { get; set; } = string.Empty;
        public bool IsMarked { get; set; }
        public double FillRatio { get; set; } // Tỷ lệ pixel đen (0.0 - 100.0)
        public double Confidence { get; set; } // Độ tin cậy (0.0 - 100.0)
        public Rect BoundingBox { get; set; }
    }

    public class OmrGroupResult
    {
        public string FieldName { get; set; } = string.Empty;
        /// <summary>
        /// SelectedValues returns every marked value. SelectedValue returns only the marked value
        /// with the highest fill ratio, or null when nothing is marked; on a tie, the earlier mark
        /// in the list wins.
        /// </summary>
        public List<OmrMarkResult> Marks { get; set; } = new List<OmrMarkResult>();

        // Trả về danh sách giá trị đáp án được đánh dấu trong nhóm
        public List<string> SelectedValues => Marks.Where(m => m.IsMarked).Select(m => m.Value).ToList();

        // Trả về đáp án được đánh dấu có tỷ lệ đen cao nhất
        public string? SelectedValue => Marks.Where(m => m.IsMarked).OrderByDescending(m => m.FillRatio).FirstOrDefault()?.Value;
    }

    public class OmrReader
    {
        private readonly double _markThreshold;

        public OmrReader(double markThreshold = 35.0)
        {
            // The threshold is a fill percentage clamped to 10–90, so 5 becomes 10 and 95 becomes
            // 90.
            _markThreshold = System.Math.Clamp(markThreshold, 10.0, 90.0);
        }

        /// <summary>
        /// Đánh dấu tự động chí chính xác các ô đã đánh dấu (dựa trên mật độ điểm ảnh đen) trong các tọa độ ô cho trước
        /// </summary>
        public List<OmrMarkResult> RecognizeZones(Mat inputImage, IEnumerable<OmrOptionZone> zones)
        {
            var results = new List<OmrMarkResult>();
            if (inputImage.Empty()) return results;

            using var grayImg = new Mat();
            if (inputImage.Channels() > 1)
                Cv2.CvtColor(inputImage, grayImg, ColorConversionCodes.BGR2GRAY);
            else
                inputImage.CopyTo(grayImg);

            using var thresholdImg = new Mat();
            // Otsu picks the global threshold itself, so the 0 argument is ignored. The inverted
            // binary output turns dark ink into 255, so CountNonZero below counts ink pixels.
            Cv2.Threshold(grayImg, thresholdImg, 0, 255, ThresholdTypes.Otsu | ThresholdTypes.BinaryInv);

            foreach (var zone in zones)
            {
                // Zones are clamped into the image: a zone starting at X=500 on a 400-pixel-wide
                // image moves to x=399 with width 1, and the padding check then skips it.
                int x = System.Math.Clamp(zone.X, 0, inputImage.Width - 1);
                int y = System.Math.Clamp(zone.Y, 0, inputImage.Height - 1);
                int width = System.Math.Clamp(zone.Width, 1, inputImage.Width - x);
                int height = System.Math.Clamp(zone.Height, 1, inputImage.Height - y);

                var rect = new Rect(x, y, width, height);
                using var roiImg = new Mat(thresholdImg, rect);

                // Nhấn thêm tỷ lệ đệm viền trong 12.5% để lọc bỏ nhiễu viền nét vẽ cố định của ô đáp án
                int padding = System.Math.Max(1, System.Math.Min(width, height) / 8);
                // Zones too small to keep any interior after padding, such as 2x2, produce no
                // result, so the returned list can be shorter than the zones given.
                if (width <= padding * 2 || height <= padding * 2)
                    continue;

                var innerRect = new Rect(padding, padding, width - padding * 2, height - padding * 2);
                using var innerRoi = new Mat(roiImg, innerRect);

                int totalPixels = innerRoi.Rows * innerRoi.Cols;
                int blackPixels = Cv2.CountNonZero(innerRoi);
                double fillRatio = totalPixels > 0 ? (double)blackPixels / totalPixels * 100.0 : 0.0;

                bool isMarked = fillRatio >= _markThreshold;
                // Confidence grows with distance from the threshold. At threshold 35, a fill of 35
                // gives 50, a fill of 20 gives 80, and a fill of 60 or more is capped at 100.
                double confidence = System.Math.Min(100.0, System.Math.Abs(fillRatio - _markThreshold) * 2.0 + 50.0);

                results.Add(new OmrMarkResult
                {
                    OptionId = zone.Id,
                    Value = zone.Value,
                    IsMarked = isMarked,
                    FillRatio = fillRatio,
                    Confidence = confidence,
                    BoundingBox = rect
                });
            }

            return results;
        }

        /// <summary>
        /// Tự động phát hiện vị trí chính xác của các ô đáp án/mã số dựa trên nhận diện đường bao sắc nét và xấp xỉ vuông vức.
        /// </summary>
        public List<Rect> AutoDetectBoxes(Mat inputImage, int minSize = 12, int maxSize = 40)
        {
            var detectedRects = new List<Rect>();
            if (inputImage.Empty()) return detectedRects;

            using var grayImg = new Mat();
            if (inputImage.Channels() > 1)
                Cv2.CvtColor(inputImage, grayImg, ColorConversionCodes.BGR2GRAY);
            else
                inputImage.CopyTo(grayImg);

            using var thresholdImg = new Mat();
            // Mean-C adaptive thresholding over 15x15 neighbourhoods sets a pixel to 255 when it
            // is at least 4 below its local mean, so each pixel is judged against its surroundings
            // rather than one global level.
            Cv2.AdaptiveThreshold(grayImg, thresholdImg, 255, AdaptiveThresholdTypes.MeanC, ThresholdTypes.BinaryInv, 15, 4);

            // CComp retrieval yields a two-level hierarchy of outer boundaries and the holes
            // inside them.
            Cv2.FindContours(thresholdImg, out Point[][] contours, out HierarchyIndex[] hierarchy, RetrievalModes.CComp, ContourApproximationModes.ApproxSimple);

            for (int i = 0; i < contours.Length; i++)
            {
                // Only outer boundaries are kept, so a drawn box counts once rather than a second
                // time through the hole its outline encloses.
                if (hierarchy[i].Parent != -1) continue;
                var contour = contours[i];
                var rect = Cv2.BoundingRect(contour);
                if (rect.Width >= minSize && rect.Width <= maxSize &&
                    rect.Height >= minSize && rect.Height <= maxSize)
                {
                    double ratio = (double)rect.Width / rect.Height;
                    // The size limits apply inclusively to both width and height, and the aspect
                    // ratio must be within 0.8–1.2: a 20x24 rect (0.83) passes, while a 15x20 rect
                    // (0.75) is rejected.
                    if (ratio >= 0.8 && ratio <= 1.2)
                    {
                        detectedRects.Add(rect);
                    }
                }
            }

            return detectedRects;
        }
    }
}
