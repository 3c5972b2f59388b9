namespace RenreLin.Application.Services;

/// <summary>
/// Một lớp giám sát trên đĩa: thư mục quét + bộ lọc + có đệ quy hay không.
/// </summary>
public sealed class ScanFolderSource
{
    /// <summary>Thư mục quét.</summary>
    public string Path { get; set; } = string.Empty;

    /// <summary>Glob phân tách bằng <c>;</c> — vd <c>*.pdf;*.tif;*.tiff;*.jpg;*.png</c>.</summary>
    public string Filter { get; set; } = "*.pdf;*.tif;*.tiff;*.jpg;*.jpeg;*.png;*.bmp;*.webp";

    /// <summary>
    /// Defaults to false, so only the top level of Path is watched.
    /// </summary>
    public bool IncludeSubfolders { get; set; }
}

/// <summary>
/// Cấu hình chính của một phiên watch.
/// </summary>
public sealed class ScanFolderWatchOptions
{
    /// <summary>
    /// Empty by default, so there is nothing to watch until sources are set.
    /// </summary>
    public IReadOnlyList<ScanFolderSource> Sources { get; init; } = Array.Empty<ScanFolderSource>();

    /// <summary>
    /// PerJob is neither PerFile nor PerSession, so ComputeJobKey applies its subfolder-or-prefix
    /// rule.
    /// </summary>
    public ScanFolderGrouping Grouping { get; init; } = ScanFolderGrouping.PerJob;

    /// <summary>
    /// By default, imported files are moved into ProcessedFolderName (_da_xu_ly) under the source.
    /// </summary>
    public ScanFolderAfterImport AfterImport { get; init; } = ScanFolderAfterImport.MoveToProcessed;

    /// <summary>Thời gian tệp phải không đổi trước khi coi là sẵn sàng đọc. Loại bỏ file đang được scanner ghi dở.</summary>
    public int FileStableDelayMs { get; init; } = 1500;

    /// <summary>Job chỉ kết thúc khi không có file mới trong khoảng này.</summary>
    public int JobQuietPeriodMs { get; init; } = 8000;

    /// <summary>Chu kỳ quét bổ sung thư mục (ms).</summary>
    public int PollIntervalMs { get; init; } = 500;

    public int MaxRetries { get; init; } = 3;

    /// <summary>Có nhập ngay các tệp đã có khi mới bắt đầu watch hay không.</summary>
    public bool IngestExistingFilesOnStart { get; init; } = true;

    /// <summary>Tên subfolder đặt ngay trong Source chứa file OK (vd <c>_da_xu_ly</c>).</summary>
    public string ProcessedFolderName { get; init; } = "_da_xu_ly";

    /// <summary>Tên subfolder chứa file lỗi (vd <c>_loi</c>).</summary>
    public string ErrorFolderName { get; init; } = "_loi";

    /// <summary>Tên thư mục cách ly khi xoá an toàn (fallback nếu Recycle Bin thất bại).</summary>
    public string QuarantineFolderName { get; init; } = "_da_xoa";

    /// <summary>Tên file log per-source ghi các tệp đã nhập.</summary>
    public string IngestedLogFileName { get; init; } = ".renrelin-ingested.txt";
}
