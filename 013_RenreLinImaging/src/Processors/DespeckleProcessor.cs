/*
 * Finds small isolated dark or coloured dots on a scanned page and passes them, together with the
 * output copy and the grayscale image, to FillInpaintHelper.Fill. Process builds a binary ink
 * mask, at half size for large colour images, and labels its connected components. It picks each
 * small component unless it is sparse like a broken stroke, lies in a band around detected text
 * lines, falls inside a caller-set protected zone, or has other ink within a radius measured in
 * millimetres. Size limits come from the DPI. Zones set through SetProtectedZones stay in effect
 * for every later Process call.
 */
using System.Diagnostics;
using OpenCvSharp;

namespace RenreLin.Imaging.Processors;

public class DespeckleProcessor : IImageProcessingStep
{
	/// <summary>
	/// This limit is in full-resolution pixels; Process scales it by workScale squared before use.
	/// </summary>
	private readonly int _maxSpeckleArea;

	private readonly int _maxDimension;

	private readonly int _dpi;

	/// <summary>
	/// Colour images whose longer side is at least this many pixels are analysed at half
	/// resolution.
	/// </summary>
	private const int AnalyzeMaxSide = 1600;

	/// <summary>
	/// This margin is in millimetres; at 300 DPI it is about 26 pixels.
	/// </summary>
	private const double IsolationRadiusMm = 2.2;

	/// <summary>
	/// Text lines are detected at this fraction of size whenever the mask's longer side is 800
	/// pixels or more.
	/// </summary>
	private const double TextMaskScale = 0.5;

	/// <summary>
	/// HSV saturation and value minimums (0..255) above which a pixel counts as coloured ink. They
	/// let coloured marks too light for the Otsu dark threshold still enter the mask.
	/// </summary>
	private const int ColorSatThreshold = 70;

	private const int ColorValueThreshold = 55;

	/// <summary>
	/// Passing exactly this value behaves like passing 0: the DPI-derived default is used instead.
	/// </summary>
	public const int LegacyDefaultArea = 25;

	public const int LegacyDefaultDimension = 7;

	/// <summary>
	/// Rectangles are in full-resolution input coordinates; null means no zones.
	/// </summary>
	private IReadOnlyList<Rect>? _protectedZones;

	public ImageProcessingResult LastResult { get; private set; } = new ImageProcessingResult();

	public DespeckleProcessor(int maxSpeckleArea = 0, int maxDimension = 0, int dpi = 300)
	{
		// DPI is clamped to 75..1200, and scale is pixels per millimetre.
		_dpi = Math.Clamp(dpi, 75, 1200);
		double scale = _dpi / 25.4;
		// At 300 DPI the scale is about 11.81, so the default area is round(1.2 × 139.5) = 167 px
		// and the default dimension is round(23.6) = 24 px. Explicit values are floored at 2.
		_maxSpeckleArea = ((maxSpeckleArea <= 0 || maxSpeckleArea == LegacyDefaultArea) ? Math.Max(4, (int)Math.Round(1.2 * scale * scale)) : Math.Max(2, maxSpeckleArea));
		_maxDimension = ((maxDimension <= 0 || maxDimension == LegacyDefaultDimension) ? Math.Max(4, (int)Math.Round(2.0 * scale)) : Math.Max(2, maxDimension));
	}

	private bool IsInUserProtectedZone(double xWork, double yWork, double workScale)
	{
		if (_protectedZones == null)
		{
			return false;
		}
		// Scale is floored at 0.05. Zone corners are mapped into working-image coordinates, and
		// points on the edges count as inside.
		double scale = Math.Max(0.05, workScale);
		foreach (Rect zone in _protectedZones)
		{
			double x0 = zone.X * scale;
			double y0 = zone.Y * scale;
			double x2 = ((double)zone.X + zone.Width) * scale;
			double y2 = ((double)zone.Y + zone.Height) * scale;
			if (xWork >= x0 && xWork <= x2 && yWork >= y0 && yWork <= y2)
			{
				return true;
			}
		}
		return false;
	}

	public void SetProtectedZones(IReadOnlyList<Rect>? zones)
	{
		// An empty list becomes null, so IsInUserProtectedZone can return false at once.
		_protectedZones = ((zones == null || zones.Count == 0) ? null : zones);
	}

	public string Name => "Despeckle";

	public Mat Process(Mat input)
	{
		Stopwatch sw = Stopwatch.StartNew();
		// Output starts as a clone, so every return path hands back a new Mat.
		Mat output = input.Clone();
		try
		{
			using Mat gray = new Mat();
			if (input.Channels() > 1)
			{
				Cv2.CvtColor(input, gray, ColorConversionCodes.BGR2GRAY);
			}
			else
			{
				input.CopyTo(gray);
			}
			// Only multi-channel images with a longer side of at least 1600 px are halved;
			// grayscale input is always analysed at full size.
			double workScale = ((input.Channels() > 1 && Math.Max(input.Width, input.Height) >= AnalyzeMaxSide) ? 0.5 : 1.0);
			using Mat binary = BuildInkMask(input, gray, workScale);
			// An empty mask means BuildInkMask failed. The step still reports success, with
			// nothing removed, and returns the unchanged copy.
			if (binary.Empty())
			{
				LastResult = new ImageProcessingResult
				{
					Success = true,
					StepName = Name,
					Duration = sw.Elapsed,
					RemovedSpeckles = 0,
					Message = "Không dựng được mặt nạ mực để khử đốm (bỏ qua để bảo toàn ảnh)."
				};
				return output;
			}
			double effectiveDpi = _dpi * workScale;
			double pixelsPerMm = effectiveDpi / 25.4;
			using Mat textMask = BuildTextProtectionMask(binary, effectiveDpi);
			// This ratio maps component centres from the working mask into text-mask coordinates.
			double textScaleX = ((textMask.Width > 0) ? ((double)binary.Width / textMask.Width) : 1.0);
			using Mat integral = new Mat();
			// The integral of the 0/255 mask lets IsIsolated total the ink in any rectangle with
			// four lookups.
			Cv2.Integral(binary, integral, MatType.CV_32S);
			using Mat labels = new Mat();
			using Mat stats = new Mat();
			using Mat centroids = new Mat();
			int labelCount = Cv2.ConnectedComponentsWithStats(binary, labels, stats, centroids);
			// Limits shrink with the working scale: at 0.5, an area of 167 becomes 42 and a
			// dimension of 24 becomes 12.
			long maxArea = Math.Max(2L, (long)Math.Round(_maxSpeckleArea * workScale * workScale));
			int maxDim = Math.Max(2, (int)Math.Round(_maxDimension * workScale));
			// The radius is at least 6 px. At 300 DPI on the half-size mask (150 DPI effective),
			// it is round(2.2 × 5.91) = 13.
			int isolationRadius = Math.Max(6, (int)Math.Round(IsolationRadiusMm * pixelsPerMm));
			using Mat prunedMask = new Mat(binary.Size(), MatType.CV_8UC1, Scalar.All(0.0));
			int removed = 0;
			int protectedNearText = 0;
			int protectedNearContent = 0;
			int protectedBroken = 0;
			int protectedByUserZone = 0;
			// Label 0 is the background. The stats columns are left, top, width, height and area.
			for (int i = 1; i < labelCount; i++)
			{
				int left = stats.At<int>(i, 0);
				int top = stats.At<int>(i, 1);
				int width = stats.At<int>(i, 2);
				int height = stats.At<int>(i, 3);
				int area = stats.At<int>(i, 4);
				if (area > maxArea || width > maxDim || height > maxDim)
				{
					continue;
				}
				// Components that fill little of their box are kept as stroke fragments; for
				// example, 10 pixels in a 5x6 box give 0.33, below 0.35.
				double fillRatio = area / ((double)Math.Max(width, 1) * Math.Max(height, 1));
				if (fillRatio < 0.35)
				{
					protectedBroken++;
					continue;
				}
				double cxWork = left + width / 2.0;
				double cyWork = top + height / 2.0;
				// Integer halving rounds the centre down before mapping it into text-mask
				// coordinates.
				int textX = (int)Math.Round((left + width / 2) / textScaleX);
				int textY = (int)Math.Round((top + height / 2) / textScaleX);
				// The bounds check lets an out-of-range centre skip text protection instead of
				// throwing.
				if (textX >= 0 && textX < textMask.Width && textY >= 0 && textY < textMask.Height && textMask.At<byte>(textY, textX) > 0)
				{
					protectedNearText++;
					continue;
				}
				if (IsInUserProtectedZone(cxWork, cyWork, workScale))
				{
					protectedByUserZone++;
					continue;
				}
				// Checks run in order (size, fill, text band, user zone, isolation), and the first
				// one that matches decides, so each protected component adds to exactly one
				// counter.
				if (!IsIsolated(integral, binary, left, top, width, height, area, isolationRadius))
				{
					protectedNearContent++;
				}
				else
				{
					PaintLabelIntoMask(labels, i, left, top, width, height, prunedMask);
					removed++;
				}
			}
			if (removed > 0)
			{
				using Mat componentMask = new Mat(input.Size(), MatType.CV_8UC1, Scalar.All(0.0));
				// The half-size mask is enlarged with nearest-neighbour and dilated 3x3, so the
				// full-size mask also covers edge pixels lost when the image was downsampled.
				if (workScale < 1.0)
				{
					Cv2.Resize(prunedMask, componentMask, input.Size(), 0.0, 0.0, InterpolationFlags.Nearest);
					using Mat dilateElement = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(3, 3));
					Cv2.Dilate(componentMask, componentMask, dilateElement);
				}
				else
				{
					prunedMask.CopyTo(componentMask);
				}
				FillInpaintHelper.Fill(output, componentMask, gray);
				LastResult = new ImageProcessingResult
				{
					Success = true,
					StepName = Name,
					Duration = sw.Elapsed,
					RemovedSpeckles = removed,
					Message = $"Đã khử {removed} đốm bẩn (bảo vệ {protectedNearText} đốm gần dòng chữ, {protectedNearContent} đốm gần nội dung khác, {protectedBroken} mảnh nét chữ)."
				};
			}
			else
			{
				// This total leaves out protectedByUserZone.
				int allProtected = protectedNearText + protectedNearContent + protectedBroken;
				LastResult = new ImageProcessingResult
				{
					Success = true,
					StepName = Name,
					Duration = sw.Elapsed,
					RemovedSpeckles = 0,
					Message = $"Không phát hiện đốm bẩn cần xóa (bảo vệ {allProtected} đối tượng gần nội dung)."
				};
			}
		}
		catch (Exception ex)
		{
			// Partial work is discarded and a fresh clone of the input is returned.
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

	/// <summary>
	/// Ink is Otsu-dark pixels (inverted, so ink is 255) OR pixels that are both saturated and
	/// bright enough. At reduced scale each mask is area-averaged and any nonzero result is set to
	/// 255, so a dot covering part of a small pixel survives. The method returns an empty Mat on
	/// failure, which Process treats as "skip".
	/// </summary>
	private static Mat BuildInkMask(Mat input, Mat gray, double workScale)
	{
		Mat globalBin = new Mat();
		try
		{
			using Mat dark = new Mat();
			Cv2.Threshold(gray, dark, 0.0, 255.0, ThresholdTypes.Otsu | ThresholdTypes.BinaryInv);
			Mat? colored = null;
			try
			{
				if (input.Channels() >= 3)
				{
					using Mat hsv = new Mat();
					Cv2.CvtColor(input, hsv, ColorConversionCodes.BGR2HSV);
					using Mat chS = new Mat();
					using Mat chV = new Mat();
					Cv2.ExtractChannel(hsv, chS, 1);
					Cv2.ExtractChannel(hsv, chV, 2);
					using Mat satMask = new Mat();
					using Mat valMask = new Mat();
					Cv2.Threshold(chS, satMask, ColorSatThreshold, 255.0, ThresholdTypes.Binary);
					Cv2.Threshold(chV, valMask, ColorValueThreshold, 255.0, ThresholdTypes.Binary);
					colored = new Mat();
					Cv2.BitwiseAnd(satMask, valMask, colored);
				}
				if (workScale < 1.0)
				{
					// The working size never drops below 8x8.
					Size ws = new Size(Math.Max(8, (int)(dark.Width * workScale)), Math.Max(8, (int)(dark.Height * workScale)));
					using Mat darkSmall = new Mat();
					Cv2.Resize(dark, darkSmall, ws, 0.0, 0.0, InterpolationFlags.Area);
					Cv2.Threshold(darkSmall, darkSmall, 0.0, 255.0, ThresholdTypes.Binary);
					darkSmall.CopyTo(globalBin);
					if (colored != null)
					{
						using Mat colSmall = new Mat();
						Cv2.Resize(colored, colSmall, ws, 0.0, 0.0, InterpolationFlags.Area);
						Cv2.Threshold(colSmall, colSmall, 0.0, 255.0, ThresholdTypes.Binary);
						Cv2.BitwiseOr(globalBin, colSmall, globalBin);
					}
				}
				else
				{
					dark.CopyTo(globalBin);
					if (colored != null)
					{
						Cv2.BitwiseOr(globalBin, colored, globalBin);
					}
				}
			}
			finally
			{
				// The colour mask is disposed on every path, including when an exception is
				// thrown.
				colored?.Dispose();
			}
		}
		catch
		{
			globalBin.Dispose();
			return new Mat();
		}
		return globalBin;
	}

	/// <summary>
	/// Expands the component box by radius, clipped to the image, and counts the ink in that window
	/// from the integral: the sum divided by 255 gives a pixel count. The component is isolated
	/// when at most 3 ink pixels remain after subtracting its own area. An empty window counts as
	/// isolated, and any exception counts as not isolated, which keeps the component.
	/// </summary>
	private static bool IsIsolated(Mat integral, Mat work, int left, int top, int width, int height, int selfArea, int radius)
	{
		try
		{
			int rx0 = Math.Max(0, left - radius);
			int ry0 = Math.Max(0, top - radius);
			int rx1 = Math.Min(work.Width, left + width + radius);
			int ry1 = Math.Min(work.Height, top + height + radius);
			if (rx1 <= rx0 || ry1 <= ry0)
			{
				return true;
			}
			// The integral has one extra row and column, so indices equal to the width or height
			// are valid corners.
			long sum = (integral.At<int>(ry1, rx1) - integral.At<int>(ry0, rx1) - integral.At<int>(ry1, rx0) + integral.At<int>(ry0, rx0)) / 255;
			return sum - selfArea <= 3;
		}
		catch
		{
			return false;
		}
	}

	/// <summary>
	/// Clips the component box to the label image, marks pixels whose label equals the id as 255,
	/// and ORs them into a sub-view that shares memory with mask. Errors are swallowed and leave
	/// that component unpainted.
	/// </summary>
	private static void PaintLabelIntoMask(Mat labels, int label, int left, int top, int width, int height, Mat mask)
	{
		try
		{
			Rect bounds = new Rect(0, 0, labels.Width, labels.Height);
			Rect roi = new Rect(left, top, width, height);
			Rect inter = roi.Intersect(bounds);
			if (inter.Width <= 0 || inter.Height <= 0)
			{
				return;
			}
			using Mat labelRoi = new Mat(labels, inter);
			using Mat hit = new Mat();
			Cv2.Compare(labelRoi, label, hit, CmpTypes.EQ);
			using Mat dst = new Mat(mask, inter);
			Cv2.BitwiseOr(dst, hit, dst);
		}
		catch
		{
		}
	}

	/// <summary>
	/// Large masks are shrunk, re-binarized and analysed at the DPI scaled to match, then the band
	/// mask is resized back with nearest-neighbour. On any failure the whole mask becomes 255, so
	/// every candidate counts as near text and nothing is removed.
	/// </summary>
	private static Mat BuildTextProtectionMask(Mat binary, double effectiveDpi)
	{
		Mat protection = new Mat(binary.Size(), MatType.CV_8UC1, Scalar.All(0.0));
		try
		{
			using Mat smallForText = new Mat();
			double textScale = ((Math.Max(binary.Width, binary.Height) >= 800) ? TextMaskScale : 1.0);
			Mat source = binary;
			if (textScale < 1.0)
			{
				Size ts = new Size(Math.Max(8, (int)(binary.Width * textScale)), Math.Max(8, (int)(binary.Height * textScale)));
				Cv2.Resize(binary, smallForText, ts, 0.0, 0.0, InterpolationFlags.Area);
				Cv2.Threshold(smallForText, smallForText, 0.0, 255.0, ThresholdTypes.Binary);
				source = smallForText;
			}
			Mat textMask = BuildTextProtectionMaskCore(source, effectiveDpi * textScale);
			if (textScale < 1.0)
			{
				Cv2.Resize(textMask, protection, binary.Size(), 0.0, 0.0, InterpolationFlags.Nearest);
				textMask.Dispose();
			}
			else
			{
				return textMask;
			}
		}
		catch
		{
			protection.SetTo(Scalar.All(255.0));
		}
		return protection;
	}

	/// <summary>
	/// Dilates horizontally to merge characters into line blobs, closes them with a wider-than-tall
	/// kernel, then takes outer contours. All limits scale from 300 DPI values: a kernel of 25, a
	/// minimum width of 50, and heights from 5 to 80.
	/// </summary>
	private static Mat BuildTextProtectionMaskCore(Mat binary, double effectiveDpi)
	{
		Mat resultMask = new Mat(binary.Size(), MatType.CV_8UC1, Scalar.All(0.0));
		int horizKernelSize = Math.Max(9, (int)Math.Round(25.0 * effectiveDpi / 300.0));
		using Mat horizKernel = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(horizKernelSize, 1));
		using Mat connMask = new Mat();
		Cv2.Dilate(binary, connMask, horizKernel);
		using Mat vertKernel = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(Math.Max(3, horizKernelSize / 2), 3));
		using Mat closing = new Mat();
		Cv2.MorphologyEx(connMask, closing, MorphTypes.Close, vertKernel);
		Cv2.FindContours(closing, out var contours, out var _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);
		List<int> contourHeights = new List<int>();
		int minTextWidth = Math.Max(15, (int)Math.Round(50.0 * effectiveDpi / 300.0));
		int minTextHeight = Math.Max(2, (int)Math.Round(5.0 * effectiveDpi / 300.0));
		int maxTextHeight = Math.Max(15, (int)Math.Round(80.0 * effectiveDpi / 300.0));
		foreach (Point[] contour in contours)
		{
			Rect r = Cv2.BoundingRect(contour);
			if (r.Width >= minTextWidth && r.Height >= minTextHeight && r.Height <= maxTextHeight)
			{
				contourHeights.Add(r.Height);
			}
		}
		int estimatedTextHeight;
		// With at least 3 qualifying lines, the median height is used; otherwise a fallback of 18
		// px at 300 DPI applies.
		if (contourHeights.Count >= 3)
		{
			contourHeights.Sort();
			estimatedTextHeight = contourHeights[contourHeights.Count / 2];
		}
		else
		{
			estimatedTextHeight = Math.Max(6, (int)Math.Round(18.0 * effectiveDpi / 300.0));
		}
		// For example, a median of 20 gives 30 px of padding above and below each line, plus 5 px
		// on each side.
		int expandV = (int)(estimatedTextHeight * 1.5);
		foreach (Point[] contour in contours)
		{
			Rect r = Cv2.BoundingRect(contour);
			if (r.Width < minTextWidth)
			{
				continue;
			}
			int top = Math.Max(0, r.Y - expandV);
			int bottom = Math.Min(binary.Height - top, r.Height + expandV * 2);
			int left = Math.Max(0, r.X - 5);
			int right = Math.Min(binary.Width - left, r.Width + 10);
			if (right > 0 && bottom > 0)
			{
				Rect roi = new Rect(left, top, right, bottom);
				Cv2.Rectangle(resultMask, roi, Scalar.All(255.0), -1);
			}
		}
		return resultMask;
	}
}
