/*
 * Evaluates one page boundary by running an ordered chain of checks. The first check that returns
 * fixes the outcome through Decide, and the later checks are skipped. Only when no check returns
 * are the soft signals summed into a probability and compared with the profile thresholds. The
 * helpers keep no state of their own, and DefaultWeights is copied on every call by ReadWeights.
 * Each call creates its own evaluation, fills it in place and returns it. Its Signals list holds
 * either the one deciding signal or every soft signal that carried a nonzero weight.
 */
using System.Text.Json;
using RenreLin.Application.Services.DocumentFlow;
using RenreLin.Barcode;
using RenreLin.Domain.Enums;

namespace RenreLin.Application.Services;

/// <summary>
/// Decides whether a new document starts between two adjacent pages: the operator's decision,
/// separator sheets, barcode and text break rules, the profile's hard split / keep rules,
/// page-count limits, blank-page handling, then the weighted soft signals against the
/// AutoSplit / AutoKeep thresholds.
/// </summary>
public class SeparationRuleEngine
{
    /// <summary>
    /// Weights for the soft signals in Evaluate, keyed by the names passed to Soft, with lookups
    /// that ignore case. The defaults sum to 1.05, so when all five signals fire the score is
    /// clamped to 1. ReadWeights copies this table before applying profile overrides, so the static
    /// instance itself is not changed.
    /// </summary>
    private static readonly Dictionary<string, double> DefaultWeights = new(StringComparer.OrdinalIgnoreCase)
    {
        ["DocType"] = 0.30,
        ["DocNumber"] = 0.25,
        ["barcode_present"] = 0.25,
        ["BlankPage"] = 0.15,
        ["LayoutChange"] = 0.10,
    };

    /// <summary>
    /// The order of checks below is the precedence. An operator decision beats separators,
    /// separators beat page limits, rules beat blank-page handling, and the weighted score is
    /// reached only when no earlier step returned. Moving a block changes which signal wins when
    /// several apply to the same page.
    /// </summary>
    public BoundaryEvaluation Evaluate(BoundaryEvaluationContext ctx)
    {
        var profile = ctx.Profile;
        var eval = new BoundaryEvaluation();
        // Missing analyses become empty results so later reads need no null tests; the separator
        // result and the page objects can still be null.
        var left = ctx.LeftAnalysis ?? new PageAnalysisResult();
        var right = ctx.RightAnalysis ?? new PageAnalysisResult();
        var sep = right.SeparatorResult;
        // Nullable, as the 'is int' match further down shows. A null count makes the page-limit
        // comparisons false, so those limits apply only when the count is known.
        var docPages = ctx.CurrentDocumentPageCount;

        // A recorded operator choice overrides every automatic rule, in either direction.
        if (ctx.OperatorDecision is bool operatorSplit)
            return Decide(eval, BoundaryStatus.ConfirmedByOperator, operatorSplit, BoundaryDecisionSource.Operator, BoundarySignalType.ManualBreak,
                operatorSplit ? "Người vận hành đặt điểm ngắt tại trang này." : "Người vận hành nối trang này vào tài liệu trước.");

        if (sep?.IsSeparator == true)
        {
            // If the separator page also matched barcode break rules, the match with the highest
            // priority names the rule and the source becomes Barcode. Otherwise the page counts as
            // a plain separator, described by its patch code when one was read.
            var rule = sep.BarcodeBreakMatches.OrderByDescending(m => m.Rule.Priority).FirstOrDefault();
            return rule is null
                ? Decide(eval, BoundaryStatus.SeparatorSplit, true, BoundaryDecisionSource.Separator, BoundarySignalType.PhysicalSeparator,
                    sep.HasPatchCode ? $"Patch code {sep.PatchCodeType} — bắt đầu tài liệu mới." : "Tờ phân cách vật lý — luôn bắt đầu tài liệu mới.")
                : Decide(eval, BoundaryStatus.SeparatorSplit, true, BoundaryDecisionSource.Barcode, BoundarySignalType.StructuredBarcode,
                    $"Mã vạch {rule.Code} khớp quy tắc '{rule.Rule.Name}' — trang mã vạch là tờ phân cách.");
        }

        // Reached only when the right page is not itself a separator and at least one rule
        // matched. A decision value other than the three cases handled here falls through to the
        // checks below.
        if (sep?.BarcodeBreakDecision is SignalDecision barcodeDecision && sep.BarcodeBreakMatches.Count > 0)
        {
            var rule = sep.BarcodeBreakMatches.OrderByDescending(m => m.Rule.Priority).First();
            switch (barcodeDecision)
            {
                case SignalDecision.HardSplit:
                    return Decide(eval, BoundaryStatus.AutoSplit, true, BoundaryDecisionSource.Barcode, BoundarySignalType.StructuredBarcode,
                        $"Mã vạch {rule.Code} khớp quy tắc '{rule.Rule.Name}' — bắt đầu tài liệu mới.");
                case SignalDecision.HardKeep:
                    return Decide(eval, BoundaryStatus.AutoSame, false, BoundaryDecisionSource.Barcode, BoundarySignalType.StructuredBarcode,
                        $"Mã vạch {rule.Code} khớp quy tắc giữ trang '{rule.Rule.Name}'.");
                case SignalDecision.Review:
                    return Decide(eval, BoundaryStatus.NeedsReview, null, BoundaryDecisionSource.Barcode, BoundarySignalType.StructuredBarcode,
                        $"Mã vạch {rule.Code} khớp quy tắc '{rule.Rule.Name}' — cần người xem lại.");
            }
        }

        // A page that looked like a separator but failed validation is never split automatically.
        // It goes to review with the error text, or with the error code name when no text is set.
        if (sep != null && sep.ErrorCode != SeparatorErrorCode.None)
            return Decide(eval, BoundaryStatus.SeparatorLike, null, BoundaryDecisionSource.Separator, BoundarySignalType.PhysicalSeparator,
                $"Trang có mã giống tờ phân cách nhưng không hợp lệ ({sep.Error ?? sep.ErrorCode.ToString()}) — cần người quyết định.");

        // The page right after a separator belongs to the document that separator opened, so it is
        // kept before any page limit or rule can split it.
        if (left.SeparatorResult?.IsSeparator == true || ctx.LeftPage?.IsSeparatorSheet == true)
            return Decide(eval, BoundaryStatus.AutoSame, false, BoundaryDecisionSource.Separator, BoundarySignalType.PhysicalSeparator,
                "Trang đầu sau tờ phân cách — thuộc tài liệu mà tờ phân cách mở.");

        // Example: with MaxPagesPerDocument 50 and the current document already at 50 pages, the
        // right page starts a new document. A value of 0 or less turns the limit off.
        if (profile.MaxPagesPerDocument > 0 && docPages >= profile.MaxPagesPerDocument)
            return Decide(eval, BoundaryStatus.AutoSplit, true, BoundaryDecisionSource.HardRule, BoundarySignalType.BusinessRule,
                $"Tài liệu đã đủ số trang tối đa ({profile.MaxPagesPerDocument}).");

        // Same comparison as the maximum, but reported as a fixed-count split. Example:
        // FixedPageCount 2 splits once the current document holds 2 pages, which yields 2-page
        // documents.
        if (profile.FixedPageCount > 0 && docPages >= profile.FixedPageCount)
            return Decide(eval, BoundaryStatus.AutoSplit, true, BoundaryDecisionSource.HardRule, BoundarySignalType.FixedPageCount,
                $"Tách cố định mỗi {profile.FixedPageCount} trang.");

        // Text-rule matches and profile hard rules are all gathered before any decision, so a
        // split and a keep on the same page can be caught as a conflict.
        var textSplit = FirstTextMatch(ctx.RightTextMatches, SignalDecision.HardSplit);
        var textKeep = FirstTextMatch(ctx.RightTextMatches, SignalDecision.HardKeep);
        // The page's own quick OCR text is preferred; the analysis text is used when the page or
        // its text is null.
        var hardSplit = MatchHardRule(profile.HardSplitRulesJson, ctx.RightPage?.QuickOcrText ?? right.QuickOcrText, sep);
        var hardKeep = MatchHardRule(profile.HardKeepRulesJson, ctx.RightPage?.QuickOcrText ?? right.QuickOcrText, sep);
        // When building each reason, a text-rule match takes precedence over a profile hard rule.
        var splitReason = textSplit != null ? $"Văn bản khớp quy tắc '{textSplit.Rule.Name}'" + (textSplit.Code != null ? $" (mã {textSplit.Code})" : "")
            : hardSplit != null ? $"Trang khớp quy tắc tách '{hardSplit}'" : null;
        var keepReason = textKeep != null ? $"Văn bản khớp quy tắc giữ trang '{textKeep.Rule.Name}'"
            : hardKeep != null ? $"Trang khớp quy tắc giữ trang '{hardKeep}'" : null;
        // StructuredText when either text rule matched, even if the other reason came from a
        // profile hard rule; otherwise OcrRule.
        var ruleSignal = textSplit != null || textKeep != null ? BoundarySignalType.StructuredText : BoundarySignalType.OcrRule;

        if (splitReason != null && keepReason != null)
        {
            // ConflictPolicy is compared without regard to case. "accept" lets the split win,
            // "discard" lets the keep win, and any other value, including null, sends the page to
            // review.
            return profile.ConflictPolicy?.ToLowerInvariant() switch
            {
                "accept" => Decide(eval, BoundaryStatus.AutoSplit, true, BoundaryDecisionSource.HardRule, ruleSignal, $"{splitReason}; bỏ qua: {keepReason}."),
                "discard" => Decide(eval, BoundaryStatus.AutoSame, false, BoundaryDecisionSource.HardRule, ruleSignal, $"{keepReason}; bỏ qua: {splitReason}."),
                _ => Decide(eval, BoundaryStatus.NeedsReview, null, BoundaryDecisionSource.HardRule, ruleSignal, $"Xung đột: {splitReason} nhưng {keepReason}."),
            };
        }
        if (splitReason != null)
            return Decide(eval, BoundaryStatus.AutoSplit, true, BoundaryDecisionSource.HardRule, ruleSignal, splitReason + ".");
        if (keepReason != null)
            return Decide(eval, BoundaryStatus.AutoSame, false, BoundaryDecisionSource.HardRule, ruleSignal, keepReason + ".");
        // Review text rules are consulted only after no split or keep rule applied.
        if (FirstTextMatch(ctx.RightTextMatches, SignalDecision.Review) is { } textReview)
            return Decide(eval, BoundaryStatus.NeedsReview, null, BoundaryDecisionSource.HardRule, BoundarySignalType.StructuredText,
                $"Văn bản khớp quy tắc '{textReview.Rule.Name}' — cần người xem lại.");

        // When a page object exists, its blank flag takes priority over the analysis flag.
        var leftBlank = ctx.LeftPage?.IsBlankPage ?? left.IsBlank;
        var rightBlank = ctx.RightPage?.IsBlankPage ?? right.IsBlank;
        if (profile.BlankPageAsSeparator && rightBlank)
        {
            // With the duplex guard on, a blank back side that follows a non-blank page is kept as
            // the back of a one-sided sheet. This check runs before any consecutive-count check.
            var duplexBack = profile.BlankPageDuplexGuard && !leftBlank
                && string.Equals(ctx.RightPage?.Side, "Back", StringComparison.OrdinalIgnoreCase);
            // At least one blank is always required. Example with a required count of 2: a count
            // of 1 falls through to the soft signals, 2 splits, and 3 or more keeps the extra
            // blanks with the separator run.
            var required = Math.Max(1, profile.BlankPageConsecutiveCount);
            if (duplexBack)
                return Decide(eval, BoundaryStatus.AutoSame, false, BoundaryDecisionSource.PhysicalSeparator, BoundarySignalType.DuplexBlankBack,
                    "Mặt sau trắng của tờ in một mặt — không phải tờ phân cách.");
            // Only the exact count splits, so a run of blanks yields one boundary rather than one
            // boundary per page.
            if (ctx.ConsecutiveBlankCount == required)
                return Decide(eval, BoundaryStatus.AutoSplit, true, BoundaryDecisionSource.PhysicalSeparator, BoundarySignalType.BlankPage,
                    $"{required} trang trắng liên tiếp — dùng làm tờ phân cách.");
            if (ctx.ConsecutiveBlankCount > required)
                return Decide(eval, BoundaryStatus.AutoSame, false, BoundaryDecisionSource.PhysicalSeparator, BoundarySignalType.BlankPage,
                    "Trang trắng tiếp theo của tờ phân cách trắng.");
        }

        var weights = ReadWeights(profile.SoftSignalWeightsJson);
        double score = 0;
        // Adds a weight to the running score and logs the signal. A weight of 0, whether missing
        // or set by the profile, skips the signal entirely, and a negative weight lowers the
        // score.
        void Soft(string key, BoundarySignalType type, string detail)
        {
            var weight = weights.GetValueOrDefault(key);
            if (weight == 0) return;
            score += weight;
            eval.Signals.Add(new BoundarySignal(type, key, weight, detail));
        }

        // Fires only when the right page has a suggested type that differs from the left one,
        // including when the left page has none.
        if (!string.IsNullOrEmpty(right.SuggestedDocumentType) && right.SuggestedDocumentType != left.SuggestedDocumentType)
            Soft("DocType", BoundarySignalType.DocumentTypeChange, $"Loại tài liệu: {left.SuggestedDocumentType ?? "-"} → {right.SuggestedDocumentType}");
        // Finds the first identifier key present on both pages whose values differ, ignoring case;
        // keys on only one page are ignored. When no key qualifies, FirstOrDefault yields a
        // default pair whose Key is null.
        var changedField = left.ExtractedIdentifiers.FirstOrDefault(kv => right.ExtractedIdentifiers.TryGetValue(kv.Key, out var v)
            && !string.Equals(v, kv.Value, StringComparison.OrdinalIgnoreCase)).Key;
        if (changedField != null)
            Soft("DocNumber", BoundarySignalType.IdentifierChange, $"{changedField}: {left.ExtractedIdentifiers[changedField]} → {right.ExtractedIdentifiers[changedField]}");
        if (sep?.HasNonSeparatorBarcodes == true)
            Soft("barcode_present", BoundarySignalType.StructuredBarcode, "Trang có mã vạch.");
        // A blank left page adds weight only when blanks are not already handled as separators
        // above, and only when the right page is not blank.
        if (!profile.BlankPageAsSeparator && leftBlank && !rightBlank)
            Soft("BlankPage", BoundarySignalType.BlankPage, "Trang trước là trang trắng.");
        if (LayoutChanged(left.LayoutHash, right.LayoutHash))
            Soft("LayoutChange", BoundarySignalType.LayoutChange, $"Bố cục {left.LayoutHash} → {right.LayoutHash}");

        // Example with the default weights: a type change (0.30) plus an identifier change (0.25)
        // gives 0.55. All five signals give 1.05, which is clamped to 1.
        var probability = Math.Clamp(score, 0, 1);
        eval.SplitProbability = probability;
        eval.DecisionSource = BoundaryDecisionSource.SoftSignalAggregation;
        if (probability >= profile.AutoSplitThreshold)
        {
            // A confident split goes to review while the current document is still shorter than
            // MinPagesPerDocument. When the page count is unknown, this check is skipped.
            if (docPages is int pages && pages < profile.MinPagesPerDocument)
            {
                eval.Status = BoundaryStatus.NeedsReview;
                eval.Reason = $"Tín hiệu tách {probability:0.00} nhưng tài liệu hiện tại mới có {pages} trang (tối thiểu {profile.MinPagesPerDocument}).";
                return eval;
            }
            eval.Status = BoundaryStatus.AutoSplit;
            eval.IsSplit = true;
            eval.Reason = $"Tín hiệu tách {probability:0.00} ≥ {profile.AutoSplitThreshold:0.00}.";
        }
        else if (probability <= profile.AutoKeepThreshold)
        {
            eval.Status = BoundaryStatus.AutoSame;
            eval.IsSplit = false;
            eval.Reason = $"Tín hiệu tách {probability:0.00} ≤ {profile.AutoKeepThreshold:0.00} — cùng tài liệu.";
        }
        else
        {
            // Between the two thresholds the score is inconclusive, and IsSplit is left as it was.
            eval.Status = BoundaryStatus.NeedsReview;
            eval.Reason = $"Tín hiệu tách {probability:0.00} chưa đủ chắc chắn — cần người xem lại.";
        }
        return eval;
    }

    /// <summary>
    /// Records a decisive outcome: probability 1 for a split, 0 for a keep and null for review,
    /// plus exactly one signal at full weight keyed by the signal type name. It changes and returns
    /// the evaluation passed in, so callers return its result directly.
    /// </summary>
    private static BoundaryEvaluation Decide(BoundaryEvaluation eval, BoundaryStatus status, bool? isSplit,
        BoundaryDecisionSource source, BoundarySignalType signal, string reason)
    {
        eval.Status = status;
        eval.IsSplit = isSplit;
        eval.SplitProbability = isSplit switch { true => 1.0, false => 0.0, null => null };
        eval.DecisionSource = source;
        eval.Reason = reason;
        eval.Signals.Add(new BoundarySignal(signal, signal.ToString(), 1.0, reason));
        return eval;
    }

    /// <summary>
    /// Picks the highest-priority match with the requested decision. Ties keep list order because
    /// OrderByDescending is stable, and a null list yields null.
    /// </summary>
    private static TextBreakMatch? FirstTextMatch(IReadOnlyList<TextBreakMatch>? matches, SignalDecision decision)
        => matches?.Where(m => m.Decision == decision).OrderByDescending(m => m.Rule.Priority).FirstOrDefault();

    /// <summary>
    /// Hard rules are a JSON object of name → text(s): the first name one of whose texts appears in the
    /// page's OCR text (accents and case ignored); the text "barcode_present" (or a name with no texts
    /// of that name) stands for a barcode on the page.
    /// </summary>
    private static string? MatchHardRule(string? json, string? ocrText, SeparatorDetectionResult? sep)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        // The OCR text is normalized once per call. Each token is normalized the same way before
        // an ordinal substring test, so both sides go through identical handling.
        var text = string.IsNullOrWhiteSpace(ocrText) ? null : VietnameseTextNormalizer.NormalizeForPatternMatch(ocrText);
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            foreach (var rule in doc.RootElement.EnumerateObject())
            {
                // A string array keeps its string items, a single string becomes one token, and
                // any other value kind uses the rule name as the token. An empty array yields no
                // tokens, so that rule can never match.
                List<string> tokens = rule.Value.ValueKind switch
                {
                    JsonValueKind.Array => rule.Value.EnumerateArray().Where(v => v.ValueKind == JsonValueKind.String).Select(v => v.GetString()!).ToList(),
                    JsonValueKind.String => [rule.Value.GetString()!],
                    _ => [rule.Name],
                };
                foreach (var token in tokens.Where(t => !string.IsNullOrWhiteSpace(t)))
                {
                    // The token barcode_present tests for a non-separator barcode instead of text,
                    // and with no OCR text every text token misses. Rules are tried in JSON order,
                    // and the first hit returns its name.
                    var hit = token.Equals("barcode_present", StringComparison.OrdinalIgnoreCase)
                        ? sep?.HasNonSeparatorBarcodes == true
                        : text != null && text.Contains(VietnameseTextNormalizer.NormalizeForPatternMatch(token), StringComparison.Ordinal);
                    if (hit) return rule.Name;
                }
            }
        }
        catch (JsonException) { }
        // Reached when nothing matched, and also after malformed JSON, which the empty catch
        // swallows, so a broken rule set behaves like no rules.
        return null;
    }

    private static Dictionary<string, double> ReadWeights(string? json)
    {
        // Starts from a fresh copy of the defaults. Profile entries override or add keys, and keys
        // absent from the profile keep their default weight.
        var weights = new Dictionary<string, double>(DefaultWeights, StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(json)) return weights;
        try
        {
            // Each deserialized key is written into the copy, which ignores case, so "doctype"
            // replaces "DocType". A parse failure leaves every default in place because
            // Deserialize finishes before any key is copied, and a JSON null adds nothing.
            foreach (var (key, value) in JsonSerializer.Deserialize<Dictionary<string, double>>(json) ?? new())
                weights[key] = value;
        }
        catch (JsonException) { }
        return weights;
    }

    /// <summary>Layout hashes are 16 ink-density digits (0-9); a change is a mean shift of more than 2 per cell.</summary>
    private static bool LayoutChanged(string? a, string? b)
    {
        const string empty = "0000000000000000";
        // Hashes that are not exactly 16 characters long, or that equal the empty constant, count
        // as unknown and never report a change.
        if (a is not { Length: 16 } || b is not { Length: 16 } || a == empty || b == empty) return false;
        var distance = 0;
        // Digit characters differ by their digit difference, so this sums the per-cell absolute
        // differences. Example: every cell differing by 3 gives 48, which is above 32 and counts
        // as a change. Every cell differing by 2 gives 32, which does not.
        for (var i = 0; i < 16; i++) distance += Math.Abs(a[i] - b[i]);
        return distance > 32;
    }
}
