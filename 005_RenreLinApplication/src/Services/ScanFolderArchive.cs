namespace RenreLin.Application.Services;

/// <summary>
/// Đặc tả và sinh đường dẫn lưu trữ bản gốc cho các import quét-nhanh.
/// <para>
/// Hai lớp lưu trữ:
/// <list type="bullet">
/// <item>Mỗi tệp nguồn được <em>nhập</em> (PDF đa trang hoặc ảnh lẻ) → copy nguyên tệp sang
///       <c>{Originals}/_nguon/{yyyyMMdd_HHmmss}_{safeName}_{gid6}{ext}</c>. Đây là “đối chiếu về
///       nguồn” theo tên gốc tệp + ngày giờ.</item>
/// <item>Mỗi trang được <em>hoàn tất</em> (normalise xong) → copy ảnh trang sang
///       <c>{Originals}/import_{timestamp}_{fileIdx:D3}_{pageIdx:D3}_{gid6}{ext}</c>.</item>
/// </list>
/// </para>
/// </summary>
public static class ScanFolderArchive
{
    /// <summary>Thư mục con chứa tệp nguồn nguyên vẹn bên dưới Originals.</summary>
    public const string SourceDocumentFolderName = "_nguon";

    /// <summary>Tiền tố tên tệp cho bản gốc của từng trang.</summary>
    public const string PageOriginalPrefix = "import_";

    /// <summary>
    /// Sao chép nguyên tệp nguồn (chưa bị xử lý) sang kho lưu trữ. Trả đường dẫn đích.
    /// Không ghi đè tệp đã có.
    /// </summary>
    public static async Task<string> ArchiveSourceDocumentAsync(
        string sourceFile,
        string originalsDir,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(sourceFile))
            throw new ArgumentException("Thiếu đường dẫn tệp nguồn.", nameof(sourceFile));
        if (string.IsNullOrWhiteSpace(originalsDir))
            throw new ArgumentException("Thiếu thư mục lưu trữ.", nameof(originalsDir));

        // A fresh random suffix is drawn on every call, so archiving the same source twice gives
        // two separate copies. An existing file is never replaced.
        var destination = BuildSourceDocumentPath(sourceFile, originalsDir);
        // Computing the path and copying are separate steps, so the returned path is the one that
        // was actually written.
        await CopyVerifiedAsync(sourceFile, destination, ct).ConfigureAwait(false);
        return destination;
    }

    /// <summary>Đường dẫn đích cho tệp nguồn (không copy — chỉ tính toán).</summary>
    public static string BuildSourceDocumentPath(string sourceFile, string originalsDir)
    {
        var safeName = Sanitize(Path.GetFileNameWithoutExtension(sourceFile));
        var ext = Path.GetExtension(sourceFile);
        // The first 6 hex characters of a new GUID. Together with the second-resolution timestamp,
        // this is what tells apart copies of the same name made in the same second. If a name
        // still collides, File.Copy throws instead of overwriting.
        var gid = Guid.NewGuid().ToString("N")[..6];
        // UTC with whole-second precision. The 15-character stamp keeps names sortable by time.
        var timestamp = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss");
        return Path.Combine(originalsDir, SourceDocumentFolderName, $"{timestamp}_{safeName}_{gid}{ext}");
    }

    /// <summary>Sao chép một trang đã normalise sang kho lưu trữ, đặt tên theo <c>import_</c> prefix.</summary>
    public static async Task<string> CopyPageOriginalAsync(
        string pageFile,
        string originalsDir,
        string timestampUtc,
        int fileIndex,
        int pageIndex,
        CancellationToken ct = default)
    {
        var destination = BuildPageOriginalPath(pageFile, originalsDir, timestampUtc, fileIndex, pageIndex);
        await CopyVerifiedAsync(pageFile, destination, ct).ConfigureAwait(false);
        return destination;
    }

    /// <summary>
    /// Arguments are not validated. For example, fileIndex 7 and pageIndex 12 give
    /// import_{ts}_007_012_{gid}.tif. Values above 999 widen to more digits, and negatives keep
    /// their minus sign, e.g. -007.
    /// </summary>
    public static string BuildPageOriginalPath(
        string pageFile,
        string originalsDir,
        string timestampUtc,
        int fileIndex,
        int pageIndex)
    {
        var extension = Path.GetExtension(pageFile);
        var gid = Guid.NewGuid().ToString("N")[..6];
        var fileName = $"{PageOriginalPrefix}{timestampUtc}_{fileIndex:D3}_{pageIndex:D3}_{gid}{extension}";
        return Path.Combine(originalsDir, fileName);
    }

    private static async Task CopyVerifiedAsync(string sourceFile, string destination, CancellationToken ct)
    {
        var dir = Path.GetDirectoryName(destination);
        // Creates the _nguon subfolder on first use; this does nothing if it already exists.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        // The token is only observed before the copy starts. Once File.Copy is running it
        // completes, and cancellation does not interrupt it.
        await Task.Run(() => File.Copy(sourceFile, destination, overwrite: false), ct).ConfigureAwait(false);

        // Only the byte lengths are compared, not the content.
        var srcSize = new FileInfo(sourceFile).Length;
        var dstSize = new FileInfo(destination).Length;
        if (srcSize != dstSize)
        {
            // The incomplete copy is removed, so a retry does not fail on overwrite: false.
            TryDelete(destination);
            throw new IOException($"Bản sao không toàn vẹn: nguồn {srcSize} byte, bản sao {dstSize} byte.");
        }
    }

    /// <summary>
    /// Best effort: any delete error is swallowed, so the caller sees the integrity IOException
    /// instead.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch { /* ignore */ }
    }

    /// <summary>
    /// Invalid file-name characters become '_' and the result is cut to 40 characters. An empty or
    /// whitespace name becomes "scan".
    /// </summary>
    private static string Sanitize(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "scan";
        var invalid = Path.GetInvalidFileNameChars();
        var sb = new System.Text.StringBuilder(name.Length);
        foreach (var c in name)
            sb.Append(Array.IndexOf(invalid, c) >= 0 ? '_' : c);
        if (sb.Length > 40) sb.Length = 40;
        return sb.Length == 0 ? "scan" : sb.ToString();
    }
}
