/*
 * Maps caller-supplied relative paths onto files under BasePath. Every operation first resolves
 * its path through GetAbsolutePath, which rejects empty or rooted input and any path whose full
 * form lands outside the base folder. Methods that write create missing parent folders first. All
 * work runs synchronously and returns completed tasks; the cancellation tokens are not observed.
 */
using RenreLin.Domain.Interfaces;

namespace RenreLin.Persistence.Services;

/// <summary>
/// Local filesystem based implementation of <see cref="IFileStorage"/>.
/// Suitable for single-user desktop deployment.
/// </summary>
public class LocalFileStorage : IFileStorage
{
    public string BasePath { get; }

    public LocalFileStorage(string basePath)
    {
        BasePath = basePath;
        // Creates the root up front so later writes only need their own subfolders; this does
        // nothing if the folder already exists.
        Directory.CreateDirectory(basePath);
    }

    public Task<string> SaveFileAsync(string relativePath, Stream content, CancellationToken ct = default)
    {
        var absolutePath = GetAbsolutePath(relativePath);
        var directory = Path.GetDirectoryName(absolutePath);
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);

        // FileMode.Create truncates an existing file, and FileShare.None blocks other opens while
        // the copy runs. The copy starts from the stream's current position.
        using var fileStream = new FileStream(absolutePath, FileMode.Create, FileAccess.Write, FileShare.None);
        content.CopyTo(fileStream);
        // Returns the relative path as given, not the resolved absolute path.
        return Task.FromResult(relativePath);
    }

    public Task<string> SaveFileAsync(string relativePath, byte[] content, CancellationToken ct = default)
    {
        var absolutePath = GetAbsolutePath(relativePath);
        var directory = Path.GetDirectoryName(absolutePath);
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);

        // Overwrites any existing file at that path.
        File.WriteAllBytes(absolutePath, content);
        return Task.FromResult(relativePath);
    }

    public Task<Stream> ReadFileAsync(string relativePath, CancellationToken ct = default)
    {
        var absolutePath = GetAbsolutePath(relativePath);
        // Checking first gives an error message that names the relative path rather than the
        // absolute one.
        if (!File.Exists(absolutePath))
            throw new FileNotFoundException($"File not found: {relativePath}", absolutePath);

        // The caller owns the returned stream and must dispose it; FileShare.Read still lets other
        // readers open the file.
        Stream stream = new FileStream(absolutePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        return Task.FromResult(stream);
    }

    public Task<bool> DeleteFileAsync(string relativePath, CancellationToken ct = default)
    {
        var absolutePath = GetAbsolutePath(relativePath);
        if (File.Exists(absolutePath))
        {
            File.Delete(absolutePath);
            return Task.FromResult(true);
        }
        // A missing file yields false instead of an exception.
        return Task.FromResult(false);
    }

    public Task<bool> ExistsAsync(string relativePath, CancellationToken ct = default)
    {
        var absolutePath = GetAbsolutePath(relativePath);
        return Task.FromResult(File.Exists(absolutePath));
    }

    public Task CopyFileAsync(string sourceRelativePath, string destRelativePath, CancellationToken ct = default)
    {
        var sourcePath = GetAbsolutePath(sourceRelativePath);
        var destPath = GetAbsolutePath(destRelativePath);
        
        var directory = Path.GetDirectoryName(destPath);
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);

        // The true argument overwrites an existing destination. The source file is not checked
        // beforehand.
        File.Copy(sourcePath, destPath, true);
        return Task.CompletedTask;
    }

    public string GetAbsolutePath(string relativePath)
    {
        // Enterprise Security Hardening: Validate against Path Traversal attacks
        if (string.IsNullOrWhiteSpace(relativePath))
            throw new ArgumentException("Relative path cannot be empty.", nameof(relativePath));

        // Rooted input such as "/etc/x" or "C:\x" would make Path.Combine discard BasePath, so it
        // is refused outright.
        if (Path.IsPathRooted(relativePath))
        {
            throw new UnauthorizedAccessException(
                $"Phát hiện tấn công Path Traversal: đường dẫn '{relativePath}' là đường dẫn gốc hoặc tuyệt đối.");
        }

        // Normalize separators to the platform's directory separator
        var normalized = relativePath.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
        // GetFullPath collapses ".." segments, e.g. base C:\data with "a/../../b" resolves to
        // C:\b, which the prefix check below then rejects.
        var combined = Path.GetFullPath(Path.Combine(BasePath, normalized));
        var basePathNormalized = Path.GetFullPath(BasePath);

        // Ensure basePath ends with directory separator for safe prefix comparison
        if (!basePathNormalized.EndsWith(Path.DirectorySeparatorChar))
        {
            // The trailing separator stops a sibling folder from passing, e.g. C:\data2\x does not
            // start with C:\data\.
            basePathNormalized += Path.DirectorySeparatorChar;
        }

        // Safely check if the combined path is completely contained within the base directory
        if (!combined.StartsWith(basePathNormalized, StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(combined, Path.GetFullPath(BasePath), StringComparison.OrdinalIgnoreCase))
        {
            // The second condition admits a path that resolves to the base folder itself, such as
            // ".".
            throw new UnauthorizedAccessException(
                $"Phát hiện tấn công Path Traversal: đường dẫn '{relativePath}' vượt ra ngoài thư mục gốc lưu trữ.");
        }

        return combined;
    }
}
