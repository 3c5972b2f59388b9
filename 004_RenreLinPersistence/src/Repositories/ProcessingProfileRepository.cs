/*
 * Looks up the processing profile flagged as default, and relies on the generic repository base
 * for all other data access.
 */
using Microsoft.EntityFrameworkCore;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Interfaces;

namespace RenreLin.Persistence.Repositories;

public class ProcessingProfileRepository : Repository<ProcessingProfile>, IProcessingProfileRepository
{
    public ProcessingProfileRepository(AppDbContext context) : base(context) { }

    public async Task<ProcessingProfile?> GetDefaultProfileAsync(CancellationToken ct = default)
    {
        // Returns null when no profile has IsDefault set.
        return await _dbSet.FirstOrDefaultAsync(p => p.IsDefault, ct);
    }
}
