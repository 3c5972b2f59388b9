using System.Diagnostics;

namespace RenreLin.Shared;

public static class AppPaths
{
    // Product folder under %LOCALAPPDATA%. Defaults to "VHDoc"; Resolve falls back
    // to the legacy "RenreLin" folder when the data still lives there.
    public const string ProductFolderName = "VHDoc";
    public const string LegacyProductFolderName = "RenreLin";
    private const string DataDirectoryEnvVar = "VHDOC_DATA_DIR";
    // Vẫn đọc tên biến cũ để một thư mục dữ liệu đã có thể được reuse
    // trong giai đoạn chuyển tiếp.
    private const string LegacyDataDirectoryEnvVar = "RENRELIN_DATA_DIR";

    // Resolution is computed ONCE. DataRoot / DatabasePath / AutoBackupRoot are read
    // by several services, and every one of them would otherwise re-probe the
    // filesystem and possibly resolve a different directory. Caching also guarantees
    // diagnostics report the SAME target the app actually uses, and that the
    // resolution does not flip-flop with file-system timing.
    private static readonly object ResolutionGate = new();

    private static DataRootResolution? _cachedResolution;

    // Một lần thử migrate duy nhất mỗi tiến trình.
    private static bool _migrationAttempted;

    // Lý do migrate thất bại (nếu có), được đưa vào cảnh báo của thư mục dữ liệu.
    private static string? _migrationWarning;

    // Thư mục cũ vừa được chuyển sang đây lần khởi động này (null nếu không chuyển).
    private static string? _migratedFrom;

    private static DataRootResolution CurrentResolution
    {
        get
        {
            lock (ResolutionGate)
            {
                return _cachedResolution ?? (_cachedResolution = Resolve());
            }
        }
    }

    private static void InvalidateResolution()
    {
        lock (ResolutionGate)
        {
            _cachedResolution = null;
        }
    }

    public static string DataRoot => CurrentResolution.Root;

    public static string LegacyDataRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        LegacyProductFolderName);

    // Non-empty when we had to fall back away from the default %LOCALAPPDATA% path
    // (typically Windows controlled-folder-access blocking writes), so the user can
    // see WHERE the documents actually live instead of being told their data is gone.
    public static string? DataRootWarning => CurrentResolution.Warning;

    // Đường dẫn thư mục cũ vừa được chuyển sang VHDoc trong lần khởi động này
    // (null khi không chuyển).
    public static string? DataRootMigratedFrom => _migratedFrom;

    // File đánh dấu được ghi vào VHDoc ngay sau khi chuyển dữ liệu, nội dung là
    // đường dẫn thư mục cũ. Cho phép xác nhận bằng mắt mà không phải tra nhật ký.
    private const string LegacyMigrationMarkerFileName = ".renrelin-migrated";

    public static bool HasLegacyMigrationMarker =>
        File.Exists(Path.Combine(DataRoot, LegacyMigrationMarkerFileName));

    public static string DatabaseDirectory => Path.Combine(DataRoot, "database");

    public static string DatabasePath => Path.Combine(DatabaseDirectory, "digitization.db");

    public static string UserTessdataRoot => Path.Combine(DataRoot, "tessdata");

    // Offline license/trial record. Lives under the data root, NEVER under the
    // application directory — the app folder is read-only for an ordinary user
    // (C:\Program Files\... in installer mode).
    public static string LicenseRoot => Path.Combine(DataRoot, "license");

    public static string IdentityRoot => Path.Combine(DataRoot, "identity");

    public static string WebView2UserDataRoot => Path.Combine(DataRoot, "WebView2UserData");

    public static string AutoBackupRoot => Path.Combine(DataRoot, "backup", "auto");

    public static string LogsRoot => Path.Combine(DataRoot, "logs");

    public static string TempRoot => Path.Combine(DataRoot, "temp");

    public static string PaddleWorkerRoot => Path.Combine(DataRoot, "paddle_worker");

    public static string LocalesRoot => Path.Combine(DataRoot, "locales");

    public static string ModelsRoot => Path.Combine(DataRoot, "models");

    // True if the current process can actually create a file inside `directory`
    // right now. Some organisations enable Windows "Controlled folder access",
    // which silently blocks writes under %LOCALAPPDATA% — a bare try/catch around
    // Directory.CreateDirectory() reports success even when later writes fail.
    public static bool IsDirectoryWritable(string directory, out string? error)
    {
        try
        {
            Directory.CreateDirectory(directory);
            string probe = Path.Combine(directory, $".vhdoc-write-probe-{Guid.NewGuid():N}.tmp");
            File.WriteAllText(probe, "ok");
            File.Delete(probe);
            error = null;
            return true;
        }
        catch (Exception ex)
        {
            error = ex.GetType().Name + ": " + ex.Message;
            return false;
        }
    }

    // The ordered list of directories Resolve probes, exposed so diagnostics
    // can show exactly which paths are unwritable and why instead of just
    // "database locked" after the fact.
    public static (string Label, string Path)[] DiagnosticsCandidates()
    {
        string localDefault = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            ProductFolderName);
        string fromEnv = Environment.GetEnvironmentVariable(DataDirectoryEnvVar) ?? string.Empty;
        string legacyEnv = Environment.GetEnvironmentVariable(LegacyDataDirectoryEnvVar) ?? string.Empty;
        string legacyDefault = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            LegacyProductFolderName);
        string appDir = AppContext.BaseDirectory;
        string tempDir = Path.GetTempPath();
        return new[]
        {
            (DataDirectoryEnvVar, fromEnv),
            ("RENRELIN_DATA_DIR (legacy)", legacyEnv),
            ($"LocalAppData\\{ProductFolderName}", localDefault),
            ($"LocalAppData\\{LegacyProductFolderName} (legacy)", legacyDefault),
            ("Thư mục ứng dụng", appDir),
            ("Thư mục tạm", tempDir),
        };
    }

    // Chuyển dữ liệu từ thư mục RenreLin cũ sang thư mục VHDoc mới.
    // Ưu tiên rename (nhanh, ít lỗi khi thư mục được sync như OneDrive).
    // Nếu rename thất bại, chép vào thư mục tạm cạnh đó rồi rename xuống.
    public static bool TryMigrateLegacyData(string legacyRoot, string targetRoot, out string? error)
    {
        error = null;
        string? tempRoot = null;
        try
        {
            if (string.IsNullOrWhiteSpace(legacyRoot) || string.IsNullOrWhiteSpace(targetRoot))
            {
                return false;
            }

            if (!Directory.Exists(legacyRoot))
            {
                return false;
            }

            // Không ghi đè nếu thư mục VHDoc đã có database.
            if (Directory.Exists(targetRoot) && HasDatabase(targetRoot))
            {
                error = "Thư mục đích đã có database: " + targetRoot;
                return false;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(targetRoot) ?? targetRoot);

            // Xóa thư mục đích (rỗng hoặc chỉ có rác/log) nếu tồn tại để rename vào được.
            if (Directory.Exists(targetRoot))
            {
                Directory.Delete(targetRoot, recursive: true);
            }

            try
            {
                Directory.Move(legacyRoot, targetRoot);
                TryCreateCompatibilityLink(legacyRoot, targetRoot);
                TryWriteMigrationMarker(targetRoot, legacyRoot);
                return true;
            }
            catch
            {
                // Rename thất bại (ví dụ: thư mục đích bị khóa). Thử copy gián tiếp qua thư mục tạm.
                tempRoot = $"{targetRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)}.migrating_{Guid.NewGuid():N}";
                CopyDirectory(legacyRoot, tempRoot);

                if (Directory.Exists(targetRoot))
                {
                    Directory.Delete(targetRoot, recursive: true);
                }

                Directory.Move(tempRoot, targetRoot);

                // Thử đổi tên thư mục cũ vì rename lần 1 thất bại (có thể do OneDrive/sync giữ file)
                try
                {
                    string oldArchive = $"{legacyRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)}.migrated_{DateTime.Now:yyyyMMdd_HHmmss}";
                    Directory.Move(legacyRoot, oldArchive);
                    TryCreateCompatibilityLink(legacyRoot, targetRoot);
                }
                catch
                {
                    // Bỏ qua lỗi đổi tên thư mục cũ: dữ liệu đã nằm ở thư mục mới, đủ dùng.
                }

                TryWriteMigrationMarker(targetRoot, legacyRoot);
                return true;
            }
        }
        catch (Exception ex)
        {
            error = ex.GetType().Name + ": " + ex.Message;
            return false;
        }
        finally
        {
            if (tempRoot is not null && Directory.Exists(tempRoot))
            {
                try { Directory.Delete(tempRoot, recursive: true); } catch { }
            }
        }
    }

    // Chỉ migrate khi thư mục đích chưa tồn tại hoặc trống rỗng để tránh đè dữ liệu mới.
    private static bool ShouldMigrateLegacyData(string legacyRoot, string targetRoot)
    {
        if (!Directory.Exists(legacyRoot))
        {
            return false;
        }

        if (!Directory.Exists(targetRoot))
        {
            return true;
        }

        // Nếu VHDoc đã có file database, KHÔNG migrate đè.
        if (HasDatabase(targetRoot))
        {
            return false;
        }

        try
        {
            // Thư mục rỗng: an toàn migrate.
            if (!Directory.EnumerateFileSystemEntries(targetRoot).Any())
            {
                return true;
            }
        }
        catch
        {
            // Không đọc được thư mục đích: an toàn nhất là không ghi đè.
            return false;
        }

        // Thư mục có rác/log nhưng không có DB: migrate nếu RenreLin có DB.
        return HasDatabase(legacyRoot);
    }

    private static bool HasDatabase(string root)
    {
        try
        {
            return File.Exists(Path.Combine(root, "database", "digitization.db"));
        }
        catch
        {
            return false;
        }
    }

    private static void TryWriteMigrationMarker(string targetRoot, string legacyRoot)
    {
        try
        {
            Directory.CreateDirectory(targetRoot);
            File.WriteAllText(Path.Combine(targetRoot, LegacyMigrationMarkerFileName), legacyRoot);
        }
        catch
        {
            // Không ghi được marker thì thôi, dữ liệu đã nằm ở đúng chỗ.
        }
    }

    private static readonly char[] UnsafeCommandChars = { '"', '%' };

    private static bool HasUnsafeCommandChars(string? value) =>
        value is not null && value.IndexOfAny(UnsafeCommandChars) >= 0;

    private static bool TryCreateCompatibilityLink(string linkPath, string targetPath)
    {
        if (!OperatingSystem.IsWindows() || Directory.Exists(linkPath) || File.Exists(linkPath))
        {
            return false;
        }

        // Đường dẫn được đưa vào dòng lệnh cmd: từ chối ký tự có thể phá dấu nháy hoặc bị mở rộng.
        if (HasUnsafeCommandChars(linkPath) || HasUnsafeCommandChars(targetPath))
        {
            return false;
        }

        try
        {
            using Process? process = Process.Start(new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = $"/c mklink /J \"{linkPath}\" \"{targetPath}\"",
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
            if (process is null) return false;
            process.WaitForExit(5000);
            return process.HasExited
                && process.ExitCode == 0
                && Directory.Exists(linkPath);
        }
        catch
        {
            // Junction là tương thích phụ; thiếu link không được cản việc dùng bản mới.
            return false;
        }
    }

    private static void CopyDirectory(string source, string destination)
    {
        Directory.CreateDirectory(destination);
        foreach (string dir in Directory.EnumerateDirectories(source, "*", SearchOption.AllDirectories))
        {
            string relative = Path.GetRelativePath(source, dir);
            Directory.CreateDirectory(Path.Combine(destination, relative));
        }

        foreach (string file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            string relative = Path.GetRelativePath(source, file);
            string target = Path.Combine(destination, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(target) ?? destination);
            File.Copy(file, target, overwrite: true);
        }
    }

    // Chỉ dùng cho fixture kiểm thử: tắt việc tự động chuyển dữ liệu từ thư mục cũ.
    // Để false ở mọi nơi ngoài fixture kiểm thử.
    public static bool SuppressLegacyMigration { get; set; } = false;

    public static void TryMigrateLegacyDataIfNeeded()
    {
        // Chỉ thử một lần. Phải xong TRƯỚC khi Resolve chạy lần đầu,
        // vì resolution bị cache ngay sau lần đầu đó.
        if (_migrationAttempted) return;
        _migrationAttempted = true;

        if (SuppressLegacyMigration) return;

        string targetRoot = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            ProductFolderName);
        string legacyRoot = LegacyDataRoot;

        if (!ShouldMigrateLegacyData(legacyRoot, targetRoot)) return;

        if (TryMigrateLegacyData(legacyRoot, targetRoot, out string? migrateError))
        {
            _migratedFrom = legacyRoot;
            InvalidateResolution();
        }
        else
        {
            _migrationWarning =
                "Không thể tự động chuyển dữ liệu từ thư mục RenreLin cũ sang VHDoc." +
                "\nLý do: " + migrateError +
                "\nDữ liệu cũ vẫn còn nguyên tại: " + legacyRoot;
            InvalidateResolution();
        }
    }

    private static DataRootResolution Resolve()
    {
        string? notes = null;

        string fromEnv = Environment.GetEnvironmentVariable(DataDirectoryEnvVar)!;
        if (string.IsNullOrWhiteSpace(fromEnv))
        {
            fromEnv = Environment.GetEnvironmentVariable(LegacyDataDirectoryEnvVar)!;
        }
        if (!string.IsNullOrWhiteSpace(fromEnv))
        {
            if (IsDirectoryWritable(fromEnv, out string? envError))
            {
                return new DataRootResolution(fromEnv, Warning: null);
            }
            // NOTE: a broken VHDOC_DATA_DIR/RENRELIN_DATA_DIR is remembered and surfaced in
            // the warning below, but must NOT short-circuit to a non-writable path —
            // otherwise the user just sees a baffling "database locked" error instead
            // of a working recovery path.
            notes = $"{DataDirectoryEnvVar} ({fromEnv}): {envError}";
        }

        string localRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            ProductFolderName);
        string legacyRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            LegacyProductFolderName);

        if (!_migrationAttempted && HasDatabase(legacyRoot) && !HasDatabase(localRoot))
        {
            return new DataRootResolution(
                legacyRoot,
                "Dữ liệu đang ở thư mục cũ %LOCALAPPDATA%\\RenreLin; sẽ được chuyển sang VHDoc khi ứng dụng khởi động.");
        }

        // When automatic migration could not complete, using the complete legacy
        // directory is better than silently creating an empty VHDoc database and
        // making the user believe their library disappeared.
        if (_migrationWarning is not null && !HasDatabase(localRoot) &&
            Directory.Exists(legacyRoot) && IsDirectoryWritable(legacyRoot, out _))
        {
            return new DataRootResolution(
                legacyRoot,
                _migrationWarning + "\n\nỨng dụng đang tiếp tục dùng thư mục cũ để giữ nguyên dữ liệu.");
        }

        if (IsDirectoryWritable(localRoot, out string? localError))
        {
            return new DataRootResolution(localRoot, _migrationWarning);
        }
        notes ??= localRoot + ": " + localError;

        // VHDoc is not writable: keep using the legacy RenreLin folder while it is still
        // writable, so existing data stays in use instead of an empty fallback path.
        if (Directory.Exists(legacyRoot) && IsDirectoryWritable(legacyRoot, out _))
        {
            return new DataRootResolution(
                legacyRoot,
                "Không ghi được vào thư mục dữ liệu mới:\n" + notes +
                "\n\nỨng dụng đang tiếp tục dùng thư mục cũ: " + legacyRoot +
                ". Dữ liệu không bị mất; hãy kiểm tra quyền ghi của thư mục %LOCALAPPDATA%.");
        }

        // LocalAppData is blocked (typically controlled-folder-access on a managed
        // corporate Windows box): fall back to a folder next to the Host executable,
        // then to the user's temp directory.
        var fallbacks = new[]
        {
            (Path: Path.Combine(AppContext.BaseDirectory, "VHDocData"), Label: "thư mục ứng dụng"),
            (Path: Path.Combine(Path.GetTempPath(), ProductFolderName), Label: "thư mục tạm"),
        };

        foreach (var fallback in fallbacks)
        {
            if (IsDirectoryWritable(fallback.Path, out _))
            {
                return new DataRootResolution(
                    fallback.Path,
                    "Thư mục dữ liệu mặc định KHÔNG ghi được:\n" + notes + "\n\n" +
                    $"Ứng dụng đang dùng thay thế: {fallback.Path} ({fallback.Label}).\n\n" +
                    "Nguyên nhân thường gặp: tiến trình chạy trong môi trường bị hạn chế quyền (sandbox, chính sách nhóm, antivirus). " +
                    "Đặt biến môi trường VHDOC_DATA_DIR để chỉ định thư mục dữ liệu mong muốn."
                );
            }
        }

        // Nothing writable at all — hand back the original path and let the
        // downstream code report the real error (now including this context).
        return new DataRootResolution(localRoot, "Không có thư mục dữ liệu nào ghi được.\n" + notes);
    }

    private sealed record DataRootResolution(string Root, string? Warning, string? MigratedFrom = null);
}
