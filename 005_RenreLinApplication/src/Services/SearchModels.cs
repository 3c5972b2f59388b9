/*
 * Data shapes for full-text page search and search reindexing. Raw query rows are read as strings
 * and mapped into typed `SearchResult` values.
 */
namespace RenreLin.Application.Services;

public class SearchResult
{
    public Guid PageId { get; set; }
    public Guid DocumentId { get; set; }
    public string ProjectName { get; set; } = string.Empty;
    public string DocumentCode { get; set; } = string.Empty;
    public int PageNumber { get; set; }
    public string Snippet { get; set; } = string.Empty;
    public double Rank { get; set; }
}

/// <summary>Row shape of the FTS5 search query (column names as selected).</summary>
public class SearchResultRaw
{
    public string? PageId { get; set; }
    public string? DocumentId { get; set; }
    public string? ProjectCode { get; set; }
    public string? DocumentCode { get; set; }
    public string? PageNumber { get; set; }
    public string? Snippet { get; set; }
    /// <summary>
    /// Lower-case so it matches the selected column named `rank`.
    /// </summary>
    public double rank { get; set; }
}

public class SearchReindexProgress
{
    public int Processed { get; set; }
    public int Indexed { get; set; }
    public int Skipped { get; set; }
}

/// <summary>
/// Unlike the progress report, the final result also counts failures.
/// </summary>
public class SearchReindexResult
{
    public int Processed { get; set; }
    public int Indexed { get; set; }
    public int Skipped { get; set; }
    public int Failed { get; set; }
}
