using OpenCvSharp;
using System;

namespace RenreLin.Imaging.Processors;

/// <summary>
/// Thuật toán ghép ảnh mặt trước và mặt sau thành 1 ảnh duy nhất.
/// </summary>
public static class DuplexMergeHelper
{
    /// <summary>
    /// Ghép ảnh mặt trước và mặt sau của 1 trang thẻ.
    /// </summary>
    /// <param name="frontImage">Ảnh mặt trước</param>
    /// <param name="backImage">Ảnh mặt sau</param>
    /// <param name="horizontal">True: Ghép ngang (trái-phải). False: Ghép dọc (trên-dưới).</param>
    /// <returns>Ảnh sau khi ghép</returns>
    public static Mat MergeTwoImages(Mat frontImage, Mat backImage, bool horizontal = true)
    {
        // Both images must be non-empty. An empty one would also make the resize ratios below
        // divide by zero.
        if (frontImage.Empty() || backImage.Empty()) throw new ArgumentException("Một trong hai ảnh cần ghép bị trống.");

        using Mat backConverted = new Mat();
        // HConcat and VConcat need matching types, so the back is converted to the front's channel
        // count. The front is never converted.
        if (frontImage.Channels() != backImage.Channels())
        {
            if (frontImage.Channels() == 3)
                Cv2.CvtColor(backImage, backConverted, backImage.Channels() == 4 ? ColorConversionCodes.BGRA2BGR : ColorConversionCodes.GRAY2BGR);
            else if (frontImage.Channels() == 4)
                Cv2.CvtColor(backImage, backConverted, backImage.Channels() == 3 ? ColorConversionCodes.BGR2BGRA : ColorConversionCodes.GRAY2BGRA);
            else
                Cv2.CvtColor(backImage, backConverted, backImage.Channels() == 4 ? ColorConversionCodes.BGRA2GRAY : ColorConversionCodes.BGR2GRAY);
        }
        else
        {
            backImage.CopyTo(backConverted);
        }

        // The caller owns the returned Mat and must dispose it.
        Mat output = new Mat();
        if (horizontal)
        {
            // Both sides are scaled to the taller height, keeping aspect ratio, and integer
            // division truncates. For example, with a 1000x1400 front and an 800x1000 back, the
            // back becomes 800*1400/1000 = 1120 wide.
            int targetH = System.Math.Max(frontImage.Height, backConverted.Height);
            using Mat r1 = new Mat();
            using Mat r2 = new Mat();
            Cv2.Resize(frontImage, r1, new Size(frontImage.Width * targetH / frontImage.Height, targetH));
            Cv2.Resize(backConverted, r2, new Size(backConverted.Width * targetH / backConverted.Height, targetH));
            Cv2.HConcat(new[] { r1, r2 }, output);
        }
        else
        {
            // Vertical mode works the same way: both sides are scaled to the wider width, which
            // becomes the output width.
            int targetW = System.Math.Max(frontImage.Width, backConverted.Width);
            using Mat r1 = new Mat();
            using Mat r2 = new Mat();
            Cv2.Resize(frontImage, r1, new Size(targetW, frontImage.Height * targetW / frontImage.Width));
            Cv2.Resize(backConverted, r2, new Size(targetW, backConverted.Height * targetW / backConverted.Width));
            Cv2.VConcat(new[] { r1, r2 }, output);
        }

        return output;
    }
}
