/*
 * Maintains a SQLite FTS5 full-text index of OCR page text and answers search queries against it,
 * sharing the Entity Framework context's database connection. InitializeFtsAsync inspects the
 * schema once, picks or creates the FTS table and a PageId-to-rowid map table, and stores the
 * chosen name in _ftsTable, which every later query interpolates. Each public operation first
 * calls EnsureInitializedAsync, so the schema work happens lazily on first use. Writes go through
 * IndexPageAsync, which keeps the FTS row and its map row in step inside one transaction.
 * RebuildFromOcrFilesAsync walks completed pages in batches, reads their OCR JSON from disk and
 * feeds each one back through IndexPageAsync.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using RenreLin.Persistence;
using RenreLin.Ocr.Abstractions;

namespace RenreLin.Application.Services;

/// <summary>
/// OCR full-text search — SQLite FTS5 (contentful table, OcrText is stored).
///
/// Tables (created once, idempotent):
///   OcrTextSearch / OcrTextSearchV2 — contentful FTS5
///     columns: PageId, DocumentId, ProjectCode, DocumentCode, PageNumber, OcrText
///     tokenizer: unicode61 remove_diacritics 2
///
///   OcrTextSearchMap (normal) — PageId ↔ FTS rowid mapping
///   Lets FTS rows be updated/deleted by rowid.
///
/// Important:
///   - The FTS table name is OcrTextSearch; OcrTextSearchV2 is used only as a fallback.
///   - If the old table is contentless, it is renamed as a legacy table and a new
///     table is created with OcrText stored. No automatic migration is done.
///   - NeedsReindex is set to true when the legacy table exists — users must go to
///     Settings → Rebuild Search Index to re-create the full-text search index.
/// </summary>
public class SearchService
{
    private const string FtsTable = "OcrTextSearch";
    private const string FtsFallbackTable = "OcrTextSearchV2";
    private const string MapTable = "OcrTextSearchMap";

    /// <summary>
    /// Process-wide cache of the chosen FTS table name, keyed case-insensitively by connection
    /// string, so another instance on the same database skips schema probing. A cache hit leaves
    /// NeedsReindex and LegacyRowCount at their defaults on that instance.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> ActiveFtsTables =
        new(StringComparer.OrdinalIgnoreCase);

    private readonly AppDbContext _context;
    /// <summary>
    /// Serializes InitializeFtsAsync per instance; _initialized is checked again under this gate
    /// because EnsureInitializedAsync reads it without locking.
    /// </summary>
    private readonly SemaphoreSlim _initGate = new(1, 1);

    private bool _initialized;

    /// <summary>
    /// The connection string is the cache key, so two contexts pointing at the same file with
    /// differently written strings are cached separately.
    /// </summary>
    private string DatabaseKey =>
        _context.Database.GetDbConnection().ConnectionString;

    /// <summary>True if the index requires a rebuild (old table exists).</summary>
    public bool NeedsReindex { get; private set; }

    /// <summary>Number of rows in the legacy table — used for UI display.</summary>
    public long LegacyRowCount { get; private set; }

    /// <summary>
    /// Every query splices this name into its SQL, so it must only ever hold one of the constant
    /// names or a value taken from ActiveFtsTables.
    /// </summary>
    private string _ftsTable = FtsTable;

    public SearchService(AppDbContext context)
    {
        _context = context;
    }

    // ──────────────────────────────────────────────────────────────
    // INITIALIZATION
    // ──────────────────────────────────────────────────────────────

    public async Task InitializeFtsAsync(CancellationToken ct = default)
    {
        await _initGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_initialized)
                return;

            // A cached entry means another instance already ran the schema checks and map backfill
            // for this database.
            if (ActiveFtsTables.TryGetValue(DatabaseKey, out var cached))
            {
                _ftsTable = cached;
                _initialized = true;
                return;
            }

            // Reset before probing so a fresh initialization only reports a reindex need that it
            // finds itself.
            NeedsReindex = false;
            LegacyRowCount = 0;

            var connection = await OpenConnectionAsync(ct).ConfigureAwait(false);

            // Null means no table named OcrTextSearch exists; otherwise this holds its CREATE
            // statement, which is inspected for contentless options.
            var primarySql = await GetTableSqlAsync(connection, FtsTable, ct).ConfigureAwait(false);
            var fallbackExists = await TableExistsAsync(connection, FtsFallbackTable, ct).ConfigureAwait(false);

            // Decision order: missing primary with fallback present uses the fallback; missing
            // primary creates it; an existing primary is checked for stored text and then for the
            // ProjectCode column.
            if (primarySql is null && fallbackExists)
            {
                // Primary table is missing but the fallback exists → keep using the fallback.
                _ftsTable = FtsFallbackTable;
            }
            else if (primarySql is null)
            {
                await CreateFtsTableAsync(connection, FtsTable, ct).ConfigureAwait(false);
                _ftsTable = FtsTable;
            }
            else
            {
                var isContentless = IsContentlessFts(primarySql);
                var hasOcrText = await ColumnExistsAsync(connection, FtsTable, "OcrText", ct).ConfigureAwait(false);
                var hasProjectColumn = await ColumnExistsAsync(connection, FtsTable, "ProjectCode", ct).ConfigureAwait(false);

                // A table without stored OcrText cannot serve snippets or previews, so it is set
                // aside and replaced by an empty one, which sets NeedsReindex.
                if (isContentless || !hasOcrText)
                {
                    _ftsTable = await PreserveLegacyAndCreateNewAsync(connection, ct).ConfigureAwait(false);
                }
                else if (!hasProjectColumn)
                {
                    // OcrText is present but ProjectCode is not, so the text can be copied across
                    // without a reindex.
                    await RecreateContentfulTableAsync(connection, ct).ConfigureAwait(false);
                    _ftsTable = FtsTable;
                }
                else
                {
                    _ftsTable = FtsTable;
                }
            }

            // Runs on every branch, so the map table exists whichever FTS table was chosen.
            await EnsureMapTableAsync(connection, ct).ConfigureAwait(false);
            await BackfillMapIfEmptyAsync(connection, ct).ConfigureAwait(false);

            // Only reached on success; an exception leaves _initialized false and nothing cached,
            // so the next call retries the whole sequence.
            _initialized = true;
            ActiveFtsTables[DatabaseKey] = _ftsTable;
        }
        finally
        {
            _initGate.Release();
        }
    }

    /// <summary>Wraps user input in a double-quoted FTS5 phrase query.</summary>
    internal static string SanitizeFtsQuery(string input)
    {
        // Blank input yields an empty string; SearchAsync returns early on blank queries before
        // reaching here.
        if (string.IsNullOrWhiteSpace(input))
            return string.Empty;

        // Each quote must be escaped as "" and enclosed in quotes to avoid unmatched-quote errors.
        return "\"" + input.Replace("\"", "\"\"") + "\"";
    }

    // ──────────────────────────────────────────────────────────────
    // INDEX PAGE
    // ──────────────────────────────────────────────────────────────

    /// <summary>
    /// Indexes an OCR text page. Uses a map from PageId to rowid so that the rowid can
    /// be deleted accurately before overwriting.
    /// </summary>
    public async Task IndexPageAsync(Guid pageId, Guid documentId, string? projectCode, string? documentCode, int pageNumber, string ocrText, CancellationToken ct = default)
    {
        // The whole replace sequence runs in one transaction, so a failure never leaves an FTS row
        // without its map row or the reverse.
        await EnsureInitializedAsync(ct).ConfigureAwait(false);

        var connection = await OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var transaction = await connection.BeginTransactionAsync(ct).ConfigureAwait(false);

        try
        {
            var pageIdText = pageId.ToString();

            // The map is the only link from a page to its FTS row, because the FTS table is looked
            // up and deleted by rowid.
            var existingRowId = await ScalarLongAsync(connection, transaction,
                $"SELECT RowId FROM {MapTable} WHERE PageId = $pageId LIMIT 1;", ct,
                ("$pageId", pageIdText)).ConfigureAwait(false);

            // Both the old FTS row and its map row must go first, since the map's PageId primary
            // key and unique RowId would reject a second entry for the page.
            if (existingRowId is not null)
            {
                await ExecuteAsync(connection, transaction,
                    $"DELETE FROM \"{_ftsTable}\" WHERE rowid = $rowId;", ct,
                    ("$rowId", existingRowId.Value)).ConfigureAwait(false);

                await ExecuteAsync(connection, transaction,
                    $"DELETE FROM {MapTable} WHERE PageId = $pageId;", ct,
                    ("$pageId", pageIdText)).ConfigureAwait(false);
            }

            // The insert and last_insert_rowid run in one command, so the returned value is the
            // rowid of the row just written. Null project or document codes are stored as empty
            // strings and PageNumber is stored as text.
            var inserted = await ScalarLongAsync(connection, transaction,
                $@"INSERT INTO ""{_ftsTable}""(PageId, DocumentId, ProjectCode, DocumentCode, PageNumber, OcrText)
VALUES ($pageId, $documentId, $projectCode, $documentCode, $pageNumber, $ocrText);
SELECT last_insert_rowid();", ct,
                ("$pageId", pageIdText),
                ("$documentId", documentId.ToString()),
                ("$projectCode", projectCode ?? string.Empty),
                ("$documentCode", documentCode ?? string.Empty),
                ("$pageNumber", pageNumber.ToString()),
                ("$ocrText", ocrText)).ConfigureAwait(false);

            // A missing or non-positive rowid throws InvalidOperationException, which the catch
            // below turns into a rollback.
            if (inserted is null or <= 0)
                throw new InvalidOperationException("Không lấy được rowid sau khi index OCR text.");

            // IndexedAt is written as a UTC round-trip timestamp string.
            await ExecuteAsync(connection, transaction,
                $"INSERT INTO {MapTable}(PageId, RowId, IndexedAt) VALUES ($pageId, $rowId, $indexedAt);", ct,
                ("$pageId", pageIdText),
                ("$rowId", inserted.Value),
                ("$indexedAt", DateTime.UtcNow.ToString("O"))).ConfigureAwait(false);

            await transaction.CommitAsync(ct).ConfigureAwait(false);
        }
        catch
        {
            // Rolls back the deletes as well, so a failed reindex keeps the page's previous entry.
            await transaction.RollbackAsync(ct).ConfigureAwait(false);
            throw;
        }
    }

    // ──────────────────────────────────────────────────────────────
    // UPDATE MOVED/RENAMED FILES
    // ──────────────────────────────────────────────────────────────

    /// <summary>
    /// Only update DocumentId and PageNumber for pages that are still being indexed —
    /// no need to re-index FTS.
    /// </summary>
    public async Task UpdatePageLocationsAsync(IReadOnlyList<(Guid PageId, Guid DocumentId, int PageNumber)> items, CancellationToken ct = default)
    {
        // An empty list returns before initialization, so it never touches the database.
        if (items.Count == 0)
            return;

        await EnsureInitializedAsync(ct).ConfigureAwait(false);

        var connection = await OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var transaction = await connection.BeginTransactionAsync(ct).ConfigureAwait(false);

        try
        {
            foreach (var item in items)
            {
                // A page with no map row makes the subquery NULL, the WHERE matches nothing and
                // that item is silently a no-op. Only DocumentId and PageNumber change; text,
                // codes and rowid stay as they were.
                await ExecuteAsync(connection, transaction,
                    $@"UPDATE ""{_ftsTable}""
SET DocumentId = $documentId, PageNumber = $pageNumber
WHERE rowid = (SELECT RowId FROM {MapTable} WHERE PageId = $pageId);", ct,
                    ("$documentId", item.DocumentId.ToString()),
                    ("$pageNumber", item.PageNumber.ToString()),
                    ("$pageId", item.PageId.ToString())).ConfigureAwait(false);
            }

            // All items commit together; one failure rolls back every update in the batch.
            await transaction.CommitAsync(ct).ConfigureAwait(false);
        }
        catch
        {
            await transaction.RollbackAsync(ct).ConfigureAwait(false);
            throw;
        }
    }

    // ──────────────────────────────────────────────────────────────
    // SEARCH
    // ──────────────────────────────────────────────────────────────

    public async Task<IReadOnlyList<SearchResult>> SearchAsync(string query, int maxResults = 50, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(query))
            return Array.Empty<SearchResult>();

        await EnsureInitializedAsync(ct).ConfigureAwait(false);

        // The whole query becomes one quoted phrase, so words such as AND, OR or NEAR are matched
        // as ordinary words rather than operators.
        var sanitized = SanitizeFtsQuery(query);

        // Parameters are passed positionally: {0} = sanitized, {1} = maxResults.
        var rows = await _context.Database
            .SqlQueryRaw<SearchResultRaw>(@$"SELECT PageId, DocumentId, ProjectCode, DocumentCode, PageNumber,
       snippet({_ftsTable}, 5, '<b>', '</b>', '...', 32) as Snippet,
       rank
FROM {_ftsTable}
WHERE {_ftsTable} MATCH {{0}}
ORDER BY rank
LIMIT {{1}}", sanitized, maxResults)
            .ToListAsync(ct)
            .ConfigureAwait(false);

        // Values stored as text are parsed back; anything unparsable becomes Guid.Empty or page 0
        // instead of failing the search. The snippet comes from column index 5, which is OcrText,
        // and FTS5 rank is smaller for better matches, so ascending order puts the best hits
        // first.
        return rows.Select(r => new SearchResult
        {
            PageId = Guid.TryParse(r.PageId, out var pageId) ? pageId : Guid.Empty,
            DocumentId = Guid.TryParse(r.DocumentId, out var documentId) ? documentId : Guid.Empty,
            ProjectName = r.ProjectCode ?? "",
            DocumentCode = r.DocumentCode ?? "",
            PageNumber = int.TryParse(r.PageNumber, out var pageNumber) ? pageNumber : 0,
            Snippet = r.Snippet ?? "",
            Rank = r.rank
        }).ToList();
    }

    /// <summary>Gets the full OCR text of a page to preview when a search result is selected.</summary>
    public async Task<string?> GetPageOcrTextAsync(Guid pageId, CancellationToken ct = default)
    {
        // Every failure, including initialization errors and cancellation, is swallowed and
        // reported as null, the same as a page that is not indexed.
        try
        {
            await EnsureInitializedAsync(ct).ConfigureAwait(false);

            var connection = await OpenConnectionAsync(ct).ConfigureAwait(false);
            await using var command = connection.CreateCommand();
            // The join through the map finds the page's FTS row by rowid, since PageId in the FTS
            // table is just an indexed text column.
            command.CommandText = $@"SELECT f.OcrText
FROM ""{_ftsTable}"" f
JOIN {MapTable} m ON m.RowId = f.rowid
WHERE m.PageId = $pageId
LIMIT 1;";
            AddParameter(command, "$pageId", pageId.ToString());

            var result = await command.ExecuteScalarAsync(ct).ConfigureAwait(false);
            // No matching row gives null, and any non-string value is also returned as null.
            return result as string;
        }
        catch
        {
            return null;
        }
    }

    // ──────────────────────────────────────────────────────────────
    // REBUILD INDEX
    // ──────────────────────────────────────────────────────────────

    /// <summary>
    /// Rebuilds the index from OCR JSON files on disk (used when the old index
    /// was contentless and lost its text, or when FTS needs to be re-created).
    /// </summary>
    public async Task<SearchReindexResult> RebuildFromOcrFilesAsync(IProgress<SearchReindexProgress>? progress = null, CancellationToken ct = default)
    {
        await EnsureInitializedAsync(ct).ConfigureAwait(false);

        var connection = await OpenConnectionAsync(ct).ConfigureAwait(false);

        // Keyset paging: each batch starts after the last Pages.Id seen, so rows are read in Id
        // order without OFFSET.
        string? lastId = null;
        var processed = 0;
        var indexed = 0;
        var skipped = 0;
        var failed = 0;

        while (true)
        {
            ct.ThrowIfCancellationRequested();

            // Batches of 200; an empty batch ends the loop.
            var rows = await ReadReindexRowsAsync(connection, lastId, 200, ct).ConfigureAwait(false);
            if (rows.Count == 0)
                break;

            foreach (var row in rows)
            {
                ct.ThrowIfCancellationRequested();
                // lastId advances before the work is attempted, so a page that fails or is skipped
                // is never read again in this run.
                lastId = row.Id;
                processed++;

                try
                {
                    // Null means no JSON file was found in any candidate folder; that counts as
                    // skipped, not failed.
                    var ocrPath = ResolveOcrJsonPath(row.OriginalFilePath, row.StoragePath, row.BatchCode, row.PageId);
                    if (ocrPath is null)
                    {
                        skipped++;
                        continue;
                    }

                    var json = await File.ReadAllTextAsync(ocrPath, ct).ConfigureAwait(false);
                    var result = JsonSerializer.Deserialize<OcrResult>(json);
                    // Empty or whitespace-only OCR text is skipped rather than indexed as a blank
                    // row.
                    if (result is null || string.IsNullOrWhiteSpace(result.FullText))
                    {
                        skipped++;
                        continue;
                    }

                    // Each page commits in its own transaction, so pages indexed before a
                    // cancellation or failure stay indexed. Existing entries for the same PageId
                    // are replaced, and entries for pages not returned here are left alone.
                    await IndexPageAsync(
                        row.PageId,
                        row.DocumentId,
                        row.ProjectCode ?? string.Empty,
                        row.DocumentCode ?? string.Empty,
                        row.PageNumber,
                        result.FullText,
                        ct).ConfigureAwait(false);

                    indexed++;
                }
                catch (OperationCanceledException)
                {
                    // Cancellation escapes the per-page catch so the whole rebuild stops instead
                    // of counting it as a failure.
                    throw;
                }
                catch
                {
                    // Any other error, including unreadable files or invalid JSON, is counted and
                    // the loop moves on.
                    failed++;
                }
            }

            // Progress is reported once per batch and does not include the failed count; only the
            // final result carries it.
            progress?.Report(new SearchReindexProgress
            {
                Processed = processed,
                Indexed = indexed,
                Skipped = skipped
            });
        }

        return new SearchReindexResult
        {
            Processed = processed,
            Indexed = indexed,
            Skipped = skipped,
            Failed = failed
        };
    }

    /// <summary>
    /// Returns one batch of non-deleted pages whose OCR finished, with the document, batch and
    /// project codes and the project storage path needed to find the JSON file.
    /// </summary>
    private static async Task<List<ReindexRow>> ReadReindexRowsAsync(DbConnection connection, string? lastId, int limit, CancellationToken ct)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = @"SELECT p.Id, p.DocumentId, p.PageNumber, p.OriginalFilePath,
       d.Code, b.Code, pr.Code, pr.StoragePath
FROM ""Pages"" p
JOIN ""Documents"" d ON d.Id = p.DocumentId
JOIN ""Batches"" b ON b.Id = d.BatchId
JOIN ""Projects"" pr ON pr.Id = b.ProjectId
WHERE p.IsDeleted = 0
  AND p.OcrStatus = $completed
  AND ($lastId IS NULL OR p.Id > $lastId)
ORDER BY p.Id
LIMIT $limit;";
        // The enum is passed as its integer value, matching how OcrStatus is compared in the Pages
        // table.
        AddParameter(command, "$completed", (int)RenreLin.Domain.Enums.OcrStatus.Completed);
        // A null or empty lastId becomes DBNull, which makes the Id filter true and starts from
        // the first page.
        AddParameter(command, "$lastId", string.IsNullOrEmpty(lastId) ? DBNull.Value : lastId);
        AddParameter(command, "$limit", limit);

        var rows = new List<ReindexRow>(limit);
        await using var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            var id = reader.GetString(0);
            // Rows whose Id is not a GUID are left out of the batch, so they are not counted as
            // processed by the caller.
            if (!Guid.TryParse(id, out var pageId))
                continue;
            rows.Add(new ReindexRow
            {
                Id = id,
                PageId = pageId,
                DocumentId = Guid.TryParse(reader.GetString(1), out var docId) ? docId : Guid.Empty,
                PageNumber = Convert.ToInt32(reader.GetValue(2)),
                OriginalFilePath = reader.IsDBNull(3) ? null : reader.GetString(3),
                DocumentCode = reader.IsDBNull(4) ? null : reader.GetString(4),
                BatchCode = reader.IsDBNull(5) ? null : reader.GetString(5),
                ProjectCode = reader.IsDBNull(6) ? null : reader.GetString(6),
                StoragePath = reader.IsDBNull(7) ? null : reader.GetString(7)
            });
        }
        return rows;
    }

    /// <summary>Resolves the OCR JSON file, using multiple fallback paths for backward compatibility.</summary>
    private static string? ResolveOcrJsonPath(string? originalPath, string? storagePath, string? batchCode, Guid pageId)
    {
        var candidates = new List<string>();

        // 1) "ocr" folder two levels above the rooted OriginalFilePath
        if (!string.IsNullOrWhiteSpace(originalPath))
        {
            // Only a rooted OriginalFilePath is used; relative paths contribute no candidate
            // folder.
            var fullPath = Path.IsPathRooted(originalPath) ? originalPath : null;
            if (fullPath is not null)
            {
                // Two levels up from the file, for example C:\proj\batches\B1\images\p.png gives
                // C:\proj\batches\B1, so the candidate is C:\proj\batches\B1\ocr.
                var originalDir = Path.GetDirectoryName(Path.GetDirectoryName(fullPath));
                if (!string.IsNullOrWhiteSpace(originalDir))
                    candidates.Add(Path.Combine(originalDir, "ocr"));
            }
        }

        // 2) StoragePath reconstructed from batchCode (if the project is moved to another location)
        if (!string.IsNullOrWhiteSpace(storagePath) && !string.IsNullOrWhiteSpace(batchCode))
        {
            // For example storagePath D:\proj and batch B1 give D:\proj\batches\B1\ocr.
            candidates.Add(Path.Combine(storagePath, "batches", batchCode, "ocr"));
        }

        // GUID file names in default, D (with hyphens) and N (no hyphens) formats
        var fileNames = new[]
        {
            $"{pageId}.json",
            $"{pageId:D}.json",
            $"{pageId:N}.json",
        };

        // Candidate folders are tried in order, rooted-path folder first, and the first existing
        // file wins. A GUID's default string form equals the D form, so the effective name
        // variants are hyphenated and 32-digit.
        foreach (var folder in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            foreach (var fileName in fileNames)
            {
                var path = Path.Combine(folder, fileName);
                if (File.Exists(path))
                    return path;
            }
        }

        return null;
    }

    // ──────────────────────────────────────────────────────────────
    // CLEAR INDEX
    // ──────────────────────────────────────────────────────────────

    public async Task ClearIndexAsync(CancellationToken ct = default)
    {
        // Clears both tables in one transaction; the legacy table, NeedsReindex and LegacyRowCount
        // are not touched.
        await EnsureInitializedAsync(ct).ConfigureAwait(false);

        var connection = await OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var transaction = await connection.BeginTransactionAsync(ct).ConfigureAwait(false);

        try
        {
            // The map is emptied along with the FTS table, since its rowids would point at rows
            // that no longer exist.
            await ExecuteAsync(connection, transaction, $"DELETE FROM {MapTable};", ct).ConfigureAwait(false);
            await ExecuteAsync(connection, transaction, $"DELETE FROM \"{_ftsTable}\";", ct).ConfigureAwait(false);
            await transaction.CommitAsync(ct).ConfigureAwait(false);
        }
        catch
        {
            await transaction.RollbackAsync(ct).ConfigureAwait(false);
            throw;
        }
    }

    // ──────────────────────────────────────────────────────────────
    // HELPERS
    // ──────────────────────────────────────────────────────────────

    private async Task EnsureInitializedAsync(CancellationToken ct)
    {
        // Fast path without the gate; InitializeFtsAsync checks the flag again under the lock.
        if (_initialized) return;
        await InitializeFtsAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Uses the context's own connection and leaves it open after opening it, so later commands and
    /// EF queries share the same connection.
    /// </summary>
    private async Task<DbConnection> OpenConnectionAsync(CancellationToken ct)
    {
        var connection = _context.Database.GetDbConnection();
        if (connection.State != ConnectionState.Open)
            await connection.OpenAsync(ct).ConfigureAwait(false);
        return connection;
    }

    /// <summary>
    /// IF NOT EXISTS makes a repeat call a no-op. The columns are untyped and unicode61 with
    /// remove_diacritics 2 lets searches match letters with or without diacritic marks.
    /// </summary>
    private async Task CreateFtsTableAsync(DbConnection connection, string tableName, CancellationToken ct)
    {
        await ExecuteAsync(connection, null, $@"CREATE VIRTUAL TABLE IF NOT EXISTS ""{tableName}"" USING fts5(
    PageId,
    DocumentId,
    ProjectCode,
    DocumentCode,
    PageNumber,
    OcrText,
    tokenize='unicode61 remove_diacritics 2'
);", ct).ConfigureAwait(false);
    }

    /// <summary>
    /// PageId as primary key and RowId as UNIQUE keep exactly one FTS row per page and one page per
    /// FTS row.
    /// </summary>
    private async Task EnsureMapTableAsync(DbConnection connection, CancellationToken ct)
    {
        await ExecuteAsync(connection, null, @"CREATE TABLE IF NOT EXISTS OcrTextSearchMap(
    PageId    TEXT NOT NULL PRIMARY KEY,
    RowId     INTEGER NOT NULL UNIQUE,
    IndexedAt TEXT NOT NULL
);", ct).ConfigureAwait(false);
    }

    /// <summary>
    /// After backup restore, the map may be empty while FTS has content.
    /// Populate the map once from the FTS rows that have a PageId.
    /// </summary>
    private async Task BackfillMapIfEmptyAsync(DbConnection connection, CancellationToken ct)
    {
        // Skipped whenever the map already has rows, so the backfill runs only against an empty
        // map.
        var mapCount = await ScalarLongAsync(connection, null,
            $"SELECT COUNT(*) FROM {MapTable};", ct).ConfigureAwait(false);

        if (mapCount is > 0)
            return;

        var ftsCount = await ScalarLongAsync(connection, null,
            $"SELECT COUNT(*) FROM \"{_ftsTable}\";", ct).ConfigureAwait(false);

        // A null or zero count means there is nothing to map.
        if (ftsCount is null or 0)
            return;

        await using var transaction = await connection.BeginTransactionAsync(ct).ConfigureAwait(false);
        try
        {
            // INSERT OR IGNORE keeps one rowid per PageId; if the FTS table holds several rows for
            // the same page, the rest are skipped rather than failing the insert.
            await ExecuteAsync(connection, transaction,
                $@"INSERT OR IGNORE INTO {MapTable}(PageId, RowId, IndexedAt)
SELECT PageId, rowid, $indexedAt
FROM ""{_ftsTable}""
WHERE PageId IS NOT NULL AND PageId <> '';", ct,
                ("$indexedAt", DateTime.UtcNow.ToString("O"))).ConfigureAwait(false);

            await transaction.CommitAsync(ct).ConfigureAwait(false);
        }
        catch
        {
            await transaction.RollbackAsync(ct).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Renames the old FTS table to a legacy name and creates a new table to preserve historical data.
    /// If this fails, creates the fallback table instead.
    /// </summary>
    private async Task<string> PreserveLegacyAndCreateNewAsync(DbConnection connection, CancellationToken ct)
    {
        // The timestamp name is formatted to the second; the loop below adds a numeric suffix if
        // that name is already taken.
        var legacyName = $"OcrTextSearch_legacy_{DateTime.UtcNow:yyyyMMddHHmmss}";

        try
        {
            // Counted before the rename so the UI can show how many rows the set-aside table
            // holds.
            var legacyRowCount = await ScalarLongAsync(connection, null,
                "SELECT COUNT(*) FROM \"OcrTextSearch\";", ct).ConfigureAwait(false);
            LegacyRowCount = legacyRowCount ?? 0;
            // Set before the rename, so it stays true even if a later step fails and the fallback
            // table is used.
            NeedsReindex = true;

            var suffix = 0;
            while (await TableExistsAsync(connection, legacyName, ct).ConfigureAwait(false))
            {
                suffix++;
                legacyName = $"OcrTextSearch_legacy_{DateTime.UtcNow:yyyyMMddHHmmss}_{suffix}";
            }

            // Renaming keeps the old index data in the database instead of dropping it.
            await ExecuteAsync(connection, null,
                $@"ALTER TABLE ""{FtsTable}"" RENAME TO ""{legacyName}"";", ct).ConfigureAwait(false);
            await CreateFtsTableAsync(connection, FtsTable, ct).ConfigureAwait(false);
            await EnsureMapTableAsync(connection, ct).ConfigureAwait(false);
            // The map's rowids pointed at the renamed table, so they are cleared for the new,
            // empty one.
            await ExecuteAsync(connection, null, $"DELETE FROM {MapTable};", ct).ConfigureAwait(false);
            return FtsTable;
        }
        catch (Exception ex)
        {
            _ = ex;
            // On any error the primary table is left as it is and searches use OcrTextSearchV2
            // instead.
            await CreateFtsTableAsync(connection, FtsFallbackTable, ct).ConfigureAwait(false);
            return FtsFallbackTable;
        }
    }

    /// <summary>Table has OcrText but is missing ProjectCode — recreate with content copied (OcrText/Doc/Page).</summary>
    private async Task RecreateContentfulTableAsync(DbConnection connection, CancellationToken ct)
    {
        // Removes a migrating table left over from an earlier run so the copy starts from an empty
        // table.
        await ExecuteAsync(connection, null,
            @"DROP TABLE IF EXISTS ""OcrTextSearch_migrating"";", ct).ConfigureAwait(false);

        await CreateFtsTableAsync(connection, "OcrTextSearch_migrating", ct).ConfigureAwait(false);
        // Copying rowids unchanged keeps the existing map entries valid; ProjectCode is filled
        // with empty strings because the old table has no such column.
        await ExecuteAsync(connection, null,
            @"INSERT INTO ""OcrTextSearch_migrating""(rowid, PageId, DocumentId, ProjectCode, DocumentCode, PageNumber, OcrText)
SELECT rowid, PageId, DocumentId, '', DocumentCode, PageNumber, OcrText
FROM ""OcrTextSearch"";", ct).ConfigureAwait(false);
        await ExecuteAsync(connection, null,
            @"DROP TABLE ""OcrTextSearch"";", ct).ConfigureAwait(false);
        await ExecuteAsync(connection, null,
            @"ALTER TABLE ""OcrTextSearch_migrating"" RENAME TO ""OcrTextSearch"";", ct).ConfigureAwait(false);
    }

    /// <summary>
    /// FTS5 syntax detection for a contentless table.
    /// Contentless syntax: content='' or contentless_delete=1.
    /// </summary>
    private static bool IsContentlessFts(string tableSql)
    {
        // A plain case-insensitive substring test on the stored CREATE statement; any of the three
        // forms marks the table as contentless.
        return tableSql.Contains("content=''", StringComparison.OrdinalIgnoreCase)
            || tableSql.Contains("contentless_delete", StringComparison.OrdinalIgnoreCase)
            || tableSql.Contains("content=\"\"", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// FTS5 virtual tables appear in sqlite_master with type 'table', so this finds them and
    /// returns their CREATE VIRTUAL TABLE text.
    /// </summary>
    private static async Task<string?> GetTableSqlAsync(DbConnection connection, string tableName, CancellationToken ct)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT sql FROM sqlite_master WHERE type = 'table' AND name = $name;";
        AddParameter(command, "$name", tableName);
        var result = await command.ExecuteScalarAsync(ct).ConfigureAwait(false);
        return result as string;
    }

    /// <summary>
    /// True when sqlite_master lists a table of that exact name.
    /// </summary>
    private static async Task<bool> TableExistsAsync(DbConnection connection, string tableName, CancellationToken ct)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT 1 FROM sqlite_master WHERE type = 'table' AND name = $name LIMIT 1;";
        AddParameter(command, "$name", tableName);
        return await command.ExecuteScalarAsync(ct).ConfigureAwait(false) is not null;
    }

    private static async Task<bool> ColumnExistsAsync(DbConnection connection, string tableName, string columnName, CancellationToken ct)
    {
        await using var command = connection.CreateCommand();
        // Embedding the table name here is safe from injection as it comes from internal logic, not user input.
        command.CommandText = $"PRAGMA table_info(\"{tableName}\");";
        await using var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            if (string.Equals(reader.GetString(1), columnName, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Normalises SQLite scalar results to long: null or DBNull gives null, integer types widen,
    /// and anything else is parsed from its string form, for example "42" gives 42 and "abc" gives
    /// null.
    /// </summary>
    private static async Task<long?> ScalarLongAsync(DbConnection connection, DbTransaction? transaction, string sql, CancellationToken ct, params (string Name, object? Value)[] parameters)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
            AddParameter(command, name, value);

        var raw = await command.ExecuteScalarAsync(ct).ConfigureAwait(false);
        return raw switch
        {
            null or DBNull => null,
            long l => l,
            int i => i,
            short s => s,
            _ => long.TryParse(raw.ToString(), out var parsed) ? parsed : null
        };
    }

    /// <summary>
    /// Returns the affected row count; callers here ignore it.
    /// </summary>
    private static async Task<int> ExecuteAsync(DbConnection connection, DbTransaction? transaction, string sql, CancellationToken ct, params (string Name, object? Value)[] parameters)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
            AddParameter(command, name, value);
        return await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// A null value becomes DBNull so the provider binds SQL NULL instead of rejecting the
    /// parameter.
    /// </summary>
    private static DbParameter AddParameter(DbCommand command, string name, object? value)
    {
        var parameter = command.CreateParameter();
        parameter.ParameterName = name;
        parameter.Value = value ?? DBNull.Value;
        command.Parameters.Add(parameter);
        return parameter;
    }

    /// <summary>Internal DTO for raw SQL query results.</summary>
    private sealed class ReindexRow
    {
        /// <summary>
        /// The raw Id string is kept beside the parsed PageId because keyset paging compares
        /// against the stored text.
        /// </summary>
        public string Id { get; init; } = string.Empty;
        public Guid PageId { get; init; }
        public Guid DocumentId { get; init; }
        public int PageNumber { get; init; }
        public string? OriginalFilePath { get; init; }
        public string? DocumentCode { get; init; }
        public string? BatchCode { get; init; }
        public string? ProjectCode { get; init; }
        public string? StoragePath { get; init; }
    }
}
