/*
 * Reads key fields from OCR output using a metadata template, and learns such a template from a
 * filled sample page. ExtractAsync turns OCR blocks into lines of tokens sorted by position
 * through ReadLines and loads stored anchors from the template's fingerprint JSON. For each field
 * it then tries barcodes, a label search to the right or below, regex narrowing and a regex
 * fallback over the whole text. LearnTemplateFromExtractedData walks the same lines for "label:
 * value" pairs and serializes their anchors, which ReadFingerprint later reads back. All label
 * comparisons go through Norm, so both sides are lower-case with diacritics removed.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;
using RenreLin.Ocr.Abstractions;

namespace RenreLin.Application.Extraction.Engines;

/// <summary>
/// SAD-KIE: tìm mỗi trường của mẫu từ nhãn (anchor) trong kết quả OCR — giá trị nằm bên phải
/// hoặc bên dưới nhãn, theo biểu thức chính quy, hoặc từ mã vạch. Chạy offline trên mọi máy.
/// </summary>
public class SpatialAnchorExtractionEngine : IExtractionEngine
{
    public string EngineId => "sad-kie";

    public string DisplayName => "SAD-KIE (Spatial Anchor Dynamic Engine)";

    public string Description => "Trích xuất theo nhãn neo không gian trên kết quả OCR (bên phải/bên dưới nhãn, regex, mã vạch). Nhẹ, offline.";

    public ExtractionTier Tier => ExtractionTier.LightweightFast;

    public ExtractionEngineRequirements Requirements { get; } = new(
        MinRamGb: 1,
        MinCpuCores: 1,
        RequiresGpu: false,
        RequiresNetwork: false,
        RequiresModelWeights: false
    );

    /// <summary>
    /// Accepts every hardware profile and leaves the reason null, since the engine needs no GPU,
    /// network or model weights.
    /// </summary>
    public bool IsSupportedOnCurrentMachine(HardwareProfile profile, out string? reasonIfNotSupported)
    {
        reasonIfNotSupported = null;
        return true;
    }

    public Task<ExtractionResult> ExtractAsync(ExtractionContext context, CancellationToken ct = default)
    {
        var sw = Stopwatch.StartNew();
        var result = new ExtractionResult { EngineId = EngineId, EngineTier = Tier };
        var template = context.Template;
        // With no template or no fields there is nothing to search for, so the result comes back
        // early with only a warning and its duration, and Success is never set here.
        if (template == null || template.Fields.Count == 0)
        {
            result.Warnings.Add("SAD-KIE cần một mẫu metadata có trường để trích xuất.");
            result.Duration = sw.Elapsed;
            return Task.FromResult(result);
        }

        var lines = ReadLines(context.OcrResult);
        // OCR full text is used when present; otherwise the line texts are joined with newlines so
        // the multiline regex fallback still sees line boundaries.
        var fullText = context.OcrResult?.FullText is { Length: > 0 } t ? t : string.Join("\n", lines.Select(l => l.Text));
        // Learned anchors are keyed by field name without regard to case; missing or unreadable
        // JSON leaves the dictionary empty and labels come from the field definitions.
        var anchors = ReadFingerprint(template.SpatialFingerprintJson)?.Anchors
            .ToDictionary(a => a.FieldName, StringComparer.OrdinalIgnoreCase) ?? new();
        // Every field's normalized label is kept as a stop marker, so a value read to the right of
        // one label ends where another field's label begins; fields whose label normalizes to
        // nothing are left out.
        var labels = template.Fields.Select(f => Tokens(LabelOf(f, anchors))).Where(l => l.Length > 0).ToList();

        // Fields run in SortOrder; if two fields share a name, the later one overwrites the
        // earlier entry in result.Fields.
        foreach (var field in template.Fields.OrderBy(f => f.SortOrder))
        {
            ct.ThrowIfCancellationRequested();
            // Leading '^' and trailing '$' are stripped so the pattern can match inside a longer
            // value or the full text, for example "^\d{4}$" becomes "\d{4}".
            var regex = string.IsNullOrWhiteSpace(field.RegexValidation) ? null : field.RegexValidation.TrimStart('^').TrimEnd('$');
            ExtractedFieldValue? found = null;

            // A barcode field takes the first barcode that matches the regex, or the first barcode
            // of any kind when no regex is set.
            if (field.DataType == MetadataFieldType.Barcode)
            {
                var barcode = context.Barcodes.FirstOrDefault(b => regex == null || Regex.IsMatch(b.Value, regex));
                if (barcode != null)
                    found = new ExtractedFieldValue { Value = barcode.Value, Confidence = 0.99, Direction = ExtractionDirection.Barcode, SourceRule = $"Barcode {barcode.Format}" };
            }

            // Runs when the field is not a barcode or no barcode qualified.
            found ??= FindByAnchor(field, anchors, lines, labels, context);

            // The regex also trims a found value to its first match, for example an anchor value
            // "123/QĐ ngày" with "\d+" becomes "123"; a value without a match is dropped so the
            // global fallback can try.
            if (found != null && regex != null)
            {
                var m = Regex.Match(found.Value, regex);
                if (m.Success) found.Value = m.Value;
                else found = null;
            }

            // As a last resort, the first regex match anywhere in the page text is used, at a
            // fixed lower confidence of 0.6.
            if (found == null && regex != null)
            {
                var m = Regex.Match(fullText, regex, RegexOptions.Multiline);
                if (m.Success)
                    found = new ExtractedFieldValue { Value = m.Value, Confidence = 0.6, Direction = ExtractionDirection.GlobalRegex, SourceRule = $"Regex {field.RegexValidation}" };
            }

            // Fields with nothing found, or only whitespace, are left out of result.Fields
            // entirely.
            if (found == null || string.IsNullOrWhiteSpace(found.Value)) continue;

            found.FieldName = field.Name;
            found.Value = found.Value.Trim();
            found.InferredType = InferType(found.Value);
            result.Fields[field.Name] = found;
        }

        // Success is set even when no field was found; callers must check Fields to see what was
        // extracted.
        result.Success = true;
        sw.Stop();
        result.Duration = sw.Elapsed;
        return Task.FromResult(result);
    }

    /// <summary>
    /// Học một mẫu metadata từ trang mẫu đã điền: mỗi dòng "Nhãn: giá trị" (hoặc nhãn kết thúc bằng ':'
    /// và giá trị ở dòng dưới) thành một trường, vị trí nhãn/giá trị lưu vào SpatialFingerprintJson.
    /// </summary>
    public MetadataTemplate LearnTemplateFromExtractedData(OcrResult ocrResult, string documentType, string templateName, int width, int height)
    {
        var template = new MetadataTemplate
        {
            Name = templateName,
            DocumentType = documentType
        };
        // Page size is stored with the anchors so their boxes can be normalized against the sample
        // page's dimensions.
        var fingerprint = new SpatialFingerprint { PageWidth = width, PageHeight = height };
        var lines = ReadLines(ocrResult);

        for (int i = 0; i < lines.Count; i++)
        {
            var tokens = lines[i].Tokens;
            // The label must end at a token with an ASCII or full-width colon within the first six
            // tokens (index 0 to 5), which limits labels to six words.
            int colon = tokens.FindIndex(tk => tk.Text.EndsWith(':') || tk.Text.EndsWith('：'));
            if (colon < 0 || colon > 5) continue;

            var labelTokens = tokens.Take(colon + 1).ToList();
            var label = string.Join(" ", labelTokens.Select(tk => tk.Text)).TrimEnd(':', '：', ' ');
            // Rejects labels shorter than two characters or without a letter, such as a time "10:"
            // read as a label.
            if (label.Length < 2 || !label.Any(char.IsLetter)) continue;

            var valueTokens = tokens.Skip(colon + 1).ToList();
            var direction = ExtractionDirection.Horizontal;
            // When nothing follows the colon, the next line becomes the value unless it has its
            // own token ending in ':' (ASCII only), so two stacked labels are not paired.
            if (valueTokens.Count == 0 && i + 1 < lines.Count && !lines[i + 1].Tokens.Any(tk => tk.Text.EndsWith(':')))
            {
                valueTokens = lines[i + 1].Tokens;
                direction = ExtractionDirection.Vertical;
            }
            if (valueTokens.Count == 0) continue;

            var value = string.Join(" ", valueTokens.Select(tk => tk.Text));
            var name = FieldKey(label);
            // Duplicate keys get a numeric suffix starting at 2, for example "SoHieu", "SoHieu2",
            // "SoHieu3".
            for (int n = 2; template.Fields.Any(f => f.Name == name); n++) name = FieldKey(label) + n;

            // SortOrder is computed before Add, so fields are numbered 1, 2, 3 in reading order.
            template.Fields.Add(new MetadataFieldDefinition
            {
                TemplateId = template.Id,
                Name = name,
                Label = label,
                DataType = InferType(value),
                SortOrder = template.Fields.Count + 1
            });
            fingerprint.Anchors.Add(new SpatialAnchor
            {
                FieldName = name,
                Label = label,
                Direction = direction,
                LabelBox = Box(labelTokens, width, height),
                ValueBox = Box(valueTokens, width, height)
            });
        }

        template.Description = $"Mẫu học tự động bởi SAD-KIE từ {template.Fields.Count} cặp nhãn – giá trị.";
        // This JSON is what ReadFingerprint parses on later extractions to supply labels and
        // directions.
        template.SpatialFingerprintJson = JsonSerializer.Serialize(fingerprint);
        return template;
    }

    /// <summary>
    /// Scans lines from top to bottom and returns a value for the first line that contains the
    /// field's label and yields a value; null if no line does.
    /// </summary>
    private static ExtractedFieldValue? FindByAnchor(
        MetadataFieldDefinition field,
        Dictionary<string, SpatialAnchor> anchors,
        List<Line> lines,
        List<string[]> allLabels,
        ExtractionContext context)
    {
        var label = Tokens(LabelOf(field, anchors));
        if (label.Length == 0) return null;
        // Without a learned anchor, anchor stays null and the search tries to the right first.
        anchors.TryGetValue(field.Name, out var anchor);

        for (int i = 0; i < lines.Count; i++)
        {
            int start = IndexOf(lines[i].Tokens, label);
            if (start < 0) continue;

            var labelTokens = lines[i].Tokens.Skip(start).Take(label.Length).ToList();
            var valueTokens = new List<Token>();
            var direction = ExtractionDirection.Horizontal;
            // Skipped only for anchors learned as vertical, which go straight to the line below.
            if (anchor?.Direction != ExtractionDirection.Vertical)
            {
                // Giá trị bên phải nhãn, dừng ở nhãn của trường khác trên cùng dòng
                var rest = lines[i].Tokens.Skip(start + label.Length).SkipWhile(tk => Norm(tk.Text).Length == 0).ToList();
                // Takes tokens until another field's label starts; with labels "Số" and "Ngày",
                // the line "Số: 12 Ngày: 01/02/2024" gives "12" for "Số".
                for (int k = 0; k < rest.Count && !allLabels.Any(l => !l.SequenceEqual(label) && IndexOf(rest.Skip(k).Take(l.Length).ToList(), l) == 0); k++)
                    valueTokens.Add(rest[k]);
            }

            // Falls back to the first later line that overlaps the label line horizontally and
            // does not start with a known label; the overlap test is skipped when the line has no
            // width, as with lines rebuilt from full text.
            if (valueTokens.Count == 0)
            {
                var line = lines[i];
                var below = lines.Skip(i + 1).FirstOrDefault(l =>
                    (line.Width == 0 || l.X < line.X + line.Width && l.X + l.Width > line.X) &&
                    !allLabels.Any(lb => IndexOf(l.Tokens, lb) == 0));
                // With no usable line below, the search moves on to later occurrences of the
                // label.
                if (below == null) continue;
                valueTokens = below.Tokens;
                direction = ExtractionDirection.Vertical;
            }

            // Averages word confidences and treats values above 1 as percentages; a vertical value
            // is scaled by 0.85, so an average of 90 gives 0.9 to the right and 0.765 below.
            var confidence = valueTokens.Average(tk => tk.Confidence);
            return new ExtractedFieldValue
            {
                Value = string.Join(" ", valueTokens.Select(tk => tk.Text)),
                Confidence = Math.Round((confidence > 1 ? confidence / 100 : confidence) * (direction == ExtractionDirection.Vertical ? 0.85 : 1), 3),
                BoundingBox = Box(valueTokens, context.ImageWidth, context.ImageHeight),
                LabelBoundingBox = Box(labelTokens, context.ImageWidth, context.ImageHeight),
                Direction = direction,
                SourceRule = $"Anchor '{string.Join(" ", label)}' ({direction})"
            };
        }
        return null;
    }

    /// <summary>
    /// Label priority is the learned anchor label, then the field label, then the field name.
    /// </summary>
    private static string LabelOf(MetadataFieldDefinition field, Dictionary<string, SpatialAnchor> anchors) =>
        anchors.TryGetValue(field.Name, out var a) && !string.IsNullOrWhiteSpace(a.Label) ? a.Label
        : !string.IsNullOrWhiteSpace(field.Label) ? field.Label : field.Name;

    /// <summary>
    /// Returns the first position where consecutive normalized tokens equal the already-normalized
    /// label tokens, or -1; an empty label matches at 0, which is why callers drop empty labels
    /// first.
    /// </summary>
    private static int IndexOf(List<Token> tokens, string[] label)
    {
        for (int s = 0; s + label.Length <= tokens.Count; s++)
        {
            int k = 0;
            while (k < label.Length && Norm(tokens[s + k].Text) == label[k]) k++;
            if (k == label.Length) return s;
        }
        return -1;
    }

    /// <summary>
    /// Flattens blocks into lines sorted by Y then X, using word tokens where the OCR gave words
    /// and otherwise splitting the line text, so each piece inherits the line's box and confidence.
    /// </summary>
    private static List<Line> ReadLines(OcrResult? ocr)
    {
        if (ocr == null) return new();
        var lines = ocr.Blocks.SelectMany(b => b.Lines)
            .Select(l => new Line(l.Text, l.X, l.Y, l.Width,
                l.Words.Count > 0
                    ? l.Words.Select(w => new Token(w.Text, w.Confidence, w.X, w.Y, w.Width, w.Height)).ToList()
                    : Split(l.Text, l.Confidence, l.X, l.Y, l.Width, l.Height)))
            .Where(l => l.Tokens.Count > 0)
            .OrderBy(l => l.Y).ThenBy(l => l.X)
            .ToList();
        // When blocks yield nothing, full-text lines become tokens with zero geometry, so Box
        // returns null and the overlap test below a label is bypassed.
        if (lines.Count == 0 && !string.IsNullOrWhiteSpace(ocr.FullText))
        {
            lines = ocr.FullText.Split('\n')
                .Select(t => new Line(t.Trim(), 0, 0, 0, Split(t, ocr.MeanConfidence, 0, 0, 0, 0)))
                .Where(l => l.Tokens.Count > 0)
                .ToList();
        }
        return lines;
    }

    private static List<Token> Split(string text, double confidence, int x, int y, int width, int height) =>
        text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Select(t => new Token(t, confidence, x, y, width, height)).ToList();

    /// <summary>
    /// Normalizes each word and drops words that become empty, so "Số hiệu:" becomes ["so",
    /// "hieu"].
    /// </summary>
    private static string[] Tokens(string label) =>
        label.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Select(Norm).Where(t => t.Length > 0).ToArray();

    /// <summary>Chữ thường, bỏ dấu tiếng Việt và dấu câu bao quanh để so khớp nhãn với OCR.</summary>
    private static string Norm(string text)
    {
        var sb = new StringBuilder();
        foreach (var c in text.Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
            sb.Append(c is 'đ' or 'Đ' ? 'd' : char.ToLowerInvariant(c));
        }
        return sb.ToString().Trim(':', '：', '-', '.', ',', ';', '(', ')', '*');
    }

    /// <summary>
    /// Builds a PascalCase key from the normalized label split on non-alphanumerics, for example
    /// "Số hiệu văn bản" becomes "SoHieuVanBan", with "Field" when nothing is left.
    /// </summary>
    private static string FieldKey(string label)
    {
        var words = Regex.Split(Norm(label), "[^a-z0-9]+").Where(w => w.Length > 0);
        var key = string.Concat(words.Select(w => char.ToUpperInvariant(w[0]) + w[1..]));
        return key.Length > 0 ? key : "Field";
    }

    /// <summary>
    /// Order matters: "12/05/24" is a Date, "123" is a Number before the Decimal pattern can also
    /// match it, "1.234,5" is a Decimal, and text over 100 characters is LongText.
    /// </summary>
    private static MetadataFieldType InferType(string value)
    {
        var v = value.Trim();
        if (Regex.IsMatch(v, @"^\d{1,2}[/\-.]\d{1,2}[/\-.]\d{2,4}$")) return MetadataFieldType.Date;
        if (Regex.IsMatch(v, @"^\d+$")) return MetadataFieldType.Number;
        if (Regex.IsMatch(v, @"^\d{1,3}([.,]\d{3})*([.,]\d+)?$")) return MetadataFieldType.Decimal;
        return v.Length > 100 ? MetadataFieldType.LongText : MetadataFieldType.Text;
    }

    /// <summary>
    /// Returns the union box of the tokens normalized to the page size, or null when no token has a
    /// width.
    /// </summary>
    private static ExtractionBoundingBox? Box(List<Token> tokens, int pageWidth, int pageHeight)
    {
        if (tokens.Count == 0 || tokens.All(t => t.Width == 0)) return null;
        int x = tokens.Min(t => t.X), y = tokens.Min(t => t.Y);
        return ExtractionBoundingBox.FromPixels(x, y, tokens.Max(t => t.X + t.Width) - x, tokens.Max(t => t.Y + t.Height) - y, pageWidth, pageHeight);
    }

    /// <summary>
    /// Malformed JSON returns null rather than throwing, so extraction proceeds without learned
    /// anchors.
    /// </summary>
    private static SpatialFingerprint? ReadFingerprint(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            return JsonSerializer.Deserialize<SpatialFingerprint>(json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private sealed record Token(string Text, double Confidence, int X, int Y, int Width, int Height);

    private sealed record Line(string Text, int X, int Y, int Width, List<Token> Tokens);

    /// <summary>
    /// Shape serialized into SpatialFingerprintJson; renaming its properties changes the JSON keys,
    /// so previously learned templates would no longer be read back.
    /// </summary>
    private sealed class SpatialFingerprint
    {
        public int PageWidth { get; set; }
        public int PageHeight { get; set; }
        public List<SpatialAnchor> Anchors { get; set; } = new();
    }

    /// <summary>
    /// One learned label and value pair, with the direction in which the value lay relative to the
    /// label.
    /// </summary>
    private sealed class SpatialAnchor
    {
        public string FieldName { get; set; } = string.Empty;
        public string Label { get; set; } = string.Empty;
        public ExtractionDirection Direction { get; set; }
        public ExtractionBoundingBox? LabelBox { get; set; }
        public ExtractionBoundingBox? ValueBox { get; set; }
    }
}
