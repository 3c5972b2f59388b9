/*
 * Stores and reads settings as key/value rows of the AppSettings table through the injected
 * context. Every method takes the single-slot semaphore before it touches the context and releases
 * it in a finally block, so calls on one instance run one at a time. The setters upsert: they add
 * a new row when the key is absent, or overwrite the found row and mark it Modified, then save.
 * The default storage path getter falls back to AppPaths.DataRoot when no usable value is stored.
 */
using Microsoft.EntityFrameworkCore;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Interfaces;
using RenreLin.Shared;

namespace RenreLin.Persistence.Services;

/// <summary>
/// Lightweight implementation of <see cref="IAppSettingsService"/> backed by the AppDbContext.
/// Thread safety: a SemaphoreSlim prevents parallel async access corruption.
/// </summary>
public class AppSettingsService : IAppSettingsService, IDisposable
{
    private readonly AppDbContext _context;
    /// <summary>
    /// Initial and maximum count are both 1, so at most one caller at a time uses _context; all
    /// four data methods share this gate.
    /// </summary>
    private readonly SemaphoreSlim _semaphore = new(1, 1);

    public AppSettingsService(AppDbContext context)
    {
        _context = context;
    }

    public async Task<string> GetDefaultStoragePathAsync(CancellationToken ct = default)
    {
        await _semaphore.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var setting = await _context.AppSettings
                .FirstOrDefaultAsync(s => s.Key == "DefaultStoragePath", ct);

            // A missing row and a blank value are treated alike, e.g. a stored value of "   "
            // reads back as AppPaths.DataRoot, so SetDefaultStoragePathAsync("   ") effectively
            // restores the default.
            if (setting == null || string.IsNullOrWhiteSpace(setting.Value))
                return AppPaths.DataRoot;

            return setting.Value;
        }
        finally
        {
            _semaphore.Release();
        }
    }

    public async Task SetDefaultStoragePathAsync(string path, CancellationToken ct = default)
    {
        await _semaphore.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var setting = await _context.AppSettings
                .FirstOrDefaultAsync(s => s.Key == "DefaultStoragePath", ct);

            if (setting == null)
            {
                setting = new AppSetting
                {
                    Key = "DefaultStoragePath",
                    Value = path,
                    Description = "Default storage directory for digitized projects",
                    Category = "Storage"
                };
                await _context.AppSettings.AddAsync(setting, ct);
            }
            else
            {
                setting.Value = path;
                // Setting the state to Modified marks every property as changed, so
                // SaveChangesAsync writes the whole row.
                _context.Entry(setting).State = EntityState.Modified;
            }
            await _context.SaveChangesAsync(ct);
        }
        finally
        {
            _semaphore.Release();
        }
    }

    public async Task<string?> GetValueAsync(string key, CancellationToken ct = default)
    {
        await _semaphore.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var setting = await _context.AppSettings
                .FirstOrDefaultAsync(s => s.Key == key, ct);

            return setting?.Value;
        }
        finally
        {
            _semaphore.Release();
        }
    }

    public async Task SetValueAsync(string key, string? value, string? category = null, string? description = null, CancellationToken ct = default)
    {
        await _semaphore.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var setting = await _context.AppSettings.FirstOrDefaultAsync(s => s.Key == key, ct);
            if (setting == null)
            {
                setting = new AppSetting
                {
                    Key = key,
                    Value = value,
                    Category = category,
                    Description = description
                };
                await _context.AppSettings.AddAsync(setting, ct);
            }
            else
            {
                // Value is always overwritten, including with null.
                setting.Value = value;
                // A null category or description keeps the stored text, so this method cannot
                // clear those two fields to null.
                if (category != null) setting.Category = category;
                if (description != null) setting.Description = description;
                _context.Entry(setting).State = EntityState.Modified;
            }
            await _context.SaveChangesAsync(ct);
        }
        finally
        {
            _semaphore.Release();
        }
    }

    /// <summary>
    /// Disposes only the semaphore; _context is not disposed here.
    /// </summary>
    public void Dispose()
    {
        _semaphore.Dispose();
    }
}
