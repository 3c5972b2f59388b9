using Microsoft.EntityFrameworkCore;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Interfaces;

namespace RenreLin.Persistence.Repositories;

public class PageRepository : Repository<Page>, IPageRepository
{
    public PageRepository(AppDbContext context) : base(context) { }

    public async Task<IReadOnlyList<Page>> GetByDocumentIdAsync(
        Guid documentId, bool includeDeleted = false, CancellationToken ct = default)
    {
        // When includeDeleted is false, the global filter already hides deleted rows, and the
        // explicit IsDeleted test repeats that rule.
        var query = includeDeleted
            ? _dbSet.IgnoreQueryFilters()
            : _dbSet;

        return await query
            .Where(p => p.DocumentId == documentId && (includeDeleted || !p.IsDeleted))
            .OrderBy(p => p.PageNumber)
            .ToListAsync(ct);
    }

    /// <summary>
    /// Batch load multiple Documents' Pages in ONE query — O(1) query count,
    /// vs. GetByDocumentIdAsync-in-a-loop which is O(N) queries.
    /// Same query-filter / includeDeleted semantics as GetByDocumentIdAsync.
    /// </summary>
    public async Task<IReadOnlyList<Page>> GetByDocumentIdsAsync(
        IReadOnlyCollection<Guid> documentIds, bool includeDeleted = false,
        CancellationToken ct = default)
    {
        // An empty id set returns without querying.
        if (documentIds.Count == 0)
            return Array.Empty<Page>();
        // Ordering by DocumentId then PageNumber keeps each document's pages contiguous and in
        // page order.
        var ids = documentIds as IList<Guid> ?? documentIds.ToList();

        var query = includeDeleted
            ? _dbSet.IgnoreQueryFilters()
            : _dbSet;

        return await query
            .Where(p => ids.Contains(p.DocumentId) && (includeDeleted || !p.IsDeleted))
            .OrderBy(p => p.DocumentId)
            .ThenBy(p => p.PageNumber)
            .ToListAsync(ct);
    }

    /// <summary>
    /// Removes the SOFT-DELETED Pages whose IDs are in the given set (hard delete).
    /// Only explicitly soft-deleted Pages are removed - the caller's ID set may
    /// contain Pages that are not deleted, so the query explicitly filters
    /// IsDeleted=true. Global query filters are explicitly bypassed (trash
    /// Pages must be included).
    /// Returns the number of removed Pages.
    /// </summary>
    public async Task<int> PurgeDeletedByIdsAsync(IReadOnlyCollection<Guid> pageIds,
        CancellationToken ct = default)
    {
        if (pageIds.Count == 0)
            return 0;
        var ids = pageIds as IList<Guid> ?? pageIds.ToList();
        // The global filter is bypassed so trashed pages can be found. The IsDeleted test keeps
        // active pages in the id set untouched.
        var pages = await _dbSet.IgnoreQueryFilters()
            .Where(p => p.IsDeleted && ids.Contains(p.Id))
            .ToListAsync(ct);
        if (pages.Count == 0)
            return 0;
        _context.Pages.RemoveRange(pages);
        await _context.SaveChangesAsync(ct);
        return pages.Count;
    }

    /// <summary>
    /// Removes ALL SOFT-DELETED Pages of the given Documents (hard delete).
    /// Pages that are not deleted are NOT touched.
    /// Global query filters are explicitly bypassed (trash Pages must be
    /// included). Returns the number of removed Pages.
    /// </summary>
    public async Task<int> PurgeDeletedAsync(IReadOnlyCollection<Guid> documentIds,
        CancellationToken ct = default)
    {
        if (documentIds.Count == 0)
            return 0;
        var ids = documentIds as IList<Guid> ?? documentIds.ToList();
        var pages = await _dbSet.IgnoreQueryFilters()
            .Where(p => p.IsDeleted && ids.Contains(p.DocumentId))
            .ToListAsync(ct);
        if (pages.Count == 0)
            return 0;
        _context.Pages.RemoveRange(pages);
        await _context.SaveChangesAsync(ct);
        return pages.Count;
    }

    public async Task<int> GetMaxPageNumberAsync(Guid documentId, CancellationToken ct = default)
    {
        // The cast to int? makes a document with no active pages yield null, and so 0, instead of
        // throwing. Soft-deleted pages are not counted.
        var max = await _dbSet
            .Where(p => p.DocumentId == documentId)
            .MaxAsync(p => (int?)p.PageNumber, ct);
        return max ?? 0;
    }

    /// <summary>
    /// Soft-deleted pages are excluded by the global filter. Missing ids are simply absent from the
    /// result.
    /// </summary>
    public async Task<IReadOnlyList<Page>> GetByIdsAsync(IReadOnlyCollection<Guid> pageIds, CancellationToken ct = default)
        => await _dbSet.Where(p => pageIds.Contains(p.Id)).ToListAsync(ct);

    public async Task BatchUpdateStepsJsonByPageIdsAsync(IReadOnlyCollection<(Guid PageId, string State)> rows, CancellationToken ct = default)
    {
        var ids = rows.Select(r => r.PageId).ToList();
        var pages = await _dbSet.Where(p => ids.Contains(p.Id)).ToDictionaryAsync(p => p.Id, ct);
        var now = DateTime.UtcNow;
        // Ids that are unknown or soft-deleted are skipped. If an id appears twice, its last state
        // wins.
        foreach (var (pageId, state) in rows)
        {
            if (!pages.TryGetValue(pageId, out var page)) continue;
            page.ProcessingStepsJson = state;
            page.UpdatedAt = now;
        }
        await _context.SaveChangesAsync(ct);
    }

    public async Task ReorderPagesAsync(Guid documentId, IList<Guid> pageIdsInOrder, CancellationToken ct = default)
    {
        // Only active pages of this document are renumbered. Ids from other documents are ignored,
        // and pages left out of the list keep their old number, which can equal a new one.
        // Example: [C, A] sets C = 1 and A = 2.
        var pages = await _dbSet.Where(p => p.DocumentId == documentId).ToListAsync(ct);

        for (var i = 0; i < pageIdsInOrder.Count; i++)
        {
            var page = pages.FirstOrDefault(p => p.Id == pageIdsInOrder[i]);
            if (page is not null)
            {
                page.PageNumber = i + 1;
                page.UpdatedAt = DateTime.UtcNow;
            }
        }

        await _context.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Persists user-edited Pages WITHOUT touching their Trace (RawPageId /
    /// ScanSessionId). NEVER use the plain UpdateRange for such bulk operations
    /// on Pages.
    /// </summary>
    public async Task UpdateRangePreservingTraceAsync(IEnumerable<Page> pages, CancellationToken ct = default)
    {
        var incoming = pages as IList<Page> ?? pages.ToList();
        if (incoming.Count == 0)
            return;

        var ids = incoming.Select(p => p.Id).ToList();
        // Only active pages that already exist are updated. Other incoming pages are silently
        // skipped.
        var tracked = await _dbSet.Where(p => ids.Contains(p.Id)).ToDictionaryAsync(p => p.Id, ct);

        var now = DateTime.UtcNow;
        foreach (var page in incoming)
        {
            // UpdatedAt is set on the incoming page before SetValues, so the new timestamp is
            // copied across too.
            page.UpdatedAt = now;
            if (tracked.TryGetValue(page.Id, out var target))
            {
                var entry = _context.Entry(target);
                // SetValues also copies RawPageId and ScanSessionId. Clearing IsModified on them
                // keeps those columns out of the UPDATE.
                entry.CurrentValues.SetValues(page);
                // The Trace columns keep their stored values.
                entry.Property("RawPageId").IsModified = false;
                entry.Property("ScanSessionId").IsModified = false;
            }
        }

        await _context.SaveChangesAsync(ct);
    }
}
