/*
 * Lists the field definitions that belong to one template, in ascending SortOrder, using the base
 * repository's entity set.
 */
using Microsoft.EntityFrameworkCore;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Interfaces;
namespace RenreLin.Persistence.Repositories;
public class MetadataFieldDefinitionRepository : Repository<MetadataFieldDefinition>, IMetadataFieldDefinitionRepository
{
    public MetadataFieldDefinitionRepository(AppDbContext context) : base(context) { }
    /// <summary>
    /// An unknown template id gives an empty list, not null.
    /// </summary>
    public async Task<IReadOnlyList<MetadataFieldDefinition>> GetByTemplateIdAsync(Guid templateId, CancellationToken ct = default)
        => await _dbSet.Where(f => f.TemplateId == templateId).OrderBy(f => f.SortOrder).ToListAsync(ct);
}
