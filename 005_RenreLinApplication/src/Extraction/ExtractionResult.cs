using RenreLin.Domain.Entities;

namespace RenreLin.Application.Extraction;

/// <summary>
/// Kết quả trả về của một lần chạy engine Extraction – suy luận MetadataTemplate hoặc
/// dán siêu dữ liệu.
/// 
/// Sau khi InferTemplateAsync trả về: kiểm tra Success + InferredTemplate != null.
/// Sau khi ExtractFieldsAsync trả về: đọc <see cref="Fields"/>.
/// </summary>
public class ExtractionResult
{
    /// <summary>
    /// Cờ trả về true nếu quá trình xử lý không ném exception.
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// Định danh engine đã xử lý.
    /// </summary>
    public string EngineId { get; set; } = string.Empty;

    /// <summary>
    /// Bậc cấp engine (ExtractionTier) tương ứng với EngineId.
    /// </summary>
    public ExtractionTier EngineTier { get; set; }

    /// <summary>
    /// Thời gian xử lý end-to-end.
    /// </summary>
    public TimeSpan Duration { get; set; }

    // ─── Sau InferTemplateAsync ──────────────────────────────────────────────

    /// <summary>
    /// Template engine đã sinh ra.  Null nếu Success = false.
    /// </summary>
    public MetadataTemplate? InferredTemplate { get; set; }

    /// <summary>
    /// Phân loại văn bản được suy luận kèm theo template (nếu engine hỗ trợ).
    /// </summary>
    public string? DetectedDocumentType { get; set; }

    // ─── Sau ExtractFieldsAsync ──────────────────────────────────────────────

    /// <summary>
    /// Từ điển điền nội suy siêu dữ liệu theo:
    /// Key = Tên trường (field key) chuẩn hóa – vd. "NgayCap"
    /// Value = <see cref="ExtractedFieldValue"/> – giá trị nội suy được điền thực tế.
    /// </summary>
    public Dictionary<string, ExtractedFieldValue> Fields { get; set; }
        = new Dictionary<string, ExtractedFieldValue>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Maps extracted values onto the template's field ids. Template fields with no matching entry
    /// are left out. A null template or null field list gives an empty dictionary.
    /// </summary>
    public Dictionary<Guid, string> ToMetadataValuesDictionary(MetadataTemplate? template)
    {
        var dict = new Dictionary<Guid, string>();
        if (template?.Fields == null) return dict;

        foreach (var field in template.Fields)
        {
            // The field name is tried first. The label is used only when the name has no entry and
            // the label is not blank. With the default Fields dictionary both lookups ignore case.
            if (Fields.TryGetValue(field.Name, out var val) ||
                (!string.IsNullOrWhiteSpace(field.Label) && Fields.TryGetValue(field.Label, out val)))
            {
                // Assigning through the indexer means a repeated field id overwrites the earlier
                // value instead of throwing.
                dict[field.Id] = val.Value;
            }
        }
        return dict;
    }
    /// <summary>
    /// Danh sách cảnh báo (warnings) phát hiện trong quá trình xử lý.
    /// </summary>
    public List<string> Warnings { get; set; } = new List<string>();

    /// <summary>
    /// Đánh dấu kết quả được tạo bởi cơ chế dự phòng (fallback).
    /// </summary>
    public bool IsFallback { get; set; }

    /// <summary>
    /// Lý do kích hoạt fallback.
    /// </summary>
    public string? FallbackReason { get; set; }
}
