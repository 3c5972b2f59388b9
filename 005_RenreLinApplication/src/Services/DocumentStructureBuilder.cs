using System.Text.Json;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;
using RenreLin.Domain.ValueObjects;

namespace RenreLin.Application.Services;

/// <summary>
/// Summary of a structure-rebuild.
/// </summary>
public class StructureApplyResult
{
    public bool Success { get; set; }
    public string? Error { get; set; }

    public int DocumentsCreated { get; set; }
    public int PagesMoved { get; set; }
    public int DocumentsArchived { get; set; }
    public int DocumentsReactivated { get; set; }
    public Guid? JournalId { get; set; }

    /// <summary>True when the proposed structure is identical to what already exists.</summary>
    public bool NoChanges { get; set; }

    /// <summary>
    /// True when applying needs the operator's confirmation.
    /// </summary>
    public bool RequiresConfirmation { get; set; }

    public List<string> Warnings { get; set; } = new();
}

/// <summary>
/// Pure builder: (pages + boundaries + profile) → list of document group targets.
/// No DB access — easy to unit test.
/// </summary>
public static class DocumentStructureBuilder
{
    public static List<DocGroupTarget> Build(
        Guid sessionId,
        IReadOnlyList<RawPage> orderedPages,
        IReadOnlyDictionary<Guid, PageBoundary> boundaries,
        SeparationProfile profile)
    {
        var targets = new List<DocGroupTarget>();
        if (orderedPages.Count == 0) return targets;

        // A key is the first eight hex digits of the session id plus a four-digit group number.
        // The third emitted group is {prefix}-G0002 with SortOrder 3.
        var sessionShortId = sessionId.ToString("N")[..8];
        var currentIndices = new List<int>();
        string? pendingDocType = null;
        string? pendingCode = null;
        bool currentNeedsReview = false;
        bool currentHardBreak = false;
        var groupIndex = 0;

        // Pre-compute blank-run length per page to enforce BlankPageConsecutiveCount.
        var runLengthAtStart = new int[orderedPages.Count];
        // Each page of a blank run gets the run's full length, not its position in it. For
        // example, blanks at 3, 4 and 5 each get 3, and non-blank pages keep 0.
        int i = 0;
        while (i < orderedPages.Count)
        {
            if (!orderedPages[i].IsBlankPage) { i++; continue; }
            var start = i;
            while (i < orderedPages.Count && orderedPages[i].IsBlankPage) i++;
            // Every page in [start, i-1] gets the length of the whole run.
            for (var j = start; j < i; j++)
                runLengthAtStart[j] = i - start;
        }

        // Walk pages once, flushing whenever we cross a boundary "split" or finish pages.
        for (var pos = 0; pos < orderedPages.Count; pos++)
        {
            var page = orderedPages[pos];

            // Look at the boundary on this page's left edge to decide whether to start a new doc here.
            // (Boundary between page p-1 and page p describes the relationship.)
            if (pos > 0)
            {
                // A page with no boundary entry gets null and never splits. Page 0's boundary is
                // never read.
                boundaries.TryGetValue(page.Id, out var leftBoundary);
                if (IsSplit(leftBoundary))
                {
                    // Flush before reading the directive. FlushCurrent clears the pending type and
                    // code, so the other order would hand the new directive to the previous group
                    // and then drop it.
                    FlushCurrent();
                    currentNeedsReview = leftBoundary?.Status is BoundaryStatus.HighConfidence or BoundaryStatus.NeedsReview;
                    currentHardBreak = leftBoundary?.Status == BoundaryStatus.Confirmed
                        || leftBoundary?.DecisionSource is BoundaryDecisionSource.Barcode or BoundaryDecisionSource.SeparatorSheetFront;
                    (pendingDocType, pendingCode) = ReadDirective(page, leftBoundary);
                }
            }
            else
            {
                // Page 0 — read separator-sheet metadata if it starts with one.
                (pendingDocType, pendingCode) = ReadDirective(page, null);
            }

            // Skip excluded pages from group content (depending on profile).
            if (ShouldExcludePage(page, profile, runLengthAtStart[pos], pos > 0 ? orderedPages[pos - 1] : null))
                continue;

            // Exclusion happens only here, after the directive was read, so an ignored separator
            // sheet still names the document after it.
            currentIndices.Add(pos);
        }

        FlushCurrent();
        return targets;

        void FlushCurrent()
        {
            // Nothing is emitted for an empty group, so groupIndex counts only emitted groups and
            // keys have no gaps.
            if (currentIndices.Count == 0)
            {
                currentNeedsReview = false;
                currentHardBreak = false;
                return;
            }
            targets.Add(new DocGroupTarget
            {
                GroupKey = $"{sessionShortId}-G{groupIndex:D4}",
                OrderedPageIds = currentIndices.Select(idx => orderedPages[idx].Id).ToList(),
                DocumentType = pendingDocType,
                SuggestedCode = pendingCode,
                SortOrder = groupIndex + 1,
                StartsWithHardBreak = currentHardBreak,
                NeedsReview = currentNeedsReview
            });
            groupIndex++;

            currentIndices = new List<int>();
            pendingDocType = null;
            pendingCode = null;
            currentNeedsReview = false;
            currentHardBreak = false;
        }
    }

    /// <summary>Whether the boundary between the page it sits on and the preceding page indicates a split.</summary>
    public static bool IsSplit(PageBoundary? boundary)
    {
        if (boundary is null) return false;
        // An explicit true wins. A false or null IsSplit still splits when the status is
        // Confirmed.
        if (boundary.IsSplit == true) return true;
        return boundary.Status == BoundaryStatus.Confirmed;
    }

    /// <summary>
    /// With a run of 0 and no left page, neither the run-length check nor the duplex guard applies.
    /// </summary>
    public static bool ShouldExcludePage(RawPage page, SeparationProfile profile)
        => ShouldExcludePage(page, profile, 0, null);

    /// <summary>
    /// Decide whether a blank/separator page is a true separator to ignore, or stays
    /// inside its document content. Blank pages are real scanned output, so they are
    /// only treated as separators when the option is on, the run is long enough, and
    /// (with the duplex guard) the page is not merely the empty back of a printed sheet.
    /// </summary>
    public static bool ShouldExcludePage(RawPage page, SeparationProfile profile, int consecutiveBlankRun, RawPage? leftPage)
    {
        // Separator sheets are always recognised separators.
        if (page.IsSeparatorSheet)
            return profile.SeparatorDisposition == SeparatorDisposition.IgnoreForGrouping;

        if (page.IsBlankPage && profile.BlankPageAsSeparator)
        {
            var required = Math.Max(1, profile.BlankPageConsecutiveCount);

            // Duplex guard: a blank "Back" side right after a non-blank page is the
            // empty reverse of a printed sheet, not a divider.
            if (profile.BlankPageDuplexGuard
                && string.Equals(page.Side, "Back", StringComparison.OrdinalIgnoreCase)
                && leftPage is not null
                && !leftPage.IsBlankPage)
            {
                return false;
            }

            // A blank that does not belong to a long-enough consecutive run is scanner
            // output, not a divider.
            if (consecutiveBlankRun > 0 && consecutiveBlankRun < required)
                return false;

            // Only blanks in a long-enough run reach this, or those with run 0. With a required
            // count of 2, a lone blank (run 1) stays in its document.
            return profile.SeparatorDisposition == SeparatorDisposition.IgnoreForGrouping;
        }

        return false;
    }

    private static (string? docType, string? code) ReadDirective(RawPage page, PageBoundary? boundary)
    {
        if (!page.IsSeparatorSheet || string.IsNullOrEmpty(page.SeparatorPayloadJson))
            return (null, null);

        try
        {
            // Bad JSON or a null payload yields (null, null) instead of throwing. The code comes
            // only from a Metadata entry keyed "code".
            var payload = JsonSerializer.Deserialize<SeparatorPayload>(page.SeparatorPayloadJson);
            if (payload is null) return (null, null);
            string? code = null;
            if (payload.Metadata != null && payload.Metadata.TryGetValue("code", out var c)) code = c;
            return (payload.DocumentType, code);
        }
        catch
        {
            return (null, null);
        }
    }
}
