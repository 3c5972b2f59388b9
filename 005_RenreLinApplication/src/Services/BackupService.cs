/*
 * Packs a SQLite database, a paths summary and project image folders into a ZIP archive,
 * optionally passes it through BackupEncryption, and reverses the process on restore.
 * CreateBackupAsync stages everything in a fresh temp folder (database, settings, projects,
 * manifest.json), zips it and then hashes the final file. ReadManifestAsync and
 * ValidateBackupAsync only look inside an archive, while RestoreBackupAsync validates first, then
 * extracts the archive and copies the database and project folders into place. The timer-driven
 * auto backup uses the fields set by ConfigureAutoBackup and runs through RunAutoBackupNowAsync,
 * which an interlocked flag limits to one run at a time. Progress is pushed through
 * ProgressChanged at fixed percentages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using RenreLin.Shared;
using RenreLin.Shared.Helpers;
using RenreLin.Application.Security;

namespace RenreLin.Application.Services;

/// <summary>
/// Dịch vụ chịu trách nhiệm sao lưu (ZIP) và phục hồi dữ liệu dự án,
/// CSDL SQLite, cùng các tệp tin ảnh đi kèm.
/// </summary>
public class BackupService : IDisposable
{
    /// <summary>
    /// Created by ConfigureAutoBackup and torn down by StopAutoBackup; null means no schedule is
    /// active, which IsAutoBackupRunning reads as false.
    /// </summary>
    private System.Timers.Timer? _autoBackupTimer;
    /// <summary>
    /// Last settings given to ConfigureAutoBackup; RunAutoBackupNowAsync reads BackupPath,
    /// BackupType and MaxBackupCount from it on each run, so a manual run before any configuration
    /// uses the defaults of a new instance.
    /// </summary>
    private AutoBackupSettings _autoBackupSettings = new();
    /// <summary>
    /// Empty until ConfigureAutoBackup runs; while empty, RunAutoBackupNowAsync falls back to
    /// AppPaths.DatabasePath.
    /// </summary>
    private string _databasePath = string.Empty;
    /// <summary>
    /// Empty until ConfigureAutoBackup runs; while empty, RunAutoBackupNowAsync falls back to
    /// AppPaths.DataRoot, which ResolveProjectsRoot then extends with a projects folder.
    /// </summary>
    private string _projectStoragePath = string.Empty;
    /// <summary>
    /// 0 when idle and 1 while RunAutoBackupNowAsync is working; it is changed only through
    /// Interlocked, so a timer tick and a manual call cannot both start a backup.
    /// </summary>
    private int _autoBackupRunning;
    
    /// <summary>
    /// Copied into the AppVersion of each manifest this service writes.
    /// </summary>
    public string CurrentAppVersion { get; set; } = "1.0.0";

    /// <summary>
    /// Sự kiện báo tiến độ sao lưu / phục hồi.
    /// </summary>
    public event EventHandler<BackupProgress>? ProgressChanged;

    /// <summary>
    /// Sự kiện thông báo khi sao lưu tự động hoàn tất.
    /// </summary>
    public event EventHandler<BackupResult>? AutoBackupCompleted;

    /// <summary>
    /// Tạo bản sao lưu đầy đủ cho hệ thống
    /// </summary>
    public async Task<BackupResult> CreateBackupAsync(
        string databasePath,
        string projectStoragePath,
        string destinationFilePath,
        BackupOptions? options = null,
        List<BackupProjectInfo>? projectInfos = null,
        CancellationToken ct = default)
    {
        // Taken first, so Duration in every returned result, success or failure, covers the run up
        // to the moment the result is built.
        var startTime = DateTime.UtcNow;
        // A null options means BackupOptions defaults; the rest of the method reads options
        // without null checks.
        options ??= new BackupOptions();

        // A GUID-named staging folder for each call, so two backups running at once never share
        // files; the outer finally deletes it whatever the outcome.
        string tempBackupDir = Path.Combine(Path.GetTempPath(), $"RenreLin_backup_{Guid.NewGuid()}");
        Directory.CreateDirectory(tempBackupDir);

        try
        {
            ReportProgress("Khởi tạo sao lưu...", 0, "");

            // totalFiles counts the database, paths_info.json and each copied project file, but
            // not manifest.json; totalSize sums database and project bytes and is replaced by the
            // final archive length after zipping.
            int totalFiles = 0;
            long totalSize = 0;

            // 1. Sao lưu Database (dùng SQLite BackupDatabase API — đảm bảo nhất quán ngay cả khi đang lỗi WAL)
            ReportProgress("Sao lưu cơ sở dữ liệu...", 5, "");
            var dbSubDir = Path.Combine(tempBackupDir, "database");
            Directory.CreateDirectory(dbSubDir);
            
            // The fixed entry database/digitization.db is what ValidateBackupAsync and
            // RestoreBackupAsync look for, so renaming it here breaks both.
            var dbDest = Path.Combine(dbSubDir, "digitization.db");
            await BackupSqliteDatabaseAsync(databasePath, dbDest, ct);
            totalFiles++;
            totalSize += new FileInfo(dbDest).Length;

            // 2. Sao lưu Cấu hình tổng hợp (Dựa trên các cài đặt ánh xạ path)
            ReportProgress("Sao lưu cấu hình hệ thống...", 10, "");
            var configSubDir = Path.Combine(tempBackupDir, "settings");
            Directory.CreateDirectory(configSubDir);
            
            // Serialized from an anonymous object for reference only; RestoreBackupAsync never
            // reads paths_info.json back.
            var pathsInfo = new
            {
                DatabasePath = databasePath,
                ProjectStoragePath = projectStoragePath,
                ProjectsRootPath = ResolveProjectsRoot(projectStoragePath),
                ExportedAt = DateTime.UtcNow
            };
            string pathsInfoJson = JsonSerializer.Serialize(pathsInfo, new JsonSerializerOptions { WriteIndented = true });
            await File.WriteAllTextAsync(Path.Combine(configSubDir, "paths_info.json"), pathsInfoJson, ct);
            totalFiles++;

            // 3. Sao lưu thư mục ảnh/dự án theo chế độ sao lưu được chọn
            if (options.BackupType != BackupType.DatabaseOnly)
            {
                var projectsRoot = ResolveProjectsRoot(projectStoragePath);
                var dirsToBackup = new List<(string Name, string Path)>();
                // Both sets compare case-insensitively. seenPaths stops one folder from being
                // copied twice when both scans find it. seenNames stops two different folders from
                // landing in the same projects/<name> archive folder, where the second copy would
                // overwrite the first. The folder scan runs first, so it wins any tie.
                var seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // 3a. Quét thư mục projects (chia tách Raw/Processed/Thumbnails)
                if (Directory.Exists(projectsRoot))
                {
                    // Each direct subfolder of the projects root counts as one project and is
                    // named by its folder name.
                    var projDirs = Directory.GetDirectories(projectsRoot);
                    var dirsToScan = projDirs;
                    
                    // Filtering applies only when all three conditions hold; SelectedProjects with
                    // an empty id list or without projectInfos scans every folder, the same as a
                    // full file backup.
                    if (options.BackupType == BackupType.SelectedProjects && options.SelectedProjectIds.Count > 0 && projectInfos != null)
                    {
                        var selectedCodes = projectInfos
                            .Where(p => options.SelectedProjectIds.Contains(p.Id))
                            .Select(p => p.Code)
                            .ToHashSet(StringComparer.OrdinalIgnoreCase);
                            
                        // Folder names are matched against project codes, so a selected project
                        // whose folder name differs from its Code can be picked up only by the
                        // database-driven pass below.
                        dirsToScan = projDirs.Where(d => selectedCodes.Contains(Path.GetFileName(d))).ToArray();
                    }

                    foreach (var dir in dirsToScan)
                    {
                        // A folder whose path NormalizePath turns into null is skipped.
                        var normalized = StoragePathValidator.NormalizePath(dir);
                        var folderName = Path.GetFileName(dir);
                        // seenPaths.Add runs before seenNames.Add. A path whose name is a
                        // duplicate is therefore still recorded in seenPaths, and the database
                        // pass below will not add that path under another name.
                        if (normalized != null && seenPaths.Add(normalized) && seenNames.Add(folderName))
                        {
                            dirsToBackup.Add((folderName, dir));
                        }
                    }
                }

                // 3b. Bổ sung dựa vào thông tin từ Database (storage_path của từng dự án)
                if (projectInfos != null)
                {
                    // Same selection rule as the folder filter: ids narrow the list only when the
                    // list is non-empty.
                    var infosToBackup = options.BackupType == BackupType.SelectedProjects && options.SelectedProjectIds.Count > 0
                        ? projectInfos.Where(p => options.SelectedProjectIds.Contains(p.Id))
                        : projectInfos;

                    foreach (var info in infosToBackup)
                    {
                        // Projects without a storage path, or whose folder does not exist, are
                        // skipped silently.
                        if (string.IsNullOrWhiteSpace(info.StoragePath) || !Directory.Exists(info.StoragePath))
                            continue;

                        var normalizedPath = StoragePathValidator.NormalizePath(info.StoragePath);
                        // The archive folder name prefers the trimmed project Code and falls back
                        // to the last path segment, so a restore recreates the folder under the
                        // code and not under its original location.
                        var folderName = !string.IsNullOrWhiteSpace(info.Code)
                            ? info.Code.Trim()
                            : Path.GetFileName(normalizedPath ?? info.StoragePath);

                        if (normalizedPath != null
                            && !string.IsNullOrWhiteSpace(folderName)
                            && seenPaths.Add(normalizedPath)
                            && seenNames.Add(folderName))
                        {
                            // Stores the normalized path, while the folder scan above stores the
                            // raw directory path.
                            dirsToBackup.Add((folderName, normalizedPath));
                        }
                    }
                }

                if (dirsToBackup.Count > 0)
                {
                    ReportProgress("Sao lưu ảnh dự án...", 15, "");
                    var filesBackupDir = Path.Combine(tempBackupDir, "projects");
                    Directory.CreateDirectory(filesBackupDir);

                    for (int i = 0; i < dirsToBackup.Count; i++)
                    {
                        ct.ThrowIfCancellationRequested();
                        var (Name, Path) = dirsToBackup[i];
                        // Spreads project copies over 15 to 85 percent. With 4 projects, i = 0..3
                        // reports 15, 32, 50 and 67; this loop never reports 85 itself.
                        int percentage = 15 + (int)(((double)i / dirsToBackup.Count) * 70);
                        ReportProgress($"Sao lưu dự án: {Name}...", percentage, Name);

                        // System.IO.Path is spelled out because the deconstructed element named
                        // Path hides the Path class inside this loop.
                        var destSubDir = System.IO.Path.Combine(filesBackupDir, Name);
                        var (fileCount, byteSize) = await CopyDirectorySelectiveAsync(Path, destSubDir, options, ct);
                        
                        totalFiles += fileCount;
                        totalSize += byteSize;
                    }
                }
                else if (options.BackupType == BackupType.SelectedProjects && options.SelectedProjectIds.Count > 0)
                {
                    // Reached only when a selection was given but neither pass found a folder; the
                    // backup still goes on with the database and settings.
                    ReportProgress("Không tìm thấy thư mục của dự án đã chọn trong kho lưu trữ.", 15, "");
                }
            }

            ReportProgress("Tạo thông tin bản sao lưu...", 88, "");
            // The manifest lists every supplied project unless a non-empty selection narrows it.
            // This holds even for DatabaseOnly backups and for projects whose folder was not
            // found.
            var finalProjects = projectInfos ?? new List<BackupProjectInfo>();
            if (options.BackupType == BackupType.SelectedProjects && options.SelectedProjectIds.Count > 0)
            {
                finalProjects = finalProjects.Where(p => options.SelectedProjectIds.Contains(p.Id)).ToList();
            }

            // Checksum starts empty because the hash can only be taken of the finished archive,
            // which contains this manifest. The later values are set only on the returned record,
            // so the manifest.json inside the archive never carries the checksum, the encryption
            // flag or the final size.
            var manifest = new BackupManifest
            {
                Version = "1.0",
                AppVersion = CurrentAppVersion,
                CreatedAt = DateTime.UtcNow,
                MachineName = Environment.MachineName,
                BackupType = options.BackupType,
                IncludesDatabase = true,
                IncludesFiles = options.BackupType != BackupType.DatabaseOnly,
                IncludesSettings = true,
                Projects = finalProjects,
                TotalFiles = totalFiles,
                TotalSizeBytes = totalSize,
                Checksum = ""
            };

            // JsonStringEnumConverter writes BackupType by name; ReadManifestAsync and
            // RestoreBackupAsync deserialize with the same converter so they can read it back.
            var manifestJson = JsonSerializer.Serialize(manifest, new JsonSerializerOptions
            {
                WriteIndented = true,
                Converters = { new JsonStringEnumConverter() }
            });
            await File.WriteAllTextAsync(Path.Combine(tempBackupDir, "manifest.json"), manifestJson, ct);

            // 5. Nén toàn bộ thư mục tạm thành ZIP
            ReportProgress("Nén dữ liệu...", 90, "");
            // A bare file name has no directory part, so nothing is created and the file goes to
            // the current directory.
            var destDir = Path.GetDirectoryName(destinationFilePath);
            if (!string.IsNullOrEmpty(destDir)) Directory.CreateDirectory(destDir);
            
            // ZipFile.CreateFromDirectory throws when its target already exists, so an old file at
            // the destination is removed first; this also clears the path for the encrypted
            // output.
            if (File.Exists(destinationFilePath)) File.Delete(destinationFilePath);
            
            // Any non-blank password turns on encryption. The plain ZIP then goes to a second temp
            // file, and only the encrypted result is written to destinationFilePath.
            bool isEncrypted = !string.IsNullOrWhiteSpace(options.EncryptionPassword);
            string? tempPlainZipPath = null;
            string zipTarget = destinationFilePath;

            if (isEncrypted)
            {
                tempPlainZipPath = Path.Combine(Path.GetTempPath(), $"RenreLin_plain_{Guid.NewGuid():N}.zip");
                zipTarget = tempPlainZipPath;
            }

            try
            {
                // CreateFromDirectory is synchronous, so it runs on the thread pool; the token
                // only prevents it from starting and does not stop it mid-compression.
                // includeBaseDirectory false puts manifest.json and the database folder at the
                // archive root, which matches the entry names used when reading.
                await Task.Run(() => 
                {
                    ZipFile.CreateFromDirectory(tempBackupDir, zipTarget, options.CompressionLevel, includeBaseDirectory: false); 
                }, ct);

                if (isEncrypted)
                {
                    ReportProgress("Mã hóa dữ liệu bản sao lưu (AES-256-GCM)...", 93, "");
                    await BackupEncryption.EncryptFileAsync(zipTarget, destinationFilePath, options.EncryptionPassword!, ct);
                }
            }
            finally
            {
                // The plain archive is deleted whether or not encryption succeeded, so no
                // unencrypted copy stays in the temp folder.
                if (tempPlainZipPath != null && File.Exists(tempPlainZipPath))
                {
                    try { File.Delete(tempPlainZipPath); } catch { }
                }
            }

            // 6. Tính mã kiểm tra (Checksum) của file backup
            ReportProgress("Kiểm tra tính toàn vẹn...", 95, "");
            // Hashes the file actually written, which is the encrypted one when a password is set;
            // the result is lowercase SHA-256 hex, 64 characters long.
            var checksum = await ComputeFileChecksumAsync(destinationFilePath, ct);
            
            // `with` makes a copy of the record for the result only; the archive on disk is not
            // rewritten.
            manifest = manifest with 
            { 
                IsEncrypted = isEncrypted,
                Checksum = checksum, 
                TotalSizeBytes = new FileInfo(destinationFilePath).Length 
            };

            ReportProgress("Hoàn tất sao lưu!", 100, "");

            return new BackupResult
            {
                Success = true,
                FilePath = destinationFilePath,
                Manifest = manifest,
                Duration = DateTime.UtcNow - startTime
            };
        }
        catch (OperationCanceledException)
        {
            // Removes whatever file is at the destination and reports the cancellation as a failed
            // result instead of rethrowing.
            if (File.Exists(destinationFilePath)) 
            {
                try { File.Delete(destinationFilePath); } catch { }
            }
            return new BackupResult
            {
                Success = false,
                ErrorMessage = "Sao lưu đã bị hủy bởi người dùng.",
                Duration = DateTime.UtcNow - startTime
            };
        }
        catch (Exception ex)
        {
            // Every other error becomes a failed result carrying the exception message; nothing is
            // thrown, so callers must check Success.
            if (File.Exists(destinationFilePath))
            {
                try { File.Delete(destinationFilePath); } catch { }
            }
            return new BackupResult
            {
                Success = false,
                ErrorMessage = "Lỗi sao lưu: " + ex.Message,
                Duration = DateTime.UtcNow - startTime
            };
        }
        finally
        {
            // Runs after either return path has built its result; a failed delete is ignored.
            if (Directory.Exists(tempBackupDir))
            {
                try { Directory.Delete(tempBackupDir, recursive: true); } catch { }
            }
        }
    }

    /// <summary>
    /// API cũ giữ lại để tương thích ngược (tạo bản sao lưu đầy đủ trong thư mục backupDestinationPath).
    /// </summary>
    public async Task<string> CreateBackupAsync(string databasePath, string projectStoragePath, string backupDestinationPath, CancellationToken ct = default)
    {
        // The file name uses UTC time to the second, so two calls in the same second target the
        // same path and the second call overwrites the first.
        Directory.CreateDirectory(backupDestinationPath);
        var fileName = $"backup_{DateTime.UtcNow:yyyyMMdd_HHmmss}.zip";
        var destPath = Path.Combine(backupDestinationPath, fileName);
        // Always a Full backup with no project list and no password, so only folders found under
        // the projects root are included.
        var result = await CreateBackupAsync(databasePath, projectStoragePath, destPath, new BackupOptions { BackupType = BackupType.Full }, ct: ct);
        if (!result.Success)
        {
            // Unlike the main overload, this one reports failure as an exception carrying the
            // result's message.
            throw new InvalidOperationException(result.ErrorMessage);
        }
        return result.FilePath;
    }

    /// <summary>
    /// Kiểm tra xem tệp tin sao lưu có được mã hóa hay không.
    /// </summary>
    public static bool IsEncryptedBackup(string filePath) => BackupEncryption.IsEncrypted(filePath);

    /// <summary>
    /// Đọc thông tin Manifest từ tệp tin sao lưu (giải nén và đọc manifest.json không cần phải extract DB để nhanh).
    /// </summary>
    public async Task<BackupManifest?> ReadManifestAsync(string zipBackupPath, string? password = null, CancellationToken ct = default)
    {
        // Returns null instead of throwing for a missing file. The catch below does the same for a
        // non-ZIP file, a missing manifest, or any decryption or parse error.
        if (!File.Exists(zipBackupPath)) return null;

        string? inspectPath = zipBackupPath;
        string? tempDecrypted = null;

        try
        {
            // Xử lý file mã hóa trước khi inspect manifest
            if (BackupEncryption.IsEncrypted(zipBackupPath))
            {
                // Without a password the contents cannot be opened, so a stub manifest is returned
                // with only the encryption flag, file time and size; callers can check IsEncrypted
                // to ask for a password.
                if (string.IsNullOrEmpty(password))
                {
                    // Bản sao lưu mã hóa: trả về một manifest cơ bản để báo đây là file encrypted
                    return new BackupManifest
                    {
                        Version = "1.0",
                        CreatedAt = File.GetLastWriteTimeUtc(zipBackupPath),
                        IsEncrypted = true,
                        TotalSizeBytes = new FileInfo(zipBackupPath).Length
                    };
                }

                // Decrypts to a throwaway temp ZIP, which finally deletes.
                tempDecrypted = Path.Combine(Path.GetTempPath(), $"RenreLin_mf_{Guid.NewGuid():N}.zip");
                await BackupEncryption.DecryptFileAsync(zipBackupPath, tempDecrypted, password, ct);
                inspectPath = tempDecrypted;
            }

            // ZipFile.OpenRead is synchronous, so it is moved to the thread pool; the archive
            // stays open until the method ends, after the entry stream is disposed.
            using var archive = await Task.Run(() => ZipFile.OpenRead(inspectPath!), ct);
            var entry = archive.GetEntry("manifest.json");
            if (entry == null) return null;

            using var stream = entry.Open();
            var manifest = await JsonSerializer.DeserializeAsync<BackupManifest>(stream, new JsonSerializerOptions
            {
                Converters = { new JsonStringEnumConverter() }
            }, ct);

            if (manifest != null)
            {
                // Đánh dấu cờ IsEncrypted cho bản sao lưu đã được giải mã
                return tempDecrypted != null ? manifest with { IsEncrypted = true } : manifest;
            }
            return null;
        }
        catch
        {
            return null; // Không phải file ZIP hợp lệ hoặc không có manifest
        }
        finally
        {
            if (tempDecrypted != null && File.Exists(tempDecrypted))
            {
                try { File.Delete(tempDecrypted); } catch { }
            }
        }
    }

    /// <summary>
    /// Xác thực tính toàn vẹn của tệp ZIP backup (kiểm tra tồn tại manifest và DB).
    /// </summary>
    public async Task<bool> ValidateBackupAsync(string zipBackupPath, string? password = null, CancellationToken ct = default)
    {
        // Checks structure only: both required entries must exist. The stored checksum is not
        // compared and the database is not opened.
        if (!File.Exists(zipBackupPath)) return false;

        string? inspectPath = zipBackupPath;
        string? tempDecrypted = null;

        try
        {
            if (BackupEncryption.IsEncrypted(zipBackupPath))
            {
                // An encrypted file with no password counts as invalid.
                if (string.IsNullOrEmpty(password)) return false;
                tempDecrypted = Path.Combine(Path.GetTempPath(), $"RenreLin_val_{Guid.NewGuid():N}.zip");
                // Any exception from decryption or from opening the archive lands in the catch
                // below and yields false.
                await BackupEncryption.DecryptFileAsync(zipBackupPath, tempDecrypted, password, ct);
                inspectPath = tempDecrypted;
            }

            using var archive = await Task.Run(() => ZipFile.OpenRead(inspectPath!), ct);
            var manifestEntry = archive.GetEntry("manifest.json");
            if (manifestEntry == null) return false;

            // The same entry path CreateBackupAsync writes; ZIP entry names use forward slashes.
            var dbEntry = archive.GetEntry("database/digitization.db");
            if (dbEntry == null) return false;
            
            return true;
        }
        catch
        {
            return false;
        }
        finally
        {
            if (tempDecrypted != null && File.Exists(tempDecrypted))
            {
                try { File.Delete(tempDecrypted); } catch { }
            }
        }
    }

    /// <summary>
    /// Phục hồi từ tệp tin backup ZIP (giải nén, tái tạo DB SQLite, tái tạo các folder ảnh tương tự).
    /// </summary>
    public async Task RestoreBackupAsync(
        string zipBackupPath,
        string databaseTargetDirectory,
        string projectStorageTargetDirectory,
        string? password = null,
        CancellationToken ct = default)
    {
        if (!File.Exists(zipBackupPath))
            throw new FileNotFoundException("Không tìm thấy file sao lưu.", zipBackupPath);

        // 1. Kiểm tra encryption header
        bool isEncrypted = BackupEncryption.IsEncrypted(zipBackupPath);
        // Fails before any temp work is done when a password is needed but none was given.
        if (isEncrypted && string.IsNullOrEmpty(password))
            throw new InvalidOperationException("Bản sao lưu đã được mã hóa bằng mật khẩu. Vui lòng cung cấp mật khẩu để giải mã và khôi phục.");

        // 2. Xác thực file trước khi thực sự phục hồi
        if (!await ValidateBackupAsync(zipBackupPath, password, ct))
            throw new InvalidDataException("File sao lưu không hợp lệ, sai mật khẩu hoặc dữ liệu đã bị hư hại/giả mạo.");

        string tempExtractDir = Path.Combine(Path.GetTempPath(), $"RenreLin_restore_{Guid.NewGuid():N}");
        Directory.CreateDirectory(tempExtractDir);
        string? tempDecryptedZip = null;

        try
        {
            string sourceZipToExtract = zipBackupPath;

            // 3. Giải mã nếu có mã hóa
            if (isEncrypted)
            {
                ReportProgress("Giải mã dữ liệu bản sao lưu (AES-256-GCM)...", 5, "");
                tempDecryptedZip = Path.Combine(Path.GetTempPath(), $"RenreLin_dec_{Guid.NewGuid():N}.zip");
                await BackupEncryption.DecryptFileAsync(zipBackupPath, tempDecryptedZip, password!, ct);
                sourceZipToExtract = tempDecryptedZip;
            }

            ReportProgress("Giải nén dữ liệu sao lưu...", 10, "");
            // Extracts into a new, empty folder, so no existing files get in the way.
            await Task.Run(() => ZipFile.ExtractToDirectory(sourceZipToExtract, tempExtractDir), ct);

            // Đọc Manifest
            string manifestPath = Path.Combine(tempExtractDir, "manifest.json");
            BackupManifest? manifest = null;
            // A missing manifest is tolerated: manifest stays null and the file step below then
            // defaults to restoring files. A manifest that fails to parse throws out of the
            // method.
            if (File.Exists(manifestPath))
            {
                var jsonStr = await File.ReadAllTextAsync(manifestPath, ct);
                manifest = JsonSerializer.Deserialize<BackupManifest>(jsonStr, new JsonSerializerOptions { Converters = { new JsonStringEnumConverter() } });
            }

            // 3. Phục hồi Cơ sở dữ liệu SQLite
            ReportProgress("Khôi phục cơ sở dữ liệu...", 30, "");
            var dbExtractPath = Path.Combine(tempExtractDir, "database", "digitization.db");
            if (File.Exists(dbExtractPath))
            {
                Directory.CreateDirectory(databaseTargetDirectory);
                // The database is always restored as digitization.db in the target directory,
                // whatever name the live database had.
                var targetDbPath = Path.Combine(databaseTargetDirectory, "digitization.db");

                // Lưu bản sao an toàn của DB hiện tại trước khi ghi đè (nếu trùng đường dẫn)
                if (File.Exists(targetDbPath))
                {
                    // The current file is copied aside with a suffix of the form
                    // .pre_restore_yyyyMMdd_HHmmss.bak; nothing in this class removes these
                    // copies.
                    var preRestoreBackupPath = targetDbPath + $".pre_restore_{DateTime.UtcNow:yyyyMMdd_HHmmss}.bak";
                    File.Copy(targetDbPath, preRestoreBackupPath, overwrite: true);
                }

                // Any exception from here on goes to the caller. Only temp files are cleaned up,
                // and the .bak copy remains.
                File.Copy(dbExtractPath, targetDbPath, overwrite: true);

                // Dọn dẹp file WAL/SHM cũ nếu có
                foreach (var suffix in new[] { "-wal", "-shm" })
                {
                    var rFile = targetDbPath + suffix;
                    if (File.Exists(rFile))
                    {
                        try { File.Delete(rFile); } catch { }
                    }
                }
            }

            // 4. Phục hồi Tệp tin Dự án
            var filesExtractPath = Path.Combine(tempExtractDir, "projects");
            if (Directory.Exists(filesExtractPath))
            {
                // Files are restored when the manifest says the backup includes them, or when no
                // manifest could be read.
                var includesFiles = manifest?.IncludesFiles ?? true;
                if (includesFiles)
                {
                    // Project folders are merged into the target projects root, not into the
                    // original paths kept in paths_info.json or in project records.
                    var projectsTargetRoot = ResolveProjectsRoot(projectStorageTargetDirectory);
                    var projDirs = Directory.GetDirectories(filesExtractPath);
                    for (int i = 0; i < projDirs.Length; i++)
                    {
                        ct.ThrowIfCancellationRequested();
                        var folderName = Path.GetFileName(projDirs[i]);
                        // Spreads the restore over 40 to 95 percent; with 2 projects it reports
                        // 40, then 67.
                        int percentage = 40 + (int)(((double)i / projDirs.Length) * 55);
                        ReportProgress($"Khôi phục dự án: {folderName}...", percentage, folderName);

                        var targetSubDir = Path.Combine(projectsTargetRoot, folderName);
                        // Files with the same name are overwritten, and target files that are not
                        // in the backup are left in place.
                        Directory.CreateDirectory(targetSubDir);
                        
                        // Sao chép ghi đè file
                        await CopyDirectoryAsync(projDirs[i], targetSubDir, ct);
                    }
                }
            }

            ReportProgress("Hoàn tất khôi phục!", 100, "");
        }
        finally
        {
            if (tempDecryptedZip != null && File.Exists(tempDecryptedZip))
            {
                try { File.Delete(tempDecryptedZip); } catch { }
            }
            if (Directory.Exists(tempExtractDir))
            {
                try { Directory.Delete(tempExtractDir, recursive: true); } catch { }
            }
        }
    }

    /// <summary>
    /// Cấu hình sao lưu tự động
    /// </summary>
    public void ConfigureAutoBackup(AutoBackupSettings settings, string databasePath, string projectStoragePath)
    {
        // Settings and paths are stored even when auto backup ends up disabled, so a later
        // RunAutoBackupNowAsync still uses them.
        _autoBackupSettings = settings;
        _databasePath = databasePath;
        _projectStoragePath = projectStoragePath;

        // The previous timer is disposed before a new one is made, so repeated calls never stack
        // timers.
        StopAutoBackup();

        if (!settings.Enabled || settings.IntervalHours <= 0)
            return;

        // The interval is in milliseconds: 24 hours gives 86,400,000, and multiplying by 3600.0
        // keeps the product in floating point.
        _autoBackupTimer = new System.Timers.Timer(settings.IntervalHours * 3600.0 * 1000);
        _autoBackupTimer.Elapsed += OnAutoBackupTimerElapsed;
        // AutoReset repeats the tick every interval; the first backup happens one full interval
        // after this call, not right away.
        _autoBackupTimer.AutoReset = true;
        _autoBackupTimer.Start();
    }

    /// <summary>
    /// Tắt sao lưu tự động
    /// </summary>
    public void StopAutoBackup()
    {
        if (_autoBackupTimer != null)
        {
            _autoBackupTimer.Stop();
            // The handler is unhooked before disposal, so the disposed timer keeps no reference to
            // this service.
            _autoBackupTimer.Elapsed -= OnAutoBackupTimerElapsed;
            _autoBackupTimer.Dispose();
            _autoBackupTimer = null;
        }
    }

    /// <summary>
    /// Trả về trạng thái đang hoạt động của auto backup.
    /// </summary>
    public bool IsAutoBackupRunning => _autoBackupTimer?.Enabled ?? false;

    /// <summary>
    /// async void because timer Elapsed handlers must return void; RunAutoBackupNowAsync catches
    /// the exceptions raised inside its body.
    /// </summary>
    private async void OnAutoBackupTimerElapsed(object? sender, ElapsedEventArgs e)
    {
        await RunAutoBackupNowAsync();
    }

    /// <summary>
    /// Chạy runner sao lưu tự động ngay lập tức.
    /// </summary>
    public async Task<BackupResult> RunAutoBackupNowAsync(CancellationToken ct = default)
    {
        // Atomically changes the flag from 0 to 1. If the flag was already 1, this call returns a
        // Skipped result at once and does not raise AutoBackupCompleted.
        if (Interlocked.CompareExchange(ref _autoBackupRunning, 1, 0) != 0)
        {
            return new BackupResult { Success = false, Skipped = true, ErrorMessage = "Một bản sao lưu tự động khác đang chạy." };
        }

        try
        {
            var backupPath = _autoBackupSettings.BackupPath;
            if (string.IsNullOrWhiteSpace(backupPath))
            {
                backupPath = RenreLin.Shared.AppPaths.AutoBackupRoot;
            }

            var dbPath = string.IsNullOrWhiteSpace(_databasePath) ? RenreLin.Shared.AppPaths.DatabasePath : _databasePath;
            var storagePath = string.IsNullOrWhiteSpace(_projectStoragePath) ? RenreLin.Shared.AppPaths.DataRoot : _projectStoragePath;

            Directory.CreateDirectory(backupPath);

            // The auto_backup_ prefix is what GetLatestAutoBackup and CleanupOldAutoBackups match
            // on.
            var fileName = $"auto_backup_{DateTime.UtcNow:yyyyMMdd_HHmmss}.vhbackup";
            var destPath = Path.Combine(backupPath, fileName);

            // Only the type and the compression come from settings. No project list is passed, so
            // SelectedProjects filtering cannot apply, and any run other than DatabaseOnly copies
            // every folder under the projects root.
            var options = new BackupOptions
            {
                BackupType = _autoBackupSettings.BackupType,
                CompressionLevel = System.IO.Compression.CompressionLevel.Optimal
            };

            var result = await CreateBackupAsync(dbPath, storagePath, destPath, options, ct: ct);

            if (result.Success)
            {
                // Pruning runs only after a successful backup, so a failing schedule never removes
                // older files.
                CleanupOldAutoBackups(backupPath, _autoBackupSettings.MaxBackupCount);
            }

            // Raised on the calling thread, which is a thread-pool thread when the timer fires,
            // because no SynchronizingObject is set.
            AutoBackupCompleted?.Invoke(this, result);
            return result;
        }
        catch (Exception ex)
        {
            var failed = new BackupResult { Success = false, ErrorMessage = "Auto-backup thất bại: " + ex.Message };
            AutoBackupCompleted?.Invoke(this, failed);
            return failed;
        }
        finally
        {
            // Reset in finally, so an exception cannot leave the flag stuck at 1 and block every
            // later run.
            Interlocked.Exchange(ref _autoBackupRunning, 0);
        }
    }

    /// <summary>
    /// Lấy thông tin auto-backup mới nhất trong thư mục.
    /// </summary>
    public static FileInfo? GetLatestAutoBackup(string backupDirectory)
    {
        if (string.IsNullOrWhiteSpace(backupDirectory) || !Directory.Exists(backupDirectory)) return null;

        // Sorted by last-write time, not by the timestamp in the name; the pattern matches any
        // extension after the prefix.
        var files = Directory.GetFiles(backupDirectory, "auto_backup_*.*")
            .Select(f => new FileInfo(f))
            .OrderByDescending(f => f.LastWriteTimeUtc)
            .ToList();

        return files.FirstOrDefault();
    }

    /// <summary>
    /// Dọn dẹp tệp tin cũ dựa vào số lượng.
    /// </summary>
    public static void CleanupOldAutoBackups(string backupDirectory, int maxCount)
    {
        // A maxCount of zero or less turns pruning off; it does not delete everything.
        if (!Directory.Exists(backupDirectory) || maxCount <= 0) return;

        var files = Directory.GetFiles(backupDirectory, "auto_backup_*.*")
            .Select(f => new FileInfo(f))
            .OrderByDescending(f => f.LastWriteTimeUtc)
            .ToList();

        if (files.Count <= maxCount) return;

        // Keeps the maxCount newest files by write time: with maxCount 3 and five files, the two
        // oldest are deleted. Files that cannot be deleted are skipped.
        var toDelete = files.Skip(maxCount).ToList();
        foreach (var file in toDelete)
        {
            try { file.Delete(); } catch { }
        }
    }

    // ---- Private Helper Methods ----

    private static string ResolveProjectsRoot(string? storagePath)
    {
        // Blank input falls back to AppPaths.DataRoot plus a projects folder.
        if (string.IsNullOrWhiteSpace(storagePath))
        {
            return RenreLin.Shared.AppPaths.DataRoot + System.IO.Path.DirectorySeparatorChar + "projects";
        }
        // Trailing separators are trimmed so a path that already ends in projects is recognised,
        // case-insensitively. Example: C:\Data becomes C:\Data\projects, while C:\Data\Projects\
        // becomes C:\Data\Projects.
        var trimmed = storagePath.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
        if (string.Equals(System.IO.Path.GetFileName(trimmed), "projects", StringComparison.OrdinalIgnoreCase))
        {
            return trimmed;
        }
        return System.IO.Path.Combine(trimmed, "projects");
    }

    /// <summary>
    /// Sao lưu CSDL SQLite an toàn (tương thích cả rollback, WAL, close tiến trình khóa) 
    /// bằng BackupDatabase API của Microsoft.Data.Sqlite.
    /// </summary>
    private static async Task BackupSqliteDatabaseAsync(string sourcePath, string destPath, CancellationToken ct)
    {
        // The synchronous SQLite calls run on the thread pool; cancellation is honoured only
        // before the copy starts.
        await Task.Run(() =>
        {
            ct.ThrowIfCancellationRequested();
            // The source is opened read-only and without pooling, so no pooled handle keeps the
            // live database open after the copy.
            var sourceBuilder = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder
            {
                DataSource = sourcePath,
                Mode = Microsoft.Data.Sqlite.SqliteOpenMode.ReadOnly,
                Pooling = false
            };
            var destBuilder = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder
            {
                DataSource = destPath,
                Mode = Microsoft.Data.Sqlite.SqliteOpenMode.ReadWriteCreate,
                Pooling = false
            };

            using (var sourceConn = new Microsoft.Data.Sqlite.SqliteConnection(sourceBuilder.ToString()))
            using (var destConn = new Microsoft.Data.Sqlite.SqliteConnection(destBuilder.ToString()))
            {
                sourceConn.Open();
                destConn.Open();

                // Backup toàn vẹn (Online Backup) - luôn nhất quán
                sourceConn.BackupDatabase(destConn);
            }
            // Clears every Microsoft.Data.Sqlite connection pool in the process, not only pools
            // for these two files.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        }, ct);
    }

    /// <summary>
    /// Sao chép thư mục ảnh có lọc theo loại (Raw/Processed/Thumbnails) để giảm kích thước backup khi cần.
    /// </summary>
    private async Task<(int FileCount, long ByteSize)> CopyDirectorySelectiveAsync(
        string sourceDir, string destinationDir, BackupOptions options, CancellationToken ct)
    {
        var dir = new DirectoryInfo(sourceDir);
        if (!dir.Exists) return (0, 0);

        int totalFiles = 0;
        long totalBytes = 0;

        // Created even when the source folder holds no files.
        Directory.CreateDirectory(destinationDir);
        
        // Sao chép file trong thư mục
        var files = dir.GetFiles();
        foreach (var file in files)
        {
            ct.ThrowIfCancellationRequested();
            var targetFilePath = Path.Combine(destinationDir, file.Name);
            // `using var` inside the loop body disposes both streams at the end of each iteration,
            // so only one pair of files is open at a time.
            using var sourceStream = file.OpenRead();
            using var destinationStream = File.Create(targetFilePath);
            await sourceStream.CopyToAsync(destinationStream, ct);
            totalFiles++;
            // Adds the source length that was read when GetFiles ran.
            totalBytes += file.Length;
        }

        // Sao chép thư mục con (Raw, Processed, Thumbnails)
        var subDirs = dir.GetDirectories();
        foreach (var subDir in subDirs)
        {
            // The comparison uses lowercased names, so Processed and PROCESSED are both skipped,
            // and the recursion applies the filter at every depth, not only directly under the
            // project folder.
            var subDirNameLower = subDir.Name.ToLowerInvariant();

            // Bỏ qua thư mục Processed nếu không yêu cầu
            if (!options.IncludeProcessedImages && subDirNameLower == "processed")
                continue;

            // Bỏ qua thư mục Thumbnails nếu không yêu cầu
            if (!options.IncludeThumbnails && subDirNameLower == "thumbnails")
                continue;

            var targetSubDir = Path.Combine(destinationDir, subDir.Name);
            var (fc, bs) = await CopyDirectorySelectiveAsync(subDir.FullName, targetSubDir, options, ct);
            totalFiles += fc;
            totalBytes += bs;
        }

        return (totalFiles, totalBytes);
    }

    /// <summary>
    /// Sao chép thư mục đệ quy đơn giản (dùng khi ghi đè phục hồi)
    /// </summary>
    private static async Task CopyDirectoryAsync(string sourceDir, string destinationDir, CancellationToken ct)
    {
        // Unlike the selective copy, this copies every subfolder and counts nothing; File.Create
        // overwrites target files that already exist.
        var dir = new DirectoryInfo(sourceDir);
        if (!dir.Exists) return;

        DirectoryInfo[] dirs = dir.GetDirectories();
        Directory.CreateDirectory(destinationDir);

        FileInfo[] files = dir.GetFiles();
        foreach (FileInfo file in files)
        {
            ct.ThrowIfCancellationRequested();
            string tempPath = Path.Combine(destinationDir, file.Name);
            using (var sourceStream = file.OpenRead())
            using (var destinationStream = File.Create(tempPath))
            {
                await sourceStream.CopyToAsync(destinationStream, ct);
            }
        }

        foreach (DirectoryInfo subDir in dirs)
        {
            string tempPath = Path.Combine(destinationDir, subDir.Name);
            await CopyDirectoryAsync(subDir.FullName, tempPath, ct);
        }
    }

    private static async Task<string> ComputeFileChecksumAsync(string filePath, CancellationToken ct)
    {
        using var stream = File.OpenRead(filePath);
        var hashBytes = await SHA256.HashDataAsync(stream, ct);
        // Produces lowercase hex, the form stored as Checksum.
        return Convert.ToHexString(hashBytes).ToLowerInvariant();
    }

    /// <summary>
    /// Handlers run synchronously on the thread doing the backup or restore, before the next step
    /// starts.
    /// </summary>
    private void ReportProgress(string stage, int percent, string currentItem = "")
    {
        ProgressChanged?.Invoke(this, new BackupProgress
        {
            Stage = stage,
            PercentComplete = percent,
            CurrentItem = currentItem
        });
    }

    public void Dispose()
    {
        // Only the timer is released; an auto backup that is already running is not awaited.
        StopAutoBackup();
        GC.SuppressFinalize(this);
    }
}
