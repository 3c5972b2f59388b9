/*
 * Reads document versions with each version's Files collection loaded. It can return a document's
 * full history, the version flagged as current, or a single version by id.
 */
using Microsoft.EntityFrameworkCore;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Interfaces;

namespace RenreLin.Persistence.Repositories;

public class DocumentVersionRepository : Repository<DocumentVersion>, IDocumentVersionRepository
{
    public DocumentVersionRepository(AppDbContext context) : base(context) { }

    /// <summary>
    /// The highest VersionNumber comes first, so the latest version heads the list.
    /// </summary>
    public async Task<IReadOnlyList<DocumentVersion>> GetByDocumentIdAsync(Guid documentId, CancellationToken ct = default)
        => await _dbSet.Where(v => v.DocumentId == documentId).OrderByDescending(v => v.VersionNumber)
            .Include(v => v.Files)
            .ToListAsync(ct);

    /// <summary>
    /// Picks the version that has IsCurrent set. It returns null if the document has no version
    /// flagged.
    /// </summary>
    public async Task<DocumentVersion?> GetCurrentVersionAsync(Guid documentId, CancellationToken ct = default)
        => await _dbSet.Where(v => v.DocumentId == documentId && v.IsCurrent)
            .Include(v => v.Files)
            .FirstOrDefaultAsync(ct);

    public async Task<DocumentVersion?> GetWithFilesAsync(Guid versionId, CancellationToken ct = default)
        => await _dbSet.Where(v => v.Id == versionId)
            .Include(v => v.Files)
            .FirstOrDefaultAsync(ct);
}
