namespace RenreLin.Application.Services;

/// <summary>
/// Một job quét vừa gom để nhập, <b>kèm đường dẫn nguồn</b> để move/xoá sau.
/// </summary>
public sealed class ScanFolderBatch
{
    /// <summary>Khoá gom job để log + audit.</summary>
    public string JobKey { get; init; } = string.Empty;

    /// <summary>Thư mục nguồn của job.</summary>
    public string SourceFolder { get; init; } = string.Empty;

    /// <summary>Danh sách tệp của job.</summary>
    public IReadOnlyList<string> Files { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Log form: a job with three files renders as "{JobKey} (3 tệp)".
    /// </summary>
    public override string ToString() => $"{JobKey} ({Files.Count} tệp)";
}
