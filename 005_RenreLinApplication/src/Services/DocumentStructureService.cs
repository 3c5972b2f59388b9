/*
 * Every public method runs inside InOperationAsync, which gives one async flow a single DI scope
 * and DbContext that nested calls reuse. Planning reads everything untracked: it rebuilds page
 * analyses and boundary decisions in memory from the raw pages' stored evidence, and those
 * re-evaluated boundaries are never written back. Applying then loads the batch's documents and
 * pages tracked, soft-deleted ones included, changes them to match the plan, and commits them with
 * a journal row in one SaveChangesAsync. Each journal holds StructureSnapshot JSON of documents,
 * pages and, for a manual break, the one boundary touched, which UndoLastAsync writes back.
 * SetManualBreakAsync is the only method here that saves a boundary before planning, so the next
 * evaluation sees it as an operator decision.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RenreLin.Barcode;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;
using RenreLin.Domain.Interfaces;
using RenreLin.Domain.ValueObjects;
using RenreLin.Persistence;

namespace RenreLin.Application.Services;

/// <summary>
/// Groups the scanned pages of a session or batch into documents: re-evaluates every boundary with
/// <see cref="SeparationRuleEngine"/> from the evidence stored on the raw pages (operator decisions
/// kept), builds the target groups with <see cref="DocumentStructureBuilder"/>, diffs them against the
/// existing documents with <see cref="StructureReconcilePlanner"/> and applies the plan. Every applied
/// change is journaled with the structure before it, so <see cref="UndoLastAsync"/> can restore it.
/// </summary>
public class DocumentStructureService
{
    /// <summary>
    /// Used only by InOperationAsync, to open one scope per top-level operation.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly SeparationRuleEngine _ruleEngine;
    /// <summary>
    /// Holds the service provider of the running operation's scope. Because it is AsyncLocal and
    /// set inside an async method, the value flows into calls awaited from that operation but is
    /// not seen by the caller after it returns. Concurrent operations on other flows therefore keep
    /// separate DbContexts.
    /// </summary>
    private readonly AsyncLocal<IServiceProvider?> _operation = new();

    public DocumentStructureService(IServiceScopeFactory scopeFactory, SeparationRuleEngine ruleEngine)
    {
        _scopeFactory = scopeFactory;
        _ruleEngine = ruleEngine;
    }

    /// <summary>
    /// Valid only inside InOperationAsync; outside it _operation.Value is null and the
    /// null-forgiving access throws NullReferenceException. Each access resolves again but gets the
    /// same scoped DbContext for the whole operation.
    /// </summary>
    private AppDbContext _db => _operation.Value!.GetRequiredService<AppDbContext>();
    private IDocumentStructureJournalRepository _journals => _operation.Value!.GetRequiredService<IDocumentStructureJournalRepository>();

    /// <summary>
    /// Runs one operation on a scope (and DbContext) of its own: the scan workspace keeps this service
    /// after the scope that resolved it is gone. Calls made inside an operation share its scope.
    /// </summary>
    private async Task<T> InOperationAsync<T>(Func<Task<T>> operation)
    {
        // A nested call, such as ReSplitAsync calling PreviewReSplitAsync, reuses the outer scope
        // so both work on one DbContext and the entities it tracks.
        if (_operation.Value is not null)
            return await operation();
        // The scope and its DbContext are disposed when the operation's task completes.
        using var scope = _scopeFactory.CreateScope();
        // Set before the operation runs, so every _db and _journals access inside it resolves from
        // this scope.
        _operation.Value = scope.ServiceProvider;
        return await operation();
    }

    /// <summary>
    /// Read-only: builds the plan for one session and saves nothing. An unknown session id throws
    /// InvalidOperationException.
    /// </summary>
    public Task<ReconcilePlan> PreviewReSplitAsync(Guid sessionId, SeparationProfile profile, CancellationToken ct = default) => InOperationAsync(async () =>
    {
        var session = await _db.ScanSessions.AsNoTracking().FirstOrDefaultAsync(s => s.Id == sessionId, ct)
            ?? throw new InvalidOperationException($"Không tìm thấy phiên quét {sessionId}.");
        return await BuildPlanAsync(session.BatchId, [session], profile, ct);
    });

    /// <summary>
    /// Same as above, but over every non-deleted session of the batch, in StartedAt order.
    /// </summary>
    public Task<ReconcilePlan> PreviewBatchReSplitAsync(Guid batchId, SeparationProfile profile, CancellationToken ct = default)
        => InOperationAsync(async () => await BuildPlanAsync(batchId, await BatchSessionsAsync(batchId, ct), profile, ct));

    /// <summary>
    /// Applies a plan the caller built earlier. RequiresConfirmation stops the call only when
    /// isAutomatic is true; otherwise the plan goes through. The journal session and the page scope
    /// are both sessionId alone.
    /// </summary>
    public Task<StructureApplyResult> ApplyPlanAsync(
        Guid batchId,
        Guid sessionId,
        ReconcilePlan plan,
        StructureOperationType operationType,
        string? performedByUsername = null,
        string? operationNote = null,
        CancellationToken ct = default,
        bool isAutomatic = false) => InOperationAsync(async () =>
    {
        if (isAutomatic && plan.RequiresConfirmation)
            return NeedsConfirmation(plan);
        return await ApplyCoreAsync(batchId, sessionId, [sessionId], plan, operationType, performedByUsername, operationNote, null, ct);
    });

    /// <summary>
    /// Parameters are (sessionId, batchId), the reverse of ApplyPlanAsync's (batchId, sessionId).
    /// By default a plan that needs confirmation is returned unapplied.
    /// </summary>
    public Task<StructureApplyResult> ReSplitAsync(
        Guid sessionId,
        Guid batchId,
        SeparationProfile profile,
        string? operatorName = null,
        string? note = null,
        CancellationToken ct = default,
        bool allowCancelIfDestructive = true) => InOperationAsync(async () =>
    {
        var plan = await PreviewReSplitAsync(sessionId, profile, ct);
        if (allowCancelIfDestructive && plan.RequiresConfirmation)
            return NeedsConfirmation(plan);
        return await ApplyCoreAsync(batchId, sessionId, [sessionId], plan, StructureOperationType.ReSplit, operatorName, note, null, ct);
    });

    /// <param name="allowCancel">The operator accepted that documents holding user data lose all their pages (archived).</param>
    /// <param name="allowConfirmedShrink">The operator accepted that documents holding user data change their pages.</param>
    public Task<StructureApplyResult> ReSplitBatchAsync(
        Guid batchId,
        SeparationProfile profile,
        string? operatorName = null,
        string? note = null,
        CancellationToken ct = default,
        bool allowCancel = false,
        bool allowConfirmedShrink = false) => InOperationAsync(async () =>
    {
        // Sessions come in StartedAt order; their raw pages become one run of targets numbered
        // across sessions.
        var sessions = await BatchSessionsAsync(batchId, ct);
        var plan = await BuildPlanAsync(batchId, sessions, profile, ct);
        // Stops for confirmation when an archived document could not be soft-deleted (unless
        // allowCancel) or a protected document would be resized (unless allowConfirmedShrink).
        // plan.RequiresConfirmation itself is not consulted here.
        if ((!allowCancel && plan.ToArchive.Any(a => !a.CanSoftDelete))
            || (!allowConfirmedShrink && plan.Diffs.Any(d => d.IsProtected && d.Kind == DocumentDiffKind.Resized)))
            return NeedsConfirmation(plan);
        // The journal is tied to the latest session, or to none when the batch has no sessions,
        // while all the sessions form the scope whose unplaced pages get deleted.
        return await ApplyCoreAsync(batchId, sessions.LastOrDefault()?.Id, sessions.Select(s => s.Id).ToList(), plan,
            StructureOperationType.ReSplit, operatorName, note, null, ct);
    });

    /// <summary>Restores the structure from before the latest operation not yet undone.</summary>
    public Task<StructureApplyResult> UndoLastAsync(Guid batchId, string? operatorName = null, CancellationToken ct = default) => InOperationAsync(async () =>
    {
        // The batch's latest journal that can still be undone, as chosen by the repository.
        var journal = await _journals.GetLastUndoableAsync(batchId, ct);
        // Nothing to undo, or a journal without a before-state, gives an error result rather than
        // an exception.
        if (journal?.BeforeJson is null)
            return new StructureApplyResult { Error = "Không có thao tác cấu trúc nào để hoàn tác." };

        var before = JsonSerializer.Deserialize<StructureSnapshot>(journal.BeforeJson)!;
        var (docs, pages) = await LoadBatchAsync(batchId, ct);
        // The structure as it is now, stored as the undo journal's BeforeJson; it holds no
        // boundaries.
        var current = Snapshot(docs, pages, []);
        var now = DateTime.UtcNow;

        // Ids are unique because the snapshot was taken from one list of entities; ToDictionary
        // would throw on a repeat.
        var docStates = before.Documents.ToDictionary(d => d.Id);
        foreach (var doc in docs)
        {
            if (docStates.TryGetValue(doc.Id, out var s))
            {
                doc.SortOrder = s.SortOrder;
                doc.PageCount = s.PageCount;
                doc.IsArchivedByResplit = s.IsArchivedByResplit;
                doc.IsDeleted = s.IsDeleted;
                // A document that stays deleted keeps its DeletedAt, or gets now if it had none; a
                // restored document has it cleared.
                doc.DeletedAt = s.IsDeleted ? doc.DeletedAt ?? now : null;
                doc.SourceGroupKey = s.SourceGroupKey;
                doc.DocumentType = s.DocumentType;
            }
            else if (!doc.IsDeleted)
            {
                // Created by the undone operation.
                doc.IsArchivedByResplit = true;
                doc.IsDeleted = true;
                doc.DeletedAt = now;
                // Zeroed because the pages of a created document are either deleted or moved back
                // by the page loop below.
                doc.PageCount = 0;
            }
        }

        // Pages follow the same rule: a known page gets its document, number and deletion state
        // back, and a page the operation created is soft-deleted.
        var pageStates = before.Pages.ToDictionary(p => p.Id);
        foreach (var page in pages)
        {
            if (pageStates.TryGetValue(page.Id, out var s))
            {
                page.DocumentId = s.DocumentId;
                page.PageNumber = s.PageNumber;
                page.IsDeleted = s.IsDeleted;
                page.DeletedAt = s.IsDeleted ? page.DeletedAt ?? now : null;
            }
            else if (!page.IsDeleted)
            {
                page.IsDeleted = true;
                page.DeletedAt = now;
            }
        }

        // Only boundaries recorded in the snapshot are touched: re-split journals record none, and
        // a manual break records the one it changed.
        var boundaryIds = before.Boundaries.Select(b => b.Id).ToList();
        var boundaries = await _db.PageBoundaries.Where(b => boundaryIds.Contains(b.Id)).ToDictionaryAsync(b => b.Id, ct);
        foreach (var s in before.Boundaries)
        {
            // A boundary removed since the snapshot is skipped.
            if (!boundaries.TryGetValue(s.Id, out var boundary)) continue;
            // Existed false means the manual break created this row, so undo deletes it instead of
            // restoring fields.
            if (!s.Existed)
            {
                _db.PageBoundaries.Remove(boundary);
                continue;
            }
            boundary.IsSplit = s.IsSplit;
            boundary.Status = s.Status;
            boundary.DecisionSource = s.DecisionSource;
            boundary.Reason = s.Reason;
            boundary.ConfirmedBy = s.ConfirmedBy;
            boundary.ConfirmedAt = s.ConfirmedAt;
            boundary.PreviousDecision = s.PreviousDecision;
            boundary.PreviousStatus = s.PreviousStatus;
        }

        // Records the swap in reverse: the present state as BeforeJson and the restored state as
        // AfterJson. The entry is created already marked undone.
        var undo = new DocumentStructureJournal
        {
            BatchId = batchId,
            ScanSessionId = journal.ScanSessionId,
            OperationType = StructureOperationType.Undo,
            AppliedBy = operatorName,
            Reason = $"Hoàn tác: {journal.Reason ?? journal.OperationType.ToString()}",
            BeforeJson = JsonSerializer.Serialize(current),
            AfterJson = journal.BeforeJson,
            IsUndone = true,
        };
        journal.IsUndone = true;
        journal.UndoneByJournalId = undo.Id;
        _db.DocumentStructureJournals.Add(undo);
        // A single SaveChangesAsync commits documents, pages, boundaries and both journal rows
        // together.
        await _db.SaveChangesAsync(ct);

        // PagesMoved reports the count of the operation that was undone.
        return new StructureApplyResult
        {
            Success = true,
            JournalId = undo.Id,
            PagesMoved = journal.PagesMoved,
        };
    });

    public Task<IReadOnlyList<DocumentStructureJournal>> GetRecentJournalsAsync(Guid batchId, int take = 20, CancellationToken ct = default)
        => InOperationAsync(() => _journals.GetRecentByBatchAsync(batchId, take, ct));

    /// <summary>
    /// Records the operator's break (or join) before a page. With <paramref name="persistToDatabase"/> the
    /// documents are re-split at once (journaled, undoable); otherwise only the boundary is stored and the
    /// running break-point pipeline's re-split picks it up.
    /// </summary>
    public Task<StructureApplyResult> SetManualBreakAsync(
        Guid sessionId,
        Guid batchId,
        Guid rawPageId,
        bool isBreak,
        string? user = null,
        bool persistToDatabase = true,
        SeparationProfile? profile = null,
        CancellationToken ct = default) => InOperationAsync(async () =>
    {
        // The session's raw pages in scan order, untracked; a page's index here decides its left
        // neighbour.
        var rawPages = await _db.RawPages.AsNoTracking()
            .Where(r => r.ScanSessionId == sessionId)
            .OrderBy(r => r.ScanSequence)
            .ToListAsync(ct);
        var index = rawPages.FindIndex(r => r.Id == rawPageId);
        if (index < 0)
            return new StructureApplyResult { Error = "Không tìm thấy trang trong phiên quét." };
        // Index 0 has no left neighbour, so there is no boundary to set.
        if (index == 0)
            return new StructureApplyResult { Error = "Trang đầu tiên của phiên quét luôn bắt đầu một tài liệu." };

        // Boundaries are keyed by their right-hand raw page; a new one is created if none is
        // stored.
        var boundary = await _db.PageBoundaries.FirstOrDefaultAsync(b => b.ScanSessionId == sessionId && b.RightRawPageId == rawPageId, ct);
        var existed = boundary is not null;
        if (boundary is null)
        {
            // A new boundary links the previous raw page in scan order and takes the right page's
            // ScanSequence as its index.
            boundary = new PageBoundary
            {
                ScanSessionId = sessionId,
                LeftRawPageId = rawPages[index - 1].Id,
                RightRawPageId = rawPageId,
                BoundaryIndex = rawPages[index].ScanSequence,
            };
            _db.PageBoundaries.Add(boundary);
        }
        // State before the change, including whether the row existed, so UndoLastAsync can restore
        // it or delete it.
        var before = new BoundaryState(boundary.Id, existed, boundary.IsSplit, boundary.Status, boundary.DecisionSource, boundary.Reason,
            boundary.ConfirmedBy, boundary.ConfirmedAt, boundary.PreviousDecision, boundary.PreviousStatus);

        // The earlier decision and status are also kept on the row itself.
        boundary.PreviousDecision = boundary.IsSplit;
        boundary.PreviousStatus = boundary.Status;
        boundary.IsSplit = isBreak;
        boundary.Status = BoundaryStatus.ConfirmedByOperator;
        boundary.DecisionSource = BoundaryDecisionSource.Operator;
        boundary.ConfirmedBy = user;
        boundary.ConfirmedAt = DateTime.UtcNow;
        boundary.Reason = isBreak ? "Người vận hành đặt điểm ngắt tại trang này." : "Người vận hành nối trang này vào tài liệu trước.";
        // Saved at once, even when persistToDatabase is false, so any later re-split sees it as an
        // operator decision.
        await _db.SaveChangesAsync(ct);

        if (!persistToDatabase)
            return new StructureApplyResult { Success = true, NoChanges = true };

        // FirstAsync throws if the session no longer exists.
        var session = await _db.ScanSessions.AsNoTracking().Include(s => s.SeparationProfile).FirstAsync(s => s.Id == sessionId, ct);
        // Profile precedence: the argument, then the session's own profile, then a project default
        // built on the spot.
        profile ??= session.SeparationProfile ?? SeparationProfileResolver.CreateProjectDefaultProfile("Mặc định");
        // Reevaluate reads the boundary just saved with source Operator and passes its IsSplit on
        // as OperatorDecision.
        var plan = await BuildPlanAsync(batchId, [session], profile, ct);
        // Passing the before-state makes ApplyCoreAsync journal even when the plan has no changes,
        // so the boundary change can be undone.
        return await ApplyCoreAsync(batchId, sessionId, [sessionId], plan,
            isBreak ? StructureOperationType.ManualSplit : StructureOperationType.ManualMerge, user, boundary.Reason, before, ct);
    });

    // ----------------------------------------------------------------
    // Planning
    // ----------------------------------------------------------------

    private async Task<List<ScanSession>> BatchSessionsAsync(Guid batchId, CancellationToken ct)
        => await _db.ScanSessions.AsNoTracking()
            .Where(s => s.BatchId == batchId && !s.IsDeleted)
            .OrderBy(s => s.StartedAt)
            .ToListAsync(ct);

    /// <summary>
    /// Everything is read untracked and the result is only a plan; no boundary or document is
    /// written.
    /// </summary>
    private async Task<ReconcilePlan> BuildPlanAsync(Guid batchId, IReadOnlyList<ScanSession> sessions, SeparationProfile profile, CancellationToken ct)
    {
        var sessionIds = sessions.Select(s => s.Id).ToList();
        var rawPages = await _db.RawPages.AsNoTracking().Where(r => sessionIds.Contains(r.ScanSessionId)).ToListAsync(ct);
        var boundaries = await _db.PageBoundaries.AsNoTracking().Where(b => sessionIds.Contains(b.ScanSessionId)).ToListAsync(ct);
        var docs = await _db.Documents.AsNoTracking().Where(d => d.BatchId == batchId).ToListAsync(ct);
        var docIds = docs.Select(d => d.Id).ToList();
        var pages = await _db.Pages.AsNoTracking().Where(p => docIds.Contains(p.DocumentId)).ToListAsync(ct);
        // Documents with at least one non-deleted, non-empty metadata value; they get Metadata
        // protection below.
        var withMetadata = (await _db.DocumentMetadataValues.AsNoTracking()
            .Where(v => docIds.Contains(v.DocumentId) && !v.IsDeleted && v.Value != null && v.Value != "")
            .Select(v => v.DocumentId).ToListAsync(ct)).ToHashSet();

        var rawIds = rawPages.Select(r => r.Id).ToHashSet();
        // Maps a raw page id to its Page id. OrderBy(IsDeleted) puts false first, so a live page
        // wins: raw R with deleted P1 and live P2 maps to P2.
        var pageByRaw = pages.Where(p => p.RawPageId is Guid r && rawIds.Contains(r))
            .GroupBy(p => p.RawPageId!.Value)
            .ToDictionary(g => g.Key, g => g.OrderBy(p => p.IsDeleted).First().Id);
        // Page ids that come from the planned sessions; only these count as in scope for existing
        // documents.
        var scopePageIds = pageByRaw.Values.ToHashSet();
        // A raw page whose page was deleted (by the user, or by clean-up) stays out: a re-split does not bring it back.
        var deletedRaw = (await _db.Pages.IgnoreQueryFilters().AsNoTracking()
                .Where(p => p.IsDeleted && p.RawPageId != null && rawIds.Contains(p.RawPageId.Value))
                .Select(p => p.RawPageId!.Value).ToListAsync(ct))
            .Where(r => !pageByRaw.ContainsKey(r)).ToHashSet();

        var targets = new List<DocGroupTarget>();
        foreach (var session in sessions)
        {
            // Each session's raw pages in scan order, since boundaries and groups are built per
            // session.
            var ordered = rawPages.Where(r => r.ScanSessionId == session.Id).OrderBy(r => r.ScanSequence).ToList();
            var evaluated = Reevaluate(session.Id, ordered, boundaries.Where(b => b.ScanSessionId == session.Id).ToList(), profile);
            foreach (var t in DocumentStructureBuilder.Build(session.Id, ordered, evaluated, profile))
            {
                // The builder returns raw page ids. Each becomes its Page id when one exists,
                // otherwise it stays a raw id, which ApplyCoreAsync turns into a new Page.
                var orderedPageIds = t.OrderedPageIds.Where(id => !deletedRaw.Contains(id))
                    .Select(id => pageByRaw.TryGetValue(id, out var pageId) ? pageId : id).ToList();
                // A group left empty once deleted pages are removed produces no target.
                if (orderedPageIds.Count == 0) continue;
                // SortOrder runs on across sessions: targets.Count + 1 gives 1, 2, 3 and so on
                // over the whole batch.
                targets.Add(new DocGroupTarget
                {
                    GroupKey = t.GroupKey,
                    OrderedPageIds = orderedPageIds,
                    DocumentType = t.DocumentType,
                    SuggestedCode = t.SuggestedCode,
                    SortOrder = targets.Count + 1,
                    StartsWithHardBreak = t.StartsWithHardBreak,
                    NeedsReview = t.NeedsReview,
                });
            }
        }

        // Existing documents in play are those sourced from a planned session or holding an
        // in-scope page (&& binds before ||). Their page lists keep only live in-scope pages,
        // ordered by PageNumber. Protection combines metadata, QC status other than Pending, and
        // repository status other than Draft.
        var existing = docs
            .Where(d => d.SourceSessionId is Guid s && sessionIds.Contains(s)
                        || pages.Any(p => p.DocumentId == d.Id && scopePageIds.Contains(p.Id)))
            .Select(d => new ExistingDocumentState
            {
                DocumentId = d.Id,
                OrderedPageIds = pages.Where(p => p.DocumentId == d.Id && !p.IsDeleted && scopePageIds.Contains(p.Id))
                    .OrderBy(p => p.PageNumber).Select(p => p.Id).ToList(),
                GroupKey = d.SourceGroupKey,
                SortOrder = d.SortOrder,
                IsArchived = d.IsArchivedByResplit || d.IsDeleted,
                IsAutoGenerated = d.IsAutoGenerated,
                IsSoftDeleted = d.IsDeleted,
                HasPagesOutsideScope = pages.Any(p => p.DocumentId == d.Id && !p.IsDeleted && !scopePageIds.Contains(p.Id)),
                Protection = (withMetadata.Contains(d.Id) ? DocumentProtection.Metadata : DocumentProtection.None)
                             | (d.QcStatus != QcStatus.Pending ? DocumentProtection.QcActivity : DocumentProtection.None)
                             | (d.RepositoryStatus != RepositoryStatus.Draft ? DocumentProtection.Repository : DocumentProtection.None),
            })
            .ToList();

        return StructureReconcilePlanner.Plan(targets, existing);
    }

    /// <summary>Evaluates every boundary of a session again under <paramref name="profile"/>; operator decisions stay.</summary>
    private Dictionary<Guid, PageBoundary> Reevaluate(Guid sessionId, List<RawPage> pages, List<PageBoundary> stored, SeparationProfile profile)
    {
        // Keyed by right raw page id; only the builder consumes it and nothing is saved.
        var result = new Dictionary<Guid, PageBoundary>();
        // If several stored boundaries share a right page, the first one in query order is used.
        var storedByRight = stored.GroupBy(b => b.RightRawPageId).ToDictionary(g => g.Key, g => g.First());
        // Empty when the licence gate denies the Barcode feature or barcode separation is off in
        // the profile.
        var barcodeRules = BarcodeBreakRules.Parse(profile);
        var textRules = profile.EnableTextSeparator ? StructuredTextBreakDetector.ParseRules(profile.TextBreakRulesJson) : [];
        // One rebuilt analysis per page, in the same order, so analyses[i] belongs to pages[i].
        var analyses = pages.Select(p => AnalysisFromStored(p, profile, barcodeRules, textRules)).ToList();

        // Index of the first page of the document being built; starts at 0.
        var lastBreak = 0;
        // Number of consecutive blank pages ending at the current index.
        var blanks = pages.Count > 0 && pages[0].IsBlankPage ? 1 : 0;
        // Starts at 1 because page 0 has no left boundary. Trace with pages 0 to 4 and a split at
        // 2: at i = 4, PagesSinceLastBreak = 4 + 1 − 2 = 3 and CurrentDocumentPageCount = 2 (pages
        // 2 and 3).
        for (var i = 1; i < pages.Count; i++)
        {
            // Blank pages at 1 and 2 give blanks 1 and then 2; a non-blank page resets it to 0.
            blanks = pages[i].IsBlankPage ? blanks + 1 : 0;
            storedByRight.TryGetValue(pages[i].Id, out var old);
            // Only a stored Operator decision is passed on, as its IsSplit; any other stored
            // decision is recomputed from the evidence.
            var eval = _ruleEngine.Evaluate(new BoundaryEvaluationContext
            {
                LeftPage = pages[i - 1],
                RightPage = pages[i],
                Profile = profile,
                LeftAnalysis = analyses[i - 1],
                RightAnalysis = analyses[i],
                RightTextMatches = analyses[i].TextBreakMatches,
                LeftTextMatches = analyses[i - 1].TextBreakMatches,
                PagesSinceLastBreak = i + 1 - lastBreak,
                CurrentDocumentPageCount = i - lastBreak,
                ConsecutiveBlankCount = blanks,
                OperatorDecision = old?.DecisionSource == BoundaryDecisionSource.Operator ? old.IsSplit : null,
            });
            // Only a definite split starts a new document; null (undecided) and false leave
            // lastBreak unchanged.
            if (eval.IsSplit == true) lastBreak = i;

            // The stored Id is reused when there is one, so the boundary keeps its identity; the
            // evaluation's signals are serialised as JSON.
            result[pages[i].Id] = new PageBoundary
            {
                Id = old?.Id ?? Guid.NewGuid(),
                ScanSessionId = sessionId,
                LeftRawPageId = pages[i - 1].Id,
                RightRawPageId = pages[i].Id,
                BoundaryIndex = pages[i].ScanSequence,
                Status = eval.Status,
                IsSplit = eval.IsSplit,
                SplitProbability = eval.SplitProbability,
                DecisionSource = eval.DecisionSource,
                Reason = eval.Reason,
                SignalsJson = JsonSerializer.Serialize(eval.Signals),
            };
        }
        return result;
    }

    /// <summary>
    /// Rebuilds what PageAnalyzer found from what was stored on the raw page; barcode and text break rules
    /// are matched again under the profile being applied. A page that a barcode rule now makes a separator
    /// is marked so on this (untracked) copy.
    /// </summary>
    private static PageAnalysisResult AnalysisFromStored(RawPage page, SeparationProfile profile,
        List<BarcodeBreakRule> barcodeRules, List<TextBreakRule> textRules)
    {
        // Missing or malformed JSON gives an empty barcode list.
        var barcodes = Deserialize<List<BarcodeResult>>(page.BarcodeResultsJson) ?? new();
        // Separator state comes from the stored flags; HasNonSeparatorBarcodes is true when any
        // barcode fails SeparatorCodec.Decode.
        var sep = new SeparatorDetectionResult
        {
            IsSeparator = page.IsSeparatorSheet,
            Payload = Deserialize<SeparatorPayload>(page.SeparatorPayloadJson),
            ScanPerformed = page.BarcodeScanPerformed,
            AllBarcodes = barcodes,
            HasNonSeparatorBarcodes = barcodes.Any(b => SeparatorCodec.Decode(b.Value) is null),
        };

        // Rules are matched again only for pages not already stored as separators.
        if (!sep.IsSeparator && barcodeRules.Count > 0)
        {
            var matches = BarcodeBreakRules.Match(barcodeRules, barcodes);
            if (matches.Count > 0)
            {
                sep.BarcodeBreakMatches = matches;
                // When matches disagree on the decision, the page is marked conflicting and no
                // barcode decision is set.
                if (matches.Select(m => m.Decision).Distinct().Count() > 1)
                {
                    sep.Error = "Conflicting barcode break rules matched (split vs keep).";
                    sep.ErrorCode = SeparatorErrorCode.MultipleConflictingSeparators;
                }
                else
                {
                    // The highest priority wins. On a tie the earliest match wins, because
                    // OrderByDescending keeps the order from Match, which already runs rules by
                    // priority.
                    var preferred = matches.OrderByDescending(m => m.Rule.Priority).First();
                    sep.BarcodeBreakDecision = preferred.Decision;
                    sep.BarcodeBreakKeepPage = preferred.KeepPageInDocument;
                    // Break without keeping the page makes it a separator sheet. This same RawPage
                    // object is passed to the rule engine as LeftPage or RightPage, so the engine
                    // sees the flag.
                    if (preferred.Decision == SignalDecision.Break && !preferred.KeepPageInDocument)
                        sep.IsSeparator = page.IsSeparatorSheet = true;
                }
            }
        }

        // A null BlankScore becomes 0. Text break rules run only on pages with OCR text, a missing
        // confidence counts as 0, and failed (null) matches are dropped.
        return new PageAnalysisResult
        {
            FileHash = page.FileHash,
            BlankScore = page.BlankScore ?? 0,
            IsBlank = page.IsBlankPage,
            SeparatorResult = sep,
            BarcodeScanPerformed = page.BarcodeScanPerformed,
            QuickOcrText = page.QuickOcrText,
            OcrConfidence = page.OcrConfidence,
            LayoutHash = page.LayoutHash,
            ExtractedIdentifiers = Deserialize<Dictionary<string, string>>(page.ExtractedIdentifiersJson) ?? new(),
            TextBreakMatches = string.IsNullOrWhiteSpace(page.QuickOcrText)
                ? new()
                : textRules.Select(r => StructuredTextBreakDetector.TryMatch(r, page.QuickOcrText, page.OcrConfidence ?? 0, profile.MinOcrConfidenceForSignal))
                    .Where(m => m != null).ToList(),
        };
    }

    /// <summary>
    /// Returns null for blank input or a JsonException; other exceptions are not caught.
    /// </summary>
    private static T? Deserialize<T>(string? json) where T : class
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try { return JsonSerializer.Deserialize<T>(json); }
        catch (JsonException) { return null; }
    }

    // ----------------------------------------------------------------
    // Applying
    // ----------------------------------------------------------------

    private static StructureApplyResult NeedsConfirmation(ReconcilePlan plan) => new()
    {
        RequiresConfirmation = true,
        Error = plan.Warnings.Count > 0
            ? string.Join(" ", plan.Warnings)
            : "Thay đổi cấu trúc ảnh hưởng tài liệu đã có dữ liệu — cần người xác nhận.",
        Warnings = [.. plan.Warnings],
    };

    /// <summary>
    /// Turns a plan into tracked changes plus one journal row. Only SetManualBreakAsync passes a
    /// boundaryBefore.
    /// </summary>
    private async Task<StructureApplyResult> ApplyCoreAsync(
        Guid batchId,
        Guid? journalSessionId,
        IReadOnlyList<Guid> scopeSessionIds,
        ReconcilePlan plan,
        StructureOperationType operationType,
        string? user,
        string? note,
        BoundaryState? boundaryBefore,
        CancellationToken ct)
    {
        // With nothing to change and no boundary to record, it returns early without writing a
        // journal.
        if (!plan.HasChanges && boundaryBefore is null)
            return new StructureApplyResult { Success = true, NoChanges = true, Warnings = [.. plan.Warnings] };

        // Tracked load, soft-deleted rows included, so existing documents and pages can be revived
        // or moved.
        var (docs, pages) = await LoadBatchAsync(batchId, ct);
        // The before-state is taken ahead of every change below.
        var before = Snapshot(docs, pages, boundaryBefore is null ? [] : [boundaryBefore]);
        var result = new StructureApplyResult { Warnings = [.. plan.Warnings] };
        var now = DateTime.UtcNow;

        var pageById = pages.ToDictionary(p => p.Id);
        var planned = plan.DocumentPlans.SelectMany(d => d.OrderedPageIds).ToHashSet();
        // Planned ids not found among the batch's pages are raw page ids (see BuildPlanAsync);
        // their raw pages are loaded to build Page rows.
        var missing = planned.Where(id => !pageById.ContainsKey(id)).ToList();
        var rawById = await _db.RawPages.AsNoTracking().Where(r => missing.Contains(r.Id)).ToDictionaryAsync(r => r.Id, ct);
        var usedCodes = docs.Select(d => d.Code).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Generated codes continue from the document count and are compared case-insensitively.
        // Example: 12 documents and a planned code already in use give DOC_0013, or DOC_0014 if
        // that is taken too; an empty planned code takes the same path.
        var codeNumber = docs.Count;
        var placed = new HashSet<Guid>();

        foreach (var dp in plan.DocumentPlans)
        {
            // A new plan entry and a document id not found in the batch both lead to creating a
            // document.
            var doc = dp.IsNew ? null : docs.FirstOrDefault(d => d.Id == dp.DocumentId);
            if (doc is null)
            {
                var code = dp.Code;
                while (string.IsNullOrWhiteSpace(code) || usedCodes.Contains(code))
                    code = $"DOC_{++codeNumber:D4}";
                usedCodes.Add(code);
                doc = new Document
                {
                    BatchId = batchId,
                    Code = code,
                    DocumentType = dp.DocumentType,
                    Title = dp.Title,
                    IsAutoGenerated = true,
                    SourceSessionId = journalSessionId,
                    CaptureStatus = CaptureStatus.Completed,
                };
                // Also added to docs, so the archiving and page-count loops below include it.
                _db.Documents.Add(doc);
                docs.Add(doc);
                result.DocumentsCreated++;
            }
            else if (doc.IsArchivedByResplit || doc.IsDeleted)
            {
                doc.IsArchivedByResplit = false;
                doc.IsDeleted = false;
                doc.DeletedAt = null;
                result.DocumentsReactivated++;
            }
            doc.SortOrder = dp.SortOrder;
            doc.SourceGroupKey = dp.GroupKey;
            // DocumentType is only filled when empty; a type already set stays.
            doc.DocumentType ??= dp.DocumentType;

            for (var i = 0; i < dp.OrderedPageIds.Count; i++)
            {
                var id = dp.OrderedPageIds[i];
                if (!pageById.TryGetValue(id, out var page))
                {
                    // An id that is neither a known page nor a raw page is skipped.
                    if (!rawById.TryGetValue(id, out var raw)) continue;
                    page = new Page
                    {
                        RawPageId = raw.Id,
                        ScanSessionId = raw.ScanSessionId,
                        OriginalFilePath = raw.OriginalFilePath,
                        ThumbnailPath = raw.ThumbnailPath,
                        Width = raw.Width,
                        Height = raw.Height,
                        Dpi = raw.Dpi,
                        FileSize = raw.FileSize,
                        FileHash = raw.FileHash,
                        ColorMode = raw.ColorMode,
                        IsBlankPage = raw.IsBlankPage,
                        BlankScore = raw.BlankScore,
                        OcrConfidence = raw.OcrConfidence,
                    };
                    _db.Pages.Add(page);
                    // Registered so that a later plan listing the same id reuses this page.
                    pageById[id] = page;
                    pages.Add(page);
                }
                placed.Add(page.Id);
                // Page numbers are 1-based in plan order, and every page placed here is undeleted.
                page.DocumentId = doc.Id;
                page.PageNumber = i + 1;
                page.IsDeleted = false;
                page.DeletedAt = null;
                if (i == 0 && doc.IsAutoGenerated && page.ScanSessionId is Guid pageSession)
                    doc.SourceSessionId = pageSession;
            }
        }

        // Pages of the re-split sessions that no document takes (separator sheets, blank dividers) leave their documents.
        var scopeRaw = (await _db.RawPages.AsNoTracking().Where(r => scopeSessionIds.Contains(r.ScanSessionId))
            .Select(r => r.Id).ToListAsync(ct)).ToHashSet();
        // The scope is only the raw pages of scopeSessionIds; pages of other sessions keep their
        // documents. Pages deleted here appear as deletedRaw in later plans and stay out.
        foreach (var page in pages.Where(p => !p.IsDeleted && p.RawPageId is Guid r && scopeRaw.Contains(r) && !placed.Contains(p.Id)))
        {
            page.IsDeleted = true;
            page.DeletedAt = now;
        }

        foreach (var archive in plan.ToArchive)
        {
            var doc = docs.FirstOrDefault(d => d.Id == archive.DocumentId);
            // An archive entry for an unknown document is ignored.
            if (doc is null) continue;
            doc.IsArchivedByResplit = true;
            // Every archived document is flagged, but only those the plan allows are also
            // soft-deleted; the rest stay visible.
            if (archive.CanSoftDelete)
            {
                doc.IsDeleted = true;
                doc.DeletedAt = now;
            }
        }

        // Recounted from live pages for every document of the batch, including those the plan did
        // not touch.
        foreach (var doc in docs)
            doc.PageCount = pages.Count(p => p.DocumentId == doc.Id && !p.IsDeleted);

        // Moved and archived counts come from the plan; DocumentsCreated was counted in the loop
        // above.
        result.PagesMoved = plan.PagesMoved;
        result.DocumentsArchived = plan.DocumentsArchived;
        var journal = new DocumentStructureJournal
        {
            BatchId = batchId,
            ScanSessionId = journalSessionId,
            OperationType = operationType,
            AppliedBy = user,
            Reason = note,
            BeforeJson = JsonSerializer.Serialize(before),
            AfterJson = JsonSerializer.Serialize(Snapshot(docs, pages, [])),
            PagesMoved = result.PagesMoved,
            DocumentsCreated = result.DocumentsCreated,
            DocumentsArchived = result.DocumentsArchived,
        };
        _db.DocumentStructureJournals.Add(journal);
        // Document, page and journal changes are committed by this one save.
        await _db.SaveChangesAsync(ct);

        result.Success = true;
        result.JournalId = journal.Id;
        return result;
    }

    /// <summary>
    /// Entities are tracked (no AsNoTracking), so changes callers make to them are saved by their
    /// SaveChangesAsync.
    /// </summary>
    private async Task<(List<Document> Docs, List<Page> Pages)> LoadBatchAsync(Guid batchId, CancellationToken ct)
    {
        // Soft-deleted documents and pages too: undo brings them back, and a re-split its archived documents.
        var docs = await _db.Documents.IgnoreQueryFilters().Where(d => d.BatchId == batchId).ToListAsync(ct);
        var docIds = docs.Select(d => d.Id).ToList();
        var pages = await _db.Pages.IgnoreQueryFilters().Where(p => docIds.Contains(p.DocumentId)).ToListAsync(ct);
        return (docs, pages);
    }

    /// <summary>
    /// Captures the entities' current in-memory values; ApplyCoreAsync takes the after-state only
    /// once PageCount has been recomputed.
    /// </summary>
    private static StructureSnapshot Snapshot(List<Document> docs, List<Page> pages, List<BoundaryState> boundaries) => new()
    {
        Documents = docs.Select(d => new DocumentState(d.Id, d.SortOrder, d.PageCount, d.IsArchivedByResplit, d.IsDeleted, d.SourceGroupKey, d.DocumentType)).ToList(),
        Pages = pages.Select(p => new PageState(p.Id, p.DocumentId, p.PageNumber, p.IsDeleted)).ToList(),
        Boundaries = boundaries,
    };
}

/// <summary>The document structure of a batch as journaled before / after an operation.</summary>
internal sealed class StructureSnapshot
{
    public List<DocumentState> Documents { get; set; } = new();
    public List<PageState> Pages { get; set; } = new();
    public List<BoundaryState> Boundaries { get; set; } = new();
}

/// <summary>
/// The document fields that UndoLastAsync writes back; PageState plays the same role for pages.
/// </summary>
internal sealed record DocumentState(Guid Id, int SortOrder, int PageCount, bool IsArchivedByResplit, bool IsDeleted, string? SourceGroupKey, string? DocumentType);

internal sealed record PageState(Guid Id, Guid DocumentId, int PageNumber, bool IsDeleted);

/// <summary>
/// Existed false marks a boundary created by the journaled operation; undo deletes that row instead
/// of restoring these fields.
/// </summary>
internal sealed record BoundaryState(Guid Id, bool Existed, bool? IsSplit, BoundaryStatus Status, BoundaryDecisionSource DecisionSource,
    string? Reason, string? ConfirmedBy, DateTime? ConfirmedAt, bool? PreviousDecision, BoundaryStatus? PreviousStatus);
