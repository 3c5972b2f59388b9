/*
 * Looks up documents by batch, by code, or by id together with their live pages.
 */
using Microsoft.EntityFrameworkCore;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Interfaces;

namespace RenreLin.Persistence.Repositories;

public class DocumentRepository : Repository<Document>, IDocumentRepository
{
    public DocumentRepository(AppDbContext context) : base(context) { }
    /// <summary>
    /// The documents of a batch come back in ascending SortOrder.
    /// </summary>
    public async Task<IReadOnlyList<Document>> GetByBatchIdAsync(Guid batchId, CancellationToken ct = default)
        => await _dbSet.Where(d => d.BatchId == batchId).OrderBy(d => d.SortOrder).ToListAsync(ct);
    public async Task<Document?> GetByCodeAsync(string code, CancellationToken ct = default)
        => await _dbSet.FirstOrDefaultAsync(d => d.Code == code, ct);
    /// <summary>
    /// The filtered, ordered include attaches only pages whose IsDeleted is false, in ascending
    /// PageNumber. It returns null when the id matches no document.
    /// </summary>
    public async Task<Document?> GetWithPagesAsync(Guid id, CancellationToken ct = default)
        => await _dbSet.Include(d => d.Pages.Where(p => !p.IsDeleted).OrderBy(p => p.PageNumber))
            .FirstOrDefaultAsync(d => d.Id == id, ct);
}
