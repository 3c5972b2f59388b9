/*
 * Fetches the QcHistory entries of one target, newest first by CreatedAt.
 */
using Microsoft.EntityFrameworkCore;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Interfaces;
namespace RenreLin.Persistence.Repositories;
public class QcHistoryRepository : Repository<QcHistory>, IQcHistoryRepository
{
    public QcHistoryRepository(AppDbContext context) : base(context) { }
    /// <summary>
    /// Both TargetId and TargetType must match, so the same id stored under a different type string
    /// returns nothing.
    /// </summary>
    public async Task<IReadOnlyList<QcHistory>> GetByTargetIdAsync(Guid targetId, string targetType, CancellationToken ct = default)
        => await _dbSet.Where(q => q.TargetId == targetId && q.TargetType == targetType).OrderByDescending(q => q.CreatedAt).ToListAsync(ct);
}
