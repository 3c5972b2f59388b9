/*
 * Looks up batches by project, code or id, and soft-deletes a batch together with its live
 * documents.
 */
using Microsoft.EntityFrameworkCore;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Interfaces;

namespace RenreLin.Persistence.Repositories;

public class BatchRepository : Repository<Batch>, IBatchRepository
{
    public BatchRepository(AppDbContext context) : base(context) { }

    /// <summary>
    /// The newest batches come first, ordered by CreatedAt.
    /// </summary>
    public async Task<IReadOnlyList<Batch>> GetByProjectIdAsync(Guid projectId, CancellationToken ct = default)
        => await _dbSet.Where(b => b.ProjectId == projectId).OrderByDescending(b => b.CreatedAt).ToListAsync(ct);

    public async Task<Batch?> GetByCodeAsync(string code, CancellationToken ct = default)
        => await _dbSet.FirstOrDefaultAsync(b => b.Code == code, ct);

    /// <summary>
    /// The filtered include attaches only documents whose IsDeleted is false. It returns null when
    /// no batch has this id.
    /// </summary>
    public async Task<Batch?> GetWithDocumentsAsync(Guid id, CancellationToken ct = default)
        => await _dbSet.Include(b => b.Documents.Where(d => !d.IsDeleted))
            .FirstOrDefaultAsync(b => b.Id == id, ct);

    /// <summary>Soft-delete a batch and all its non-deleted documents in one transaction.</summary>
    public override async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        // FindAsync checks entities the context already tracks before it queries. An unknown id
        // returns quietly and touches no documents.
        var batch = await _dbSet.FindAsync(new object[] { id }, ct);
        if (batch is null) return;

        // One timestamp is reused, so the batch and its documents all get the same DeletedAt.
        var now = DateTime.UtcNow;
        batch.IsDeleted  = true;
        batch.DeletedAt  = now;
        _context.Entry(batch).State = Microsoft.EntityFrameworkCore.EntityState.Modified;

        // Documents that are already soft-deleted are skipped, so their earlier DeletedAt stays as
        // it was.
        var docs = await _context.Documents
            .Where(d => d.BatchId == id && !d.IsDeleted)
            .ToListAsync(ct);

        foreach (var doc in docs)
        {
            doc.IsDeleted = true;
            doc.DeletedAt = now;
            _context.Entry(doc).State = Microsoft.EntityFrameworkCore.EntityState.Modified;
        }

        // Nothing is written until this single save, which stores the batch and document changes
        // together.
        await _context.SaveChangesAsync(ct);
    }
}
