/*
 * Reads the change journal kept for one batch. Entries come back newest first, either as a bounded
 * list or as the single latest entry that has not been undone yet.
 */
using Microsoft.EntityFrameworkCore;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Interfaces;

namespace RenreLin.Persistence.Repositories;

public class DocumentStructureJournalRepository : Repository<DocumentStructureJournal>, IDocumentStructureJournalRepository
{
    public DocumentStructureJournalRepository(AppDbContext context) : base(context) { }

    /// <summary>
    /// Newest entries by CreatedAt come first. A take of zero or below is raised to 1, so at least
    /// one entry is asked for: take = 0 gives one row, take = 5 gives five.
    /// </summary>
    public async Task<IReadOnlyList<DocumentStructureJournal>> GetRecentByBatchAsync(
        Guid batchId, int take = 20, CancellationToken ct = default)
        => await _dbSet
            .Where(j => j.BatchId == batchId)
            .OrderByDescending(j => j.CreatedAt)
            .Take(Math.Max(1, take))
            .ToListAsync(ct);

    /// <summary>
    /// The newest entry for the batch still marked as not undone. Undoing it and saving moves the
    /// next call one entry further back. Returns null once every entry is undone or the batch has
    /// none.
    /// </summary>
    public async Task<DocumentStructureJournal?> GetLastUndoableAsync(Guid batchId, CancellationToken ct = default)
        => await _dbSet
            .Where(j => j.BatchId == batchId && !j.IsUndone)
            .OrderByDescending(j => j.CreatedAt)
            .FirstOrDefaultAsync(ct);
}
