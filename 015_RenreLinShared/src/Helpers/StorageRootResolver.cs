/*
 * Picks and prepares a writable storage directory. ResolveAndPrepare first tries the configured
 * path, resolving it against contentRootPath when it is relative. It then walks fixed fallback
 * locations in order and returns the first directory that TryPrepare can create and write a probe
 * file into. Problems and the chosen fallback are collected as warning strings in the Result
 * rather than logged, and if no location works the method throws InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace RenreLin.Shared.Helpers;

/// <summary>Chọn thư mục gốc lưu trữ của API/Worker an toàn, có đường dự phòng.</summary>
public static class StorageRootResolver
{
    public sealed record Result(string Path, IReadOnlyList<string> Warnings);

    public static Result ResolveAndPrepare(string? configuredPath, string contentRootPath, string folderName)
    {
        var warnings = new List<string>();

        if (!string.IsNullOrWhiteSpace(configuredPath))
        {
            string? resolved = null;
            try
            {
                var trimmed = configuredPath.Trim();
                // Surrounding whitespace is trimmed first. A relative setting such as 'data' with
                // content root 'C:\app' becomes 'C:\app\data'.
                resolved = Path.IsPathRooted(trimmed)
                    ? Path.GetFullPath(trimmed)
                    : Path.GetFullPath(Path.Combine(contentRootPath, trimmed));
            }
            catch (Exception ex)
            {
                // A malformed setting is not fatal. It leaves resolved null and falls through to
                // the defaults with a warning.
                warnings.Add($"Storage:BasePath không hợp lệ ('{configuredPath}'): {ex.Message}. Sẽ dùng vị trí mặc định.");
            }

            if (resolved != null)
            {
                if (TryPrepare(resolved, out var error))
                {
                    // A usable configured path returns with an empty warning list.
                    return new Result(resolved, warnings);
                }
                warnings.Add($"Thư mục lưu trữ trong cấu hình không dùng được: {resolved} ({error}). Sẽ dùng vị trí mặc định.");
            }
        }

        // Candidates is a lazy iterator, so locations after the first success are never created.
        // The error from each failed location is discarded.
        foreach (var (candidate, label) in Candidates(folderName))
        {
            if (TryPrepare(candidate, out _))
            {
                // Using a fallback is always reported as a warning that names the folder and the
                // location it came from.
                warnings.Add($"Thư mục lưu trữ đang dùng: {candidate} ({label}).");
                return new Result(candidate, warnings);
            }
        }

        throw new InvalidOperationException(
            $"Không tạo được thư mục lưu trữ cho '{folderName}' ở bất kỳ vị trí mặc định nào. " +
            "Hãy đặt Storage:BasePath (hoặc biến môi trường Storage__BasePath) tới một thư mục ghi được.");
    }

    private static IEnumerable<(string Path, string Label)> Candidates(string folderName)
    {
        // The order is ProgramData, LocalAppData, the application folder, then the temp folder.
        // The first two are skipped when the platform returns no path for them.
        var commonAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        if (!string.IsNullOrWhiteSpace(commonAppData))
        {
            yield return (Path.Combine(commonAppData, folderName), "%ProgramData%");
        }

        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        if (!string.IsNullOrWhiteSpace(localAppData))
        {
            yield return (Path.Combine(localAppData, folderName), "%LocalAppData%");
        }

        yield return (Path.Combine(AppContext.BaseDirectory, folderName), "thư mục ứng dụng");
        yield return (Path.Combine(Path.GetTempPath(), folderName), "thư mục tạm");
    }

    /// <summary>Tạo thư mục (nếu cần) rồi thử ghi một file tạm để kiểm tra quyền ghi thật sự.</summary>
    public static bool TryPrepare(string directory, out string? error)
    {
        try
        {
            // CreateDirectory also succeeds when the folder already exists, so an existing
            // directory is only probed.
            Directory.CreateDirectory(directory);
            // A uniquely named probe file that is written and then deleted proves real write and
            // delete access.
            var probe = Path.Combine(directory, $".renrelin-write-probe-{Guid.NewGuid():N}.tmp");
            File.WriteAllText(probe, "ok");
            File.Delete(probe);
            error = null;
            return true;
        }
        catch (Exception ex)
        {
            // Any exception gives false, with 'TypeName: message' as the error text.
            error = $"{ex.GetType().Name}: {ex.Message}";
            return false;
        }
    }
}
