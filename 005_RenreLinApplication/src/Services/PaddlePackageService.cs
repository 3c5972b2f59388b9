/*
 * Installs, checks and removes a PaddleOCR worker package kept under AppPaths.PaddleWorkerRoot. A
 * package counts as installed when that folder holds the worker executable and a models folder
 * with at least one file somewhere beneath it. A download is streamed into a uniquely named zip
 * under the temp root, then goes through the same archive install as a local zip. That install
 * extracts to a sibling staging folder, accepts a single wrapping subfolder, validates the
 * contents, replaces the existing root and moves the package in. Outcomes come back as
 * PaddlePackageResult values carrying a user-facing message, and the listed I/O, HTTP and archive
 * errors are logged and turned into failures.
 */
using System.IO.Compression;
using Microsoft.Extensions.Logging;
using RenreLin.Shared;

namespace RenreLin.Application.Services;

public sealed class PaddlePackageResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = string.Empty;

    public static PaddlePackageResult Ok(string message) => new() { Success = true, Message = message };
    public static PaddlePackageResult Fail(string message) => new() { Success = false, Message = message };
}

/// <summary>
/// Gói PaddleOCR worker (zip tải từ server hoặc có sẵn trên đĩa) được cài vào thư mục dữ liệu
/// (AppPaths.PaddleWorkerRoot), không nằm trong thư mục cài đặt ứng dụng.
/// </summary>
public sealed class PaddlePackageService
{
    public const string WorkerExecutableName = "paddle_worker.exe";
    public const string ModelsFolderName = "models";

    private readonly ILogger<PaddlePackageService>? _logger;

    public PaddlePackageService(ILogger<PaddlePackageService>? logger = null)
    {
        _logger = logger;
    }

    public string InstallRoot => AppPaths.PaddleWorkerRoot;

    /// <summary>
    /// Rechecked on disk on every read, so it reflects installs or deletions made since the last
    /// check.
    /// </summary>
    public bool IsInstalled => DescribeMissingParts(InstallRoot) is null;

    /// <summary>Trả về null khi gói đủ thành phần, ngược lại là danh sách phần còn thiếu.</summary>
    public static string? DescribeMissingParts(string root)
    {
        // A blank or missing root gives one message right away. Otherwise both parts are checked
        // so the message can name each missing one; a root holding only the executable gives a
        // message naming models/.
        if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
        {
            return $"thiếu thư mục {root}";
        }

        var missing = new List<string>();
        if (!File.Exists(Path.Combine(root, WorkerExecutableName)))
        {
            missing.Add(WorkerExecutableName);
        }

        var models = Path.Combine(root, ModelsFolderName);
        // A single file in any nested subfolder of models is enough to pass.
        if (!Directory.Exists(models) || !Directory.EnumerateFiles(models, "*", SearchOption.AllDirectories).Any())
        {
            missing.Add(ModelsFolderName + "/");
        }

        return missing.Count == 0 ? null : "thiếu " + string.Join(", ", missing);
    }

    public async Task<PaddlePackageResult> DownloadAndInstallAsync(string url, IProgress<string>? progress = null, CancellationToken ct = default)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return PaddlePackageResult.Fail($"Đường dẫn tải gói PaddleOCR không hợp lệ: {url}");
        }

        Directory.CreateDirectory(AppPaths.TempRoot);
        // A new GUID per download gives each download its own file. The finally block deletes it
        // whether the install succeeded or not.
        var zipPath = Path.Combine(AppPaths.TempRoot, $"paddle_worker_{Guid.NewGuid():N}.zip");
        try
        {
            using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) })
            using (var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                if (!response.IsSuccessStatusCode)
                {
                    return PaddlePackageResult.Fail($"Không tải được gói PaddleOCR ({(int)response.StatusCode} {response.ReasonPhrase}).");
                }

                var total = response.Content.Headers.ContentLength;
                await using var source = await response.Content.ReadAsStreamAsync(ct);
                await using var target = File.Create(zipPath);
                // The body streams to disk in 81920-byte chunks instead of being buffered whole,
                // because headers are read first.
                var buffer = new byte[81920];
                long received = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, ct)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), ct);
                    received += read;
                    // Uses integer math: 52,428,800 of 104,857,600 bytes reports 50% (50 MB).
                    // Without a Content-Length header, only megabytes are reported.
                    progress?.Report(total > 0
                        ? $"Đang tải {received * 100 / total.Value}% ({received / (1024 * 1024)} MB)"
                        : $"Đang tải {received / (1024 * 1024)} MB");
                }
            }

            // Installs while the zip still exists; it is deleted only afterwards, in finally.
            return await InstallFromArchiveAsync(zipPath, progress, ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            // Only the listed exception types become a failure result; any other exception
            // propagates, and the temp zip is still deleted.
            _logger?.LogWarning(ex, "Download of the PaddleOCR package from {Url} failed", url);
            return PaddlePackageResult.Fail($"Không tải được gói PaddleOCR: {ex.Message}");
        }
        finally
        {
            TryDeleteFile(zipPath);
        }
    }

    public async Task<PaddlePackageResult> InstallFromArchiveAsync(string archivePath, IProgress<string>? progress = null, CancellationToken ct = default)
    {
        if (!File.Exists(archivePath))
        {
            return PaddlePackageResult.Fail($"Không tìm thấy tệp {archivePath}.");
        }

        var root = InstallRoot;
        // Staging sits beside the install root as its name plus .installing_ and a GUID. Trailing
        // separators are trimmed so the suffix attaches to the folder name, not after a slash.
        var staging = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + $".installing_{Guid.NewGuid():N}";
        try
        {
            progress?.Report("Đang giải nén gói PaddleOCR...");
            // Extraction runs on the thread pool. The token only stops it from starting, not
            // partway through.
            await Task.Run(() => ZipFile.ExtractToDirectory(archivePath, staging, overwriteFiles: true), ct);

            // Gói có thể bọc mọi thứ trong một thư mục gốc duy nhất.
            var packageRoot = staging;
            // Unwraps only when staging fails validation, holds no loose files and has exactly one
            // subfolder; the list pattern matches a one-element array.
            if (DescribeMissingParts(packageRoot) is not null &&
                Directory.GetFiles(staging).Length == 0 &&
                Directory.GetDirectories(staging) is [var single])
            {
                packageRoot = single;
            }

            var missing = DescribeMissingParts(packageRoot);
            if (missing is not null)
            {
                return PaddlePackageResult.Fail($"Gói PaddleOCR không đầy đủ ({missing}).");
            }

            progress?.Report("Đang cài đặt gói PaddleOCR...");
            if (Directory.Exists(root))
            {
                // The existing install is removed first because Directory.Move requires that the
                // destination not exist.
                Directory.Delete(root, recursive: true);
            }
            // Creates the parent folder, since Directory.Move does not create missing parents.
            Directory.CreateDirectory(Path.GetDirectoryName(root)!);
            Directory.Move(packageRoot, root);

            _logger?.LogInformation("PaddleOCR package installed into {Root}", root);
            return PaddlePackageResult.Ok($"Đã cài gói PaddleOCR vào {root}.");
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            _logger?.LogWarning(ex, "Installing the PaddleOCR package from {Archive} failed", archivePath);
            return PaddlePackageResult.Fail($"Không cài được gói PaddleOCR: {ex.Message}");
        }
        finally
        {
            // Also runs after success: when a wrapped subfolder was moved out, the emptied staging
            // folder remains and is removed here. Deletion errors are ignored.
            if (Directory.Exists(staging))
            {
                try { Directory.Delete(staging, recursive: true); } catch { }
            }
        }
    }

    public PaddlePackageResult Uninstall()
    {
        var root = InstallRoot;
        // A missing root counts as success, so calling this again after removal still reports Ok.
        if (!Directory.Exists(root))
        {
            return PaddlePackageResult.Ok("Gói PaddleOCR chưa được cài.");
        }

        try
        {
            Directory.Delete(root, recursive: true);
            return PaddlePackageResult.Ok("Đã gỡ gói PaddleOCR.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger?.LogWarning(ex, "Removing the PaddleOCR package from {Root} failed", root);
            return PaddlePackageResult.Fail($"Không gỡ được gói PaddleOCR: {ex.Message}");
        }
    }

    private static void TryDeleteFile(string path)
    {
        try
        {
            // Any exception from checking or deleting is ignored, so temp cleanup never replaces
            // the result being returned.
            if (File.Exists(path)) File.Delete(path);
        }
        catch
        {
        }
    }
}
