using System.Security.Cryptography;
using RenreLin.Domain.Interfaces;
using RenreLin.Domain.Entities;

namespace RenreLin.Application.Services;

/// <summary>
/// Cơ chế kiểm chứng và bảo đảm toàn vẹn dữ liệu (SHA-256) cho tệp số hóa trang.
/// </summary>
public class IntegrityService
{
    private readonly IPageRepository _pageRepository;

    public IntegrityService(IPageRepository pageRepository)
    {
        _pageRepository = pageRepository;
    }

    /// <summary>
    /// Tính toán mã băm SHA-256 của tệp tin trên đĩa.
    /// </summary>
    public async Task<string> CalculateFileHashAsync(string filePath, CancellationToken ct = default)
    {
        if (!File.Exists(filePath))
        {
            // A missing file yields an empty string rather than an exception, which would read as
            // "no hash registered".
            return string.Empty;
        }

        return await Task.Run(async () =>
        {
            using var sha256 = System.Security.Cryptography.SHA256.Create();
            await using var stream = File.OpenRead(filePath);
            byte[] hash = await sha256.ComputeHashAsync(stream, ct);
            // The SHA-256 digest becomes 64 uppercase hex characters.
            return Convert.ToHexString(hash);
        }, ct);
    }

    /// <summary>
    /// Tính toán Hash và lưu vĩnh viễn vào sổ trang của Lô.
    /// </summary>
    public async Task RegisterPageHashAsync(Page page, CancellationToken ct = default)
    {
        // A missing file leaves the stored hash and the repository untouched.
        if (File.Exists(page.OriginalFilePath))
        {
            page.FileHash = await CalculateFileHashAsync(page.OriginalFilePath, ct);
            await _pageRepository.UpdateAsync(page, ct);
        }
    }

    /// <summary>
    /// Thực hiện kiểm thử tính toàn vẹn tệp tin so với mã băm ghi nhận trước đó.
    /// </summary>
    public async Task<bool> VerifyPageIntegrityAsync(Page page, CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(page.FileHash))
        {
            // A page without a registered hash always passes verification.
            return true; // Chưa được đăng ký băm kiểm thử
        }

        if (!File.Exists(page.OriginalFilePath))
        {
            return false; // Tệp tin đã bị xóa
        }

        string currentHash = await CalculateFileHashAsync(page.OriginalFilePath, ct);
        // Case-insensitive so lowercase stored hashes match the uppercase hex produced here.
        return page.FileHash.Equals(currentHash, StringComparison.OrdinalIgnoreCase);
    }
}
