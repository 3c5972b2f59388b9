using RenreLin.Domain.Enums;

namespace RenreLin.Application.Extraction;

/// <summary>
/// Giá trị một trường metadata được trích xuất từ tài liệu (hoặc suy luận từ tên/loại).
/// </summary>
public class ExtractedFieldValue
{
    /// <summary>
    /// Tên trường (khớp với <c>MetadataFieldDefinition.Name</c> hoặc nhãn).
    /// </summary>
    public string FieldName { get; set; } = string.Empty;

    /// <summary>
    /// Giá trị trích xuất được (đã được chuẩn hóa thô).
    /// </summary>
    public string Value { get; set; } = string.Empty;

    /// <summary>
    /// Độ tin cậy tổng hợp của trường, trong khoảng [0, 1].
    /// </summary>
    public double Confidence { get; set; }

    /// <summary>
    /// Vùng bao (bounding box) của giá trị trên ảnh trang, nếu lần vị trí được.
    /// </summary>
    public ExtractionBoundingBox? BoundingBox { get; set; }

    /// <summary>
    /// Bounding box của nhãn (label) tương ứng trên ảnh trang, nếu lần vị trí được.
    /// </summary>
    public ExtractionBoundingBox? LabelBoundingBox { get; set; }

    /// <summary>
    /// Hướng giá trị – nhãn (nhãn bên trái, bên phải, phía trên, phía dưới).
    /// </summary>
    public ExtractionDirection Direction { get; set; }

    /// <summary>
    /// Loại dữ liệu được suy luận từ nội dung giá trị (ngày, số, điện thoại, email...).
    /// </summary>
    public MetadataFieldType InferredType { get; set; }

    /// <summary>
    /// Quy tắc đã sinh ra giá trị.
    /// Dùng cho việc theo dõi/đánh giá kết quả.
    /// </summary>
    public string? SourceRule { get; set; }
}
