using RenreLin.Barcode;
using RenreLin.Domain.Entities;
using RenreLin.Ocr.Abstractions;

namespace RenreLin.Application.Extraction;

/// <summary>
/// Toàn bộ dữ liệu được chuyển vào engine Extraction mỗi khi trích xuất thông tin.
/// Hai đường đi dùng chung DTO này:
///   1. Tạo template chuẩn mới  — <see cref="IExtractionEngine.InferTemplateAsync"/>
///   2. Dán/sao chép siêu dữ liệu — <see cref="IExtractionEngine.ExtractFieldsAsync"/>
/// </summary>
public class ExtractionContext
{
    /// <summary>
    /// Đường dẫn ảnh trang đã rasterize trên máy (offline path).
    /// </summary>
    public string? ImagePath { get; set; }

    /// <summary>
    /// Dữ liệu ảnh trang dưới dạng byte array (offline fallback, upload path).
    /// Một trong hai <see cref="ImagePath"/> hoặc <see cref="ImageData"/> phải được truyền vào.
    /// </summary>
    public byte[]? ImageData { get; set; }

    /// <summary>
    /// Chiều rộng ảnh trang (pixel).
    /// </summary>
    public int ImageWidth { get; set; }

    /// <summary>
    /// Chiều cao ảnh trang (pixel).
    /// </summary>
    public int ImageHeight { get; set; }

    /// <summary>
    /// Kết quả nhận dạng ký tự OCR (văn bản + bounding box từng từ/dòng).
    /// </summary>
    public OcrResult? OcrResult { get; set; }

    /// <summary>
    /// Danh sách barcode/QR đã phát hiện trên ảnh trang (offline ZXing.Net).
    /// </summary>
    public IReadOnlyList<BarcodeResult> Barcodes { get; set; } = Array.Empty<BarcodeResult>();

    /// <summary>
    /// Mẫu trích xuất (template) — null khi <see cref="IExtractionEngine.InferTemplateAsync"/>
    /// (đang tạo template mới); bắt buộc khi <see cref="IExtractionEngine.ExtractFieldsAsync"/>.
    /// </summary>
    public MetadataTemplate? Template { get; set; }

    /// <summary>
    /// Tên tệp gốc của tài liệu (dùng để suy luận ngữ cảnh nghiệp vụ).
    /// </summary>
    public string? OriginalFilename { get; set; }

    /// <summary>
    /// Loại tài liệu gốc hoặc đã phân loại trước đó (hóa đơn, hợp đồng, công văn...).
    /// </summary>
    public string? DocumentType { get; set; }

    /// <summary>
    /// Định danh tài liệu (null trong workflow tạo mẫu mới).
    /// </summary>
    public Guid? DocumentId { get; set; }

    /// <summary>
    /// Định danh trang cụ thể cần trích xuất (nếu cần lưu vết bounding box).
    /// </summary>
    public Guid? PageId { get; set; }

    /// <summary>
    /// Danh sách mẫu trích xuất đang có sẵn để engine so khớp/nhận diện.
    /// </summary>
    public IReadOnlyList<MetadataTemplate> AvailableTemplates { get; set; } = Array.Empty<MetadataTemplate>();
}
