/*
 * Reads metadata values stored per document: either every value of one document, or the single
 * value for one field.
 */
using Microsoft.EntityFrameworkCore;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Interfaces;
namespace RenreLin.Persistence.Repositories;
public class DocumentMetadataValueRepository : Repository<DocumentMetadataValue>, IDocumentMetadataValueRepository
{
    public DocumentMetadataValueRepository(AppDbContext context) : base(context) { }
    /// <summary>
    /// Each value comes with its FieldDefinition loaded, so callers can read the field details
    /// without another query.
    /// </summary>
    public async Task<IReadOnlyList<DocumentMetadataValue>> GetByDocumentIdAsync(Guid documentId, CancellationToken ct = default)
        => await _dbSet.Include(v => v.FieldDefinition).Where(v => v.DocumentId == documentId).ToListAsync(ct);
    /// <summary>
    /// Returns null when the document has no value for that field.
    /// </summary>
    public async Task<DocumentMetadataValue?> GetByDocumentAndFieldAsync(Guid documentId, Guid fieldDefId, CancellationToken ct = default)
        => await _dbSet.FirstOrDefaultAsync(v => v.DocumentId == documentId && v.FieldDefinitionId == fieldDefId, ct);
}
