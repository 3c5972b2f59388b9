/*
 * Scan profile repository whose lookups always load the linked metadata template along with each
 * profile. It adds a query for the profile flagged as default.
 */
using Microsoft.EntityFrameworkCore;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Interfaces;

namespace RenreLin.Persistence.Repositories;

public class ScanProfileRepository : Repository<ScanProfile>, IScanProfileRepository
{
    public ScanProfileRepository(AppDbContext context) : base(context) { }

    public override async Task<IReadOnlyList<ScanProfile>> GetAllAsync(CancellationToken ct = default)
        => await _dbSet.Include(p => p.MetadataTemplate).OrderByDescending(e => e.CreatedAt).ToListAsync(ct);

    /// <summary>
    /// Overrides the Find-based base lookup with a query. This always hits the database so that
    /// Include can load MetadataTemplate.
    /// </summary>
    public override async Task<ScanProfile?> GetByIdAsync(Guid id, CancellationToken ct = default)
        => await _dbSet.Include(p => p.MetadataTemplate).FirstOrDefaultAsync(p => p.Id == id, ct);

    /// <summary>
    /// Takes the first row with IsDefault set. There is no ordering, so if several are flagged,
    /// this query does not decide which one comes back.
    /// </summary>
    public async Task<ScanProfile?> GetDefaultProfileAsync(CancellationToken ct = default)
        => await _dbSet.Include(p => p.MetadataTemplate).FirstOrDefaultAsync(p => p.IsDefault, ct);
}
