/*
 * Computes dashboard page statistics (page counts per QC status and per OCR status, total pages
 * and total bytes) for one project or for all projects. On SQLite it runs hand-written grouped SQL
 * over named indexes on the context's connection. It falls back to an EF Core GroupBy query when
 * the provider is not SQLite or the SQL path throws. Both paths produce a (QcStatus, OcrStatus) to
 * (count, bytes) map that BuildSnapshot folds into the result. The byte total is then raised to
 * the on-disk size of the projects' storage folders whenever that is larger. A static factory
 * builds per-project dashboard rows with their percentage fields.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using RenreLin.Domain.Enums;
using RenreLin.Persistence;

namespace RenreLin.Application.Services;

/// <summary>
/// Dashboard statistics service that prefers SQLite in-place aggregates over
/// IX_Pages_StatsCover and adds disk totals. Non-SQLite providers retain the existing EF aggregation path.
/// </summary>
public sealed class DashboardStatisticsService
{
    /// <summary>
    /// Recurses, skips entries it cannot access instead of throwing, and skips reparse points so
    /// symlinked or junction folders are not followed into cycles or counted twice.
    /// </summary>
    private static readonly EnumerationOptions SafeEnumOptions = new()
    {
        RecurseSubdirectories = true,
        IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.ReparsePoint
    };

    private readonly AppDbContext _context;

    public DashboardStatisticsService(AppDbContext context)
    {
        _context = context;
    }

    public async Task<PageStatisticsSnapshot> GetPageStatisticsAsync(Guid? projectId, CancellationToken ct = default)
    {
        PageStatisticsSnapshot? snapshot = null;
        // Any exception from the SQL path, including a cancellation, leaves snapshot null, so the
        // EF query below runs instead with the same token.
        if (_context.Database.IsSqlite())
        {
            try
            {
                snapshot = await GetSqliteStatisticsAsync(projectId, ct).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // Fall back to the EF aggregation path below.
            }
        }

        snapshot ??= await GetEfStatisticsAsync(projectId, ct).ConfigureAwait(false);

        // Authoritative filesystem size (status-independent). Used as the upper
        // bound on TotalBytes so the Dashboard cannot under-report Total Size
        // when older DownloadResults omitted Bytes for a subset of pages.
        long diskBytes = await CalculateProjectDiskBytesAsync(projectId, ct).ConfigureAwait(false);
        // Only the byte total is replaced; the counts stay as queried. For example, a snapshot of
        // 10,000 bytes and a disk total of 12,500 yields a new snapshot with 12,500, while a disk
        // total of 0 returns the snapshot unchanged.
        return diskBytes > snapshot.TotalBytes
            ? new PageStatisticsSnapshot
            {
                TotalPages = snapshot.TotalPages,
                TotalBytes = diskBytes,
                QcCounts = snapshot.QcCounts,
                OcrCounts = snapshot.OcrCounts,
            }
            : snapshot;
    }

    /// <summary>
    /// Sums file sizes by walking the disk. Returns 0 when the project has no
    /// configured StoragePath or the path does not currently exist.
    /// </summary>
    private async Task<long> CalculateProjectDiskBytesAsync(Guid? projectId, CancellationToken ct)
    {
        try
        {
            // Soft-deleted projects are excluded; without a projectId every remaining project's
            // folder is summed.
            var query = _context.Projects.AsNoTracking().Where(p => !p.IsDeleted);
            if (projectId.HasValue)
                query = query.Where(p => p.Id == projectId.Value);

            List<string?> paths = await query.Select(p => p.StoragePath).ToListAsync(ct).ConfigureAwait(false);
            if (paths.Count == 0) return 0L;

            // The blocking directory walk runs on the thread pool. Cancellation is checked only
            // between roots, and a break returns the partial total gathered so far.
            return await Task.Run(() =>
            {
                var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                long total = 0L;

                foreach (var raw in paths)
                {
                    if (ct.IsCancellationRequested) break;
                    if (string.IsNullOrWhiteSpace(raw)) continue;

                    string root;
                    // Normalising to a full path without trailing separators lets "data\" and
                    // "data" compare equal in the case-insensitive visited set. Paths that
                    // GetFullPath rejects are skipped.
                    try { root = Path.GetFullPath(raw.Trim()).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); }
                    catch { continue; }

                    if (!Directory.Exists(root)) continue;
                    // A folder shared by several projects is counted once.
                    if (!visited.Add(root)) continue;

                    try
                    {
                        var di = new DirectoryInfo(root);
                        foreach (var fi in di.EnumerateFiles("*", SafeEnumOptions))
                        {
                            // Length can throw if the file disappears after enumeration; the loop
                            // continues with the remaining files.
                            try { total += fi.Length; }
                            catch { /* single-file failure must not abort */ }
                        }
                    }
                    catch
                    {
                        // Permission/IO errors → keep partial total.
                    }
                }

                return total;
            }, ct).ConfigureAwait(false);
        }
        catch
        {
            // Any failure here, such as the project query or a cancelled Task.Run, reports 0, and
            // the caller then keeps the database byte total.
            return 0L;
        }
    }

    private async Task<PageStatisticsSnapshot> GetSqliteStatisticsAsync(Guid? projectId, CancellationToken ct)
    {
        DbConnection connection = _context.Database.GetDbConnection();
        // The connection is closed afterwards only if this method opened it, so a connection EF
        // already holds open stays open.
        bool shouldClose = connection.State != System.Data.ConnectionState.Open;
        if (shouldClose) await connection.OpenAsync(ct).ConfigureAwait(false);
        try
        {
            var counts = new Dictionary<(QcStatus Qc, OcrStatus Ocr), (long Count, long Bytes)>();

            if (projectId.HasValue)
            {
                // The GUID is passed as its hyphenated "D" text in upper case, so the SQL compares
                // against exactly that text form.
                await ReadAggregateAsync(connection, ProjectPagesSql, new[] { ("$projectId", (object)projectId.Value.ToString("D").ToUpperInvariant()) }, counts, ct).ConfigureAwait(false);
            }
            else
            {
                // Without a project filter, the totals are computed as all non-deleted pages minus
                // those whose document is deleted or archived by resplit. This yields the same set
                // the project query and the EF path select.
                await ReadAggregateAsync(connection, AllPagesSql, Array.Empty<(string Name, object Value)>(), counts, ct).ConfigureAwait(false);
                var inactive = new Dictionary<(QcStatus Qc, OcrStatus Ocr), (long Count, long Bytes)>();
                await ReadAggregateAsync(connection, InactiveDocumentsSql, Array.Empty<(string Name, object Value)>(), inactive, ct).ConfigureAwait(false);
                foreach ((var key, (long inactiveCount, long inactiveBytes)) in inactive)
                {
                    if (!counts.TryGetValue(key, out var current)) continue;
                    // For example, 100 pages and 5,000 bytes minus 30 inactive pages and 1,200
                    // bytes gives 70 and 3,800. Results are clamped at zero, and keys that occur
                    // only among inactive rows are ignored.
                    counts[key] = (Math.Max(0L, current.Count - inactiveCount), Math.Max(0L, current.Bytes - inactiveBytes));
                }
            }

            return BuildSnapshot(counts);
        }
        finally { if (shouldClose) await connection.CloseAsync().ConfigureAwait(false); }
    }

    private async Task<PageStatisticsSnapshot> GetEfStatisticsAsync(Guid? projectId, CancellationToken ct)
    {
        // The EF path uses the same page and document filters as the SQLite queries, so both paths
        // count the same pages.
        IQueryable<RenreLin.Domain.Entities.Page> query = _context.Pages.AsNoTracking()
            .Where(p => !p.IsDeleted && !p.Document.IsDeleted && !p.Document.IsArchivedByResplit);
        if (projectId.HasValue) query = query.Where(p => p.Document.Batch.ProjectId == projectId.Value);

        var groups = await query
            .GroupBy(p => new { p.QcStatus, p.OcrStatus })
            .Select(g => new { g.Key.QcStatus, g.Key.OcrStatus, Count = g.Count(), Bytes = g.Sum(p => (long)p.FileSize) })
            .ToListAsync(ct).ConfigureAwait(false);

        // GroupBy keys are distinct, so ToDictionary cannot meet a duplicate key.
        return BuildSnapshot(groups.ToDictionary(r => (r.QcStatus, r.OcrStatus), r => ((long)r.Count, r.Bytes)));
    }

    private static PageStatisticsSnapshot BuildSnapshot(IReadOnlyDictionary<(QcStatus Qc, OcrStatus Ocr), (long Count, long Bytes)> counts)
    {
        // Every enum value is seeded with zero so the dashboard shows all statuses even when no
        // page has them. Distinct prevents ToDictionary from throwing when two enum names share
        // one value.
        var qcCounts = Enum.GetValues<QcStatus>().Distinct().ToDictionary(s => s, _ => 0L);
        var ocrCounts = Enum.GetValues<OcrStatus>().Distinct().ToDictionary(s => s, _ => 0L);
        long total = 0, bytes = 0;
        foreach ((var key, var value) in counts)
        {
            (var qc, var ocr) = key;
            (long count, long pageBytes) = value;
            // GetValueOrDefault also admits status numbers read from the database that the enum
            // does not define, adding them as new keys.
            qcCounts[qc] = qcCounts.GetValueOrDefault(qc) + count;
            ocrCounts[ocr] = ocrCounts.GetValueOrDefault(ocr) + count;
            total += count;
            bytes += pageBytes;
        }
        return new PageStatisticsSnapshot { TotalPages = total, TotalBytes = bytes, QcCounts = qcCounts, OcrCounts = ocrCounts };
    }

    /// <summary>
    /// INDEXED BY makes SQLite fail the statement if the named index is missing. That error reaches
    /// the catch in GetPageStatisticsAsync and switches to the EF path.
    /// </summary>
    private const string AllPagesSql = """
        SELECT QcStatus, OcrStatus, COUNT(*), COALESCE(SUM(FileSize), 0)
        FROM "Pages" INDEXED BY "IX_Pages_StatsCover"
        WHERE IsDeleted = 0
        GROUP BY QcStatus, OcrStatus;
        """;

    private const string InactiveDocumentsSql = """
        SELECT p.QcStatus, p.OcrStatus, COUNT(*), COALESCE(SUM(p.FileSize), 0)
        FROM "Documents" d INDEXED BY "IX_Documents_Active"
        JOIN "Pages" p INDEXED BY "IX_Pages_DocumentId_PageNumber" ON p.DocumentId = d.Id
        WHERE (d.IsDeleted = 1 OR d.IsArchivedByResplit = 1)
          AND p.IsDeleted = 0
        GROUP BY p.QcStatus, p.OcrStatus;
        """;

    /// <summary>
    /// Only pages whose document is neither deleted nor archived by resplit are counted, through
    /// the batch's ProjectId.
    /// </summary>
    private const string ProjectPagesSql = """
        SELECT p.QcStatus, p.OcrStatus, COUNT(*), COALESCE(SUM(p.FileSize), 0)
        FROM "Batches" b INDEXED BY "IX_Batches_ProjectId"
        JOIN "Documents" d INDEXED BY "IX_Documents_BatchId" ON d.BatchId = b.Id
        JOIN "Pages" p INDEXED BY "IX_Pages_DocumentId_PageNumber" ON p.DocumentId = d.Id
        WHERE b.ProjectId = $projectId
          AND p.IsDeleted = 0
          AND d.IsDeleted = 0
          AND d.IsArchivedByResplit = 0
        GROUP BY p.QcStatus, p.OcrStatus;
        """;

    /// <summary>
    /// Columns are read by position (status, status, count, byte sum). Convert copes with whichever
    /// integer type the provider returns, and a repeated key overwrites the earlier row.
    /// </summary>
    private static async Task ReadAggregateAsync(
        DbConnection connection,
        string sql,
        IReadOnlyList<(string Name, object Value)> parameters,
        IDictionary<(QcStatus Qc, OcrStatus Ocr), (long Count, long Bytes)> destination,
        CancellationToken ct)
    {
        DbCommand command = connection.CreateCommand();
        await using (command.ConfigureAwait(false))
        {
            command.CommandText = sql;
            foreach ((string name, object value) in parameters)
            {
                DbParameter parameter = command.CreateParameter();
                parameter.ParameterName = name;
                parameter.Value = value;
                command.Parameters.Add(parameter);
            }

            DbDataReader reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
            await using (reader.ConfigureAwait(false))
            {
                while (await reader.ReadAsync(ct).ConfigureAwait(false))
                {
                    var qc = (QcStatus)Convert.ToInt32(reader.GetValue(0));
                    var ocr = (OcrStatus)Convert.ToInt32(reader.GetValue(1));
                    var count = Convert.ToInt64(reader.GetValue(2));
                    var bytes = Convert.ToInt64(reader.GetValue(3));
                    destination[(qc, ocr)] = (count, bytes);
                }
            }
        }
    }

    /// <summary>
    /// VolumeSharePercent is volume / maxVolume × 100 to one decimal, so 250 of 1,000 gives 25.0.
    /// ProgressPercent divides in decimal before converting, so 37 of 120 gives 30.8. Both are 0
    /// when the divisor is not positive, and PageCount truncates the decimal count.
    /// </summary>
    public static DashboardProjectItem CreateProjectItem(decimal volume, int maxVolume, Guid id, string code, string name, string? client, ProjectStatus status, DateTime createdAt,
        int batchCount, int completedBatchCount, int unexportedBatchCount, int documentCount, int archivedDocumentCount, decimal pageCount, decimal qcApprovedPageCount)
        => new DashboardProjectItem
        {
            Id = id,
            Code = code,
            Name = name,
            Client = client,
            Status = status,
            CreatedAt = createdAt,
            BatchCount = batchCount,
            CompletedBatchCount = completedBatchCount,
            UnexportedBatchCount = unexportedBatchCount,
            DocumentCount = documentCount,
            ArchivedDocumentCount = archivedDocumentCount,
            PageCount = (int)pageCount,
            VolumeSharePercent = maxVolume > 0 ? Math.Round((double)volume / maxVolume * 100.0, 1) : 0,
            ProgressPercent = pageCount > 0 ? Math.Round((double)(qcApprovedPageCount / pageCount) * 100.0, 1) : 0
        };
}

/// <summary>
/// Mutable row for one project on the dashboard, filled by CreateProjectItem.
/// </summary>
public class DashboardProjectItem
{
    public Guid Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Client { get; set; }
    public ProjectStatus Status { get; set; }
    public int BatchCount { get; set; }
    public int UnexportedBatchCount { get; set; }
    public int CompletedBatchCount { get; set; }
    public int DocumentCount { get; set; }
    public int ArchivedDocumentCount { get; set; }
    public int PageCount { get; set; }
    public double VolumeSharePercent { get; set; }
    public double ProgressPercent { get; set; }
    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// The summary text is picked per read from LocalizationService.Instance.IsEnglish, with N0
    /// giving thousands separators.
    /// </summary>
    public string PagesAndDocsSummary => LocalizationService.Instance.IsEnglish ? $"{PageCount:N0} pages · {DocumentCount:N0} docs" : $"{PageCount:N0} trang · {DocumentCount:N0} hồ sơ";
    /// <summary>
    /// The non-English text comes from the localisation key "DashI.T018", formatted with the batch
    /// and unexported counts.
    /// </summary>
    public string ProgressSummary => LocalizationService.Instance.IsEnglish ? $"{BatchCount} batches · {UnexportedBatchCount} unexported" : LocalizationService.Instance.Format("DashI.T018", BatchCount, UnexportedBatchCount);
}
