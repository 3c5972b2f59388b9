/*
 * Groups a scan session's raw pages into tentative documents at split boundaries, lets reviewers
 * override or undo boundary decisions, and turns ready tentative documents into numbered Document
 * and Page rows of a batch. Every public method opens its own DI scope and AppDbContext, so calls
 * share no tracked state. MarkReadyDocumentsAsync rebuilds the tentative set through
 * BuildTentativeDocumentsAsync and promotes it to Ready only when every boundary has a resolved
 * status. CommitAsync picks up only Ready documents and refuses to run while any boundary is still
 * SuggestedSplit, Review or Suspect. Boundary edits therefore need a fresh MarkReadyDocumentsAsync
 * before they change what a commit creates.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;
using RenreLin.Persistence;

namespace RenreLin.Application.Services;

/// <summary>
/// Service for document assembly from reviewed scan sessions.
/// Implements tentative → committed document lifecycle.
/// </summary>
public class DocumentAssemblyService
{
    /// <summary>
    /// Each method creates a scope from this factory to get its own AppDbContext, which is disposed
    /// when the method returns.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;

    public DocumentAssemblyService(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
    }

    /// <summary>
    /// Builds tentative documents from raw pages and accepted boundaries.
    /// </summary>
    public async Task<List<TentativeDocument>> BuildTentativeDocumentsAsync(
        Guid sessionId,
        SeparationProfile profile,
        CancellationToken ct = default)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();

        // Pages are ordered by ScanSequence so grouping follows scan order. Boundaries are looked
        // up per page by RightRawPageId below, so their order here does not affect the result.
        var pages = await db.RawPages
            .Where(rp => rp.ScanSessionId == sessionId)
            .OrderBy(rp => rp.ScanSequence)
            .ToListAsync(ct);

        var boundaries = await db.PageBoundaries
            .Where(pb => pb.ScanSessionId == sessionId)
            .OrderBy(pb => pb.BoundaryIndex)
            .ToListAsync(ct);

        // Every non-committed tentative document of the session is deleted and saved before
        // rebuilding. Repeated calls therefore replace earlier Tentative and Ready results instead
        // of adding to them, while committed ones are kept.
        var existingTentDocs = await db.TentativeDocuments
            .Include(td => td.TentativePages)
            .Where(td => td.ScanSessionId == sessionId && td.Status != TentativeDocumentStatus.Committed)
            .ToListAsync(ct);

        if (existingTentDocs.Count > 0)
        {
            db.TentativeDocuments.RemoveRange(existingTentDocs);
            await db.SaveChangesAsync(ct);
        }

        // With no pages, the old tentative documents have still been deleted and an empty list is
        // returned.
        if (pages.Count == 0) return new List<TentativeDocument>();

        // currentPages collects the pages of the document being built. currentDocType and
        // currentSeparatorMetadata carry a separator payload forward until a split on an ordinary
        // page clears them. docSequence numbers documents from 0.
        var tentativeDocs = new List<TentativeDocument>();
        var currentPages = new List<RawPage>();
        string? currentDocType = null;
        string? currentSeparatorMetadata = null;
        int docSequence = 0;

        // Example with pages P0–P4, splits to the left of P2 (a separator) and P4, and Embedded
        // disposition: P0 and P1 form document 0; P2 is skipped but sets the type; P3 forms
        // document 1 with that type; P4 forms document 2 with no type in the final flush.
        for (int i = 0; i < pages.Count; i++)
        {
            var page = pages[i];

            // The first page has no boundary to its left. Every later page looks up the boundary
            // whose right-hand page it is, and a missing boundary or one with IsSplit false keeps
            // the page in the current group.
            if (i > 0)
            {
                var boundary = boundaries.FirstOrDefault(b => b.RightRawPageId == page.Id);
                if (boundary?.IsSplit == true)
                {
                    // The group can be empty here, for example when the previous split skipped an
                    // embedded separator and this page splits again, so no empty document is
                    // emitted.
                    if (currentPages.Count > 0)
                    {
                        var td = CreateTentativeDocument(sessionId, docSequence++, currentPages,
                            profile, currentDocType, currentSeparatorMetadata);
                        tentativeDocs.Add(td);
                        db.TentativeDocuments.Add(td);
                    }
                    currentPages = new List<RawPage>();

                    // A separator sheet at a split sets the type and metadata for the new document
                    // from its JSON payload. An empty or unparseable payload leaves the previous
                    // document's values in place.
                    if (page.IsSeparatorSheet)
                    {
                        if (!string.IsNullOrEmpty(page.SeparatorPayloadJson))
                        {
                            try
                            {
                                var payload = JsonSerializer.Deserialize<Domain.ValueObjects.SeparatorPayload>(
                                    page.SeparatorPayloadJson);
                                if (payload != null)
                                {
                                    currentDocType = payload.DocumentType;
                                    currentSeparatorMetadata = payload.Metadata != null
                                        ? JsonSerializer.Serialize(payload.Metadata) : null;
                                }
                            }
                            catch { }
                        }

                        // With Embedded disposition the separator sheet is left out of every
                        // group. Otherwise it falls through and becomes the first page of the new
                        // document.
                        if (profile.SeparatorDisposition == SeparatorDisposition.Embedded)
                        {
                            continue;
                        }
                    }
                    else
                    {
                        // A split on an ordinary page starts a document with no suggested type or
                        // metadata.
                        currentDocType = null;
                        currentSeparatorMetadata = null;
                    }
                }
            }
            else if (page.IsSeparatorSheet && !string.IsNullOrEmpty(page.SeparatorPayloadJson))
            {
                // The first page is treated like a separator at a split only when it is a
                // separator with a non-empty payload. A first separator without a payload is kept
                // as an ordinary page, even under Embedded.
                try
                {
                    var payload = JsonSerializer.Deserialize<Domain.ValueObjects.SeparatorPayload>(
                        page.SeparatorPayloadJson);
                    if (payload != null)
                    {
                        currentDocType = payload.DocumentType;
                        currentSeparatorMetadata = payload.Metadata != null
                            ? JsonSerializer.Serialize(payload.Metadata) : null;
                    }
                }
                catch { }

                if (profile.SeparatorDisposition == SeparatorDisposition.Embedded)
                {
                    continue;
                }
            }

            // Reached by every page not skipped above. This includes separator sheets whose left
            // boundary is not a split; their payloads are not read.
            currentPages.Add(page);
        }

        // Flushes the last group, which no boundary closes.
        if (currentPages.Count > 0)
        {
            var td = CreateTentativeDocument(sessionId, docSequence++, currentPages,
                profile, currentDocType, currentSeparatorMetadata);
            tentativeDocs.Add(td);
            db.TentativeDocuments.Add(td);
        }

        // One save persists all new tentative documents with their pages. The returned entities
        // were tracked by this scope's context, which is disposed on return.
        await db.SaveChangesAsync(ct);
        return tentativeDocs;
    }

    /// <summary>
    /// Commits tentative documents into actual Document + Page records.
    /// </summary>
    public async Task<AssemblyResult> CommitAsync(Guid sessionId, Guid batchId, CancellationToken ct = default)
    {
        var result = new AssemblyResult();
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();

        // Commit is refused while any boundary of the session is still SuggestedSplit, Review or
        // Suspect, and nothing is written in that case.
        var unresolvedCount = await db.PageBoundaries
            .Where(pb => pb.ScanSessionId == sessionId &&
                (pb.Status == BoundaryStatus.SuggestedSplit ||
                 pb.Status == BoundaryStatus.Review ||
                 pb.Status == BoundaryStatus.Suspect))
            .CountAsync(ct);

        if (unresolvedCount > 0)
        {
            result.Success = false;
            result.Errors.Add($"{unresolvedCount} boundary(ies) still unresolved. Review required.");
            return result;
        }

        // Only Ready documents are committed, in session order. Tentative ones from a build that
        // was never marked ready are left untouched.
        var tentativeDocs = await db.TentativeDocuments
            .Include(td => td.TentativePages).ThenInclude(tp => tp.RawPage)
            .Where(td => td.ScanSessionId == sessionId && td.Status == TentativeDocumentStatus.Ready)
            .OrderBy(td => td.SequenceInSession)
            .ToListAsync(ct);

        // Numbering continues from the count of documents already in the batch. With 3 existing,
        // this call creates DOC_0004, DOC_0005 and so on, with matching SortOrder; D4 pads to four
        // digits and simply widens past 9999.
        var maxDocNum = await db.Documents
            .Where(d => d.BatchId == batchId)
            .CountAsync(ct);
        var existingDocCount = maxDocNum;

        // Documents, pages and status updates are all written by a single SaveChangesAsync inside
        // this transaction, so a failure rolls back the whole commit.
        using var transaction = await db.Database.BeginTransactionAsync(ct);
        try
        {
            int nextDocNum = existingDocCount;
            foreach (var td in tentativeDocs)
            {
                nextDocNum++;
                var doc = new Document
                {
                    BatchId = batchId,
                    Code = $"DOC_{nextDocNum:D4}",
                    DocumentType = td.SuggestedDocumentType,
                    SortOrder = nextDocNum,
                    PageCount = td.TentativePages.Count(tp => tp.IncludeInOutput),
                    CaptureStatus = CaptureStatus.Completed,
                    ProcessingStatus = ProcessingStatus.Queued
                };
                db.Documents.Add(doc);

                // Page numbers restart at 1 per document and follow PageOrder, skipping excluded
                // pages, so they agree with PageCount. For example, PageOrder 0 excluded with 1
                // and 2 included gives page numbers 1 and 2 and PageCount 2.
                int pageNum = 0;
                foreach (var tp in td.TentativePages.OrderBy(p => p.PageOrder))
                {
                    if (!tp.IncludeInOutput) continue;
                    pageNum++;
                    // File path, size, hash, dimensions, colour mode and blank-page details are
                    // copied from the raw page loaded through ThenInclude.
                    var page = new Page
                    {
                        DocumentId = doc.Id,
                        RawPageId = tp.RawPageId,
                        ScanSessionId = sessionId,
                        PageNumber = pageNum,
                        OriginalFilePath = tp.RawPage.OriginalFilePath,
                        Width = tp.RawPage.Width,
                        Height = tp.RawPage.Height,
                        Dpi = tp.RawPage.Dpi,
                        FileSize = tp.RawPage.FileSize,
                        FileHash = tp.RawPage.FileHash,
                        ColorMode = tp.RawPage.ColorMode,
                        IsBlankPage = tp.RawPage.IsBlankPage,
                        BlankScore = tp.RawPage.BlankScore,
                        ThumbnailPath = tp.RawPage.ThumbnailPath
                    };
                    db.Pages.Add(page);
                }

                // Marking the tentative document Committed links it to the new document and keeps
                // later rebuilds from deleting it.
                td.Status = TentativeDocumentStatus.Committed;
                td.CommittedDocumentId = doc.Id;
                td.CommittedAt = DateTime.UtcNow;

                result.CreatedDocuments.Add(doc);
                result.DocumentsCreated++;
                result.TotalPages += doc.PageCount;
            }

            var session = await db.ScanSessions.FindAsync(new object[] { sessionId }, ct);
            if (session != null)
            {
                session.Status = ScanSessionStatus.Committed;
                session.DocumentsCommitted = result.DocumentsCreated;
            }

            var batch = await db.Batches.FindAsync(new object[] { batchId }, ct);
            if (batch != null)
            {
                // These counts query stored rows, which do not yet include the documents and pages
                // added in this call, so this call's totals are added on top.
                batch.ActualDocuments = await db.Documents.CountAsync(d => d.BatchId == batchId, ct) + result.DocumentsCreated;
                batch.ActualPages = await db.Pages.Include(p => p.Document)
                    .CountAsync(p => p.Document.BatchId == batchId, ct) + result.TotalPages;
            }

            await db.SaveChangesAsync(ct);
            await transaction.CommitAsync(ct);
            result.Success = true;
        }
        catch (Exception ex)
        {
            // Rollback discards all changes, and the exception message is returned in the result
            // instead of being rethrown.
            await transaction.RollbackAsync(ct);
            result.Success = false;
            result.Errors.Add($"Commit failed: {ex.Message}");
        }

        return result;
    }

    /// <summary>
    /// Updates a boundary decision (split/join).
    /// </summary>
    public async Task UpdateBoundaryDecisionAsync(Guid boundaryId, bool isSplit,
        string? operatorName = null, CancellationToken ct = default)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        var boundary = await db.PageBoundaries.FindAsync(new object[] { boundaryId }, ct);
        if (boundary == null) return;

        // Old values are captured for the feedback record before they are overwritten.
        var oldIsSplit = boundary.IsSplit;
        var oldStatus = boundary.Status;
        // The pre-override state is stored only on the first override. After several overrides,
        // PreviousStatus still holds the state from before the first one, which
        // UndoBoundaryDecisionAsync restores.
        if (boundary.PreviousStatus == null)
        {
            boundary.PreviousDecision = boundary.IsSplit;
            boundary.PreviousStatus = boundary.Status;
        }
        boundary.IsSplit = isSplit;
        // Every override becomes ManualOverride, which MarkReadyDocumentsAsync counts as resolved
        // whichever way the split goes.
        boundary.Status = BoundaryStatus.ManualOverride;
        boundary.DecisionSource = BoundaryDecisionSource.ReviewerOverride;
        boundary.ConfirmedBy = operatorName ?? "Operator";
        boundary.ConfirmedAt = DateTime.UtcNow;
        // The boundary change is saved on its own before the feedback record is added and saved.
        await db.SaveChangesAsync(ct);

        // The old value here is the state just before this call, not the stored pre-override
        // state. SignalsJson is kept as the system prediction alongside the reviewer's choice.
        db.FeedbackRecords.Add(new FeedbackRecord
        {
            ScanSessionId = boundary.ScanSessionId,
            FeedbackType = "boundary",
            TargetEntityId = boundary.Id,
            TargetEntityType = "PageBoundary",
            OldValueJson = JsonSerializer.Serialize(new
            {
                IsSplit = oldIsSplit,
                Status = oldStatus.ToString()
            }),
            NewValueJson = JsonSerializer.Serialize(new
            {
                IsSplit = isSplit,
                Status = BoundaryStatus.ManualOverride.ToString()
            }),
            SystemPredictionJson = boundary.SignalsJson,
            OperatorName = operatorName ?? "Operator"
        });
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Undoes a boundary decision — restores the system prediction (PreviousStatus/PreviousDecision).
    /// </summary>
    public async Task UndoBoundaryDecisionAsync(Guid boundaryId, CancellationToken ct = default)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        var boundary = await db.PageBoundaries.FindAsync(new object[] { boundaryId }, ct);
        // Nothing happens for an unknown boundary or one not overridden since the last undo.
        // Unlike an override, an undo writes no feedback record.
        if (boundary == null || boundary.PreviousStatus == null) return;

        boundary.IsSplit = boundary.PreviousDecision;
        boundary.Status = boundary.PreviousStatus.Value;
        boundary.DecisionSource = BoundaryDecisionSource.SystemPrediction;
        boundary.ConfirmedBy = null;
        boundary.ConfirmedAt = null;
        // Clearing the saved state lets the next override take a fresh snapshot.
        boundary.PreviousDecision = null;
        boundary.PreviousStatus = null;
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Rebuilds the session's tentative documents from the current boundaries and promotes them to
    /// Ready only when every boundary is Separate, Join, ManualOverride or Confirmed. The rebuild
    /// deletes earlier Ready documents, so a call with unresolved boundaries leaves none Ready. A
    /// session without a separation profile is left untouched.
    /// </summary>
    public async Task MarkReadyDocumentsAsync(Guid sessionId, CancellationToken ct = default)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();

        var session = await db.ScanSessions
            .Include(s => s.SeparationProfile)
            .FirstOrDefaultAsync(s => s.Id == sessionId, ct);
        if (session?.SeparationProfile == null) return;

        var tentDocs = await BuildTentativeDocumentsAsync(sessionId, session.SeparationProfile, ct);
        // All returns true for an empty list, so a session with no boundaries counts as resolved.
        var allResolved = (await db.PageBoundaries
            .Where(pb => pb.ScanSessionId == sessionId).ToListAsync(ct))
            .All(b => b.Status == BoundaryStatus.Separate ||
                      b.Status == BoundaryStatus.Join ||
                      b.Status == BoundaryStatus.ManualOverride ||
                      b.Status == BoundaryStatus.Confirmed);
        if (allResolved)
        {
            foreach (var td in tentDocs.Where(t => t.Status == TentativeDocumentStatus.Tentative))
            {
                // These documents were saved through the build call's own context. Attach makes
                // this context track them with their pages, so the status change is saved as an
                // update.
                db.TentativeDocuments.Attach(td);
                td.Status = TentativeDocumentStatus.Ready;
            }
            await db.SaveChangesAsync(ct);
        }
    }

    /// <summary>
    /// Builds one Tentative document from a non-empty page list, since First and Last throw on an
    /// empty one, recording the ScanSequence range and a zero-based PageOrder per page. Under
    /// Embedded, a separator that reaches this point is kept but marked IncludeInOutput false, so
    /// CommitAsync leaves it out of pages and page counts.
    /// </summary>
    private static TentativeDocument CreateTentativeDocument(
        Guid sessionId, int sequence, List<RawPage> pages,
        SeparationProfile profile, string? docType, string? separatorMetadata)
    {
        var td = new TentativeDocument
        {
            ScanSessionId = sessionId,
            SequenceInSession = sequence,
            Status = TentativeDocumentStatus.Tentative,
            SuggestedDocumentType = docType,
            SeparatorMetadataJson = separatorMetadata,
            FirstPageIndex = pages.First().ScanSequence,
            LastPageIndex = pages.Last().ScanSequence,
            PageCount = pages.Count
        };

        int order = 0;
        foreach (var page in pages)
        {
            var includeInOutput = true;
            if (page.IsSeparatorSheet && profile.SeparatorDisposition == SeparatorDisposition.Embedded)
            {
                includeInOutput = false;
            }

            td.TentativePages.Add(new TentativeDocumentPage
            {
                TentativeDocumentId = td.Id,
                RawPageId = page.Id,
                PageOrder = order++,
                IncludeInOutput = includeInOutput
            });
        }

        return td;
    }
}
