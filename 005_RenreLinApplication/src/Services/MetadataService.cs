/*
 * Maps barcodes, OCR text and file names onto the fields of a metadata template, stores the
 * results per document, checks stored values against field rules, and manages templates, field
 * definitions, extraction rules, a classification-tree setting and seed data. Extraction in
 * AutoExtractMetadataDetailedAsync runs in a fixed order. It finds the project through the
 * document's batch, loads that project's rules and every template, and picks a template. It then
 * lets the optional extraction registry fill values, fills the remaining empty fields first from
 * the project rules and then from name- and label-driven regex heuristics, and upserts the result
 * through SaveMetadataValuesAsync. The static FeatureGate is shared by every instance and is
 * checked before any of this runs. DetectDocumentTypeFromText and FindBoundingBox are static and
 * need no instance.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using RenreLin.Barcode;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;
using RenreLin.Domain.Interfaces;
using RenreLin.Ocr.Abstractions;
using RenreLin.Application.Extraction;
using RenreLin.Application.Extraction.Engines;

namespace RenreLin.Application.Services;

/// <summary>
/// Fields hold only injected repositories and services. All extraction state lives in locals of
/// each call, apart from the Document entity, which extraction may change and persist.
/// </summary>
public class MetadataService
{
    private readonly IMetadataTemplateRepository _templateRepository;
    private readonly IMetadataFieldDefinitionRepository _fieldRepository;
    private readonly IDocumentMetadataValueRepository _valueRepository;
    private readonly IAutoMetadataRuleRepository _ruleRepository;
    private readonly IDocumentRepository _documentRepository;
    private readonly IAppSettingsService _appSettingsService;
    /// <summary>
    /// Optional. When null, the project can only come from an already loaded document.Batch, so a
    /// document without it gets no project rules.
    /// </summary>
    private readonly IBatchRepository? _batchRepository;
    /// <summary>
    /// Optional. When null, extraction skips the engine step and relies only on project rules and
    /// the regex heuristics.
    /// </summary>
    private readonly ExtractionEngineRegistry? _extractionRegistry;

    /// <summary>
    /// Static, so one delegate is shared by all instances. Null means no gating. When set, it is
    /// asked about the "Customization" key, and a false answer makes extraction return a
    /// "license-gated" outcome without reading or saving anything.
    /// </summary>
    public static Func<string, bool>? FeatureGate { get; set; }

    public MetadataService(
        IMetadataTemplateRepository templateRepository,
        IMetadataFieldDefinitionRepository fieldRepository,
        IDocumentMetadataValueRepository valueRepository,
        IAutoMetadataRuleRepository ruleRepository,
        IDocumentRepository documentRepository,
        IAppSettingsService appSettingsService,
        IBatchRepository? batchRepository = null,
        ExtractionEngineRegistry? extractionRegistry = null)
    {
        _templateRepository = templateRepository;
        _fieldRepository = fieldRepository;
        _valueRepository = valueRepository;
        _ruleRepository = ruleRepository;
        _documentRepository = documentRepository;
        _appSettingsService = appSettingsService;
        _batchRepository = batchRepository;
        _extractionRegistry = extractionRegistry;
    }

    /// <summary>
    /// Upserts by field definition id. Given existing {A:"x"} and values {A:"y", B:"z"}, A is
    /// updated to "y" and a new row is added for B. Fields absent from values keep their rows,
    /// values are stored exactly as passed, and a null or empty dictionary returns before any
    /// repository call.
    /// </summary>
    public async Task SaveMetadataValuesAsync(Guid documentId, Dictionary<Guid, string> values, CancellationToken ct = default)
    {
        if (values == null || values.Count == 0) return;

        var existingValues = await _valueRepository.GetByDocumentIdAsync(documentId, ct);
        // Grouping keeps ToDictionary from throwing when a document already has several rows for
        // one field. Only the first row of such a group is updated; the others stay as they are.
        var existingMap = existingValues.GroupBy(v => v.FieldDefinitionId)
                                        .ToDictionary(g => g.Key, g => g.First());

        var toAdd = new List<DocumentMetadataValue>();
        var toUpdate = new List<DocumentMetadataValue>();

        foreach (var kvp in values)
        {
            if (existingMap.TryGetValue(kvp.Key, out var existing))
            {
                // Changes the loaded entity in place, so UpdateRangeAsync receives the same
                // objects the repository returned.
                existing.Value = kvp.Value;
                toUpdate.Add(existing);
            }
            else
            {
                toAdd.Add(new DocumentMetadataValue
                {
                    DocumentId = documentId,
                    FieldDefinitionId = kvp.Key,
                    Value = kvp.Value
                });
            }
        }

        if (toAdd.Count > 0)
        {
            await _valueRepository.AddRangeAsync(toAdd, ct);
        }

        if (toUpdate.Count > 0)
        {
            await _valueRepository.UpdateRangeAsync(toUpdate, ct);
        }
    }

    /// <summary>
    /// Checks the values already stored for the document, not unsaved input, against the template's
    /// field definitions. IsValid is true only when no message was collected. Stored values for
    /// fields outside the template are ignored.
    /// </summary>
    public async Task<(bool IsValid, List<string> Errors)> ValidateMetadataAsync(Guid documentId, Guid templateId, CancellationToken ct = default)
    {
        var errors = new List<string>();
        var fields = await _fieldRepository.GetByTemplateIdAsync(templateId, ct);
        var values = await _valueRepository.GetByDocumentIdAsync(documentId, ct);

        foreach (var field in fields)
        {
            // If a field has several stored rows, the first one returned is the one checked.
            var value = values.FirstOrDefault(v => v.FieldDefinitionId == field.Id)?.Value;

            // A required field that is missing or blank gets exactly one message, and continue
            // skips its format and range checks.
            if (field.IsRequired && string.IsNullOrWhiteSpace(value))
            {
                errors.Add($"Trường '{field.Label}' là bắt buộc nhập.");
                continue;
            }

            // Optional fields that are blank pass without further checks.
            if (!string.IsNullOrWhiteSpace(value))
            {
                if (!string.IsNullOrEmpty(field.RegexValidation))
                {
                    // A RegexValidation pattern that fails to parse throws inside the try, and the
                    // empty catch adds no message for that field.
                    try
                    {
                        // IsMatch is unanchored, so a pattern must carry ^ and $ to constrain the
                        // whole value, as the seeded identity pattern ^\d{12}$ does.
                        if (!Regex.IsMatch(value, field.RegexValidation))
                        {
                            errors.Add($"Trường '{field.Label}' không đúng định dạng yêu cầu.");
                        }
                    }
                    catch { }
                }

                // Numeric checks apply only to Number and Currency fields. Date and other types
                // get only the required and regex checks.
                if (field.DataType == MetadataFieldType.Number || field.DataType == MetadataFieldType.Currency)
                {
                    // Parsing uses the invariant culture with NumberStyles.Any, so "1,234.5" reads
                    // as 1234.5. Bounds are inclusive: with MinValue 10, the value 10 passes and
                    // 9.99 fails.
                    if (double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var numVal))
                    {
                        if (field.MinValue.HasValue && numVal < field.MinValue.Value)
                            errors.Add($"Trường '{field.Label}' phải lớn hơn hoặc bằng {field.MinValue.Value}.");
                        if (field.MaxValue.HasValue && numVal > field.MaxValue.Value)
                            errors.Add($"Trường '{field.Label}' phải nhỏ hơn hoặc bằng {field.MaxValue.Value}.");
                    }
                    else
                    {
                        // A value that does not parse gets this message only, and no range check
                        // runs.
                        errors.Add($"Trường '{field.Label}' phải là một số hợp lệ.");
                    }
                }
            }
        }

        return (errors.Count == 0, errors);
    }

    /// <summary>
    /// Trích xuất metadata tự động dựa trên danh sách các quy tắc đã cấu hình cho dự án.
    /// </summary>
    public Task<Dictionary<Guid, string>> AutoExtractMetadataAsync(
        Document document,
        IReadOnlyList<BarcodeResult> barcodes,
        string ocrFullText,
        string originalFilename,
        CancellationToken ct = default)
    {
        // Passes a null OcrResult, so the registry step never runs. The template then comes only
        // from ocrFullText or the document's current type, values come from rules and heuristics,
        // and just the value dictionary is returned.
        return AutoExtractMetadataAsync(document, barcodes, ocrFullText, originalFilename, null, null, null, 0, 0, null, ct);
    }

    /// <summary>
    /// The main extraction path. Besides returning the outcome, it may set and persist
    /// document.DocumentType, attach a loaded batch to document.Batch, and save the extracted
    /// values. Engine failures are reported as warnings rather than thrown.
    /// </summary>
    public async Task<MetadataExtractionOutcome> AutoExtractMetadataDetailedAsync(
        Document document,
        IReadOnlyList<BarcodeResult> barcodes,
        string ocrFullText,
        string originalFilename,
        OcrResult? ocrResult,
        string? imagePath = null,
        byte[]? imageData = null,
        int imageWidth = 0,
        int imageHeight = 0,
        MetadataTemplate? preferredTemplate = null,
        CancellationToken ct = default)
    {
        // Checked first, so a gated call touches no repository and leaves Values at the outcome
        // type's default.
        if (FeatureGate != null && !FeatureGate("Customization"))
        {
            return new MetadataExtractionOutcome
            {
                EngineId = "license-gated",
                FallbackReason = "Bản quyền hiện tại không bao gồm Cấu hình Metadata & Phân loại (Customization).",
                Warnings = new List<string> { "Tính năng Customization yêu cầu gói Professional trở lên." }
            };
        }

        // Default engine labels. They are overwritten only when the registry actually runs, so
        // they remain in the outcome when the registry is absent or ocrResult is null.
        var outcome = new MetadataExtractionOutcome
        {
            EngineId = "sad-kie",
            EngineDisplayName = "SAD-KIE (Spatial Anchor Dynamic Engine)",
            EngineTier = ExtractionTier.LightweightFast
        };

        // Tìm ProjectId thông qua Batch
        Guid projectId = Guid.Empty;
        // Project lookup order: an already loaded Batch, then a repository fetch by BatchId. A
        // failed fetch is swallowed and leaves projectId empty, which means no rules are loaded.
        if (document.Batch != null)
        {
            projectId = document.Batch.ProjectId;
        }
        else if (document.BatchId != Guid.Empty && _batchRepository != null)
        {
            try
            {
                var batch = await _batchRepository.GetByIdAsync(document.BatchId, ct);
                if (batch != null)
                {
                    projectId = batch.ProjectId;
                    // Attaching the batch lets the later "batchcode" rule read document.Batch.Code
                    // without another fetch.
                    document.Batch = batch;
                }
            }
            catch { }
        }

        // Starts as an empty list, so the rule loop below runs zero times when no project was
        // found.
        var rules = Array.Empty<AutoMetadataRule>() as IReadOnlyList<AutoMetadataRule>;
        if (projectId != Guid.Empty)
        {
            rules = await _ruleRepository.GetByProjectIdAsync(projectId, ct);
        }

        // Tìm các field definitions thuộc đúng template của tài liệu để lưu trích xuất
        var allTemplates = await _templateRepository.GetAllTemplatesWithFieldsAsync(ct);
        
        // Detect and auto-assign type if document is still generic
        MetadataTemplate? template = null;

        // Template choice order: the preferred template, then a type detected from
        // ocrResult.FullText, then one detected from ocrFullText, then the document's existing
        // DocumentType. Matching compares either DocumentType or Name, ignoring case, and takes
        // the first template in repository order.
        if (preferredTemplate != null)
        {
            template = preferredTemplate;
            // The document is retyped and saved only when the preferred template has a non-blank
            // type that differs from the current one.
            if (!string.IsNullOrWhiteSpace(template.DocumentType) && document.DocumentType != template.DocumentType)
            {
                document.DocumentType = template.DocumentType;
                await _documentRepository.UpdateAsync(document, ct);
            }
        }
        else
        {
            // Try to detect template based on text
            var detectedType = !string.IsNullOrWhiteSpace(ocrResult?.FullText) 
                ? DetectDocumentTypeFromText(ocrResult!.FullText) 
                : null;
                
            // The plain text is consulted only when the structured OCR text produced no type.
            if (string.IsNullOrEmpty(detectedType) && !string.IsNullOrWhiteSpace(ocrFullText))
            {
                detectedType = DetectDocumentTypeFromText(ocrFullText);
            }

            if (!string.IsNullOrEmpty(detectedType))
            {
                template = allTemplates.FirstOrDefault(t => 
                    t.DocumentType.Equals(detectedType, StringComparison.OrdinalIgnoreCase) ||
                    t.Name.Equals(detectedType, StringComparison.OrdinalIgnoreCase));

                // Special map: If text looks like a CV/Profile, automatically select "Hồ sơ nhân viên"
                if (template == null && detectedType.Equals("Đơn xin việc", StringComparison.OrdinalIgnoreCase))
                {
                    template = allTemplates.FirstOrDefault(t => t.DocumentType.Equals("Hồ sơ nhân viên", StringComparison.OrdinalIgnoreCase) ||
                                                                t.Name.Equals("Hồ sơ nhân viên", StringComparison.OrdinalIgnoreCase));
                }

                // A detected template overrides whatever type the document already had, and the
                // change is saved immediately.
                if (template != null && document.DocumentType != template.DocumentType)
                {
                    document.DocumentType = template.DocumentType;
                    await _documentRepository.UpdateAsync(document, ct);
                }
            }

            // If still not assigned, but has type, assign template
            if (template == null && !string.IsNullOrEmpty(document.DocumentType))
            {
                // Reached only when text detection gave no template. It reuses the stored type
                // with the same matching and the same special fallback.
                template = allTemplates.FirstOrDefault(t => 
                    t.DocumentType.Equals(document.DocumentType, StringComparison.OrdinalIgnoreCase) ||
                    t.Name.Equals(document.DocumentType, StringComparison.OrdinalIgnoreCase));

                if (template == null && document.DocumentType.Equals("Đơn xin việc", StringComparison.OrdinalIgnoreCase))
                {
                    template = allTemplates.FirstOrDefault(t => t.DocumentType.Equals("Hồ sơ nhân viên", StringComparison.OrdinalIgnoreCase) ||
                                                                t.Name.Equals("Hồ sơ nhân viên", StringComparison.OrdinalIgnoreCase));
                }
            }
        }
        
        outcome.Template = template;
        // Without a template, or with one that has no fields, the method returns here. Nothing is
        // saved, and Values is never assigned.
        if (template == null || template.Fields.Count == 0) return outcome;

        var extractedValues = new Dictionary<Guid, string>();

        // ── PHƯƠNG ÁN LAI 5.0 (HYBRID CASCADE PIPELINE) ──
        // Thực hiện trích xuất qua ExtractionEngineRegistry dựa trên loại tài liệu & độ đo độ tin cậy
        if (_extractionRegistry != null && ocrResult != null)
        {
            // The registry runs only when there is OCR layout (blocks) or non-blank OCR text to
            // work from.
            if (ocrResult.Blocks.Count > 0 || !string.IsNullOrWhiteSpace(ocrResult.FullText))
            {
                try
                {
                    // ImagePath falls back to the path recorded on the OCR result. The context
                    // also carries every template so an engine can look beyond the chosen one.
                    var extractCtx = new ExtractionContext
                    {
                        ImagePath = imagePath ?? ocrResult.ImagePath,
                        ImageData = imageData,
                        ImageWidth = imageWidth,
                        ImageHeight = imageHeight,
                        OcrResult = ocrResult,
                        Template = template,
                        AvailableTemplates = allTemplates,
                        Barcodes = barcodes,
                        OriginalFilename = originalFilename,
                        DocumentType = document.DocumentType,
                        DocumentId = document.Id
                    };

                    var extractionResult = await _extractionRegistry.ExtractWithAdaptiveFallbackAsync(extractCtx, ct).ConfigureAwait(false);

                    outcome.EngineId = extractionResult.EngineId;
                    // The display name is looked up by engine id, and the raw id is used when the
                    // registry does not know it.
                    outcome.EngineDisplayName = _extractionRegistry.GetEngineById(extractionResult.EngineId)?.DisplayName ?? extractionResult.EngineId;
                    outcome.EngineTier = extractionResult.EngineTier;
                    outcome.Duration = extractionResult.Duration;
                    outcome.IsFallback = extractionResult.IsFallback;
                    outcome.FallbackReason = extractionResult.FallbackReason;
                    // Engine identity, timing, fallback data and warnings are copied even when the
                    // engine produced no fields.
                    outcome.Warnings.AddRange(extractionResult.Warnings);

                    // Engine values are used only on success with at least one field. A failed run
                    // leaves every field open for the rule and heuristic passes.
                    if (extractionResult.Success && extractionResult.Fields.Count > 0)
                    {
                        // Nếu engine tự suy luận Template (Zero-shot), cập nhật template
                        if (template == null && extractionResult.InferredTemplate != null)
                        {
                            template = extractionResult.InferredTemplate;
                            outcome.Template = template;

                            // Ghi đè loại tài liệu nếu làm mới
                            if (string.IsNullOrEmpty(document.DocumentType))
                            {
                                document.DocumentType = template.DocumentType;
                                await _documentRepository.UpdateAsync(document, ct).ConfigureAwait(false);
                            }
                        }

                        if (template != null)
                        {
                            // Maps engine fields onto this template's field ids. Blank values are
                            // dropped so the later passes can still fill those fields.
                            var extractedFieldsMap = extractionResult.ToMetadataValuesDictionary(template);
                            foreach (var kvp in extractedFieldsMap)
                            {
                                if (!string.IsNullOrWhiteSpace(kvp.Value))
                                {
                                    extractedValues[kvp.Key] = kvp.Value;
                                }
                            }
                        }
                    }
                }
                catch (Exception orchEx)
                {
                    // Any engine exception becomes a warning, and extraction continues with rules
                    // and heuristics.
                    outcome.Warnings.Add($"Lỗi động cơ trích xuất: {orchEx.Message}");
                }
            }
        }

        // Fallback / Legacy extraction loop
        if (template == null || template.Fields.Count == 0)
        {
            if (extractedValues.Count > 0)
            {
                await SaveMetadataValuesAsync(document.Id, extractedValues, ct);
            }
            outcome.Values = extractedValues;
            return outcome;
        }

        // Rules fill only fields that are still empty, which gives the precedence engine > rule >
        // heuristic. A rule targets a field by Name or Label, ignoring case, and a rule naming no
        // field of this template is skipped. When several rules target one field, the first
        // non-blank result wins.
        foreach (var rule in rules)
        {
            var targetField = template.Fields.FirstOrDefault(f =>
                f.Name.Equals(rule.TargetFieldName, StringComparison.OrdinalIgnoreCase) ||
                f.Label.Equals(rule.TargetFieldName, StringComparison.OrdinalIgnoreCase));

            if (targetField == null) continue;

            if (!extractedValues.TryGetValue(targetField.Id, out var existingVal) || string.IsNullOrWhiteSpace(existingVal))
            {
                // The batch code comes from document.Batch, which may have been attached during
                // project lookup above.
                var extracted = ExtractFromRule(rule, barcodes, ocrFullText, originalFilename, document.Batch?.Code);
                if (!string.IsNullOrWhiteSpace(extracted))
                {
                    extractedValues[targetField.Id] = extracted.Trim();
                }
            }
        }

        // ── THÔNG MINH HOÁ TRÍCH XUẤT FALLBACK (REGEX SMART EXTRACTION FOR ALL FIELDS) ──
        foreach (var field in template.Fields)
        {
            // Every template field still empty after the rules goes through the heuristics.
            // document.Code is passed as the last resort for code-like fields.
            if (!extractedValues.TryGetValue(field.Id, out var currentVal) || string.IsNullOrWhiteSpace(currentVal))
            {
                var smartExtracted = ExtractFieldSmart(field, ocrFullText, barcodes, originalFilename, document.Code);
                if (!string.IsNullOrWhiteSpace(smartExtracted))
                {
                    extractedValues[field.Id] = smartExtracted.Trim();
                }
            }
        }

        // Save the extracted values to the database for this document
        if (extractedValues.Count > 0)
        {
            // Only non-blank values ever reach this dictionary, so the save never writes blanks
            // and never removes existing values for other fields.
            await SaveMetadataValuesAsync(document.Id, extractedValues, ct);
        }

        outcome.Values = extractedValues;
        return outcome;
    }

    /// <summary>
    /// Same pipeline as AutoExtractMetadataDetailedAsync, returning only the value dictionary. When
    /// the gate blocks or no template is found, it returns whatever default Values the outcome
    /// holds.
    /// </summary>
    public async Task<Dictionary<Guid, string>> AutoExtractMetadataAsync(
        Document document,
        IReadOnlyList<BarcodeResult> barcodes,
        string ocrFullText,
        string originalFilename,
        OcrResult? ocrResult,
        string? imagePath = null,
        byte[]? imageData = null,
        int imageWidth = 0,
        int imageHeight = 0,
        MetadataTemplate? preferredTemplate = null,
        CancellationToken ct = default)
    {
        var outcome = await AutoExtractMetadataDetailedAsync(
            document, barcodes, ocrFullText, originalFilename, ocrResult, imagePath, imageData, imageWidth, imageHeight, preferredTemplate, ct
        ).ConfigureAwait(false);
        return outcome.Values;
    }

    /// <summary>
    /// Returns a rule's raw value, or null for an unknown source type, no match, or a pattern that
    /// throws. Source types compare case-insensitively after lowering. The regex sources return
    /// capture group 1 when the pattern has a group, otherwise the whole match. For example,
    /// filename "HS-0042.pdf" gives "0042" with pattern HS-(\d+) and "HS-0042" with HS-\d+.
    /// </summary>
    private static string? ExtractFromRule(
        AutoMetadataRule rule,
        IReadOnlyList<BarcodeResult> barcodes,
        string ocrFullText,
        string originalFilename,
        string? batchCode)
    {
        var sourceType = rule.SourceType.ToLowerInvariant();

        switch (sourceType)
        {
            case "barcode":
                try
                {
                    // Takes the first barcode whose value matches the pattern anywhere,
                    // unanchored, and returns the full barcode value, not a captured group.
                    var matchingBarcode = barcodes.FirstOrDefault(b => Regex.IsMatch(b.Value, rule.Pattern));
                    return matchingBarcode?.Value;
                }
                catch { }
                break;

            case "ocrregex":
                try
                {
                    var match = Regex.Match(ocrFullText, rule.Pattern);
                    if (match.Success)
                    {
                        // When the pattern has a group that did not take part in the match, group
                        // 1 is an empty string, and the caller discards it as blank.
                        return match.Groups.Count > 1 ? match.Groups[1].Value : match.Value;
                    }
                }
                catch { }
                break;

            case "filenameregex":
                try
                {
                    var matchFile = Regex.Match(originalFilename, rule.Pattern);
                    if (matchFile.Success)
                    {
                        return matchFile.Groups.Count > 1 ? matchFile.Groups[1].Value : matchFile.Value;
                    }
                }
                catch { }
                break;

            case "batchcode":
                // Ignores Pattern and returns the batch code as is, which may be null.
                return batchCode;
        }

        return null;
    }

    /// <summary>
    /// Trích xuất thông minh các trường bằng cấp, thư viện từ OCR và mã vạch dựa trên tên & nhãn trường (Regex & Semantic).
    /// </summary>
    private static string? ExtractFieldSmart(
        MetadataFieldDefinition field,
        string ocrText,
        IReadOnlyList<BarcodeResult> barcodes,
        string originalFilename,
        string? documentCode)
    {
        // Returns null only when there is neither text nor a barcode. With barcodes but blank
        // text, code fields can still take a barcode value.
        if (string.IsNullOrWhiteSpace(ocrText) && barcodes.Count == 0) return null;

        var fname = (field.Name ?? "").ToLowerInvariant();
        var flabel = (field.Label ?? "").ToLowerInvariant();

        // 1. Mã Hồ sơ / Mã Nhân viên / Ký hiệu tài liệu
        if (fname.Contains("employee_id") || fname.Contains("record_id") || fname.Contains("doc_code") ||
            flabel.Contains("mã hồ sơ") || flabel.Contains("mã nhân viên") || flabel.Contains("mã số"))
        {
            // For code-like fields, the first barcode wins over anything in the text.
            if (barcodes.Count > 0 && !string.IsNullOrWhiteSpace(barcodes[0].Value)) return barcodes[0].Value;
            // Captures a token of letters, digits and - _ . / after a code label, so "Mã hồ sơ:
            // HS-001" gives "HS-001". The document code is used only when no such label appears.
            var m = Regex.Match(ocrText, @"(?:Mã\s*(?:hồ\s*sơ|nhân\s*viên|NV|HS|tài\s*liệu|số)|Code)\s*[:.\-]?\s*([A-Za-z0-9\-_./]+)", RegexOptions.IgnoreCase);
            if (m.Success) return m.Groups[1].Value;
            if (!string.IsNullOrWhiteSpace(documentCode)) return documentCode;
        }

        // 2. Họ tên (cùng dòng hoặc dòng kế tiếp)
        if (fname.Contains("fullname") || fname.Contains("full_name") || fname.Contains("employee_name") ||
            flabel.Contains("họ tên") || flabel.Contains("họ và tên") || flabel.Contains("ho ten") || flabel.Contains("ho va ten"))
        {
            // Lazily captures the name after a name label, stopping at the next known label, two
            // spaces, a tab, a comma, a semicolon or the line end. "Họ tên: AAA BBB   Giới tính:
            // Nam" yields "AAA BBB".
            var m = Regex.Match(ocrText, @"(?:[Hh][ọo]\s*(?:[vV][àa]\s*)?[tT][êe]n|[Ff]ull\s*name)\s*[:.\-]?\s*([^\r\n,;]+?)(?=(?:\s{2,}|\t|\b(?:Giới\s*tính|Gioi\s*tinh|Nam\b|Nữ\b|Nu\b|Ngày\s*sinh|Sinh\s*ngày|Quê\s*quán|Que\s*quan|Nơi\s*sinh|Noi\s*sinh|Địa\s*chỉ|Dia\s*chi|Hộ\s*khẩu|Ho\s*khau|Dân\s*tộc|Quốc\s*tịch)\b|[\r\n,;]|$))", RegexOptions.IgnoreCase);
            if (m.Success)
            {
                string clean = CleanExtractedName(m.Groups[1].Value);
                if (!string.IsNullOrWhiteSpace(clean)) return clean;
            }

            // Check next line for uppercase name fallback
            var mUpper = Regex.Match(ocrText, @"(?:[Hh][ọo]\s*(?:[vV][àa]\s*)?[tT][êe]n|[Ff]ull\s*name)[^\r\n]*\r?\n\s*([A-ZÀ-Ỹ\s]{3,35})\r?\n", RegexOptions.IgnoreCase);
            if (mUpper.Success)
            {
                string clean = CleanExtractedName(mUpper.Groups[1].Value);
                if (!string.IsNullOrWhiteSpace(clean)) return clean;
            }
        }

        // 3. Giới tính checkbox / radiobutton detect với hậu tố hardened (requires lookahead on adjacent field labels)
        if (fname.Contains("gender") || fname.Contains("sex") || flabel.Contains("giới tính") || flabel.Contains("gioi tinh"))
        {
            // Search for Giới tính with an immediate lookahead for the next metadata field label (e.g. Quê quán, Ngày sinh, Quốc tịch, Sex, Giới tính)
            // This bounds the target string safely without capturing the next field's label mixed into value.
            var m = Regex.Match(ocrText, @"(?:Giới\s*tính|Gioi\s*tinh|Sex)\s*[:.\-]?\s*([^\r\n]+?)(?=(?:\s{2,}|\t|\b(?:Quốc\s*tịch|Quoc\s*tich|Quê\s*quán|Que\s*quan|Ngày\s*sinh|Sinh\s*ngày|Dân\s*tộc|Dan\s*toc|Nơi\s*sinh|Noi\s*sinh|Địa\s*chỉ|Dia\s*chi)\b|[\r\n]|$))", RegexOptions.IgnoreCase);
            if (m.Success)
            {
                // The captured span is everything between the gender label and the next known
                // label or line end. The checks below are tried in priority order on it.
                string content = m.Groups[1].Value.Trim();
                
                // Priority 1: Look for explicitly checked box followed by Nam / Nữ
                if (Regex.IsMatch(content, @"(?:\[x\]|\[v\]|[■✓✔]|x|v)\s*Nam\b", RegexOptions.IgnoreCase)) return "Nam";
                if (Regex.IsMatch(content, @"(?:\[x\]|\[v\]|[■✓✔]|x|v)\s*(?:Nữ|Nu)\b", RegexOptions.IgnoreCase)) return "Nữ";

                // Priority 2: Check word presence robustly
                bool hasNam = Regex.IsMatch(content, @"\bNam\b", RegexOptions.IgnoreCase);
                bool hasNu = Regex.IsMatch(content, @"\b(?:Nữ|Nu)\b", RegexOptions.IgnoreCase);

                // Exactly one of the two words present decides. The later checks run only when
                // both words or neither word appear.
                if (hasNam && !hasNu) return "Nam";
                if (hasNu && !hasNam) return "Nữ";

                // Priority 3: Bracket syntax cleaning (e.g. "[x Nam] [ Nữ]" or "Nam ]")
                if (Regex.IsMatch(content, @"\bNam\b.*(?:\bNữ\b|\bNu\b)\s*\]", RegexOptions.IgnoreCase)) return "Nam";
                if (Regex.IsMatch(content, @"\bNam\s*\]", RegexOptions.IgnoreCase)) return "Nữ";
                if (Regex.IsMatch(content, @"\b(?:Nữ|Nu)\s*\]", RegexOptions.IgnoreCase)) return "Nữ";

                // Priority 4: Lead check
                if (Regex.IsMatch(content, @"^\s*Nam\b", RegexOptions.IgnoreCase)) return "Nam";
                if (Regex.IsMatch(content, @"^\s*(?:Nữ|Nu)\b", RegexOptions.IgnoreCase)) return "Nữ";
            }
        }

        // 4. Định danh CCCD / CMND (9 đến 12 chữ số)
        if (fname.Contains("identity") || fname.Contains("cccd") || fname.Contains("cmnd") || fname.Contains("id_card") ||
            flabel.Contains("cccd") || flabel.Contains("cmnd") || flabel.Contains("định danh"))
        {
            // Explicit label search
            var m = Regex.Match(ocrText, @"(?:Số\s*\/|Số\s*CCCD|Số\s*CMND|Số\s*định\s*danh|No\.?)\s*[:.\-]?\s*(\d{9,12})", RegexOptions.IgnoreCase);
            if (m.Success) return m.Groups[1].Value;

            // Universal 12-digit match (Vietnam CCCD)
            var m12 = Regex.Match(ocrText, @"\b(\d{12})\b");
            if (m12.Success) return m12.Groups[1].Value;

            // Universal 9-digit match (Old CMND or foreign ID)
            var m9 = Regex.Match(ocrText, @"\b(\d{9})\b");
            if (m9.Success) return m9.Groups[1].Value;
        }

        // 5. Ngày sinh normalization
        if (fname.Contains("dob") || fname.Contains("birth") || flabel.Contains("ngày sinh") || flabel.Contains("sinh ngày"))
        {
            // A labelled day-month-year date with /, - or . separators is preferred. "Sinh ngày:
            // 5-3-1990" becomes "05/03/1990".
            var m = Regex.Match(ocrText, @"(?:Ngày\s*(?:,\s*tháng\s*,\s*năm\s*)?sinh|Sinh\s*ngày|Date\s*of\s*birth|DOB)\s*[:.\-]?\s*(\d{1,2}[\/\-.]\d{1,2}[\/\-.]\d{4})", RegexOptions.IgnoreCase);
            if (m.Success) return NormalizeDate(m.Groups[1].Value);

            // The fallback takes the first date anywhere in the text whose year lies between 1900
            // and 2029.
            var mDate = Regex.Match(ocrText, @"\b(\d{1,2}[\/\-.]\d{1,2}[\/\-.](?:19\d{2}|20[0-2]\d))\b");
            if (mDate.Success) return NormalizeDate(mDate.Groups[1].Value);
        }

        // 6. Nơi sinh extraction (mixed label layout)
        if (fname.Contains("pob") || fname.Contains("birth_place") || fname.Contains("place_of_birth") ||
            flabel.Contains("nơi sinh") || flabel.Contains("noi sinh"))
        {
            // Lazily captures up to the next known label, two spaces, a tab or the line end, then
            // trims punctuation from both ends.
            var m = Regex.Match(ocrText, @"(?:Nơi\s*sinh|Noi\s*sinh|Place\s*of\s*birth)\s*[:.\-]?\s*([^\r\n]+?)(?=(?:\s{2,}|\t|\b(?:Quê\s*quán|Que\s*quan|Địa\s*chỉ|Dia\s*chi|Hộ\s*khẩu|Ho\s*khau|Nơi\s*thường\s*trú|Dân\s*tộc|Quốc\s*tịch|Ngày\s*sinh|Giới\s*tính)\b|[\r\n]|$))", RegexOptions.IgnoreCase);
            if (m.Success)
            {
                string clean = CleanExtractedAddress(m.Groups[1].Value);
                if (!string.IsNullOrWhiteSpace(clean)) return clean;
            }
        }

        // 7. Quê quán extraction (mixed label layout)
        if (fname.Contains("hometown") || fname.Contains("native_place") ||
            flabel.Contains("quê quán") || flabel.Contains("que quan") || flabel.Contains("nguyên quán") || flabel.Contains("nguyen quan"))
        {
            // Same bounding as the birthplace section, with the residence labels as stop words, so
            // an address on the same line is not pulled in.
            var m = Regex.Match(ocrText, @"(?:Quê\s*quán|Que\s*quan|Nguyên\s*quán|Nguyen\s*quan|Native\s*place|Hometown)\s*[:.\-]?\s*([^\r\n]+?)(?=(?:\s{2,}|\t|\b(?:Nơi\s*thường\s*trú|Noi\s*thuong\s*tru|Hộ\s*khẩu|Ho\s*khau|Địa\s*chỉ|Dia\s*chi|Nơi\s*ở|Noi\s*o|Dân\s*tộc|Quốc\s*tịch|Nơi\s*sinh)\b|[\r\n]|$))", RegexOptions.IgnoreCase);
            if (m.Success)
            {
                string clean = CleanExtractedAddress(m.Groups[1].Value);
                if (!string.IsNullOrWhiteSpace(clean)) return clean;
            }
        }

        // 8. Địa chỉ / Hộ khẩu thường trú (avoiding co-resident addresses)
        if (fname.Contains("address") || fname.Contains("residence") || 
            flabel.Contains("địa chỉ") || flabel.Contains("dia chi") || 
            flabel.Contains("thường trú") || flabel.Contains("thuong tru") ||
            flabel.Contains("hộ khẩu") || flabel.Contains("ho khau"))
        {
            // At a given position, the alternatives with the optional "thường trú" suffix are
            // tried before bare "Địa chỉ", so the suffix is consumed as part of the label. Capture
            // stops at current-residence, phone, email, hometown or birthplace labels.
            var m = Regex.Match(ocrText, @"(?:Nơi\s*(?:đăng\s*ký\s*)?thường\s*trú|Noi\s*(?:dang\s*ky\s*)?thuong\s*tru|Hộ\s*khẩu\s*(?:thường\s*trú)?|Ho\s*khau\s*(?:thuong\s*tru)?|Địa\s*chỉ\s*(?:thường\s*trú)?|Dia\s*chi\s*(?:thuong\s*tru)?|Địa\s*chỉ|Dia\s*chi|Permanent\s*address|Address)\s*[:.\-]?\s*([^\r\n]+?)(?=(?:\s{2,}|\t|\b(?:Nơi\s*ở\s*hiện\s*tại|Noi\s*o\s*hien\s*tai|Chỗ\s*ở\s*hiện\s*nay|Cho\s*o\s*hien\s*nay|Số\s*điện\s*thoại|Điện\s*thoại|Dien\s*thoai|Phone|Email|Quê\s*quán|Nơi\s*sinh)\b|[\r\n]|$))", RegexOptions.IgnoreCase);
            if (m.Success)
            {
                string clean = CleanExtractedAddress(m.Groups[1].Value);
                if (!string.IsNullOrWhiteSpace(clean)) return clean;
            }
        }

        // 9. Số điện thoại
        if (fname.Contains("phone") || fname.Contains("tel") || fname.Contains("mobile") ||
            flabel.Contains("điện thoại") || flabel.Contains("dien thoai") || flabel.Contains("sđt") || flabel.Contains("sdt"))
        {
            // Explicit label match
            var m = Regex.Match(ocrText, @"(?:Số\s*điện\s*thoại|Điện\s*thoại|Đt|Sđt|Dien\s*thoai|Telephone|Phone|Mobile|Tel)\s*[:.\-]?\s*((?:\+84|0)[0-9.\-\s]{8,15})", RegexOptions.IgnoreCase);
            if (m.Success)
            {
                // Separators are stripped, and the result is accepted only as +84 or 0 followed by
                // 9 or 10 digits. "ĐT: 0912.345.678" gives "0912345678". A run that fails the
                // check falls through to the unlabelled search.
                string phone = Regex.Replace(m.Groups[1].Value, @"[.\-\s]", "");
                if (Regex.IsMatch(phone, @"^(?:\+84|0)\d{9,10}$")) return phone;
            }

            // Universal match
            var mPhone = Regex.Match(ocrText, @"\b((?:\+84|0)\d{9,10})\b");
            if (mPhone.Success) return mPhone.Groups[1].Value;
        }

        // 10. Email
        if (fname.Contains("email") || fname.Contains("mail") ||
            flabel.Contains("email") || flabel.Contains("thư điện tử") || flabel.Contains("thu dien tu"))
        {
            // A labelled address comes first. Otherwise the first email-shaped token anywhere in
            // the text is taken.
            var m = Regex.Match(ocrText, @"(?:Email|Thư\s*điện\s*tử|Thu\s*dien\s*tu|E-mail)\s*[:.\-]?\s*([a-zA-Z0-9._%+\-]+@[a-zA-Z0-9.\-]+\.[a-zA-Z]{2,})", RegexOptions.IgnoreCase);
            if (m.Success) return m.Groups[1].Value;

            var mEmail = Regex.Match(ocrText, @"\b([a-zA-Z0-9._%+\-]+@[a-zA-Z0-9.\-]+\.[a-zA-Z]{2,})\b");
            if (mEmail.Success) return mEmail.Groups[1].Value;
        }

        // 11. Hợp đồng: Số hợp đồng
        if (fname.Contains("contract_number") || flabel.Contains("số hợp đồng") || flabel.Contains("số hđ"))
        {
            // The bare "Số" alternative means the first "Số" followed by a token counts. "Số:
            // 15/HDKT" yields "15/HDKT".
            var m = Regex.Match(ocrText, @"(?:Số\s*(?:hợp\s*đồng|HĐ)|Hợp\s*đồng\s*số|Số)\s*[:.\-]?\s*([A-Za-z0-9\/\-_.]+)", RegexOptions.IgnoreCase);
            if (m.Success) return m.Groups[1].Value;
        }

        // 12. Ngày ký / Ngày lập
        if (fname.Contains("sign_date") || flabel.Contains("ngày ký") || flabel.Contains("ngày lập") || flabel.Contains("ngày ban hành"))
        {
            // Case-sensitive on "tháng" and "năm". "ngày 3 tháng 7 năm 2021" yields "03/07/2021".
            // int.Parse cannot fail here because the groups contain only digits.
            var m = Regex.Match(ocrText, @"(?:ngày|Ngày)\s+(\d{1,2})\s+tháng\s+(\d{1,2})\s+năm\s+(\d{4})");
            if (m.Success)
            {
                int day = int.Parse(m.Groups[1].Value);
                int month = int.Parse(m.Groups[2].Value);
                int year = int.Parse(m.Groups[3].Value);
                return $"{day:D2}/{month:D2}/{year:D4}";
            }

            // Falls back to a numeric date after a signing or issue label, normalized by
            // NormalizeDate.
            var mDate = Regex.Match(ocrText, @"(?:Ngày\s*ký|Ngày\s*lập)\s*[:.\-]?\s*(\d{1,2}[\/\-.]\d{1,2}[\/\-.]\d{4})", RegexOptions.IgnoreCase);
            if (mDate.Success) return NormalizeDate(mDate.Groups[1].Value);
        }

        // 13. Bên A / Bên B
        if (fname.Contains("party_a") || flabel.Contains("bên a"))
        {
            // Takes the rest of the line after the label. IgnoreCase makes the upper- and
            // title-case alternatives equivalent.
            var m = Regex.Match(ocrText, @"(?:BÊN\s*A|Bên\s*A|Đại\s*diện\s*Bên\s*A)\s*[:.\-]?\s*([^\r\n]+)", RegexOptions.IgnoreCase);
            if (m.Success) return m.Groups[1].Value.Trim();
        }

        if (fname.Contains("party_b") || flabel.Contains("bên b"))
        {
            var m = Regex.Match(ocrText, @"(?:BÊN\s*B|Bên\s*B|Đại\s*diện\s*Bên\s*B)\s*[:.\-]?\s*([^\r\n]+)", RegexOptions.IgnoreCase);
            if (m.Success) return m.Groups[1].Value.Trim();
        }

        // 14. Giá trị / Tổng tiền
        if (fname.Contains("value") || flabel.Contains("giá trị") || flabel.Contains("tổng tiền") || flabel.Contains("thành tiền"))
        {
            // Keeps the digits with their dots and commas exactly as written; no number parsing
            // happens here.
            var m = Regex.Match(ocrText, @"(?:Giá\s*trị\s*(?:hợp\s*đồng)?|Tổng\s*giá\s*trị|Tổng\s*tiền|Thành\s*tiền)\s*[:.\-]?\s*([0-9.,]+)", RegexOptions.IgnoreCase);
            if (m.Success) return m.Groups[1].Value.Trim();
        }

        // 15. Universal Label-Based Extraction
        if (!string.IsNullOrWhiteSpace(field.Label))
        {
            // Escaping makes the label match literally. A separator (: . -) is required after it,
            // and the value runs to a comma, semicolon or line end. "Phòng ban: Kỹ thuật" yields
            // "Kỹ thuật" for the field labelled "Phòng ban".
            string escLabel = Regex.Escape(field.Label);
            var m = Regex.Match(ocrText, @"(?:" + escLabel + @")\s*[:.\-]\s*([^\r\n,;]+)", RegexOptions.IgnoreCase);
            if (m.Success)
            {
                string val = m.Groups[1].Value.Trim();
                if (!string.IsNullOrWhiteSpace(val)) return val;
            }
        }

        return null;
    }

    /// <summary>
    /// Turns runs of digits and / \ * # _ = : ; into spaces, then collapses whitespace. "AAA BBB
    /// 1990" becomes "AAA BBB". Blank input returns an empty string, not null.
    /// </summary>
    private static string CleanExtractedName(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
        string clean = Regex.Replace(raw, @"[0-9/\\*#_=:;]+", " ");
        clean = Regex.Replace(clean, @"\s+", " ");
        return clean.Trim();
    }

    /// <summary>
    /// Strips : . - , and whitespace only at the ends, then collapses inner whitespace. ": Ha Noi,
    /// " becomes "Ha Noi".
    /// </summary>
    private static string CleanExtractedAddress(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
        string clean = Regex.Replace(raw, @"^[:.\-,\s]+", "");
        clean = Regex.Replace(clean, @"[:.\-,\s]+$", "");
        clean = Regex.Replace(clean, @"\s+", " ");
        return clean.Trim();
    }

    /// <summary>
    /// Three integer parts become day/month/year padded to dd/MM/yyyy, so "5.3.1990" becomes
    /// "05/03/1990". No calendar check is made, so "31/02/2020" is kept. Anything else is returned
    /// trimmed.
    /// </summary>
    private static string NormalizeDate(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
        var parts = Regex.Split(raw, @"[\/\-.]");
        if (parts.Length == 3 && int.TryParse(parts[0], out int d) && int.TryParse(parts[1], out int m) && int.TryParse(parts[2], out int y))
        {
            return $"{d:D2}/{m:D2}/{y:D4}";
        }
        return raw.Trim();
    }

    /// <summary>
    /// Uppercases once, then tests keyword groups in a fixed order. The first group that hits
    /// decides, so text containing both "ĐƠN XIN VIỆC" and "HỢP ĐỒNG" is classed as "Đơn xin việc".
    /// Checks are plain substring tests. The returned names must equal a template's DocumentType or
    /// Name for template selection to use them.
    /// </summary>
    public static string? DetectDocumentTypeFromText(string ocrText)
    {
        if (string.IsNullOrWhiteSpace(ocrText)) return null;

        var upper = ocrText.ToUpperInvariant();
        
        if (upper.Contains("ĐƠN XIN VIỆC") || upper.Contains("DON XIN VIEC") || upper.Contains("ĐƠN ỨNG TUYỂN"))
            return "Đơn xin việc";
            
        if (upper.Contains("SƠ YẾU LÝ LỊCH") || upper.Contains("HỒ SƠ NHÂN VIÊN") || upper.Contains("THÔNG TIN NHÂN SỰ") ||
            upper.Contains("LÝ LỊCH CÁ NHÂN") || upper.Contains("LÝ LỊCH") || upper.Contains("LY LICH") ||
            upper.Contains("CURRICULUM VITAE") || upper.Contains("RESUME"))
            return "Hồ sơ nhân viên";

        if (upper.Contains("HỢP ĐỒNG") || (upper.Contains("BÊN A") && upper.Contains("BÊN B")) || 
            upper.Contains("CONTRACT") || upper.Contains("ĐIỀU KHOẢN"))
            return "Hợp đồng";
            
        if (upper.Contains("BẰNG TỐT NGHIỆP") || upper.Contains("CHỨNG CHỈ") || 
            upper.Contains("DIPLOMA") || upper.Contains("CERTIFICATE"))
            return "Bằng cấp";
            
        if (upper.Contains("CĂN CƯỚC CÔNG DÂN") || upper.Contains("CHỨNG MINH NHÂN DÂN") || 
            upper.Contains("IDENTITY CARD") || upper.Contains("CỤC CẢNH SÁT"))
            return "CCCD";

        return null;
    }

    /// <summary>
    /// Chuỗi khớp tìm kiếm Tọa độ BoundingBox 4 tham số (x, y, w, h) của giá trị trong văn bản OCR.
    /// Mạnh mẽ xử lý cả chuỗi ngắn (VD: "Nam") cũng như chuỗi dài có dấu câu dính (VD: họ tên kết thúc bằng dấu phẩy)
    /// </summary>
    public static (int X, int Y, int Width, int Height)? FindBoundingBox(OcrResult? ocrResult, string value)
    {
        // Returns null for a null OCR result or a blank value. Boxes are in the OCR result's own
        // word coordinates.
        if (ocrResult == null || string.IsNullOrWhiteSpace(value)) return null;

        var cleanVal = value.Trim();
        var valWords = cleanVal.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (valWords.Length == 0) return null;

        // 1. Thử tìm chuỗi liền mạch trong từng dòng
        foreach (var block in ocrResult.Blocks)
        {
            foreach (var line in block.Lines)
            {
                if (line.Words.Count == 0) continue;

                // First pass: only lines whose full text contains the value, ignoring case, are
                // searched word by word.
                if (line.Text.Contains(cleanVal, StringComparison.OrdinalIgnoreCase))
                {
                    // Tìm chuỗi chữ trùng khớp trong danh sách từ words của dòng
                    for (int i = 0; i <= line.Words.Count - valWords.Length; i++)
                    {
                        bool sequenceMatches = true;
                        for (int j = 0; j < valWords.Length; j++)
                        {
                            string blockWord = line.Words[i + j].Text;
                            string searchWord = valWords[j];

                            // So khớp có chứa (VD: "Nam" có trong "Nam", hoặc "Hòa," có trong hoặc bằng "Hòa")
                            string blockBase = blockWord.Trim(',', '.', ':', ';', ']', '[', '(', ')', '-');
                            string searchBase = searchWord.Trim(',', '.', ':', ';', ']', '[', '(', ')', '-');

                            // Words pair up when they are equal after trimming edge punctuation,
                            // or when the OCR word contains the trimmed search word. So "BBB," on
                            // the page matches "BBB" in the value.
                            if (!blockBase.Equals(searchBase, StringComparison.OrdinalIgnoreCase) &&
                                !blockWord.Contains(searchBase, StringComparison.OrdinalIgnoreCase))
                            {
                                sequenceMatches = false;
                                break;
                            }
                        }

                        if (sequenceMatches)
                        {
                            // Tính toán BoundingBox bao bọc chuỗi khớp
                            int minX = int.MaxValue;
                            int minY = int.MaxValue;
                            int maxX = int.MinValue;
                            int maxY = int.MinValue;

                            for (int j = 0; j < valWords.Length; j++)
                            {
                                var w = line.Words[i + j];
                                minX = Math.Min(minX, w.X);
                                minY = Math.Min(minY, w.Y);
                                maxX = Math.Max(maxX, w.X + w.Width);
                                maxY = Math.Max(maxY, w.Y + w.Height);
                            }

                            // The box is the union of the matched words. Width and height are at
                            // least 1, so zero-size OCR words still give a drawable box.
                            return (minX, minY, Math.Max(1, maxX - minX), Math.Max(1, maxY - minY));
                        }
                    }

                    // Nếu các từ đã bị gộp/tách khác với giá trị, trả về BoundingBox của dòng làm fallback overlay
                    return (line.X, line.Y, line.Width, line.Height);
                }
            }
        }

        // 2. Thử tìm một từ riêng lẻ (Word) khớp hoặc chứa giá trị
        if (valWords.Length == 1)
        {
            foreach (var block in ocrResult.Blocks)
            {
                foreach (var line in block.Lines)
                {
                    var word = line.Words.FirstOrDefault(w => w.Text.Equals(cleanVal, StringComparison.OrdinalIgnoreCase) || 
                                                              w.Text.Contains(cleanVal, StringComparison.OrdinalIgnoreCase));
                    if (word != null) return (word.X, word.Y, word.Width, word.Height);
                }
            }
        }

        return null;
    }

    // ========================================================================================
    // SYSTEM CONFIGURATION TEMPLATE & RULE MANAGEMENT USE CASES
    // ========================================================================================

    public async Task<IReadOnlyList<MetadataTemplate>> GetAllTemplatesWithFieldsAsync(CancellationToken ct = default)
    {
        // The same call AutoExtractMetadataDetailedAsync uses for template matching, so it returns
        // templates with their Fields loaded.
        return await _templateRepository.GetAllTemplatesWithFieldsAsync(ct);
    }

    public async Task<MetadataTemplate> AddTemplateAsync(MetadataTemplate template, CancellationToken ct = default)
    {
        // The only CRUD wrapper here that checks its argument. It rejects null before calling the
        // repository; the other wrappers pass arguments through unchecked.
        ArgumentNullException.ThrowIfNull(template);
        return await _templateRepository.AddAsync(template, ct);
    }

    public async Task UpdateTemplateAsync(MetadataTemplate template, CancellationToken ct = default)
    {
        await _templateRepository.UpdateAsync(template, ct);
    }

    public async Task DeleteTemplateAsync(Guid id, CancellationToken ct = default)
    {
        await _templateRepository.DeleteAsync(id, ct);
    }

    public async Task<IReadOnlyList<MetadataFieldDefinition>> GetFieldsByTemplateIdAsync(Guid templateId, CancellationToken ct = default)
    {
        return await _fieldRepository.GetByTemplateIdAsync(templateId, ct);
    }

    public async Task<MetadataFieldDefinition> AddFieldDefinitionAsync(MetadataFieldDefinition fieldDef, CancellationToken ct = default)
    {
        return await _fieldRepository.AddAsync(fieldDef, ct);
    }

    public async Task UpdateFieldDefinitionAsync(MetadataFieldDefinition fieldDef, CancellationToken ct = default)
    {
        await _fieldRepository.UpdateAsync(fieldDef, ct);
    }

    public async Task DeleteFieldDefinitionAsync(Guid id, CancellationToken ct = default)
    {
        await _fieldRepository.DeleteAsync(id, ct);
    }

    public async Task<IReadOnlyList<AutoMetadataRule>> GetAllRulesAsync(CancellationToken ct = default)
    {
        // Returns rules of every project, whereas extraction loads only the rules of the
        // document's project.
        return await _ruleRepository.GetAllAsync(ct);
    }

    public async Task<AutoMetadataRule> AddRuleAsync(AutoMetadataRule rule, CancellationToken ct = default)
    {
        return await _ruleRepository.AddAsync(rule, ct);
    }

    public async Task UpdateRuleAsync(AutoMetadataRule rule, CancellationToken ct = default)
    {
        await _ruleRepository.UpdateAsync(rule, ct);
    }

    public async Task DeleteRuleAsync(Guid id, CancellationToken ct = default)
    {
        await _ruleRepository.DeleteAsync(id, ct);
    }

    // ========================================================================================
    // CLASSIFICATION HIERARCHICAL TREE MANAGEMENT
    // ========================================================================================

    public async Task<string?> GetClassificationTreeJsonAsync(CancellationToken ct = default)
    {
        // Reads the tree from the app setting "DocumentClassificationTree".
        var json = await _appSettingsService.GetValueAsync("DocumentClassificationTree", ct);
        if (string.IsNullOrWhiteSpace(json))
        {
            // When the setting is missing or blank, a default tree is built with one root and six
            // empty child categories.
            json = "{\"Name\":\"Hồ sơ\",\"Children\":[" +
                   "{\"Name\":\"Đơn xin việc\",\"Children\":[]}," +
                   "{\"Name\":\"CCCD\",\"Children\":[]}," +
                   "{\"Name\":\"Sơ yếu lý lịch\",\"Children\":[]}," +
                   "{\"Name\":\"Bằng cấp\",\"Children\":[]}," +
                   "{\"Name\":\"Hợp đồng\",\"Children\":[]}," +
                   "{\"Name\":\"Khác\",\"Children\":[]}" +
                   "]}";
            // The default is written back, so later reads return the stored copy rather than
            // rebuilding it.
            await _appSettingsService.SetValueAsync("DocumentClassificationTree", json, "Classification", "Document type classification tree JSON", ct);
        }
        return json;
    }

    public async Task SetClassificationTreeJsonAsync(string json, CancellationToken ct = default)
    {
        // Stores the JSON as given, without parsing it. Storing a blank value makes the next read
        // restore the default tree.
        await _appSettingsService.SetValueAsync("DocumentClassificationTree", json, "Classification", "Document type classification tree JSON", ct);
    }

    // ========================================================================================
    // SEED DEFAULT TEMPLATES
    // ========================================================================================

    public async Task SeedDefaultTemplatesAsync(CancellationToken ct = default)
    {
        // --- Hồ sơ nhân viên (Employee Record) ---
        var employeeTemplate = new MetadataTemplate
        {
            Name = "Hồ sơ nhân viên",
            Description = "Mẫu thông tin hồ sơ nhân sự, thông tin cá nhân",
            DocumentType = "Hồ sơ nhân viên"
        };
        // Seeds four templates with their fields. The method makes no existence check, so calling
        // it again adds another set. Each template is added before its field list is built, and
        // the fields copy the template's Id as it stands after that call.
        await AddTemplateAsync(employeeTemplate, ct);

        // These Names and Labels line up with ExtractFieldSmart keywords: employee_id goes to the
        // code section, dob to the birth-date section, identity_card to the identity section.
        // department, position and start_date match no keyword section and rely on rules or the
        // generic label match.
        var empFields = new List<MetadataFieldDefinition>
        {
            new() { TemplateId = employeeTemplate.Id, Name = "employee_id", Label = "Mã hồ sơ", DataType = MetadataFieldType.Text, IsRequired = true, IsUnique = true, SortOrder = 1, Placeholder = "Nhập mã nhân viên..." },
            new() { TemplateId = employeeTemplate.Id, Name = "fullname", Label = "Họ tên", DataType = MetadataFieldType.Text, IsRequired = true, SortOrder = 2, Placeholder = "Nhập họ và tên..." },
            new() { TemplateId = employeeTemplate.Id, Name = "gender", Label = "Giới tính", DataType = MetadataFieldType.Text, SortOrder = 3, Placeholder = "Nam/Nữ..." },
            new() { TemplateId = employeeTemplate.Id, Name = "dob", Label = "Ngày sinh", DataType = MetadataFieldType.Date, SortOrder = 4, Placeholder = "Chọn ngày sinh..." },
            new() { TemplateId = employeeTemplate.Id, Name = "pob", Label = "Nơi sinh", DataType = MetadataFieldType.Text, SortOrder = 5, Placeholder = "Nơi sinh..." },
            new() { TemplateId = employeeTemplate.Id, Name = "address", Label = "Địa chỉ", DataType = MetadataFieldType.Text, SortOrder = 6, Placeholder = "Địa chỉ thường trú..." },
            new() { TemplateId = employeeTemplate.Id, Name = "identity_card", Label = "Số CCCD", DataType = MetadataFieldType.Text, RegexValidation = @"^\d{12}$", IsUnique = true, SortOrder = 7, Placeholder = "CCCD 12 chữ số..." },
            new() { TemplateId = employeeTemplate.Id, Name = "phone", Label = "Số điện thoại", DataType = MetadataFieldType.Text, SortOrder = 8, Placeholder = "Số điện thoại liên hệ..." },
            new() { TemplateId = employeeTemplate.Id, Name = "email", Label = "Email", DataType = MetadataFieldType.Text, SortOrder = 9, Placeholder = "Email liên hệ..." },
            new() { TemplateId = employeeTemplate.Id, Name = "department", Label = "Phòng ban", DataType = MetadataFieldType.Select, SelectOptions = "Ban giám đốc,Hành chính nhân sự,Phòng kinh doanh,Phòng kỹ thuật", SortOrder = 10, DefaultValue = "Phòng kỹ thuật" },
            new() { TemplateId = employeeTemplate.Id, Name = "position", Label = "Chức vụ", DataType = MetadataFieldType.Select, SelectOptions = "Giám đốc,Trưởng phòng,Nhân viên,Cộng tác viên", SortOrder = 11, DefaultValue = "Nhân viên" },
            new() { TemplateId = employeeTemplate.Id, Name = "start_date", Label = "Ngày vào làm", DataType = MetadataFieldType.Date, SortOrder = 12 }
        };

        // Fields are added one at a time, each awaited before the next.
        foreach (var f in empFields) await AddFieldDefinitionAsync(f, ct);

        // --- Hợp đồng (Contract) ---
        var contractTemplate = new MetadataTemplate
        {
            Name = "Hợp đồng",
            Description = "Mẫu hợp đồng kinh tế, dịch vụ, thương mại",
            DocumentType = "Hợp đồng"
        };
        await AddTemplateAsync(contractTemplate, ct);

        // The Currency type sends "value" through the numeric checks in ValidateMetadataAsync.
        // expiry_date matches no keyword section and depends on rules or the generic label match.
        var contractFields = new List<MetadataFieldDefinition>
        {
            new() { TemplateId = contractTemplate.Id, Name = "contract_number", Label = "Số hợp đồng", DataType = MetadataFieldType.Text, IsRequired = true, IsUnique = true, SortOrder = 1, Placeholder = "Nhập số hợp đồng..." },
            new() { TemplateId = contractTemplate.Id, Name = "sign_date", Label = "Ngày ký", DataType = MetadataFieldType.Date, SortOrder = 2 },
            new() { TemplateId = contractTemplate.Id, Name = "party_a", Label = "Bên A", DataType = MetadataFieldType.Text, IsRequired = true, SortOrder = 3, Placeholder = "Thông tin Bên A..." },
            new() { TemplateId = contractTemplate.Id, Name = "party_b", Label = "Bên B", DataType = MetadataFieldType.Text, IsRequired = true, SortOrder = 4, Placeholder = "Thông tin Bên B..." },
            new() { TemplateId = contractTemplate.Id, Name = "value", Label = "Giá trị hợp đồng", DataType = MetadataFieldType.Currency, SortOrder = 5, Placeholder = "VNĐ..." },
            new() { TemplateId = contractTemplate.Id, Name = "expiry_date", Label = "Ngày hết hạn", DataType = MetadataFieldType.Date, SortOrder = 6 }
        };

        foreach (var f in contractFields) await AddFieldDefinitionAsync(f, ct);

        // --- Căn cước công dân (CCCD) ---
        var cccdTemplate = new MetadataTemplate
        {
            Name = "Căn cước công dân",
            Description = "Mẫu thẻ Căn cước công dân / CMND",
            DocumentType = "CCCD"
        };
        await AddTemplateAsync(cccdTemplate, ct);

        // DocumentType "CCCD" equals what DetectDocumentTypeFromText returns for identity cards.
        // The "address" name sends the field labelled "Nơi thường trú" to the address section.
        var cccdFields = new List<MetadataFieldDefinition>
        {
            new() { TemplateId = cccdTemplate.Id, Name = "identity_card", Label = "Số CCCD", DataType = MetadataFieldType.Text, IsRequired = true, IsUnique = true, SortOrder = 1, Placeholder = "CCCD 12 chữ số..." },
            new() { TemplateId = cccdTemplate.Id, Name = "fullname", Label = "Họ tên", DataType = MetadataFieldType.Text, IsRequired = true, SortOrder = 2, Placeholder = "Nhập họ và tên..." },
            new() { TemplateId = cccdTemplate.Id, Name = "dob", Label = "Ngày sinh", DataType = MetadataFieldType.Date, SortOrder = 3 },
            new() { TemplateId = cccdTemplate.Id, Name = "gender", Label = "Giới tính", DataType = MetadataFieldType.Text, SortOrder = 4 },
            new() { TemplateId = cccdTemplate.Id, Name = "hometown", Label = "Quê quán", DataType = MetadataFieldType.Text, SortOrder = 5 },
            new() { TemplateId = cccdTemplate.Id, Name = "address", Label = "Nơi thường trú", DataType = MetadataFieldType.Text, SortOrder = 6 }
        };

        foreach (var f in cccdFields) await AddFieldDefinitionAsync(f, ct);

        // --- Bằng cấp / Chứng chỉ (Diploma / Certificate) ---
        var diplomaTemplate = new MetadataTemplate
        {
            Name = "Bằng cấp / Chứng chỉ",
            Description = "Mẫu văn bằng, chứng chỉ tốt nghiệp",
            DocumentType = "Bằng cấp"
        };
        await AddTemplateAsync(diplomaTemplate, ct);

        // The template is found through its DocumentType "Bằng cấp", which is the detector's
        // output, since its Name differs. fullname and sign_date reach their sections by Name even
        // though their labels differ.
        var diplomaFields = new List<MetadataFieldDefinition>
        {
            new() { TemplateId = diplomaTemplate.Id, Name = "doc_code", Label = "Số hiệu văn bằng", DataType = MetadataFieldType.Text, SortOrder = 1 },
            new() { TemplateId = diplomaTemplate.Id, Name = "fullname", Label = "Người được cấp", DataType = MetadataFieldType.Text, IsRequired = true, SortOrder = 2 },
            new() { TemplateId = diplomaTemplate.Id, Name = "dob", Label = "Ngày sinh", DataType = MetadataFieldType.Date, SortOrder = 3 },
            new() { TemplateId = diplomaTemplate.Id, Name = "sign_date", Label = "Ngày cấp", DataType = MetadataFieldType.Date, SortOrder = 4 }
        };

        foreach (var f in diplomaFields) await AddFieldDefinitionAsync(f, ct);
    }
}
