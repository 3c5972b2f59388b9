namespace RenreLin.Application.Extraction;

/// <summary>
/// Bounding box (hộp bao) của một vùng trên ảnh trang tài liệu.
/// Tọa độ được biểu diễn theo pixel tuyệt đối (X, Y), chiều rộng/chiều cao (pixel)
/// và tọa độ phần trăm (XPercent, YPercent, WidthPercent, HeightPercent) tương đối
/// so với kích thước ảnh gốc, để tương thích đa độ phân giải.
/// </summary>
public record ExtractionBoundingBox(
    int X,
    int Y,
    int Width,
    int Height,
    double XPercent,
    double YPercent,
    double WidthPercent,
    double HeightPercent)
{
    /// <summary>
    /// Khởi tạo bounding box từ toạ độ pixel, tự động tính tỉ lệ phần trăm dựa trên kích thước trang ảnh.
    /// </summary>
    public static ExtractionBoundingBox FromPixels(int x, int y, int width, int height, int pageWidth, int pageHeight)
    {
        // A non-positive page size falls back to 1 so the division never divides by zero; the
        // "percentages" are then the pixel values times 100.
        var pw = pageWidth > 0 ? pageWidth : 1.0;
        var ph = pageHeight > 0 ? pageHeight : 1.0;

        // Percentages are rounded to two decimals. For example, x = 50 on a 200-pixel-wide page
        // gives XPercent 25.0, and width 33 gives WidthPercent 16.5.
        return new ExtractionBoundingBox(
            x,
            y,
            width,
            height,
            XPercent: Math.Round((x / pw) * 100, 2),
            YPercent: Math.Round((y / ph) * 100, 2),
            WidthPercent: Math.Round((width / pw) * 100, 2),
            HeightPercent: Math.Round((height / ph) * 100, 2)
        );
    }
}
