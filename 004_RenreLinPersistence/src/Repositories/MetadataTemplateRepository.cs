/*
 * Reads metadata templates by name, by project, by document type, or all at once. Every query also
 * loads each template's Fields collection.
 */
using Microsoft.EntityFrameworkCore;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Interfaces;
namespace RenreLin.Persistence.Repositories;
public class MetadataTemplateRepository : Repository<MetadataTemplate>, IMetadataTemplateRepository
{
    public MetadataTemplateRepository(AppDbContext context) : base(context) { }
    /// <summary>
    /// Returns the first template with this exact name, or null if there is none.
    /// </summary>
    public async Task<MetadataTemplate?> GetByNameAsync(string name, CancellationToken ct = default)
        => await _dbSet.Include(t => t.Fields).FirstOrDefaultAsync(t => t.Name == name, ct);
    /// <summary>
    /// The newest templates come first by CreatedAt, the same order GetAllTemplatesWithFieldsAsync
    /// uses.
    /// </summary>
    public async Task<IReadOnlyList<MetadataTemplate>> GetByProjectIdAsync(Guid projectId, CancellationToken ct = default)
        => await _dbSet.Include(t => t.Fields).Where(t => t.ProjectId == projectId).OrderByDescending(t => t.CreatedAt).ToListAsync(ct);
    /// <summary>
    /// Returns null when no template is tied to the given document type.
    /// </summary>
    public async Task<MetadataTemplate?> GetByDocumentTypeAsync(string documentType, CancellationToken ct = default)
        => await _dbSet.Include(t => t.Fields).FirstOrDefaultAsync(t => t.DocumentType == documentType, ct);
    public async Task<IReadOnlyList<MetadataTemplate>> GetAllTemplatesWithFieldsAsync(CancellationToken ct = default)
        => await _dbSet.Include(t => t.Fields).OrderByDescending(t => t.CreatedAt).ToListAsync(ct);
}
