using System;
using System.Collections.Generic;
using System.Linq;

namespace RenreLin.Application.Services;

public sealed class DocumentPlan
{
    /// <summary>
    /// Per-position outcome for a target document. Either:
    /// <list type="bullet">
    ///   <item><c>DocumentId != Guid.Empty</c> — reuse existing row (preserves Id, Title, Code).</item>
    ///   <item><c>DocumentId == Guid.Empty</c> — create new row.</item>
    /// </list>
    /// </summary>
    public Guid DocumentId { get; init; }
    public string DocumentType { get; init; }
    public string Title { get; init; }
    public string Code { get; init; }
    public int SortOrder { get; init; }
    public List<Guid> OrderedPageIds { get; init; } = new();
    public string GroupKey { get; init; } = string.Empty;
    /// <summary>
    /// Guid.Empty is the only marker for a row still to be created, so a reused plan must carry a
    /// real id or DocumentsCreated and HasChanges count it as new.
    /// </summary>
    public bool IsNew => DocumentId == Guid.Empty;
    public bool HadProtectedState { get; init; }
    public bool NeedsReview { get; init; }
}

public sealed class ArchivedDocumentPlan
{
    public Guid DocumentId { get; init; }
    public string GroupKey { get; init; }
    public DocumentProtection Protection { get; init; }
    /// <summary>
    /// False on any entry makes RequiresConfirmation true, whatever the diffs say.
    /// </summary>
    public bool CanSoftDelete { get; init; }
    public string Reason { get; init; } = string.Empty;
}

public sealed class DocumentDiff
{
    public Guid? DocumentId { get; init; }
    public string DisplayName { get; init; } = string.Empty;
    public DocumentDiffKind Kind { get; init; }
    public int OldPageCount { get; init; }
    public int NewPageCount { get; init; }
    public int PagesMovedIn { get; init; }
    public int PagesMovedOut { get; init; }
    /// <summary>
    /// Forces confirmation only when Kind is not Unchanged; a protected document left unchanged
    /// does not prompt.
    /// </summary>
    public bool IsProtected { get; init; }
}

public sealed class ReconcilePlan
{
    public List<DocumentPlan> DocumentPlans { get; } = new();
    public List<PageMove> Moves { get; } = new();
    public List<ArchivedDocumentPlan> ToArchive { get; } = new();
    /// <summary>IDs of documents in scope that survive the operation untouched (same plan).</summary>
    public List<Guid> UntouchedDocumentIds { get; } = new();
    public List<DocumentDiff> Diffs { get; } = new();
    public List<string> Warnings { get; } = new();

    public int PagesMoved => Moves.Count;
    public int DocumentsCreated => DocumentPlans.Count(p => p.IsNew);
    public int DocumentsArchived => ToArchive.Count;
    /// <summary>
    /// Diffs and Warnings do not count here; a plan that only reuses existing rows, with no moves
    /// or archives, reports no changes.
    /// </summary>
    public bool HasChanges => Moves.Count > 0 || DocumentPlans.Any(p => p.IsNew) || ToArchive.Count > 0;

    /// <summary>
    /// True when the operation touches at least one protected document. Callers
    /// (typically the final-analysis merge) must surface a confirmation prompt
    /// before applying. When false, the user can proceed automatically.
    /// </summary>
    public bool RequiresConfirmation =>
        ToArchive.Any(a => !a.CanSoftDelete) ||
        Diffs.Any(d => d.IsProtected && d.Kind != DocumentDiffKind.Unchanged);
}
