using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace RenreLin.Application.Services;

/// <summary>
/// One target document group produced by <see cref="DocumentGrouper"/> from the detected document order logic.
/// </summary>
public sealed class DocGroupTarget
{
    /// <summary>
    /// Defaults to empty rather than null, unlike the other string members here, which stay null
    /// unless set.
    /// </summary>
    public string GroupKey { get; init; } = string.Empty;
    /// <summary>
    /// Starts as an empty list, so a group built without pages has zero entries rather than null.
    /// </summary>
    public List<Guid> OrderedPageIds { get; init; } = new();
    public string DocumentType { get; init; }
    public string SuggestedCode { get; init; }
    public string SuggestedTitle { get; init; }
    public int SortOrder { get; init; }

    /// <summary>True when this group starts with a hard break detected in the upstream tier chain.</summary>
    public bool StartsWithHardBreak { get; init; }
    public bool NeedsReview { get; init; }

    /// <summary>
    /// Pre-resolved document id when the grouper already knows which existing
    /// document this target should map to (e.g. user override or canonical code match).
    /// </summary>
    public Guid? PreferredDocumentId { get; init; }
}

/// <summary>
/// Move of a single page between two existing documents.
/// </summary>
public sealed class PageMove
{
    public Guid PageId { get; init; }
    public Guid FromDocumentId { get; init; }
    public Guid ToDocumentId { get; init; }
    public int NewPageNumber { get; init; }
}
