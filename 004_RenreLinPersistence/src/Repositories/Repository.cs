/*
 * Generic Entity Framework repository over one DbSet per entity type, which derived repositories
 * extend with their own queries. Write methods set audit timestamps on the entity and then call
 * SaveChangesAsync at once, so each call is its own unit of work. Updates avoid a second tracked
 * instance with the same key. They reuse an instance already tracked or loaded by Find and copy
 * the incoming values onto it. Delete only flags the row and stamps the time. All of this runs on
 * the shared context passed into the constructor.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using RenreLin.Domain.Common;
using RenreLin.Domain.Interfaces;

namespace RenreLin.Persistence.Repositories;

public class Repository<T> : IRepository<T> where T : BaseEntity
{
    protected readonly AppDbContext _context;
    protected readonly DbSet<T> _dbSet;

    public Repository(AppDbContext context)
    {
        _context = context;
        _dbSet = context.Set<T>();
    }

    /// <summary>
    /// FindAsync looks at entities the context already tracks before it queries the database. An
    /// entity loaded earlier in the same context comes back without a round trip.
    /// </summary>
    public virtual async Task<T?> GetByIdAsync(Guid id, CancellationToken ct = default)
        => await _dbSet.FindAsync(new object[] { id }, ct);

    public virtual async Task<IReadOnlyList<T>> GetAllAsync(CancellationToken ct = default)
        => await _dbSet.OrderByDescending(e => e.CreatedAt).ToListAsync(ct);

    public virtual async Task<T> AddAsync(T entity, CancellationToken ct = default)
    {
        // The caller's CreatedAt is always overwritten. The entity is saved right away, so the
        // returned object carries any store-generated values.
        entity.CreatedAt = DateTime.UtcNow;
        await _dbSet.AddAsync(entity, ct);
        await _context.SaveChangesAsync(ct);
        return entity;
    }

    public virtual async Task AddRangeAsync(IEnumerable<T> entities, CancellationToken ct = default)
    {
        // Every entity in the range gets the same timestamp. ToList enumerates the input once, so
        // the same instances are stamped and then added, and one save writes them all.
        var now = DateTime.UtcNow;
        var list = entities.ToList();
        foreach (var entity in list)
        {
            entity.CreatedAt = now;
        }

        await _dbSet.AddRangeAsync(list, ct);
        await _context.SaveChangesAsync(ct);
    }

    public virtual async Task UpdateAsync(T entity, CancellationToken ct = default)
    {
        entity.UpdatedAt = DateTime.UtcNow;
        // UpdatedAt is set before attaching so that the new value is part of what gets copied or
        // marked modified.
        await AttachForUpdateAsync(entity, ct);
        await _context.SaveChangesAsync(ct);
    }

    public virtual async Task UpdateRangeAsync(IEnumerable<T> entities, CancellationToken ct = default)
    {
        // One shared timestamp and one save for the whole range. Two entities passed together get
        // equal UpdatedAt values.
        var now = DateTime.UtcNow;
        foreach (var entity in entities)
        {
            entity.UpdatedAt = now;
            await AttachForUpdateAsync(entity, ct);
        }

        await _context.SaveChangesAsync(ct);
    }

    private async Task AttachForUpdateAsync(T entity, CancellationToken ct)
    {
        // EF throws if a second instance with a key it already tracks is attached. The local cache
        // is therefore checked first, and a match gets the incoming values instead.
        var tracked = _dbSet.Local.FirstOrDefault(e => e.Id == entity.Id);
        if (tracked != null)
        {
            CopyValuesAndMarkModified(tracked, entity);
            return;
        }

        // If the entity is not tracked, Find loads the row. When no row exists, the detached
        // entity itself is attached as Modified, so every column is written in an update.
        var existing = await _dbSet.FindAsync(new object[] { entity.Id }, ct);
        if (existing != null)
        {
            CopyValuesAndMarkModified(existing, entity);
        }
        else
        {
            _context.Entry(entity).State = EntityState.Modified;
        }
    }

    private void CopyValuesAndMarkModified(T target, T source)
    {
        // When the caller passes the tracked instance itself, SetValues would see no differences.
        // The state is forced to Modified so that all columns are saved.
        if (ReferenceEquals(target, source))
        {
            _context.Entry(target).State = EntityState.Modified;
            return;
        }

        // SetValues copies scalar properties only and marks just the ones that differ as modified.
        // Navigation properties on the source are not copied.
        _context.Entry(target).CurrentValues.SetValues(source);
    }

    public virtual async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        // An unknown id does nothing and saves nothing. A known id keeps its row, which only gets
        // the deleted flag and timestamp.
        var entity = await _dbSet.FindAsync(new object[] { id }, ct);
        if (entity != null)
        {
            entity.IsDeleted = true;
            entity.DeletedAt = DateTime.UtcNow;
            await _context.SaveChangesAsync(ct);
        }
    }

    public virtual async Task<int> CountAsync(CancellationToken ct = default)
        => await _dbSet.CountAsync(ct);

    public virtual async Task<IReadOnlyList<T>> QueryAsync(Expression<Func<T, bool>> predicate, CancellationToken ct = default)
        => await _dbSet.Where(predicate).ToListAsync(ct);
}
