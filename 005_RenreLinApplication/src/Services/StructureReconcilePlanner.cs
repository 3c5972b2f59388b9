/*
 * Builds a reconcile plan that maps ordered target page groups onto existing documents, with
 * per-document plans, diffs, page moves, archive entries and warnings. Existing documents are
 * first split into a live pool (not archived, holding pages) and a finished list. A leading run of
 * targets that match pool documents page for page is kept as is. Each remaining target takes its
 * preferred document, else the best overlapping live document, else an auto-archivable finished
 * one, else a new one. Planned pages are then compared with their current documents to emit moves,
 * and live documents not taken are archived or kept with a warning.
 */
using System.Linq;
using System.Collections.Generic;
using RenreLin.Shared.Enums;

namespace RenreLin.Application.Services
{
    /// <summary>
    /// Lập kế hoạch diff <see cref="DocGroupTarget"/> → tài liệu hiện có.
    /// Ưu tiên giữ ổn định: tiền tố liên tục giữ nguyên → tài liệu ưu tiên →
    /// tái dùng tài liệu hiện có, ưu tiên khớp chính xác và số trang chồng lấn.
    /// Đây là logic thuần, có thể kiểm thử không cần database.
    /// </summary>
    public static class StructureReconcilePlanner
    {
        /// <summary>
        /// Both lists must be non-null. With an empty target list no document plan is made, so
        /// every live document reaches the archive step at the end.
        /// </summary>
        public static ReconcilePlan Plan(
            IReadOnlyList<DocGroupTarget> targets,
            IReadOnlyList<ExistingDocumentState> existing)
        {
            ArgumentNullException.ThrowIfNull(targets);
            ArgumentNullException.ThrowIfNull(existing);

            var plan = new ReconcilePlan();

            // The pool is sorted by SortOrder so the stable-prefix check pairs the i-th target
            // with the i-th live document in that order.
            var pool = existing.Where(d => !d.IsArchived && d.OrderedPageIds.Count > 0)
                               .OrderBy(d => d.SortOrder)
                               .ToList();
            // Finished documents are archived or hold no pages. They can only be revived through a
            // matching preferred id or the auto-archivable fallback, and each is removed from this
            // list once taken.
            var finished = existing.Where(d => d.IsArchived || d.OrderedPageIds.Count == 0)
                                   .OrderBy(d => d.SortOrder)
                                   .ToList();

            // Trang → tài liệu hiện tại (để tính MOVE).
            var pageToDoc = new Dictionary<Guid, Guid>();
            // If a page id appears in more than one existing document, the document later in the
            // input list wins the mapping.
            foreach (var doc in existing)
                foreach (var pid in doc.OrderedPageIds)
                    pageToDoc[pid] = doc.DocumentId;

            // The stray filter uses this set: a candidate may hold pages that go to other targets,
            // but not pages that leave every target.
            var allTargetPageIds = targets.SelectMany(t => t.OrderedPageIds).ToHashSet();

            // Example: targets A, B, C and pool documents whose page lists equal A and B but not C
            // give a prefix of 2.
            var prefix = ComputeStablePrefixLength(targets, pool);
            for (int i = 0; i < prefix; i++)
            {
                var t = targets[i];
                var d = pool[i];
                // Prefix documents still get a full DocumentPlan so the move step sees them. Their
                // page positions are identical, so they produce no moves.
                plan.UntouchedDocumentIds.Add(d.DocumentId);
                plan.DocumentPlans.Add(new DocumentPlan
                {
                    DocumentId = d.DocumentId,
                    GroupKey = t.GroupKey,
                    OrderedPageIds = [.. t.OrderedPageIds],
                    DocumentType = t.DocumentType,
                    Title = t.SuggestedTitle,
                    Code = t.SuggestedCode,
                    SortOrder = t.SortOrder,
                    HadProtectedState = d.Protection != DocumentProtection.None,
                    NeedsReview = t.NeedsReview,
                });
                plan.Diffs.Add(new DocumentDiff
                {
                    DocumentId = d.DocumentId,
                    DisplayName = t.SuggestedTitle ?? t.GroupKey,
                    Kind = DocumentDiffKind.Unchanged,
                    OldPageCount = d.OrderedPageIds.Count,
                    NewPageCount = t.OrderedPageIds.Count,
                    IsProtected = d.Protection != DocumentProtection.None,
                });
            }

            // Collects the ids taken by the prefix so that reusable holds only live documents
            // still free for the remaining targets.
            var consumedDocumentIds = plan.DocumentPlans
                .Where(p => !p.IsNew).Select(p => p.DocumentId).ToHashSet();
            var reusable = pool.Where(d => !consumedDocumentIds.Contains(d.DocumentId)).ToList();

            for (int i = prefix; i < targets.Count; i++)
            {
                var target = targets[i];
                var targetSet = target.OrderedPageIds.ToHashSet();

                ExistingDocumentState? chosen = null;

                var preferred = target.PreferredDocumentId;
                // The preferred id is looked up only among free live documents. A preferred
                // document already used by the prefix or an earlier target is not found here.
                if (preferred is Guid pref)
                {
                    chosen = reusable.FirstOrDefault(d => d.DocumentId == pref);
                    // Tài liệu ưu tiên đã lưu trữ / hết trang: chỉ lấy lại nếu mọi trang nó
                    // từng giữ đều nằm trong cụm này.
                    if (chosen is null && targetSet.Count > 0)
                    {
                        // An empty finished document passes the All check trivially, so it is
                        // taken whenever its id matches. An archived one with any page outside
                        // this target is skipped.
                        var donor = finished.FirstOrDefault(d => d.DocumentId == pref
                            && d.OrderedPageIds.All(targetSet.Contains));
                        if (donor is not null)
                        {
                            chosen = donor;
                            finished.Remove(donor);
                        }
                    }
                }
                if (chosen is null)
                {
                    // Tài liệu còn dùng được mà mọi trang vẫn thuộc các cụm đích → chọn ứng viên
                    // khớp chính xác, cùng nhóm, chồng lấn nhiều nhất.
                    var strays = reusable.Where(d => d.OrderedPageIds
                        .All(pid => targetSet.Contains(pid) || allTargetPageIds.Contains(pid))
                        && d.OrderedPageIds.Any(targetSet.Contains)).ToList();
                    if (strays.Count > 0)
                    {
                        // Ranking order: an exact ordered page match first, then an equal group
                        // key (ordinal), then the most shared pages, then the lowest SortOrder.
                        chosen = strays
                            .OrderByDescending(d => ExactMatch(d, target))
                            .ThenByDescending(d => string.Equals(d.GroupKey, target.GroupKey, StringComparison.Ordinal))
                            .ThenByDescending(d => d.OrderedPageIds.Count(targetSet.Contains))
                            .ThenBy(d => d.SortOrder)
                            .First();
                    }
                    else
                    {
                        // Tái dùng tài liệu tự sinh, chưa có dữ liệu người dùng, đã hết trang/lưu trữ.
                        chosen = finished.FirstOrDefault(d => d.CanBeAutoArchived);
                        // This branch runs only when no live document overlaps the target. It
                        // takes the first auto-archivable finished document by SortOrder and
                        // removes it so a later target cannot take it again.
                        if (chosen is not null) finished.Remove(chosen);
                    }
                }

                var newPages = target.OrderedPageIds.ToList();
                // When nothing was chosen, DocumentId is Guid.Empty, and moves into this plan also
                // carry Guid.Empty as their destination.
                plan.DocumentPlans.Add(new DocumentPlan
                {
                    DocumentId = chosen?.DocumentId ?? Guid.Empty,
                    GroupKey = target.GroupKey,
                    OrderedPageIds = newPages,
                    DocumentType = target.DocumentType,
                    Title = target.SuggestedTitle,
                    Code = target.SuggestedCode,
                    SortOrder = target.SortOrder,
                    HadProtectedState = chosen is not null && chosen.Protection != DocumentProtection.None,
                    NeedsReview = target.NeedsReview,
                });

                if (chosen is not null)
                {
                    // Removing the chosen document keeps any live document from being assigned to
                    // two targets.
                    reusable.Remove(chosen);
                    // The comparison is order-sensitive, so a protected document whose pages are
                    // only reordered also gets a warning, even though both counts in the message
                    // are then equal.
                    if (chosen.Protection != DocumentProtection.None && !ExactPageList(chosen.OrderedPageIds, newPages))
                    {
                        // The name falls back to the first 8 characters of the document id's
                        // string form when GroupKey is null.
                        plan.Warnings.Add($"Tài liệu {chosen.GroupKey ?? chosen.DocumentId.ToString()[..8]} đang có {DescribeProtection(chosen.Protection)} — " +
                                          $"số trang thay đổi ({chosen.OrderedPageIds.Count} → {newPages.Count}). Cần người xác nhận.");
                    }
                }

                // Prefix diffs are built inline above; every later target gets its diff here,
                // classified by page membership.
                plan.Diffs.Add(BuildDiff(chosen, target, newPages, plan));
            }

            // MOVE vs ADD
            foreach (var dp in plan.DocumentPlans)
            {
                // Page numbers are 1-based: index 0 becomes page 1.
                for (int i = 0; i < dp.OrderedPageIds.Count; i++)
                {
                    var pid = dp.OrderedPageIds[i];
                    var pageNo = i + 1;
                    // A page held by no existing document is recorded as a move from Guid.Empty,
                    // which marks an addition rather than a transfer.
                    if (!pageToDoc.TryGetValue(pid, out var fromDoc))
                    {
                        plan.Moves.Add(new PageMove
                        {
                            PageId = pid,
                            FromDocumentId = Guid.Empty,
                            ToDocumentId = dp.DocumentId,
                            NewPageNumber = pageNo,
                        });
                        continue;
                    }

                    // Cùng tài liệu và không đổi vị trí → không phải move.
                    if (fromDoc == dp.DocumentId)
                    {
                        // Example: a page at old index 2 that is now page 3 of the same document
                        // is skipped. If it is now page 1, it is emitted as a move within that
                        // document.
                        var oldDoc = existing.FirstOrDefault(d => d.DocumentId == fromDoc);
                        if (oldDoc?.OrderedPageIds.IndexOf(pid) == pageNo - 1) continue;
                    }

                    plan.Moves.Add(new PageMove
                    {
                        PageId = pid,
                        FromDocumentId = fromDoc,
                        ToDocumentId = dp.DocumentId,
                        NewPageNumber = pageNo,
                    });
                }
            }

            // Tài liệu hiện có bị bỏ hết trang → lưu trữ, không hard-delete nếu còn dữ liệu.
            var touched = plan.DocumentPlans.Where(p => !p.IsNew).Select(p => p.DocumentId).ToHashSet();
            // Only documents that still hold pages are checked. Archived or empty documents that
            // no target took are left out of the archive list entirely.
            foreach (var doc in existing.Where(d => d.OrderedPageIds.Count > 0))
            {
                if (touched.Contains(doc.DocumentId)) continue;
                // Such a document is kept as is: it gets a warning but no archive entry and no
                // diff.
                if (doc.HasPagesOutsideScope && doc.OrderedPageIds.Count > 0)
                {
                    // Vẫn còn trang ngoài phạm vi phân tài liệu → giữ nguyên, không tự lưu trữ.
                    plan.Warnings.Add($"Tài liệu {doc.GroupKey ?? doc.DocumentId.ToString()[..8]} còn trang " +
                                      $"ngoài phạm vi phân tài liệu — được giữ nguyên, không lưu trữ.");
                    continue;
                }

                // Tài liệu tự sinh không dữ liệu người dùng → xoá mềm; còn lại chỉ lưu trữ mềm và cảnh báo.
                bool canDelete = doc.CanBeAutoArchived;
                // CanBeAutoArchived alone decides soft delete versus archive. Both paths list the
                // document for archiving with its protection flags.
                plan.ToArchive.Add(new ArchivedDocumentPlan
                {
                    DocumentId = doc.DocumentId,
                    GroupKey = doc.GroupKey,
                    Protection = doc.Protection,
                    CanSoftDelete = canDelete,
                    Reason = canDelete ? "Tài liệu tự sinh, chưa có dữ liệu người dùng — xoá mềm."
                        : $"Tài liệu có {DescribeProtection(doc.Protection)} — chỉ lưu trữ mềm, không xoá.",
                });
                // Only the non-deletable path warns, because that document keeps user data while
                // losing all of its pages.
                if (!canDelete)
                {
                    plan.Warnings.Add($"Tài liệu {doc.GroupKey ?? doc.DocumentId.ToString()[..8]} có {DescribeProtection(doc.Protection)} " +
                                      $"sẽ bị rút hết trang. Dữ liệu được giữ nguyên và tài liệu chỉ bị lưu trữ mềm.");
                }
                // Archived diffs count every old page as moved out, since the new page count is
                // zero.
                plan.Diffs.Add(new DocumentDiff
                {
                    DocumentId = doc.DocumentId,
                    DisplayName = doc.GroupKey ?? doc.DocumentId.ToString()[..8],
                    Kind = DocumentDiffKind.Archived,
                    OldPageCount = doc.OrderedPageIds.Count,
                    NewPageCount = 0,
                    PagesMovedOut = doc.OrderedPageIds.Count,
                    IsProtected = doc.Protection != DocumentProtection.None,
                });
            }

            return plan;
        }

        /// <summary>
        /// Counts leading pairs that stay stable. A target without a preferred id only needs an
        /// exact ordered page list. A target with one must also name this exact document.
        /// </summary>
        private static int ComputeStablePrefixLength(
            IReadOnlyList<DocGroupTarget> targets, IReadOnlyList<ExistingDocumentState> reusablePool)
        {
            // The prefix cannot run past the shorter list. Example: 5 targets and 3 pool documents
            // cap it at 3.
            int max = Math.Min(targets.Count, reusablePool.Count);
            int i = 0;
            for (; i < max; i++)
            {
                var t = targets[i];
                var d = reusablePool[i];
                if (t.PreferredDocumentId is Guid pref && pref != d.DocumentId) break;
                if (!ExactPageList(d.OrderedPageIds, t.OrderedPageIds)) break;
            }
            return i;
        }

        /// <summary>
        /// The comparison is order-sensitive: [p1, p2] against [p2, p1] returns false.
        /// </summary>
        private static bool ExactPageList(IReadOnlyList<Guid> a, IReadOnlyList<Guid> b)
        {
            if (a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++) if (a[i] != b[i]) return false;
            return true;
        }

        private static bool ExactMatch(ExistingDocumentState doc, DocGroupTarget target)
            => ExactPageList(doc.OrderedPageIds, target.OrderedPageIds);

        /// <summary>
        /// Counts pages by membership only, so a pure reordering gives Unchanged. Example: old {p1,
        /// p2, p3}, new {p2, p3, p4} gives 1 in and 1 out, hence Resized even though both counts
        /// are 3.
        /// </summary>
        private static DocumentDiff BuildDiff(
            ExistingDocumentState? chosen, DocGroupTarget target, List<Guid> newPages, ReconcilePlan plan)
        {
            // With no chosen document the old list is empty, so every new page counts as moved in
            // and the kind is Created.
            var oldPages = chosen?.OrderedPageIds ?? [];
            var oldSet = chosen?.OrderedPageIds.ToHashSet() ?? [];
            var newSet = newPages.ToHashSet();

            int movedIn = newPages.Count(p => !oldSet.Contains(p));
            int movedOut = oldPages.Count(p => !newSet.Contains(p));

            var kind = chosen is null ? DocumentDiffKind.Created
                : movedIn == 0 && movedOut == 0 ? DocumentDiffKind.Unchanged
                : DocumentDiffKind.Resized;

            return new DocumentDiff
            {
                DocumentId = chosen?.DocumentId,
                DisplayName = target.SuggestedTitle ?? target.GroupKey,
                Kind = kind,
                OldPageCount = oldPages.Count,
                NewPageCount = newPages.Count,
                PagesMovedIn = movedIn,
                PagesMovedOut = movedOut,
                IsProtected = chosen?.Protection is { } p && p != DocumentProtection.None,
            };
        }

        /// <summary>
        /// Lists the set flags in a fixed order, joined by commas. A nonzero value with none of the
        /// listed flags yields an empty string.
        /// </summary>
        private static string DescribeProtection(DocumentProtection protection)
        {
            if (protection == DocumentProtection.None) return "không có dữ liệu bảo vệ";
            var parts = new List<string>();
            if (protection.HasFlag(DocumentProtection.Metadata)) parts.Add("metadata");
            if (protection.HasFlag(DocumentProtection.QcActivity)) parts.Add("lịch sử QC");
            if (protection.HasFlag(DocumentProtection.Versions)) parts.Add("phiên bản");
            if (protection.HasFlag(DocumentProtection.Signatures)) parts.Add("chữ ký số");
            if (protection.HasFlag(DocumentProtection.Lock)) parts.Add("khoá tài liệu");
            if (protection.HasFlag(DocumentProtection.Repository)) parts.Add("trạng thái kho");
            if (protection.HasFlag(DocumentProtection.OperatorRenamed)) parts.Add("tên do người dùng đặt");
            return string.Join(", ", parts);
        }
    }
}
