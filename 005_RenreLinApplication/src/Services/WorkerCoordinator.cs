using Microsoft.Extensions.DependencyInjection;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;
using RenreLin.Domain.Interfaces;

namespace RenreLin.Application.Services;

/// <summary>Xử lý ảnh nền cho một trang (ví dụ trang vừa quét lại), trong scope của người gọi.</summary>
public class WorkerCoordinator
{
    /// <summary>
    /// Resolves both services from the caller's scope, so that scope must stay alive until the
    /// returned task completes. An unknown pageId returns without error or log.
    /// </summary>
    public async Task QueuePageAsync(Guid pageId, string batchCode, string storagePath, IServiceScope scope, ColorMode colorMode, CancellationToken ct = default)
    {
        var page = await scope.ServiceProvider.GetRequiredService<IPageRepository>().GetByIdAsync(pageId, ct);
        if (page == null) return;
        // The caller's colour mode replaces the page's stored one before processing. The profile
        // DPI is taken from the page itself, not from the caller.
        page.ColorMode = colorMode;
        await scope.ServiceProvider.GetRequiredService<ImageProcessingService>()
            .ProcessPageAsync(page, storagePath, batchCode, new ProcessingProfile { ScanDpi = page.Dpi }, ct: ct);
    }
}
