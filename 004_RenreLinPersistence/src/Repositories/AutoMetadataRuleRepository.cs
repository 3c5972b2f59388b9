/*
 * Reads the automatic metadata rules of one project through the entity set supplied by the generic
 * base repository. The rules come back newest first by CreatedAt.
 */
using Microsoft.EntityFrameworkCore;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Interfaces;
namespace RenreLin.Persistence.Repositories;
public class AutoMetadataRuleRepository : Repository<AutoMetadataRule>, IAutoMetadataRuleRepository
{
    public AutoMetadataRuleRepository(AppDbContext context) : base(context) { }
    public async Task<IReadOnlyList<AutoMetadataRule>> GetByProjectIdAsync(Guid projectId, CancellationToken ct = default)
        => await _dbSet.Where(r => r.ProjectId == projectId).OrderByDescending(r => r.CreatedAt).ToListAsync(ct);
}
