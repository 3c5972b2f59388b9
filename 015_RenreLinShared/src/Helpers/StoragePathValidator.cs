/*
 * Checks and places the folders chosen for application data and per-project data. NormalizePath
 * gives the shared canonical form: the comparison helpers, the project-folder resolver and the
 * project-level validation all pass their inputs through it and compare ordinally, ignoring case.
 * Validate runs a fixed chain of checks: length, drive root, reserved app folders, system folders,
 * network, user folders, a real write probe and free space. It stops at the first check that
 * returns a result and stamps the normalized path onto that result. ValidateProjectStoragePath
 * runs Validate first, then rejects data roots, the shared projects folder, reserved subfolders,
 * and paths that equal or nest with other projects' folders. No state is kept between calls; apart
 * from reading the file system, the only effect is the probe file that is written and deleted
 * during validation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RenreLin.Shared.Helpers;

public static class StoragePathValidator
{
    /// <summary>
    /// Threshold for the free-space warning. 500 * 1024 * 1024 = 524,288,000 bytes, which fits in
    /// int before it is widened to long. CheckFreeSpace warns only when the known free space is
    /// below this value.
    /// </summary>
    private const long MinFreeSpaceBytes = 500 * 1024 * 1024;

    private static readonly string[] BlockedFolderIds = new[]
    {
        "Windows",
        "System",
        "SystemX86",
        "ProgramFiles",
        "ProgramFilesX86",
        "CommonProgramFiles",
        "CommonProgramFilesX86"
    };

    /// <summary>
    /// Folders that only produce a Warning, and only on an exact match after trailing separators
    /// are trimmed. A subfolder such as Documents\Data passes CheckWarnedFolders.
    /// </summary>
    private static readonly Environment.SpecialFolder[] WarnedFolders = new[]
    {
        Environment.SpecialFolder.Desktop,
        Environment.SpecialFolder.DesktopDirectory,
        Environment.SpecialFolder.MyDocuments,
        Environment.SpecialFolder.MyDocuments,
        Environment.SpecialFolder.UserProfile
    };

    /// <summary>
    /// Upper bound on the length of the normalized base path. Validate checks it right after
    /// normalization, so a 201-character path fails before any drive, folder or disk check runs.
    /// </summary>
    private const int MaxBasePathLength = 200;

    /// <summary>
    /// Chuẩn hóa đường dẫn tuyệt đối: hỗ trợ trailing slash, normalized case-insensitive.
    /// </summary>
    public static string? NormalizePath(string? path)
    {
        // Null, empty or whitespace-only input gives null, which every caller here treats as "no
        // usable path".
        if (string.IsNullOrWhiteSpace(path)) return null;
        try
        {
            // The input is trimmed first, then GetFullPath resolves relative and dotted segments
            // against the current directory, so 'C:\Data\..\Store\' becomes 'C:\Store\'.
            var full = Path.GetFullPath(path.Trim());
            var root = Path.GetPathRoot(full);
            // A bare root such as 'C:\' keeps its separator. Trimming it would leave 'C:', which
            // means the current directory on drive C rather than the drive root.
            if (!string.IsNullOrEmpty(root) && string.Equals(full, root, StringComparison.OrdinalIgnoreCase))
            {
                return full;
            }
            // Every other path loses its trailing separators, so 'D:\Data\' and 'D:\Data' compare
            // equal.
            return full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        catch
        {
            // Any exception from GetFullPath or GetPathRoot, such as one caused by invalid
            // characters, becomes null instead of propagating.
            return null;
        }
    }

    public static bool NormalizedEquals(string? a, string? b)
    {
        var na = NormalizePath(a);
        var nb = NormalizePath(b);
        // Two unusable inputs are never equal. Both must normalize to non-null before the
        // case-insensitive comparison is made.
        return na != null && nb != null && string.Equals(na, nb, StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsSubPathOf(string? candidatePath, string? parentPath)
    {
        var nc = NormalizePath(candidatePath);
        var np = NormalizePath(parentPath);
        if (string.IsNullOrEmpty(nc) || string.IsNullOrEmpty(np)) return false;

        // Appending a separator to the parent makes the match respect segments: 'C:\Data2' is not
        // under 'C:\Data', and a path equal to its parent returns false, so callers test equality
        // separately. A root parent 'C:\' is trimmed to 'C:' and then gets its separator back.
        var parentWithSlash = np.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return nc.StartsWith(parentWithSlash, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Tính toán thư mục chứa dữ liệu theo chuẩn <c>{ROOT}\projects\{PROJECT_CODE}\</c>.
    /// </summary>
    public static string ResolveProjectStoragePath(string? baseOrSelectedPath, string? projectCode, string? defaultStorageRoot = null)
    {
        // A blank project code falls back to the literal folder name 'PROJECT'.
        var code = string.IsNullOrWhiteSpace(projectCode) ? "PROJECT" : projectCode.Trim();
        // The default root is defaultStorageRoot when it is given, otherwise AppPaths.DataRoot, in
        // normalized form. If normalization fails, the raw AppPaths.DataRoot is used.
        var defRoot = NormalizePath(string.IsNullOrWhiteSpace(defaultStorageRoot) ? AppPaths.DataRoot : defaultStorageRoot)
                      ?? AppPaths.DataRoot;

        var norm = NormalizePath(baseOrSelectedPath);
        if (string.IsNullOrEmpty(norm))
        {
            // With no selected path, the result is the standard layout defRoot\projects\CODE.
            return Path.Combine(defRoot, "projects", code);
        }

        // Nếu trùng chính xác ROOT => ROOT\projects\CODE
        if (string.Equals(norm, defRoot, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(norm, NormalizePath(AppPaths.DataRoot), StringComparison.OrdinalIgnoreCase))
        {
            // Both the default root and AppPaths.DataRoot are recognised here. For example, norm
            // 'E:\Root' matching the data root gives 'E:\Root\projects\ABC'.
            return Path.Combine(norm, "projects", code);
        }

        // The rules below are tried in order and the first match wins. lastWord is the final
        // segment of the normalized path.
        var lastWord = Path.GetFileName(norm);
        // Nếu trỏ vào thư mục 'projects' => norm\CODE
        if (string.Equals(lastWord, "projects", StringComparison.OrdinalIgnoreCase))
        {
            // 'E:\Root\projects' with code ABC gives 'E:\Root\projects\ABC'. This rule runs before
            // the parent check, so a selected folder named 'projects' is always treated as the
            // shared folder.
            return Path.Combine(norm, code);
        }

        // Nếu trùng khớp chính xác tên thư mục dự án => trả về trực tiếp norm
        if (string.Equals(lastWord, code, StringComparison.OrdinalIgnoreCase))
        {
            // The comparison ignores case, so 'E:\X\abc' is returned as is for code ABC.
            return norm;
        }

        // Nếu thư mục này đã tồn tại và chứa thư mục batches hoặc exports => để tương thích giữ nguyên norm
        try
        {
            // This is the only rule that reads the disk. An existing layout with batches or
            // exports subfolders is kept in place, and errors from the check are ignored so that
            // resolution continues with the next rule.
            if (Directory.Exists(Path.Combine(norm, "batches")) || Directory.Exists(Path.Combine(norm, "exports")))
            {
                return norm;
            }
        }
        catch
        {
        }

        var parentDir = Path.GetDirectoryName(norm);
        // Nếu thư mục cha là 'projects' => norm chính là thư mục dự án
        if (!string.IsNullOrEmpty(parentDir) && string.Equals(Path.GetFileName(parentDir), "projects", StringComparison.OrdinalIgnoreCase))
        {
            // 'E:\Root\projects\Other' is returned unchanged even when Other differs from the
            // project code.
            return norm;
        }

        // Thư mục tuỳ chỉnh do người dùng chọn => dữ liệu = norm\code
        return Path.Combine(norm, code);
    }

    /// <summary>
    /// Kiểm tra xem đường dẫn lưu trữ hiện tại có phải là đường dẫn mặc định chuẩn tuyến tính của dự án hay không.
    /// </summary>
    public static bool IsDefaultProjectStoragePath(string? projectStoragePath, string? projectCode, string? defaultStorageRoot = null)
    {
        // Resolving with no selected path yields the default layout. The method is true only when
        // the stored path normalizes to the same defRoot\projects\CODE, and a null stored path
        // gives false.
        var defPath = ResolveProjectStoragePath(null, projectCode, defaultStorageRoot);
        return NormalizedEquals(projectStoragePath, defPath);
    }

    /// <summary>
    /// Kiểm tra, xác thực đường dẫn thư mục lưu trữ tài nguyên xử lý cho Dự án.
    /// </summary>
    public static StoragePathValidationResult ValidateProjectStoragePath(
        string? candidatePath,
        string? appDataRoot = null,
        string? defaultStorageRoot = null,
        IEnumerable<string?>? existingProjectPaths = null,
        bool allowNetworkPath = true,
        string? excludeProjectPath = null,
        IEnumerable<string?>? existingProjectStoragePaths = null,
        bool requireProjectRootPath = false,
        bool allowUnused = false)
    {
        // If Validate reports the path as invalid or gives no normalized path, that result is
        // returned as is. Otherwise the same result, which may be a warning, is returned at the
        // end unless one of the project rules below replaces it with a failure.
        var result = Validate(candidatePath ?? string.Empty, allowNetworkPath, requireProjectRootPath);
        if (!result.IsValid || string.IsNullOrEmpty(result.NormalizedPath)) return result;

        // norm comes from Validate, so it is the full path with trailing separators trimmed. It is
        // compared below against NormalizePath output.
        var norm = result.NormalizedPath;

        // 1. Độc lập: Không trùng thư mục gốc ROOT
        var rootFolders = new[] { appDataRoot ?? AppPaths.DataRoot, defaultStorageRoot }
            .Where(r => !string.IsNullOrWhiteSpace(r))
            .Select(NormalizePath)
            .Where(r => r != null)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // The roots checked are appDataRoot (or AppPaths.DataRoot) and defaultStorageRoot. Blank
        // and unnormalizable values are dropped and duplicates are removed ignoring case, so the
        // same folder is not checked twice.
        foreach (var rf in rootFolders)
        {
            if (string.Equals(norm, rf, StringComparison.OrdinalIgnoreCase))
            {
                return StoragePathValidationResult.Fail("Không thể dùng trực tiếp thư mục gốc dữ liệu ứng dụng làm thư mục của một dự án.", norm);
            }
            // Only the shared projects folder itself is rejected. Its children, such as
            // 'ROOT\projects\ABC', pass this loop.
            var projectsDir = Path.Combine(rf!, "projects");
            if (string.Equals(norm, projectsDir, StringComparison.OrdinalIgnoreCase))
            {
                return StoragePathValidationResult.Fail("Không thể dùng trực tiếp thư mục 'projects' chung làm thư mục của một dự án riêng.", norm);
            }

            // Each reserved subfolder blocks both the folder itself and anything beneath it, for
            // example 'ROOT\backup\p1'.
            foreach (var sub in ReservedAppSubfolders)
            {
                var blocked = Path.Combine(rf!, sub);
                if (string.Equals(norm, blocked, StringComparison.OrdinalIgnoreCase) || IsSubPathOf(norm, blocked))
                {
                    return StoragePathValidationResult.Fail($"Không được đặt thư mục dự án bên trong thư mục hệ thống '{sub}'.", norm);
                }
            }
        }

        // 2. Độc lập: Không bị chồng lấn (Overlap) với thư mục của các dự án khác
        if (existingProjectPaths != null || existingProjectStoragePaths != null)
        {
            // Both path lists are treated the same way, and either one may be null.
            foreach (var exPath in (existingProjectPaths ?? []).Concat(existingProjectStoragePaths ?? []))
            {
                var exNorm = NormalizePath(exPath);
                // Unusable entries are skipped. The project's own current path,
                // excludeProjectPath, is also skipped, so re-validating an existing project does
                // not collide with itself.
                if (string.IsNullOrEmpty(exNorm) || NormalizedEquals(exNorm, excludeProjectPath)) continue;

                if (string.Equals(norm, exNorm, StringComparison.OrdinalIgnoreCase))
                {
                    return StoragePathValidationResult.Fail($"Thư mục lưu trữ này đang được sử dụng bởi một dự án khác ({exNorm}).", norm);
                }

                // Nesting is checked in both directions. A candidate 'E:\P\A\sub' under the
                // existing 'E:\P\A' fails, and so does a candidate 'E:\P' that contains it.
                if (IsSubPathOf(norm, exNorm) || IsSubPathOf(exNorm, norm))
                {
                    return StoragePathValidationResult.Fail($"Thư mục lưu trữ không được nằm lồng bên trong hoặc bao trùm thư mục của dự án khác ({exNorm}).", norm);
                }
            }
        }

        // Reaching this point means no project rule failed, so Validate's result stands, including
        // any warning it carries.
        return result;
    }

    /// <summary>
    /// Validate a candidate storage path khi user chọn Thư mục lưu trữ dữ liệu / Thư mục dữ liệu Dự án.
    /// </summary>
    public static StoragePathValidationResult Validate(string path, bool allowNetworkPath = true, bool requireProjectRootPath = false)
    {
        // Whitespace-only input is rejected here. Unlike NormalizePath, the text is not trimmed
        // before GetFullPath.
        if (string.IsNullOrWhiteSpace(path))
        {
            return new StoragePathValidationResult(StoragePathValidationLevel.Error, "Đường dẫn lưu trữ không được để trống.");
        }

        string normalized;
        try
        {
            // Trailing separators are trimmed even from a root, so 'C:\' becomes 'C:'. IsRootDrive
            // relies on this when it compares against the trimmed root.
            normalized = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        catch (Exception ex)
        {
            // A GetFullPath exception becomes an Error that carries the exception message and has
            // no normalized path.
            return new StoragePathValidationResult(StoragePathValidationLevel.Error, $"Đường dẫn không hợp lệ: {ex.Message}");
        }

        // 1. Validate độ dài thư mục gốc lưu trữ (tối đa 200 ký tự)
        if (normalized.Length > MaxBasePathLength)
        {
            return new StoragePathValidationResult(StoragePathValidationLevel.Error, $"Đường dẫn quá dài ({normalized.Length} ký tự). Tối đa {MaxBasePathLength} ký tự để đảm bảo các thư mục con không vượt giới hạn Windows.", normalized);
        }

        // 2. Chặn root drive
        if (IsRootDrive(normalized))
        {
            return new StoragePathValidationResult(StoragePathValidationLevel.Error, "Không được chọn thư mục gốc ổ đĩa (VD: C:\\, D:\\) làm thư mục lưu trữ. Vui lòng chọn hoặc tạo một thư mục con.", normalized);
        }

        // 2b. Thư mục dự án không được là thư mục gốc dữ liệu, thư mục 'projects' chung hay thư mục hệ thống của ứng dụng
        if (requireProjectRootPath)
        {
            // This branch looks only at AppPaths.DataRoot and its projects and reserved
            // subfolders. ValidateProjectStoragePath also checks custom roots.
            var dataRoot = NormalizePath(AppPaths.DataRoot);
            if (NormalizedEquals(normalized, dataRoot) || NormalizedEquals(normalized, Path.Combine(dataRoot!, "projects")) ||
                ReservedAppSubfolders.Any(sub => NormalizedEquals(normalized, Path.Combine(dataRoot!, sub)) || IsSubPathOf(normalized, Path.Combine(dataRoot!, sub))))
            {
                return new StoragePathValidationResult(StoragePathValidationLevel.Error, "Thư mục này không thể dùng làm thư mục của một dự án.", normalized);
            }
        }

        // 3. Chặn thư mục hệ thống Windows & Program Files
        var blockedResult = CheckBlockedSystemFolders(normalized);
        // From here on, each helper returns null to let the chain continue. The first non-null
        // result ends validation and has the normalized path attached, because the helpers build
        // their results without it.
        if (blockedResult != null) return blockedResult with { NormalizedPath = normalized };

        // 4. Kiểm tra tính khả dụng của ổ đĩa mạng (nếu được yêu cầu)
        var networkResult = CheckNetworkPath(normalized, allowNetworkPath);
        if (networkResult != null) return networkResult with { NormalizedPath = normalized };

        // 5. Cảnh báo thư mục người dùng thông thường (Desktop, Documents, User Profile root)
        var warnResult = CheckWarnedFolders(normalized);
        // Warnings also end the chain. A reachable network path, or an exact Desktop, Documents or
        // profile folder, is returned with its warning before the write and free-space checks run.
        if (warnResult != null) return warnResult with { NormalizedPath = normalized };

        // 6. Kiểm tra quyền ghi thực tế
        var writeResult = CheckWritePermission(normalized);
        // The write probe runs only after every earlier check has passed, so nothing is ever
        // written into a blocked system folder.
        if (writeResult != null) return writeResult with { NormalizedPath = normalized };

        // 7. Kiểm tra dung lượng trống
        var freeResult = CheckFreeSpace(normalized);
        if (freeResult != null) return freeResult with { NormalizedPath = normalized };

        // This Valid result is reached only when all of the step helpers returned null.
        return new StoragePathValidationResult(StoragePathValidationLevel.Valid, "Đường dẫn lưu trữ hợp lệ.", normalized);
    }

    /// <summary>
    /// Kiểm tra xem đường dẫn có phải là đường dẫn mạng (UNC NAS/LAN/DFS) hay mapped drive hay không.
    /// </summary>
    public static bool IsNetworkPath(string? path)
    {
        if (string.IsNullOrEmpty(path)) return false;

        // A UNC form with either slash style, such as '\\nas\share\data', counts as a network path
        // without touching the disk.
        if (path.StartsWith(@"\\") || path.StartsWith("//"))
        {
            return true;
        }

        try
        {
            var root = Path.GetPathRoot(path);
            // Only drive-letter roots such as 'Z:\' are asked for their drive type, which is how
            // mapped network drives are caught. Other roots fall through to false.
            if (!string.IsNullOrEmpty(root) && root.Length >= 2 && char.IsLetter(root[0]) && root[1] == ':')
            {
                var drive = new DriveInfo(root);
                return drive.DriveType == DriveType.Network;
            }
        }
        catch
        {
        }

        // Any exception from GetPathRoot or DriveInfo also ends here as false.
        return false;
    }

    /// <summary>
    /// Kiểm tra ổ đĩa mạng có thể truy cập được không.
    /// </summary>
    public static bool IsNetworkPathAccessible(string? path)
    {
        // Local paths count as accessible, so the real test applies only to network paths.
        if (!IsNetworkPath(path)) return true;

        try
        {
            var root = Path.GetPathRoot(path);
            if (!string.IsNullOrEmpty(root))
            {
                // Reachability is judged by whether the share or mapped-drive root exists. An
                // empty root or an exception gives false.
                return Directory.Exists(root);
            }
        }
        catch
        {
            return false;
        }

        return false;
    }

    /// <summary>
    /// Trả về số bytes dung lượng trống của ổ đĩa chứa thư mục lưu trữ.
    /// Trả về -1 nếu không thể xác định.
    /// </summary>
    public static long GetAvailableFreeSpace(string path)
    {
        try
        {
            var root = Path.GetPathRoot(path);
            // -1 covers an empty root, a drive that is not ready, and any exception, such as a
            // root that DriveInfo does not accept. Callers treat a negative value as unknown.
            if (string.IsNullOrEmpty(root)) return -1;
            var drive = new DriveInfo(root);
            if (drive.IsReady)
            {
                return drive.AvailableFreeSpace;
            }
        }
        catch
        {
        }
        return -1;
    }

    // ===== Private validation steps =====

    private static bool IsRootDrive(string normalizedPath)
    {
        var root = Path.GetPathRoot(normalizedPath);
        if (string.IsNullOrEmpty(root)) return false;
        // The comparison uses the root without its separator because Validate has already trimmed
        // the path: 'C:' matches root 'C:\'. A UNC share root such as '\\nas\share' equals its own
        // root, so it is also treated as a drive root.
        return string.Equals(normalizedPath, root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
    }

    private static StoragePathValidationResult? CheckBlockedSystemFolders(string normalizedPath)
    {
        foreach (var spec in new[]
        {
            Environment.SpecialFolder.Windows,
            Environment.SpecialFolder.System,
            Environment.SpecialFolder.SystemX86,
            Environment.SpecialFolder.ProgramFiles,
            Environment.SpecialFolder.ProgramFilesX86,
            Environment.SpecialFolder.CommonProgramFiles,
            Environment.SpecialFolder.CommonProgramFilesX86
        })
        {
            try
            {
                var sys = Environment.GetFolderPath(spec);
                // A folder that resolves to an empty string on this platform is skipped. An
                // exception while resolving one folder skips only that folder.
                if (string.IsNullOrEmpty(sys)) continue;
                sys = sys.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                // The check matches the folder itself or anything under it. The appended separator
                // keeps 'C:\Windows2' from matching 'C:\Windows'.
                if (string.Equals(normalizedPath, sys, StringComparison.OrdinalIgnoreCase) ||
                    normalizedPath.StartsWith(sys + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    return new StoragePathValidationResult(StoragePathValidationLevel.Error, $"Không được chọn thư mục hệ thống \"{sys}\" hoặc thư mục con của nó làm nơi lưu trữ. Việc ghi dữ liệu vào đây có thể gây hỏng hệ điều hành hoặc phần mềm.");
                }
            }
            catch
            {
            }
        }
        return null;
    }

    private static StoragePathValidationResult? CheckWarnedFolders(string normalizedPath)
    {
        foreach (var spec in WarnedFolders)
        {
            try
            {
                var folder = Environment.GetFolderPath(spec);
                if (string.IsNullOrEmpty(folder)) continue;
                folder = folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                // Only an exact match triggers the warning, and the comparison ignores case.
                if (string.Equals(normalizedPath, folder, StringComparison.OrdinalIgnoreCase))
                {
                    // Desktop and DesktopDirectory share one label. Any other folder falls back to
                    // its enum name.
                    var friendlyName = spec switch
                    {
                        Environment.SpecialFolder.Desktop or Environment.SpecialFolder.DesktopDirectory => "Màn hình nền (Desktop)",
                        Environment.SpecialFolder.MyDocuments => "Tài liệu (Documents)",
                        Environment.SpecialFolder.UserProfile => "Hồ sơ người dùng (User Profile)",
                        _ => spec.ToString()
                    };

                    return new StoragePathValidationResult(StoragePathValidationLevel.Warning, $"Bạn đang chọn thư mục \"{friendlyName}\" làm nơi lưu trữ. Hệ thống sẽ tạo nhiều thư mục con (projects, temp, backup...) tại đây. Bạn có chắc chắn muốn tiếp tục?");
                }
            }
            catch
            {
            }
        }
        return null;
    }

    private static StoragePathValidationResult? CheckNetworkPath(string normalizedPath, bool allowNetworkPath)
    {
        // Local paths return null so the chain continues.
        if (!IsNetworkPath(normalizedPath)) return null;

        if (!allowNetworkPath)
        {
            return new StoragePathValidationResult(StoragePathValidationLevel.Error, "Đường dẫn mạng (NAS/LAN) không được phép cho mục đích này.");
        }

        if (!IsNetworkPathAccessible(normalizedPath))
        {
            return new StoragePathValidationResult(StoragePathValidationLevel.Error, "Không thể truy cập đường dẫn mạng. Vui lòng kiểm tra kết nối mạng và quyền truy cập.");
        }

        // An allowed, reachable network path always yields a Warning, which makes Validate stop
        // before the write and free-space checks.
        return new StoragePathValidationResult(StoragePathValidationLevel.Warning,
            "Bạn đang chọn thư mục trên ổ đĩa mạng (NAS/LAN).\n\n" +
            "⚠ Lưu ý quan trọng:\n" +
            "• Tốc độ đọc/ghi có thể chậm hơn ổ đĩa cục bộ.\n" +
            "• Nếu mạng bị ngắt, dữ liệu đang xử lý có thể bị lỗi.\n" +
            "• KHÔNG NÊN đặt cơ sở dữ liệu SQLite trên đường dẫn mạng.\n\n" +
            "Bạn có chắc chắn muốn tiếp tục?");
    }

    private static StoragePathValidationResult? CheckWritePermission(string normalizedPath)
    {
        try
        {
            // Tìm thư mục gốc/mẹ gần nhất để kiểm tra quyền ghi vào nó
            var checkDir = normalizedPath;
            // The chosen folder may not exist yet, so the loop walks up to the nearest existing
            // ancestor. For 'E:\New\Sub' with only 'E:\' present, the probe goes into 'E:\'.
            while (!Directory.Exists(checkDir))
            {
                var parent = Path.GetDirectoryName(checkDir);
                // GetDirectoryName returns null at a root, so a missing drive ends the walk with
                // an Error instead of looping forever.
                if (string.IsNullOrEmpty(parent) || parent == checkDir)
                {
                    return new StoragePathValidationResult(StoragePathValidationLevel.Error, "Không tìm thấy ổ đĩa hoặc thư mục gốc. Vui lòng kiểm tra lại đường dẫn.");
                }
                checkDir = parent;
            }

            // The Guid in the file name keeps concurrent probes from clashing, and the file is
            // deleted right after it is written.
            var testFile = Path.Combine(checkDir, $".renrelin_write_test_{Guid.NewGuid():N}");
            File.WriteAllText(testFile, "test");
            File.Delete(testFile);
        }
        catch (UnauthorizedAccessException)
        {
            // Access-denied and security errors append process diagnostics, while IO errors report
            // the exception message instead. Other exception types are not caught in this method.
            return new StoragePathValidationResult(StoragePathValidationLevel.Error, "Không có quyền ghi vào thư mục này. Vui lòng chọn thư mục khác hoặc liên hệ quản trị viên hệ thống." + TokenDiagnostics());
        }
        catch (IOException ex)
        {
            return new StoragePathValidationResult(StoragePathValidationLevel.Error, $"Không thể ghi vào thư mục: {ex.Message}");
        }
        catch (System.Security.SecurityException)
        {
            return new StoragePathValidationResult(StoragePathValidationLevel.Error, "Bị từ chối truy cập bởi chính sách bảo mật. Vui lòng chọn thư mục khác." + TokenDiagnostics());
        }
        return null;
    }

    private static string TokenDiagnostics()
    {
        // Diagnostics are produced only on Windows. Any failure yields an empty string so that the
        // main message still shows.
        if (!OperatingSystem.IsWindows()) return string.Empty;
        try { return "\n\n--- Chẩn đoán tiến trình ---\n" + ProcessDiagnostics.DescribeCurrentToken(); }
        catch { return string.Empty; }
    }

    private static StoragePathValidationResult? CheckFreeSpace(string normalizedPath)
    {
        var free = GetAvailableFreeSpace(normalizedPath);
        // Unknown free space (-1) gives no warning. For example, 300 MB free is 314,572,800 bytes,
        // which is below 524,288,000, so the warning shows freeMb formatted as 300 with no
        // decimals.
        if (free >= 0 && free < MinFreeSpaceBytes)
        {
            var freeMb = free / (1024.0 * 1024.0);
            return new StoragePathValidationResult(StoragePathValidationLevel.Warning,
                $"Ổ đĩa chỉ còn {freeMb:F0} MB trống (khuyến nghị tối thiểu 500 MB). " +
                "Quá trình scan và xử lý ảnh có thể thất bại nếu hết dung lượng. " +
                "Bạn có chắc chắn muốn tiếp tục?");
        }
        return null;
    }

    /// <summary>
    /// Reserved subfolder names under a data root. ValidateProjectStoragePath and Validate both
    /// reject these folders and anything inside them, matching names without regard to case.
    /// </summary>
    public static readonly string[] ReservedAppSubfolders = new[]
    {
        "database", "temp", "backup", "logs", "repository", "exports",
        "tessdata", "license", "identity", "WebView2UserData", "paddle_worker",
        "locales", "models"
    };
}
