/*
 * Loads images from disk, applies a right-angle rotation to each, and either stacks them into one
 * multi-page TIFF or writes each as a separate PNG or JPEG. Both public methods go through
 * LoadAndRotate, which opens each file for reading while allowing other handles to keep reading or
 * writing it. In the TIFF path the first image sets the page size, pages of other sizes are padded
 * to match it, and all frames are added to the first image before a single save.
 */
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Tiff;
using SixLabors.ImageSharp.Processing;

namespace RenreLin.Pdf;

/// <summary>
/// Gộp nhiều ảnh (từ PNG/JPG/PDF) thành một file TIFF đa trang.
/// </summary>
public class TiffGenerator
{
    /// <summary>
    /// Gộp danh sách ảnh thành TIFF đa trang.
    /// Mỗi entry gồm đường dẫn ảnh và góc xoay (degrees).
    /// </summary>
    public string GenerateMultiPageTiff(
        IReadOnlyList<(string ImagePath, int Rotation)> pages,
        string outputPath)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);

        // An empty page list throws here, before any TIFF file is written.
        using var firstImage = LoadAndRotate(pages[0].ImagePath, pages[0].Rotation);

        var tiffEncoder = new TiffEncoder();

        if (pages.Count > 1)
        {
            for (int i = 1; i < pages.Count; i++)
            {
                using var nextImage = LoadAndRotate(pages[i].ImagePath, pages[i].Rotation);
                if (nextImage.Width != firstImage.Width || nextImage.Height != firstImage.Height)
                {
                    // Pad scales the page to fit inside the first page's size, keeping its
                    // proportions, then fills the remaining area. For example, a 1400x1000 page
                    // following a 1000x1400 page is scaled to 1000x714 and padded to 1000x1400.
                    nextImage.Mutate(ctx => ctx.Resize(new ResizeOptions
                    {
                        Size = new Size(firstImage.Width, firstImage.Height),
                        Mode = ResizeMode.Pad
                    }));
                }
                firstImage.Frames.AddFrame(nextImage.Frames.RootFrame);
            }
        }

        firstImage.SaveAsTiff(outputPath, tiffEncoder);

        return outputPath;
    }

    /// <summary>
    /// Xuất danh sách ảnh thành các file riêng lẻ (JPEG/PNG).
    /// Mỗi page được xoay theo rotation tương ứng.
    /// Trả về danh sách đường dẫn đã tạo.
    /// </summary>
    public List<string> ExportSingleImages(
        IReadOnlyList<(string ImagePath, int Rotation, string OutputName)> pages,
        string outputDirectory,
        string format = "jpeg",
        int jpegQuality = 95)
    {
        Directory.CreateDirectory(outputDirectory);
        var results = new List<string>();

        foreach (var (imagePath, rotation, outputName) in pages)
        {
            // Any format other than "png", in any letter case, produces a JPEG with the .jpg
            // extension.
            var ext = format.ToLowerInvariant() == "png" ? ".png" : ".jpg";
            var outputPath = Path.Combine(outputDirectory, outputName + ext);

            using var image = LoadAndRotate(imagePath, rotation);

            if (format.ToLowerInvariant() == "png")
            {
                image.SaveAsPng(outputPath);
            }
            else
            {
                var jpegEncoder = new SixLabors.ImageSharp.Formats.Jpeg.JpegEncoder
                {
                    Quality = jpegQuality
                };
                image.SaveAsJpeg(outputPath, jpegEncoder);
            }

            results.Add(outputPath);
        }

        return results;
    }

    /// <summary>
    /// The caller owns the returned image and must dispose it. Rotations other than 90, 180 or 270,
    /// such as -90 or 45, leave the image unrotated.
    /// </summary>
    private static Image LoadAndRotate(string imagePath, int rotation)
    {
        using var stream = new FileStream(imagePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var image = Image.Load(stream);

        if (rotation != 0)
        {
            var rotateMode = rotation switch
            {
                90 => RotateMode.Rotate90,
                180 => RotateMode.Rotate180,
                270 => RotateMode.Rotate270,
                _ => RotateMode.None
            };

            if (rotateMode != RotateMode.None)
            {
                image.Mutate(ctx => ctx.Rotate(rotateMode));
            }
        }

        return image;
    }
}
