/*
 * Builds an archival submission package as a folder of copied files and metadata, hashes every
 * piece with SHA-256, and records it in the database and the audit log. It can later re-check such
 * a folder against its manifest. CreateSipPackageAsync fills data/ and metadata/ and then writes
 * manifest-sha256.txt, with one "HASH  relative/path" line per file. ValidatePackageAsync reads
 * that same two-space format back. The two methods share nothing but this on-disk layout.
 */
using System.Text;
using System.Text.Json;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;
using RenreLin.Domain.Interfaces;
using RenreLin.Persistence;
using Microsoft.EntityFrameworkCore;

namespace RenreLin.Application.Services;

/// <summary>
/// Dịch vụ đóng gói Lưu trữ theo Tiêu chuẩn Quốc tế OAIS (Open Archival Information System).
/// Tự động đóng gói kho tài liệu thành SIP (Submission Information Package) thực biên, kết xuất tệp AIP (Archival Information Package)
/// và đối soát sai lệch băm SHA-256 siêu dữ liệu lưu trữ.
/// </summary>
public class OaisPackagingService : IOaisPackagingService
{
    private readonly AppDbContext _dbContext;
    private readonly IAuditService _auditService;

    public OaisPackagingService(AppDbContext dbContext, IAuditService auditService)
    {
        _dbContext = dbContext ?? throw new ArgumentNullException(nameof(dbContext));
        _auditService = auditService ?? throw new ArgumentNullException(nameof(auditService));
    }

    public async Task<ArchivalPackage> CreateSipPackageAsync(
        string packageIdentifier,
        string title,
        IEnumerable<string> filePaths,
        ArchivalMetadata metadata,
        string createdBy,
        string destinationDirectory,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(packageIdentifier);
        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        ArgumentNullException.ThrowIfNull(filePaths);
        ArgumentNullException.ThrowIfNull(metadata);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationDirectory);

        // The folder name uses packageIdentifier exactly as passed, but the stored row keeps a
        // trimmed copy, so the two can differ by surrounding spaces.
        string packageFolder = Path.Combine(destinationDirectory, packageIdentifier);
        string dataFolder = Path.Combine(packageFolder, "data");
        string metadataFolder = Path.Combine(packageFolder, "metadata");

        Directory.CreateDirectory(dataFolder);
        Directory.CreateDirectory(metadataFolder);

        var manifestLines = new List<string>();
        long totalSizeBytes = 0;
        int itemCount = 0;
        var usedFileNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // 1. Thực hiện sao chép xác thực tệp dữ liệu và băm SHA-256 từng tệp (OAIS Ingest)
        foreach (var sourcePath in filePaths)
        {
            // A missing source throws in the middle of the loop. Files copied before it remain in
            // the package folder, and nothing reaches the database.
            if (!File.Exists(sourcePath))
            {
                throw new FileNotFoundException($"Không tìm thấy tệp nộp lưu: {sourcePath}");
            }

            string fileName = Path.GetFileName(sourcePath);
            int duplicateIndex = 1;
            // Name clashes are checked case-insensitively, and the suffix counts up until the name
            // is free. For example, a second scan.pdf becomes scan_1.pdf, and a third becomes
            // scan_2.pdf.
            while (!usedFileNames.Add(fileName))
            {
                fileName = $"{Path.GetFileNameWithoutExtension(sourcePath)}_{duplicateIndex++}{Path.GetExtension(sourcePath)}";
            }
            string destPath = Path.Combine(dataFolder, fileName);

            // Copy file
            File.Copy(sourcePath, destPath, overwrite: true);

            // Tính toán SHA-256 tệp
            var fileBytes = await File.ReadAllBytesAsync(destPath, ct);
            // The hash is taken from the copied file, so the manifest describes the bytes that are
            // actually inside the package.
            var fileHashBytes = System.Security.Cryptography.SHA256.HashData(fileBytes);
            string fileHash = Convert.ToHexString(fileHashBytes);

            // TotalSizeBytes counts the data files plus the metadata JSON. The manifest file is
            // not included.
            totalSizeBytes += fileBytes.Length;
            itemCount++;

            manifestLines.Add($"{fileHash}  data/{fileName}");
        }

        // 2. Ghi siêu dữ liệu lưu trữ ra metadata/archival_metadata.json
        string metadataFilePath = Path.Combine(metadataFolder, "archival_metadata.json");
        string metadataJson = JsonSerializer.Serialize(metadata, new JsonSerializerOptions { WriteIndented = true });
        // Writing without a BOM means the bytes on disk are exactly the serialized text, so the
        // hash read back below is stable.
        var utf8NoBom = new UTF8Encoding(false);
        await File.WriteAllTextAsync(metadataFilePath, metadataJson, utf8NoBom, ct);

        // The metadata is hashed from the file on disk, the same way ValidatePackageAsync will
        // hash it later.
        var metadataBytes = await File.ReadAllBytesAsync(metadataFilePath, ct);
        var metadataHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(metadataBytes));
        totalSizeBytes += metadataBytes.Length;

        manifestLines.Add($"{metadataHash}  metadata/archival_metadata.json");

        // 3. Ghi tệp kê khai toàn vẹn manifest-sha256.txt
        string manifestContent = string.Join(Environment.NewLine, manifestLines);
        // Lines are joined with Environment.NewLine and there is no trailing newline, so the
        // manifest bytes depend on the platform that writes it.
        await File.WriteAllTextAsync(Path.Combine(packageFolder, "manifest-sha256.txt"), manifestContent, utf8NoBom, ct);

        // Mã băm của toàn bộ tệp manifest kiểm soát toàn vẹn gói tin AIP
        var manifestBytes = Encoding.UTF8.GetBytes(manifestContent);
        // This hash is computed from the in-memory text rather than the file. The two agree
        // because Encoding.UTF8.GetBytes emits no BOM and the file was written without one.
        string packageManifestHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(manifestBytes));

        // 4. Ghi bản ghi siêu dữ liệu gói lưu trữ vào Database (Bảng archival_packages)
        var package = new ArchivalPackage
        {
            PackageIdentifier = packageIdentifier.Trim(),
            PackageType = ArchivalPackageType.SIP,
            Status = ArchivalPackageStatus.Packaged,
            Title = title.Trim(),
            PackagePath = packageFolder,
            ManifestSha256 = packageManifestHash,
            ItemCount = itemCount,
            TotalSizeBytes = totalSizeBytes,
            CreatedBy = createdBy,
            PackagedAtUtc = DateTime.UtcNow
        };

        await _dbContext.ArchivalPackages.AddAsync(package, ct);
        // Saving comes before the audit call, which passes package.Id as the entity reference.
        await _dbContext.SaveChangesAsync(ct);

        // Ghi nhận vào Nhật ký hệ thống (Audit Logs)
        await _auditService.LogAsync(
            "OAIS",
            "CreateSipPackage",
            $"Đóng gói thành công SIP Package: {packageIdentifier} ({itemCount} tệp tin, tổng {totalSizeBytes} bytes)",
            package.Id,
            nameof(ArchivalPackage),
            new { PackageIdentifier = packageIdentifier, PackageHash = packageManifestHash },
            "Info",
            createdBy,
            null,
            null,
            null,
            ct);

        return package;
    }

    /// <summary>
    /// Returns whether the package is valid, a message, and how many entries passed before the
    /// first failure. A path to a zip file is not a directory, so it takes the first failure
    /// return.
    /// </summary>
    public async Task<(bool, string, int)> ValidatePackageAsync(string packageDirectoryOrZip, CancellationToken ct = default)
    {
        if (!Directory.Exists(packageDirectoryOrZip))
        {
            return (false, "Thư mục gói lưu trữ không tồn tại.", 0);
        }

        string manifestPath = Path.Combine(packageDirectoryOrZip, "manifest-sha256.txt");
        if (!File.Exists(manifestPath))
        {
            return (false, "Không tìm thấy tệp kê khai toàn vẹn manifest-sha256.txt trong gói.", 0);
        }

        var lines = await File.ReadAllLinesAsync(manifestPath, ct);
        int filesChecked = 0;

        foreach (var line in lines)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;

            // The line is split on the first two-space gap only. For example, "AB12  data/a b.pdf"
            // gives ["AB12", "data/a b.pdf"]. Lines without that gap are skipped and are not
            // counted.
            var parts = line.Split("  ", 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2) continue;

            string expectedHash = parts[0].Trim();
            // Manifest paths use forward slashes, which are converted to the local separator
            // before the file is looked up.
            string relativePath = parts[1].Trim().Replace('/', Path.DirectorySeparatorChar);
            string fullPath = Path.Combine(packageDirectoryOrZip, relativePath);

            if (!File.Exists(fullPath))
            {
                return (false, $"Tệp tin bị thiếu trong gói: {relativePath}", filesChecked);
            }

            // Kiểm tra mã băm SHA-256 tệp tin
            var bytes = await File.ReadAllBytesAsync(fullPath, ct);
            string actualHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes));

            // The comparison ignores case, so a manifest with lowercase hex still matches the
            // uppercase output of Convert.ToHexString.
            if (!string.Equals(expectedHash, actualHash, StringComparison.OrdinalIgnoreCase))
            {
                return (false, $"Tệp tin {relativePath} bị sai lệch mã băm SHA-256 (kỳ vọng: {expectedHash}, thực tế: {actualHash})", filesChecked);
            }

            filesChecked++;
        }

        // An empty manifest, or one whose lines are all skipped, is reported as valid with a count
        // of 0. Files in the folder that the manifest does not list are never examined.
        return (true, $"Gói lưu trữ hợp lệ tuyệt đối. Đã kiểm tra {filesChecked} tệp.", filesChecked);
    }
}
