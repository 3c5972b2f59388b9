using System;
using System.Collections.Generic;
using System.Linq;

namespace RenreLin.Application.Services;

/// Đánh thứ tự trang theo số trang thực tế phát hiện được trên trang.
///
/// Nguyên tắc cốt lõi: trang không phát hiện được số KHÔNG ĐƯỢC CHẶN phần dữ
/// liệu còn lại. Trang tiền giấy, kết sách, trang tách riêng không có số, và
/// việc ít trang có số giữa sách không làm toàn bộ thao tác thất bại. Thuật
/// toán này nằm ở application/domain, không phụ thuộc giao diện hay thiết bị quét.
///
/// Quy trình:
///   1. Nếu có trang đôi (một trang mang từ hai số trở lên) thì không đánh
///      thứ tự, plan bị chặn và báo các số của trang đôi.
///   2. Phân đoạn theo hệ số. Khi có số trùng, chuỗi bắt đầu lại (số không
///      lớn hơn số đầu đoạn, sau khi đoạn đã có trang 1) được tách thành đoạn
///      riêng thay vì làm vỡ cột sống của sách. Số trùng trong cùng một đoạn
///      chặn plan.
///   3. Ngoại lai trong một đoạn (ngoài dãy con tăng dài nhất và ngoài miền
///      số dự kiến) được hạ xuống như trang không có số.
///   4. Kiểm tra liên tục theo từng chuỗi: thiếu số giữa cũ-mới, tổng số
///      trang khai báo không khớp số quét thực tế, thứ tự giảm dần.
public static class PageOrderPlanner
{
    public static PageOrderPlan Plan(
        IReadOnlyList<PageOrderItem> items,
        PageOrderPlannerOptions? options = null)
    {
        // Items must be non-null; ValidateIndexes below also requires their indexes to be a
        // permutation of 0..N-1.
        ArgumentNullException.ThrowIfNull(items);

        var opt = options ?? new PageOrderPlannerOptions();
        var total = items.Count;
        // Zero or one page has nothing to order.
        if (total <= 1)
        {
            return PageOrderPlan.NotApplicable(
                new PageOrderBlock(PageOrderBlockCode.NeedAtLeastTwoPages, 0, total, 0),
                total, 0);
        }

        // Every later step keys pages by Index, both the byIndex lookup and the permutation check
        // on the final order.
        ValidateIndexes(items);

        // This filter must match the one in BuildBlocks, or the counts here disagree with the
        // block contents.
        var detected = items.Where(i => i.IsDetected && i.Confidence >= opt.MinConfidence).ToList();
        // Any spread blocks the plan before the detection thresholds are checked.
        var spreads = items.Where(i => i.IsSpread && i.SpreadNumbers.Count >= 2).ToList();
        if (spreads.Count > 0)
        {
            var spreadNumbers = spreads
                .SelectMany(i => i.SpreadNumbers)
                .Distinct()
                .OrderBy(n => n)
                .ToList();
            var spreadIssue = new PageOrderIssue(PageOrderIssueCode.SpreadDetected)
            {
                Numbers = spreadNumbers,
                Value1 = spreads.Count,
            };
            return PageOrderPlan.NotApplicable(
                new PageOrderBlock(PageOrderBlockCode.SpreadDetected, detected.Count, total, 0),
                total,
                detected.Count,
                [spreadIssue]);
        }
        if (detected.Count < opt.MinDetectedPages)
        {
            return PageOrderPlan.NotApplicable(
                new PageOrderBlock(PageOrderBlockCode.NotEnoughDetectedPages, detected.Count, total, opt.MinDetectedPages),
                total,
                detected.Count);
        }

        // With MinDetectedRatio 0.6 and 7 pages, at least ceil(4.2) = 5 must be detected.
        var requiredCount = (int)Math.Ceiling(opt.MinDetectedRatio * total);
        if (detected.Count < requiredCount)
        {
            return PageOrderPlan.NotApplicable(
                new PageOrderBlock(PageOrderBlockCode.NotEnoughDetectedRatio, detected.Count, total, requiredCount),
                total,
                detected.Count);
        }

        // Keyed by numeral system, so roman v and arabic 5 are not duplicates. Computed first
        // because it switches on restart splitting in BuildBlocks.
        var hasDuplicateNumbers = detected
            .GroupBy(i => (i.NumeralSystem, Number: i.DetectedNumber!.Value))
            .Any(g => g.Count() > 1);
        var blocks = BuildBlocks(items, opt, hasDuplicateNumbers);
        // A restarted block with a single page that repeats a number is folded back here, so the
        // duplicate check below sees the repeat and blocks the plan.
        MergeSingletonDuplicateBlocks(blocks);
        var issues = new List<PageOrderIssue>();
        PageOrderBlock? blockingDuplicate = null;
        foreach (var block in blocks)
        {
            // A block holds a single numeral system, so grouping by number alone is enough.
            var duplicateGroups = block.Detected
                .GroupBy(i => i.DetectedNumber!.Value)
                .Where(g => g.Count() > 1)
                .OrderBy(g => g.Key)
                .ToList();
            if (duplicateGroups.Count > 0)
            {
                AddIssue(issues, new PageOrderIssue(PageOrderIssueCode.DuplicateNumbers)
                {
                    Numbers = duplicateGroups.Select(g => g.Key).ToList(),
                    Counts = duplicateGroups.Select(g => g.Count()).ToList(),
                });
                // Only the first blocking record is kept; every duplicate issue is still listed.
                blockingDuplicate ??= new PageOrderBlock(
                    PageOrderBlockCode.DuplicateNumbers,
                    detected.Count,
                    total,
                    requiredCount);
            }
        }
        // Numbers repeated across separate blocks are restarted sequences; they are reported but
        // do not block.
        if (blocks.Count > 1 && !issues.Any(i => i.Code == PageOrderIssueCode.DuplicateNumbers))
        {
            var sameNumberBlocks = detected
                .GroupBy(i => (i.NumeralSystem, Number: i.DetectedNumber!.Value))
                .Where(g => g.Count() > 1)
                .OrderBy(g => g.Key.Number)
                .ToList();
            if (sameNumberBlocks.Count > 0)
            {
                AddIssue(issues, new PageOrderIssue(PageOrderIssueCode.MultipleSequencesDetected)
                {
                    Numbers = sameNumberBlocks.Select(g => g.Key.Number).ToList(),
                    Counts = sameNumberBlocks.Select(g => g.Count()).ToList(),
                });
            }
        }
        foreach (var block in blocks)
        {
            var numbers = block.Detected.Select(i => i.DetectedNumber!.Value).ToList();
            if (numbers.Count == 0)
            {
                continue;
            }

            // Numbers 3, 4, 7 give span 5 and missing 5, 6. Value1 keeps the full gap count while
            // the listed numbers stop at 8.
            var sortedUnique = numbers.Distinct().OrderBy(n => n).ToList();
            if (sortedUnique.Count >= 2)
            {
                var min = sortedUnique[0];
                var span = sortedUnique[^1] - min + 1;
                if (span > sortedUnique.Count)
                {
                    var missing = Enumerable.Range(min, span).Except(sortedUnique).Take(8).ToList();
                    if (missing.Count > 0)
                    {
                        AddIssue(issues, new PageOrderIssue(PageOrderIssueCode.MissingNumbers)
                        {
                            Numbers = missing,
                            Value1 = span - sortedUnique.Count,
                            Value2 = missing.Count,
                        });
                    }
                }
            }

            // Needs at least 3 numbers, each strictly below the one before in scan order.
            if (numbers.Count >= 3 && numbers.Zip(numbers.Skip(1)).All(p => p.First > p.Second))
            {
                AddIssue(issues, new PageOrderIssue(PageOrderIssueCode.DescendingOrder));
            }

            // The most frequent declared total wins, and OrderByDescending is stable, so ties go
            // to the first seen. It is compared with all pages in the block, unnumbered ones
            // included.
            var declared = block.Detected
                .Where(i => i.TotalPages.HasValue)
                .GroupBy(i => i.TotalPages!.Value)
                .OrderByDescending(g => g.Count())
                .FirstOrDefault();
            if (declared is not null)
            {
                var scanned = block.Items.Count;
                if (declared.Key != scanned)
                {
                    AddIssue(issues, new PageOrderIssue(PageOrderIssueCode.TotalPagesMismatch)
                    {
                        Value1 = declared.Key,
                        Value2 = scanned,
                    });
                }
            }
        }

        // Issues are gathered before this return so a blocked plan still reports them, with the
        // identity order proposed.
        if (blockingDuplicate is not null)
        {
            return new PageOrderPlan
            {
                CanApply = false,
                IsAlreadyOrdered = false,
                Block = blockingDuplicate,
                ProposedOrder = Enumerable.Range(0, total).ToList(),
                Moves = [],
                TotalPages = total,
                DetectedCount = detected.Count,
                UndetectedCount = total - detected.Count,
                Issues = issues,
                Summary = $"detected {detected.Count}/{total}",
            };
        }

        var order = new List<int>(total);
        foreach (var block in blocks)
        {
            // RejectOutliers may add an OutlierDemoted issue as a side effect.
            var kept = RejectOutliers(block, opt, issues);
            order.AddRange(BuildBlockOrder(block, kept));
        }
        // The combined order must be a permutation of all indexes; otherwise nothing is applied.
        if (order.Count != total || order.Distinct().Count() != total)
        {
            return new PageOrderPlan
            {
                CanApply = false,
                IsAlreadyOrdered = false,
                Block = new PageOrderBlock(PageOrderBlockCode.AmbiguousSequences, detected.Count, total, requiredCount),
                ProposedOrder = Enumerable.Range(0, total).ToList(),
                Moves = [],
                TotalPages = total,
                DetectedCount = detected.Count,
                UndetectedCount = total - detected.Count,
                Issues = issues,
                Summary = $"detected {detected.Count}/{total}",
            };
        }

        var byIndex = items.ToDictionary(i => i.Index);
        var moves = new List<PageOrderMove>();
        for (var target = 0; target < order.Count; target++)
        {
            var source = order[target];
            var item = byIndex[source];
            // A move is recorded for every position whose page changes; these are final
            // placements, not a minimal swap list.
            if (source != target)
            {
                moves.Add(new PageOrderMove(source, target, item.Label, item.DetectedNumber));
            }
        }

        var alreadyOrdered = moves.Count == 0;
        var summary = alreadyOrdered
            ? $"detected {detected.Count}/{total}"
            : $"detected {detected.Count}/{total}; moves {moves.Count}";

        return new PageOrderPlan
        {
            CanApply = !alreadyOrdered,
            IsAlreadyOrdered = alreadyOrdered,
            ProposedOrder = order,
            Moves = moves,
            TotalPages = total,
            DetectedCount = detected.Count,
            UndetectedCount = total - detected.Count,
            Issues = issues,
            Summary = summary,
        };
    }

    /// Chia danh sách thành các đoạn theo hệ số. Một trang không có số nằm ở
    /// giữa sách thường là trang ocr thất bại, không phải lúc bắt đầu một chuỗi
    /// mới, nên nó theo chuỗi phía trước thay vì mở đoạn mới.
    ///
    /// Đoạn mới bắt đầu khi đổi hệ số, hoặc khi có số trùng, đoạn hiện tại đã
    /// có trang 1 và số mới không lớn hơn số đầu đoạn. Trang không có số ở đầu
    /// danh sách được gán vào đoạn đầu.
    private static List<Block> BuildBlocks(
        IReadOnlyList<PageOrderItem> items,
        PageOrderPlannerOptions opt,
        bool hasDuplicateNumbers)
    {
        var blocks = new List<Block>();
        var prefix = new List<PageOrderItem>();
        Block? current = null;
        foreach (var item in items)
        {
            if (!item.IsDetected || item.Confidence < opt.MinConfidence)
            {
                if (current is null)
                {
                    prefix.Add(item);
                }
                else
                {
                    current.Items.Add(item);
                }
                continue;
            }

            // Without duplicates, blocks split only on a numeral-system change. With them,
            // 1,2,3,1,2 splits at the second 1, because the block already has page 1 and 1 <=
            // FirstNumber.
            var startsBlock = current is null
                || current.NumeralSystem != item.NumeralSystem
                || (hasDuplicateNumbers
                    && current.HasNumberOne
                    && item.DetectedNumber!.Value <= current.FirstNumber);
            if (startsBlock)
            {
                current = new Block(item.NumeralSystem, item.DetectedNumber!.Value);
                // Unnumbered pages before the first numbered page go only to the first block.
                if (blocks.Count == 0)
                {
                    current.Items.AddRange(prefix);
                    prefix.Clear();
                }
                blocks.Add(current);
            }
            current!.Items.Add(item);
            current.Detected.Add(item);
            if (item.DetectedNumber == 1)
            {
                current.HasNumberOne = true;
            }
        }

        // Prefix is still non-empty only when no page was detected at all.
        if (prefix.Count > 0)
        {
            // Không có trang nào có số: toàn bộ danh sách thành một đoạn.
            current = new Block(PageNumberNumeralSystem.Arabic, 1);
            current.Items.AddRange(prefix);
            blocks.Add(current);
        }

        return blocks;
    }

    /// Đoạn có nhiều nhất một trang có số được gộp vào đoạn liền trước khi nó
    /// không có trang có số, hoặc số của nó trùng với một số (cùng hệ số) ở
    /// đoạn liền trước.
    private static void MergeSingletonDuplicateBlocks(List<Block> blocks)
    {
        // Walks backwards so RemoveAt never shifts an unvisited block, and merges can cascade
        // toward the front.
        for (var i = blocks.Count - 1; i > 0; i--)
        {
            var current = blocks[i];
            if (current.Detected.Count > 1)
            {
                continue;
            }

            var previous = blocks[i - 1];
            // Pages 1..5 followed by a lone 1 form a singleton block; its 1 repeats in the
            // previous block, so it is merged.
            if (current.Detected.Count == 0
                || previous.Detected.Any(p => p.NumeralSystem == current.Detected[0].NumeralSystem
                    && p.DetectedNumber == current.Detected[0].DetectedNumber))
            {
                previous.Items.AddRange(current.Items);
                previous.Detected.AddRange(current.Detected);
                if (current.HasNumberOne)
                {
                    previous.HasNumberOne = true;
                }
                blocks.RemoveAt(i);
            }
        }
    }

    /// Trả về tập index các trang được giữ số trong chuỗi.
    ///
    /// Trang nằm ngoài dãy con tăng dài nhất và có số ngoài miền dự kiến được
    /// hạ xuống như trang không có số để thứ tự đi theo chuỗi thực, thay vì neo
    /// vào số trang sai.
    private static HashSet<int> RejectOutliers(
        Block block,
        PageOrderPlannerOptions opt,
        List<PageOrderIssue> issues)
    {
        var kept = block.Detected.Select(i => i.Index).ToHashSet();
        // Fewer than 3 numbers give no chain to judge against.
        if (block.Detected.Count < 3)
        {
            return kept;
        }

        var numbers = block.Detected.Select(i => i.DetectedNumber!.Value).ToList();
        // A fully descending block is left alone; it is reported as DescendingOrder instead.
        if (numbers.Zip(numbers.Skip(1)).All(p => p.First > p.Second))
        {
            return kept;
        }

        var lis = LongestIncreasingSubsequence(numbers);
        var coverage = (double)lis.Count / numbers.Count;
        // Skipped when the chain covers too little to trust, is shorter than 3, or already covers
        // every number.
        if (coverage < opt.MinSequenceCoverage || lis.Count < 3 || coverage >= 1.0)
        {
            return kept;
        }

        // For 10 pages with numbers 5,6,90,7,8, the chain is 5,6,7,8 and the range is -1..14, so
        // 90 is demoted. An off-chain number inside the range is kept.
        var expectedMin = numbers[lis[^1]] - block.Items.Count + 1;
        var expectedMax = numbers[lis[0]] + block.Items.Count - 1;
        var lisSet = lis.ToHashSet();
        var demoted = block.Detected
            .Where((item, position) =>
                !lisSet.Contains(position)
                && (item.DetectedNumber!.Value < expectedMin || item.DetectedNumber.Value > expectedMax))
            .ToList();
        if (demoted.Count == 0)
        {
            return kept;
        }

        var demotedIndexes = demoted.Select(i => i.Index).ToHashSet();
        kept = block.Detected.Where(i => !demotedIndexes.Contains(i.Index)).Select(i => i.Index).ToHashSet();
        AddIssue(issues, new PageOrderIssue(PageOrderIssueCode.OutlierDemoted)
        {
            Numbers = demoted.Select(i => i.DetectedNumber!.Value).OrderBy(n => n).ToList(),
        });
        return kept;
    }

    private static List<int> BuildBlockOrder(Block block, HashSet<int> kept)
    {
        // Includes demoted numbers, so leading pages sort before the smallest number actually
        // seen.
        var expectedMin = block.Detected.Count > 0
            ? block.Detected.Min(i => i.DetectedNumber!.Value)
            : 1;

        var keys = new List<(double Section, int Seq, int Index)>(block.Items.Count);
        var sectionOffset = double.NaN;
        var sequence = 0;
        foreach (var item in block.Items)
        {
            if (item.IsDetected && kept.Contains(item.Index))
            {
                // Each kept number opens a section. Demoted and unnumbered pages after it take the
                // same section with a rising Seq, keeping scan order behind it.
                sectionOffset = item.DetectedNumber!.Value * 1000.0;
                sequence = 0;
                keys.Add((sectionOffset, sequence, item.Index));
                continue;
            }

            if (double.IsNaN(sectionOffset))
            {
                sequence++;
                // Leading unnumbered pages before page 5 get section 4000 with Seq 1, 2, so they
                // sort just ahead of 5000.
                keys.Add(((expectedMin - 1) * 1000.0, sequence, item.Index));
                continue;
            }

            sequence++;
            keys.Add((sectionOffset, sequence, item.Index));
        }

        // Index breaks ties, for example between kept pages with the same number, so the order is
        // deterministic.
        return keys
            .OrderBy(k => k.Section)
            .ThenBy(k => k.Seq)
            .ThenBy(k => k.Index)
            .Select(k => k.Index)
            .ToList();
    }

    /// Dãy con tăng dài nhất, trả về vị trí trong dãy. Nhờ vậy có thể lấy phần
    /// phù hợp nhất và hạ phần bị lẫn ngoại lai xuống.
    private static List<int> LongestIncreasingSubsequence(IReadOnlyList<int> numbers)
    {
        // Binary search over chain tails. The comparison is strict, so equal numbers replace a
        // tail rather than extend it: 2,2,3 gives length 2. Positions are returned, not values.
        var n = numbers.Count;
        if (n == 0)
        {
            return [];
        }

        var tails = new List<int>(n);
        var parent = new int[n];
        Array.Fill(parent, -1);
        for (var i = 0; i < n; i++)
        {
            var lo = 0;
            var hi = tails.Count;
            while (lo < hi)
            {
                var mid = (lo + hi) / 2;
                if (numbers[tails[mid]] < numbers[i])
                {
                    lo = mid + 1;
                }
                else
                {
                    hi = mid;
                }
            }
            if (lo > 0)
            {
                // Parent links let the chain be rebuilt backwards from the last tail.
                parent[i] = tails[lo - 1];
            }
            if (lo == tails.Count)
            {
                tails.Add(i);
            }
            else
            {
                tails[lo] = i;
            }
        }

        var result = new List<int>(tails.Count);
        var at = tails[^1];
        while (at >= 0)
        {
            result.Add(at);
            at = parent[at];
        }

        result.Reverse();
        return result;
    }

    private static void AddIssue(List<PageOrderIssue> issues, PageOrderIssue issue)
    {
        // Issues are deduplicated by code, numbers and both values; Counts are not compared.
        if (issues.Any(existing => existing.Code == issue.Code
            && existing.Numbers.SequenceEqual(issue.Numbers)
            && existing.Value1 == issue.Value1
            && existing.Value2 == issue.Value2))
        {
            return;
        }

        issues.Add(issue);
    }

    private static void ValidateIndexes(IReadOnlyList<PageOrderItem> items)
    {
        var seen = new HashSet<int>();
        foreach (var item in items)
        {
            // Indexes must be unique and within 0..N-1: for 3 items, exactly 0, 1 and 2 in any
            // order.
            if (item.Index < 0 || item.Index >= items.Count || !seen.Add(item.Index))
            {
                throw new ArgumentException(
                    "PageOrderItem.Index phải là vị trí 0..N-1 duy nhất trong danh sách.",
                    nameof(items));
            }
        }
    }

    /// Một chuỗi đánh số liên tục. Trang xen giữa hai block được gán vào block
    /// ĐỨNG TRƯỚC, vì trang thường chèn ngay sau trang đã quét. Trang đầu danh
    /// sách (không có block trước) gán vào block đầu.
    private sealed class Block
    {
        public Block(PageNumberNumeralSystem numeralSystem, int firstNumber)
        {
            NumeralSystem = numeralSystem;
            FirstNumber = firstNumber;
        }

        public PageNumberNumeralSystem NumeralSystem { get; }

        /// <summary>
        /// The number of the page that opened the block; merges leave it unchanged.
        /// </summary>
        public int FirstNumber { get; }

        /// Đánh dấu chuỗi đã có trang số 1, dùng để tách chuỗi bắt đầu lại khi
        /// có số trùng.
        public bool HasNumberOne { get; set; }

        public List<PageOrderItem> Items { get; } = [];

        public List<PageOrderItem> Detected { get; } = [];
    }
}
