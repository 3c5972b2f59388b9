using SixLabors.ImageSharp;

namespace RenreLin.Application.Services;

/// <summary>
/// Chuẩn hoá <b>một tệp đầu vào</b> (PDF / TIFF / ảnh rời) về danh sách tệp hình ảnh <em>từng trang riêng</em>:
/// <b>1 trang giấy = 1 trang ảnh</b>.
///
/// <para>Tách TIFF nhiều trang bằng <see cref="Image.Frames"/> của ImageSharp; PDF được trích ảnh từng trang.</para>
/// </summary>
public static class IncomingScanFilePreparer
{
    /// <summary>Giới hạn kích thước tệp, để tệp hỏng nặng/độc hại không cạn bộ nhớ.</summary>
    public const long MaxFileSizeBytes = 200L * 1024 * 1024;

    /// <summary>Giới hạn số trang tối đa TRÊN MỘT TỆP.</summary>
    public const int MaxPagesPerFile = 1000;

    /// <summary>Đuôi tệp được coi là ẢNH TRANG ĐƠN (1 trang = 1 tệp).</summary>
    private static readonly HashSet<string> SinglePageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".png", ".bmp", ".webp"
    };

    /// <summary>Đuôi tệp có được hỗ trợ nhập hay không.</summary>
    public static bool IsSupportedExtension(string path)
    {
        var ext = Path.GetExtension(path);
        return SinglePageExtensions.Contains(ext)
            || ext.Equals(".tif", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".tiff", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".pdf", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Mở tệp nguồn và trả về các trang hình ảnh sẵn sàng cho tầng tạo bản ghi. Nếu tệp không tồn tại,
    /// không đọc được hoặc hỏng, kết quả mang <see cref="PreparedScanDocument.FailureReason"/>.
    /// </summary>
    /// <remarks>
    /// <para>Tệp ẢNH TRANG ĐƠN trả về ngay tệp nguồn (không copy).</para>
    /// <para>Tệp NHIỀU TRANG (TIFF/PDF) được tách thành từng trang trong một thư mục tạm dưới
    /// <paramref name="workingRoot"/>; caller PHẢI gọi <see cref="PreparedScanDocument.Dispose"/> (trong
    /// <c>finally</c>) sau khi đã tạo xong bản ghi Page.</para>
    /// </remarks>
    public static async Task<PreparedScanDocument?> PrepareAsync(
        string sourceFile,
        string workingRoot,
        CancellationToken ct = default)
    {
        if (!File.Exists(sourceFile))
        {
            return new PreparedScanDocument { FailureReason = "Tệp không còn tồn tại." };
        }

        try
        {
            // Files above the limit are rejected before any decoding, e.g. a 250 MB file reports
            // "250 MB" against a 200 MB limit.
            var size = new FileInfo(sourceFile).Length;
            if (size > MaxFileSizeBytes)
            {
                return new PreparedScanDocument
                {
                    FailureReason =
                        $"Tệp quá lớn ({size / 1048576.0:F0} MB), vượt giới hạn {MaxFileSizeBytes / 1048576L} MB. " +
                        "Hãy tách nhỏ tệp rồi nhập lại."
                };
            }
        }
        catch (Exception)
        {
            // Không đo được kích thước → cứ thử mở tệp.
        }

        var ext = Path.GetExtension(sourceFile);

        try
        {
            // ẢNH TRANG ĐƠN: trả NGAY tệp nguồn.
            if (SinglePageExtensions.Contains(ext))
            {
                // The source file itself is the page and no TemporaryDirectory is set, so Dispose
                // never deletes the caller's original file.
                return new PreparedScanDocument { PageFiles = new[] { sourceFile } };
            }

            if (ext.Equals(".tif", StringComparison.OrdinalIgnoreCase)
                || ext.Equals(".tiff", StringComparison.OrdinalIgnoreCase))
            {
                return await PrepareTiffAsync(sourceFile, workingRoot, ct).ConfigureAwait(false);
            }

            // PDF: trích ảnh từng trang vào thư mục tạm.
            if (ext.Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                return PreparePdf(sourceFile, workingRoot, ct);
            }

            return new PreparedScanDocument
            {
                FailureReason = $"Định dạng '{ext}' chưa được hỗ trợ. Hỗ trợ: PDF, TIFF, JPG, PNG, BMP, WebP."
            };
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            return new PreparedScanDocument { FailureReason = $"Không đọc được tệp: {ex.Message}" };
        }
    }

    private static PreparedScanDocument PreparePdf(string sourceFile, string workingRoot, CancellationToken ct)
    {
        var tempDir = CreateTemporaryDirectory(workingRoot, sourceFile);
        var extraction = RenreLin.Pdf.PdfPageImageExtractor.ExtractPageImages(sourceFile, tempDir, ct, 300, true);
        if (extraction.TotalPages == 0)
        {
            // Every failure after the temporary directory exists still carries it, so Dispose
            // cleans up the partial output.
            return new PreparedScanDocument
            {
                TemporaryDirectory = tempDir,
                FailureReason = extraction.FailureReason ?? "Tệp PDF không có trang nào."
            };
        }
        // Checked only after extraction, so the temporary directory may already hold pages and is
        // handed back for Dispose to remove.
        if (extraction.TotalPages > MaxPagesPerFile)
        {
            return new PreparedScanDocument
            {
                TemporaryDirectory = tempDir,
                FailureReason = $"Tệp PDF có {extraction.TotalPages} trang, vượt giới hạn {MaxPagesPerFile} trang mỗi tệp."
            };
        }
        // A partial extraction counts as failure: PageFiles must cover every page in order, so no
        // incomplete list is ever returned.
        if (extraction.Pages.Count != extraction.TotalPages)
        {
            return new PreparedScanDocument
            {
                TemporaryDirectory = tempDir,
                FailureReason = (extraction.FailureReason ?? "Không trích được ảnh của mọi trang PDF.")
                    + $" (trích được {extraction.Pages.Count}/{extraction.TotalPages} trang)"
            };
        }

        return new PreparedScanDocument
        {
            PageFiles = extraction.Pages.Select(p => p.FilePath).ToList(),
            TemporaryDirectory = tempDir,
        };
    }

    private static async Task<PreparedScanDocument?> PrepareTiffAsync(
        string sourceFile,
        string workingRoot,
        CancellationToken ct)
    {
        using var image = await Image.LoadAsync(sourceFile, ct).ConfigureAwait(false);
        if (image.Frames.Count <= 1)
        {
            // TIFF một trang: giữ nguyên tệp nguồn, không tốn công tách.
            return new PreparedScanDocument { PageFiles = new[] { sourceFile } };
        }
        // Checked before the temporary directory is created, so this failure leaves nothing on
        // disk to clean up.
        if (image.Frames.Count > MaxPagesPerFile)
        {
            return new PreparedScanDocument
            {
                FailureReason = $"Tệp TIFF có {image.Frames.Count} trang, vượt giới hạn {MaxPagesPerFile} trang mỗi tệp."
            };
        }

        var tempDir = CreateTemporaryDirectory(workingRoot, sourceFile);
        var baseName = Sanitize(Path.GetFileNameWithoutExtension(sourceFile));
        var pages = new List<string>(image.Frames.Count);

        try
        {
            for (var index = 0; index < image.Frames.Count; index++)
            {
                ct.ThrowIfCancellationRequested();
                // Clone MỘT frame rồi lưu PNG; frame được giải phóng ngay khi lưu xong.
                using (var frame = image.Frames.CloneFrame(index))
                {
                    // The four-digit index keeps names sorting in page order, e.g. frame 0 of
                    // "scan" becomes "scan_p0001.png"; the 1000-page limit stays within four
                    // digits.
                    var pagePath = Path.Combine(tempDir, $"{baseName}_p{index + 1:D4}.png");
                    await frame.SaveAsPngAsync(pagePath, ct).ConfigureAwait(false);
                    pages.Add(pagePath);
                }
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // The directory is returned with the failure so the pages written before the error are
            // deleted on Dispose.
            return new PreparedScanDocument
            {
                TemporaryDirectory = tempDir,
                FailureReason = $"Không tách được các trang TIFF: {ex.Message} (tách được {pages.Count}/{image.Frames.Count} trang)"
            };
        }

        return new PreparedScanDocument { PageFiles = pages, TemporaryDirectory = tempDir };
    }

    private static string CreateTemporaryDirectory(string workingRoot, string sourceFile)
    {
        // A blank working root falls back to the system temp directory.
        var parent = string.IsNullOrWhiteSpace(workingRoot) ? Path.GetTempPath() : workingRoot;
        var baseName = Sanitize(Path.GetFileNameWithoutExtension(sourceFile));
        // Truncation keeps paths short; the 32-character GUID suffix keeps directories unique even
        // when names collide.
        if (baseName.Length > 24) baseName = baseName[..24];

        // For example, "invoice" under the system temp path gives
        // "<temp>/scan_folder_temp/invoice_<32 hex chars>".
        var path = Path.Combine(parent, "scan_folder_temp", $"{baseName}_{Guid.NewGuid():N}");
        Directory.CreateDirectory(path);
        return path;
    }

    private static string Sanitize(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var chars = name.Select(c => Array.IndexOf(invalid, c) >= 0 ? '_' : c).ToArray();
        var result = new string(chars);
        // An empty file name becomes "scan", so page and directory names never begin with an
        // underscore.
        return result.Length == 0 ? "scan" : result;
    }
}

/// <summary>Kết quả chuẩn hoá một tệp nguồn.</summary>
public sealed class PreparedScanDocument : IDisposable
{
    /// <summary>Danh sách tệp hình ảnh, <b>mỗi tệp là MỘT trang, theo đúng thứ tự trang gốc</b>.</summary>
    public IReadOnlyList<string> PageFiles { get; init; } = Array.Empty<string>();

    /// <summary>Thư mục tạm chứa các trang đã tách (null nếu chính tệp nguồn là trang duy nhất).</summary>
    public string? TemporaryDirectory { get; init; }

    /// <summary>Lý do không chuẩn hoá được tệp (null nếu thành công).</summary>
    public string? FailureReason { get; init; }

    /// <summary>
    /// Needs both no failure and at least one page; a result with neither a reason nor pages is not
    /// a success.
    /// </summary>
    public bool Success => FailureReason is null && PageFiles.Count > 0;

    /// <summary>
    /// Xoá thư mục tạm các trang đã tách. PHẢI gọi sau khi đã tạo bản ghi Page (bản ghi trỏ tới các trang
    /// này). An toàn khi không có thư mục tạm (tệp ảnh trang đơn dùng thẳng tệp nguồn).
    /// </summary>
    public void Dispose()
    {
        // Single-page results have no temporary directory, so nothing is deleted.
        if (string.IsNullOrEmpty(TemporaryDirectory)) return;
        try
        {
            Directory.Delete(TemporaryDirectory, recursive: true);
        }
        catch (Exception)
        {
            // Bỏ qua lỗi khi xoá thư mục tạm.
        }
    }
}
