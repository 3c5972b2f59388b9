/*
 * Looks up export profiles: either the one flagged as default, or every profile that is not
 * deleted.
 */
using Microsoft.EntityFrameworkCore;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Interfaces;
namespace RenreLin.Persistence.Repositories;
public class ExportProfileRepository : Repository<ExportProfile>, IExportProfileRepository
{
    public ExportProfileRepository(AppDbContext context) : base(context) { }
    /// <summary>
    /// Returns null when no profile has IsDefault set.
    /// </summary>
    public async Task<ExportProfile?> GetDefaultAsync(CancellationToken ct = default) => await _dbSet.FirstOrDefaultAsync(p => p.IsDefault, ct);
    /// <summary>
    /// The profiles come back in alphabetical order by Name.
    /// </summary>
    public async Task<IReadOnlyList<ExportProfile>> GetActiveProfilesAsync(CancellationToken ct = default) => await _dbSet.Where(p => !p.IsDeleted).OrderBy(p => p.Name).ToListAsync(ct);
}
