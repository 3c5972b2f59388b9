using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RenreLin.Domain.Entities;

namespace RenreLin.Domain.Interfaces;

public interface IProjectRepository : IRepository<Project>
{
    Task<Project?> GetByCodeAsync(string code, CancellationToken ct = default);
    Task<IReadOnlyList<Project>> GetActiveProjectsAsync(CancellationToken ct = default);
    Task<IReadOnlyList<Project>> GetDeletedProjectsAsync(CancellationToken ct = default);
    Task<Project?> RestoreAsync(Guid id, CancellationToken ct = default);
    Task<bool> HardDeleteAsync(Guid id, CancellationToken ct = default);
    Task<Project?> GetWithBatchesAsync(Guid id, CancellationToken ct = default);
    /// <summary>
    /// This default makes two sequential repository calls, and an implementation may override it.
    /// </summary>
    async Task<IReadOnlyList<Project>> GetAllIncludingDeletedAsync(CancellationToken ct = default)
    {
        var active = await GetAllAsync(ct);
        var deleted = await GetDeletedProjectsAsync(ct);
        // Concat puts active projects first and First() keeps one per Id. A project returned by
        // both calls therefore appears once, as its active copy.
        return active.Concat(deleted).GroupBy(p => p.Id).Select(g => g.First()).ToList();
    }

    /// <summary>
    /// Lấy danh sách các thư mục lưu trữ lịch sử (cũ) của dự án dựa trên lịch sử logs.
    /// </summary>
    Task<IReadOnlyList<string>> GetHistoricalStorageRootsAsync(Guid projectId, CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>());

    /// <summary>
    /// Cập nhật đường dẫn FilePath của các trang tài liệu thuộc dự án từ thư mục cũ sang thư mục mới.
    /// </summary>
    Task<int> MigrateProjectFilePathsAsync(Guid projectId, IReadOnlyList<string> oldStoragePrefixes, string newStoragePath, CancellationToken ct = default)
        => Task.FromResult(0);
}
