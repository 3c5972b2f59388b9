namespace RenreLin.Application.Services;

using Microsoft.EntityFrameworkCore;
using System.Data;
using System.Data.Common;
using RenreLin.Persistence;

/// <summary>
/// Runs SQLite maintenance operations (PRAGMA optimize, WAL checkpoint) to keep
/// query planner statistics fresh and reduce read stalls by merging the WAL back
/// into the main database file.
/// </summary>
public sealed class SqliteMaintenanceService
{
    private readonly AppDbContext _context;

    public SqliteMaintenanceService(AppDbContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Runs safe startup maintenance: PRAGMA optimize + PASSIVE WAL checkpoint.
    /// Call on app startup or after bulk ingest operations.
    /// </summary>
    public async Task RunStartupMaintenanceAsync(CancellationToken ct = default)
    {
        // On any provider other than SQLite this is a no-op.
        if (!_context.Database.IsSqlite())
            return;

        var connection = _context.Database.GetDbConnection();
        // The connection is closed only if this method opened it, so a connection already held
        // open by the context is left open.
        var shouldClose = connection.State != ConnectionState.Open;
        if (shouldClose)
            await connection.OpenAsync(ct).ConfigureAwait(false);

        try
        {
            // PRAGMA optimize: re-scans tables whose statistics are stale since last run.
            // Low overhead; ideal for startup maintenance.
            await ExecuteAsync(connection, "PRAGMA optimize;", ct).ConfigureAwait(false);

            // PASSIVE checkpoint: merges completed WAL frames into the main database.
            // Does not block readers; MUST NOT be aggressive (TRUNCATE) on a hot startup path.
            await ExecuteAsync(connection, "PRAGMA wal_checkpoint(PASSIVE);", ct).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Maintenance failures are non-fatal; the app can still function.
        }
        finally
        {
            // This runs even after the catch swallows an error, so a connection opened here is not
            // left open.
            if (shouldClose)
                await connection.CloseAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Performs an explicit WAL checkpoint, optionally truncating the WAL file.
    /// Use after large ingest batches or before backup.
    /// </summary>
    public async Task CheckpointAsync(bool truncate = true, CancellationToken ct = default)
    {
        // Unlike startup maintenance, failures and cancellation here propagate to the caller.
        if (!_context.Database.IsSqlite())
            return;

        var connection = _context.Database.GetDbConnection();
        var shouldClose = connection.State != ConnectionState.Open;
        if (shouldClose)
            await connection.OpenAsync(ct).ConfigureAwait(false);

        try
        {
            // The mode comes from a bool, so only these two fixed keywords ever reach the
            // interpolated SQL. Truncate is the default.
            var mode = truncate ? "TRUNCATE" : "PASSIVE";
            await ExecuteAsync(connection, $"PRAGMA wal_checkpoint({mode});", ct).ConfigureAwait(false);
        }
        finally
        {
            if (shouldClose)
                await connection.CloseAsync().ConfigureAwait(false);
        }
    }

    private static async Task ExecuteAsync(DbConnection connection, string sql, CancellationToken ct)
    {
        // wal_checkpoint returns a status row, and ExecuteNonQueryAsync discards it, so checkpoint
        // progress is not reported.
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }
}
