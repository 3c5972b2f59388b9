/*
 * Builds a one-channel mask from user brush strokes and rectangles, then rewrites only the masked
 * pixels of the input according to the mode. Process clamps every point and rectangle into the
 * image and paints filled circles, joining lines and filled rectangles. It returns an unchanged
 * copy when nothing is marked; otherwise it inpaints, fills with the average colour of a ring
 * around the selection, or fills with black or white. Every path, including an exception, records
 * its outcome in LastResult. FromParameters builds an instance from a dictionary whose values may
 * be typed lists, JSON arrays or other objects that serialize to the same shape.
 */
using OpenCvSharp;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.Json;
using RenreLin.Domain.Entities;

namespace RenreLin.Imaging.Processors
{
    /// <summary>
    /// Bộ xử lý dựa trên công cụ xóa thủ công (Manual Eraser).
    /// Dựa trên các nét vẽ driving (cục tẩy) và các vùng chữ nhật (Rectangle eraser) được ghi nhận trên mask từ UI.
    /// </summary>
    public class EraseProcessor : IImageProcessingStep
    {
        public string Name => "Erase Region"; // "Xóa vùng chọn"

        /// <summary>
        /// Replaced on each Process call; before the first call it holds a default result.
        /// </summary>
        public ImageProcessingResult LastResult { get; private set; } = new();

        /// <summary>
        /// These expose the list objects given to the constructor, which are kept rather than
        /// copied, so later changes by the caller are seen by Process.
        /// </summary>
        public IReadOnlyList<EraseStroke> Strokes => _strokes;
        public IReadOnlyList<EraseRect> Rectangles => _rects;
        public string Mode => _mode;

        private readonly List<EraseStroke> _strokes;
        private readonly List<EraseRect> _rects;
        /// <summary>
        /// Compared case-insensitively in Process; an unrecognised value falls through to the white
        /// fill.
        /// </summary>
        private readonly string _mode; // "White", "Black", "Inpaint", "ContentAware", "AutoBackground"

        public EraseProcessor(List<EraseStroke> strokes, List<EraseRect> rects, string mode = "White")
        {
            _strokes = strokes ?? new List<EraseStroke>();
            _rects = rects ?? new List<EraseRect>();
            // Null lists become empty and a null or blank mode becomes "White", so Process never
            // iterates over null.
            _mode = string.IsNullOrWhiteSpace(mode) ? "White" : mode;
        }

        public Mat Process(Mat input)
        {
            var sw = Stopwatch.StartNew();
            Mat result = new Mat();
            try
            {
                if (input.Empty())
                {
                    LastResult = new ImageProcessingResult
                    {
                        Success = false,
                        StepName = Name,
                        Duration = sw.Elapsed,
                        Message = "Ảnh đầu vào trống."
                    };
                    // The returned Mat is never the input object itself, on this or any other
                    // path.
                    return input.Clone();
                }

                // Tạo Mask trống kích thước tương ứng
                using var mask = new Mat(input.Size(), MatType.CV_8UC1, Scalar.All(0));

                // 1. Vẽ các nét cọ (Driven strokes) lên Mask
                foreach (var stroke in _strokes)
                {
                    if (stroke.Points == null || stroke.Points.Count == 0) continue;

                    // For example, Size 7 gives thickness 7 and radius 3, while Size 0 or a
                    // negative size gives 1 and 1.
                    int thickness = Math.Max(1, stroke.Size);
                    int radius = Math.Max(1, thickness / 2);

                    for (int i = 0; i < stroke.Points.Count; i++)
                    {
                        // Points are rounded and then pinned to the nearest edge pixel. For
                        // example, X = -4.6 rounds to -5 and becomes 0, and X = Width + 10 becomes
                        // Width - 1, so off-canvas points still mark the border.
                        int px = Math.Clamp((int)Math.Round(stroke.Points[i].X), 0, input.Width - 1);
                        int py = Math.Clamp((int)Math.Round(stroke.Points[i].Y), 0, input.Height - 1);
                        var pt = new Point(px, py);

                        // The circle at every point marks strokes that have a single point and
                        // rounds the joints between segments.
                        Cv2.Circle(mask, pt, radius, Scalar.White, -1, LineTypes.AntiAlias);

                        if (i > 0)
                        {
                            int prevX = Math.Clamp((int)Math.Round(stroke.Points[i - 1].X), 0, input.Width - 1);
                            int prevY = Math.Clamp((int)Math.Round(stroke.Points[i - 1].Y), 0, input.Height - 1);
                            var prevPt = new Point(prevX, prevY);

                            // Nối các điểm bằng đường thẳng
                            Cv2.Line(mask, prevPt, pt, Scalar.White, thickness, LineTypes.AntiAlias);
                        }
                    }
                }

                // 2. Vẽ các hình chữ nhật (Rectangle ROI) lên Mask
                foreach (var rect in _rects)
                {
                    // A rectangle's origin is clamped into the image, and its size is kept between
                    // 1 and the distance to the edge. For example, on a 100-wide image, X = 90 and
                    // Width = 50 give rx 90 and rw 10. A zero or negative size still marks one
                    // pixel.
                    int rx = Math.Clamp(rect.X, 0, input.Width - 1);
                    int ry = Math.Clamp(rect.Y, 0, input.Height - 1);
                    int rw = Math.Clamp(rect.Width, 1, input.Width - rx);
                    int rh = Math.Clamp(rect.Height, 1, input.Height - ry);

                    var cvRect = new Rect(rx, ry, rw, rh);
                    Cv2.Rectangle(mask, cvRect, Scalar.White, -1);
                }

                // Kiểm tra xem có gì được chọn không
                if (Cv2.CountNonZero(mask) == 0)
                {
                    // An empty selection counts as success and returns an unchanged copy.
                    result = input.Clone();
                    LastResult = new ImageProcessingResult
                    {
                        Success = true,
                        StepName = Name,
                        Duration = sw.Elapsed,
                        Message = "Không có vùng nào cần xóa."
                    };
                    return result;
                }

                // 3. Thực hiện Inpainting dựa theo Mode khử
                switch (_mode.ToLowerInvariant())
                {
                    // Both modes use the same Telea inpainting with radius 3.
                    case "inpaint":
                    case "contentaware":
                        // Four-channel input is reduced to BGR for inpainting and converted back,
                        // so its original alpha is replaced by fully opaque.
                        if (input.Channels() == 4)
                        {
                            using var bgr = new Mat();
                            Cv2.CvtColor(input, bgr, ColorConversionCodes.BGRA2BGR);
                            using var inpaintedBgr = new Mat();
                            Cv2.Inpaint(bgr, mask, inpaintedBgr, 3, InpaintTypes.Telea);
                            Cv2.CvtColor(inpaintedBgr, result, ColorConversionCodes.BGR2BGRA);
                        }
                        else
                        {
                            // Other channel counts are passed to Inpaint unchanged.
                            Cv2.Inpaint(input, mask, result, 3, InpaintTypes.Telea);
                        }
                        break;

                    case "autobackground":
                        // Dilate mask để lấy mẫu màu từ khu vực xung quanh, tránh lẫn lỗi nét đen vào màu tô
                        using (var sampleMask = new Mat())
                        using (var kernel = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(15, 15)))
                        {
                            // The 15x15 kernel grows the mask by 7 pixels on each side.
                            // Subtracting the original mask then leaves a ring up to 7 pixels wide
                            // around the selection.
                            Cv2.Dilate(mask, sampleMask, kernel, iterations: 1);

                            // Bỏ mẫu từ trong mask gốc để chỉ lấy màu xung quanh
                            using (var finalSample = new Mat())
                            {
                                Cv2.Subtract(sampleMask, mask, finalSample);

                                Scalar fillColor;
                                if (Cv2.CountNonZero(finalSample) > 0)
                                {
                                    // Each channel is averaged over the ring only, and the whole
                                    // selection receives this one flat colour.
                                    fillColor = Cv2.Mean(input, finalSample);
                                }
                                else
                                {
                                    // Nếu mask bao phủ toàn bộ ảnh, mặc định trả về nền trắng
                                    fillColor = input.Channels() == 1 ? new Scalar(255) : new Scalar(255, 255, 255, 255);
                                }

                                result = input.Clone();
                                // SetTo treats every nonzero mask value as selected, so
                                // anti-aliased stroke edges are filled fully as well.
                                result.SetTo(fillColor, mask);
                            }
                        }
                        break;

                    case "white":
                    default:
                        // Default: White Fill (hoặc fallback nếu mode không xác định)
                        if (_mode.Equals("Black", StringComparison.OrdinalIgnoreCase))
                        {
                            result = input.Clone();
                            // On a single-channel image only the first component applies, giving
                            // 0.
                            result.SetTo(new Scalar(0, 0, 0, 255), mask);
                        }
                        else
                        {
                            result = input.Clone();
                            // Single-channel images get 255. Other images get white with alpha
                            // 255, and a three-channel image ignores the fourth component.
                            if (input.Channels() == 1)
                            {
                                result.SetTo(new Scalar(255), mask);
                            }
                            else
                            {
                                result.SetTo(new Scalar(255, 255, 255, 255), mask);
                            }
                        }
                        break;
                }

                // These counts include strokes that were skipped for having no points.
                LastResult = new ImageProcessingResult
                {
                    Success = true,
                    StepName = Name,
                    Duration = sw.Elapsed,
                    Message = $"Đã xóa thành công ({_strokes.Count} nét vẽ, {_rects.Count} vùng chữ nhật, chế độ {_mode})."
                };
            }
            catch (Exception ex)
            {
                // Any exception yields an unchanged copy and Success = false.
                result = input.Clone();
                LastResult = new ImageProcessingResult
                {
                    Success = false,
                    StepName = Name,
                    Duration = sw.Elapsed,
                    Message = $"Lỗi khi xóa vùng chọn: {ex.Message}"
                };
            }
            return result;
        }

        /// <summary>
        /// Hàm tạo công cụ xóa thủ công từ tham số Dictionary
        /// </summary>
        public static EraseProcessor FromParameters(Dictionary<string, object> parameters)
        {
            string mode = "White";
            if (parameters.TryGetValue("Mode", out var mObj) && mObj != null)
            {
                // Any non-null object is accepted and turned into text by ToString.
                mode = mObj.ToString() ?? "White";
            }

            var strokes = new List<EraseStroke>();
            if (parameters.TryGetValue("Strokes", out var sObj) && sObj != null)
            {
                // If deserialization fails, strokes silently stays empty.
                try
                {
                    if (sObj is List<EraseStroke> s)
                    {
                        // A typed list is used as is and remains shared with the caller.
                        strokes = s;
                    }
                    else if (sObj is JsonElement el && el.ValueKind == JsonValueKind.Array)
                    {
                        // A JsonElement that is not an array falls to the next branch.
                        // Deserializing it there fails, and the empty default is kept.
                        strokes = JsonSerializer.Deserialize<List<EraseStroke>>(el.GetRawText()) ?? new List<EraseStroke>();
                    }
                    else
                    {
                        // Round-tripping through JSON converts other shapes, such as lists of
                        // dictionaries, when their property names match EraseStroke.
                        var json = JsonSerializer.Serialize(sObj);
                        strokes = JsonSerializer.Deserialize<List<EraseStroke>>(json) ?? new List<EraseStroke>();
                    }
                }
                catch (Exception) { /* Ignore and keep default */ }
            }

            var rects = new List<EraseRect>();
            // Rectangles are accepted in the same three shapes as strokes and fall back to an
            // empty list in the same way.
            if (parameters.TryGetValue("Rectangles", out var rObj) && rObj != null)
            {
                try
                {
                    if (rObj is List<EraseRect> r)
                    {
                        rects = r;
                    }
                    else if (rObj is JsonElement el && el.ValueKind == JsonValueKind.Array)
                    {
                        rects = JsonSerializer.Deserialize<List<EraseRect>>(el.GetRawText()) ?? new List<EraseRect>();
                    }
                    else
                    {
                        var json = JsonSerializer.Serialize(rObj);
                        rects = JsonSerializer.Deserialize<List<EraseRect>>(json) ?? new List<EraseRect>();
                    }
                }
                catch (Exception) { /* Ignore and keep default */ }
            }

            // The constructor then applies its own defaults to a null or blank mode.
            return new EraseProcessor(strokes, rects, mode);
        }
    }
}
