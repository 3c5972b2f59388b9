using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using RenreLin.Domain.Interfaces;
using RenreLin.Shared;
using RenreLin.Shared.Helpers;

namespace RenreLin.Application.Services;

/// <summary>Kiểm tra dung lượng trống của thư mục lưu trữ sau mỗi trang đưa vào.</summary>
public static class LowDiskCircuitBreakerWatchdog
{
    // Cùng ngưỡng với bước kiểm tra trước khi quét (dưới 100 MB).
    private const long MinFreeBytes = 100L * 1024 * 1024;

    /// <summary>
    /// This only logs a warning and never stops the batch. When no storage path is configured, the
    /// data root is checked instead.
    /// </summary>
    public static async Task CheckAndGuardAsync(IServiceProvider services, int batchNumber)
    {
        var root = await services.GetRequiredService<IAppSettingsService>().GetDefaultStoragePathAsync();
        var free = StoragePathValidator.GetAvailableFreeSpace(string.IsNullOrWhiteSpace(root) ? AppPaths.DataRoot : root);
        // A negative reading is not treated as low space. Only 0 up to just under 100 MB triggers
        // the warning.
        if (free is >= 0 and < MinFreeBytes)
            services.GetService<ILoggerFactory>()?.CreateLogger(nameof(LowDiskCircuitBreakerWatchdog))
                .LogWarning("Ổ lưu trữ chỉ còn {FreeMb} MB trống (lô {BatchNumber}).", free / (1024 * 1024), batchNumber);
    }
}
