/*
 * Assigns a document type to a stored document by trying three strategies in a fixed order and
 * saving the first result that any of them produces. ClassifyAsync opens its own DI scope and
 * context. It gathers OCR text, identifiers and any tentative-document suggestion into a
 * ClassificationEvidence. It then asks the separator, keyword/regex and template layers in turn,
 * stopping at the first non-null result; the last two layers run only when a project id is given.
 * The chosen result is written to ClassificationResults, reusing an existing row for the document,
 * and copied onto the document's type and tags before a single save.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Interfaces;
using RenreLin.Persistence;

namespace RenreLin.Application.Services;

/// <summary>
/// Engine phân loại tài liệu 3 lớp (separator → rule/keyword → template).
/// Nhận evidence từ OCR pages, separator metadata, và đề xuất loại tài liệu.
/// </summary>
public class ClassificationEngine
{
    /// <summary>
    /// Held instead of an injected context so that each ClassifyAsync call gets its own scoped
    /// AppDbContext, which is disposed when the call ends.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;

    public ClassificationEngine(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
    }

    /// <summary>
    /// Phân loại một tài liệu dựa trên evidence.
    /// Thứ tự ưu tiên: separator metadata → rule-based/keyword → template
    /// </summary>
    public async Task<ClassificationResult> ClassifyAsync(Guid documentId, Guid? projectId = null, CancellationToken ct = default)
    {
        // The scope lives for the whole method, so every query, the tracked document and the final
        // save all share this one context.
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();

        var document = await db.Documents
            .Include(d => d.Pages)
            .FirstOrDefaultAsync(d => d.Id == documentId, ct);

        // A missing document throws instead of producing an Unknown result.
        if (document is null)
            throw new ArgumentException($"Document {documentId} not found.");

        // Gather all evidence
        var evidence = await GatherEvidenceAsync(db, document, ct);

        // The separator layer runs even without a project id, so an operator-supplied type is used
        // whether or not projectId is passed.
        ClassificationResult? result = null;

        // Layer 0: Check separator metadata (highest priority - explicit from operator)
        result = ClassifyFromSeparatorMetadata(db, document, evidence);

        // Layer 1: Rule-based classification (if project context exists)
        if (result is null && projectId.HasValue)
        {
            // Reached only when the separator layer returned null, which happens when no tentative
            // document gave a suggested type.
            result = await ClassifyFromRulesAsync(db, document, evidence, projectId.Value, ct);
        }

        // Layer 2: Template-based classification
        if (result is null && projectId.HasValue)
        {
            result = await ClassifyFromTemplateAsync(db, document, evidence, projectId.Value, ct);
        }

        // Fallback: Unknown / needs review
        if (result is null)
        {
            // Reached when every layer returned null, or when there is no project id and no
            // separator suggestion. PredictedDocumentType and PredictedLabels are not set here, so
            // the assignments further down keep the document's current type and tags when these
            // are null.
            result = new ClassificationResult
            {
                DocumentId = documentId,
                Confidence = Domain.Enums.ClassificationConfidence.Unknown,
                ConfidenceScore = 0.0,
                ClassificationMethod = "none",
                NeedsReview = true,
                ReasoningJson = JsonSerializer.Serialize(new { Reason = "No classification method produced a result." })
            };
        }

        // Validate confidence threshold
        if (result.Confidence == Domain.Enums.ClassificationConfidence.Medium ||
            result.Confidence == Domain.Enums.ClassificationConfidence.Unknown)
        {
            // Forces review for Medium even when a layer set NeedsReview to false, and for
            // Unknown; High results keep the flag their layer chose.
            result.NeedsReview = true;
        }

        // Save result
        var existing = await db.ClassificationResults.FirstOrDefaultAsync(cr => cr.DocumentId == documentId, ct);
        // Re-classifying a document overwrites the first matching row field by field instead of
        // adding another row. The freshly built result is then dropped, and the tracked row is
        // returned.
        if (existing is not null)
        {
            existing.PredictedDocumentType = result.PredictedDocumentType;
            existing.PredictedLabels = result.PredictedLabels;
            existing.Confidence = result.Confidence;
            existing.ConfidenceScore = result.ConfidenceScore;
            existing.ClassificationMethod = result.ClassificationMethod;
            existing.ReasoningJson = result.ReasoningJson;
            existing.ExtractedMetadataJson = result.ExtractedMetadataJson;
            existing.NeedsReview = result.NeedsReview;
            existing.UpdatedAt = DateTime.UtcNow;
            result = existing;
        }
        else
        {
            db.ClassificationResults.Add(result);
        }

        // Update document document type and tags
        document.DocumentType = result.PredictedDocumentType ?? document.DocumentType;
        // A null prediction leaves the document's existing type and tags in place instead of
        // clearing them.
        document.Tags = result.PredictedLabels ?? document.Tags;

        // One save commits the inserted or updated result together with the document changes.
        await db.SaveChangesAsync(ct);

        return result;
    }

    /// <summary>
    /// Phân loại nhiều tài liệu trong cùng batch.
    /// </summary>
    public async Task<List<ClassificationResult>> ClassifyBatchAsync(Guid batchId, Guid? projectId = null, CancellationToken ct = default)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();

        // Only ids are loaded here; each document is reloaded inside ClassifyAsync in its own
        // scope and context.
        var documentIds = await db.Documents
            .Where(d => d.BatchId == batchId)
            .Select(d => d.Id)
            .ToListAsync(ct);

        var results = new List<ClassificationResult>();
        foreach (var docId in documentIds)
        {
            // Documents are classified one after another, and each call saves on its own. An
            // exception, such as a document deleted after the id query, stops the loop, but
            // results saved for earlier documents stay committed.
            var result = await ClassifyAsync(docId, projectId, ct);
            results.Add(result);
        }

        return results;
    }

    /// <summary>
    /// Thu thập evidence cho phân loại: OCR text, metadata separator, identifiers.
    /// </summary>
    private async Task<ClassificationEvidence> GatherEvidenceAsync(AppDbContext db, Document document, CancellationToken ct)
    {
        var evidence = new ClassificationEvidence();

        // Gather OCR text from all pages
        var sortedPages = document.Pages.OrderBy(p => p.PageNumber);
        // Walking pages in PageNumber order keeps PageTexts, and therefore FullText, in page
        // order.
        foreach (var page in sortedPages)
        {
            // A page without a RawPageId, or whose raw page is not found, adds nothing, so the
            // text and confidence lists can be shorter than the page count.
            if (page.RawPageId.HasValue)
            {
                var rawPage = await db.RawPages.FindAsync(new object[] { page.RawPageId.Value }, ct);
                if (rawPage is not null)
                {
                    // Quick OCR text is preferred over full OCR text. A page with neither still
                    // adds an empty string, so PageTexts stays aligned with OcrConfidences.
                    evidence.PageTexts.Add(rawPage.QuickOcrText ?? rawPage.FullOcrText ?? "");
                    // A missing confidence counts as 0 and pulls the average down.
                    evidence.OcrConfidences.Add(rawPage.OcrConfidence ?? 0);

                    // Collect separator payload if present
                    if (rawPage.IsSeparatorSheet && !string.IsNullOrEmpty(rawPage.SeparatorPayloadJson))
                    {
                        evidence.SeparatorPayloads.Add(rawPage.SeparatorPayloadJson);
                    }

                    // Collect identifiers
                    if (!string.IsNullOrEmpty(rawPage.ExtractedIdentifiersJson))
                    {
                        try
                        {
                            // The identifiers must be a flat JSON object of string values. Any
                            // other shape throws, and the empty catch below drops that page's
                            // identifiers without notice.
                            var ids = JsonSerializer.Deserialize<Dictionary<string, string>>(rawPage.ExtractedIdentifiersJson);
                            if (ids is not null)
                            {
                                foreach (var kvp in ids)
                                {
                                    // Later pages overwrite earlier values for the same key, so
                                    // the last page in page order wins. Keys use the default
                                    // case-sensitive ordinal comparison.
                                    evidence.AllIdentifiers[kvp.Key] = kvp.Value;
                                }
                            }
                        }
                        catch { }
                    }
                }
            }
        }

        // Check for separator cover sheet info from TentativeDocument
        var tentative = await db.TentativeDocuments
            .FirstOrDefaultAsync(td => td.CommittedDocumentId == document.Id, ct);

        // The suggestion comes from the first tentative document committed as this document.
        // Without one, SuggestedDocumentType stays null and the separator layer declines.
        if (tentative is not null)
        {
            evidence.SuggestedDocumentType = tentative.SuggestedDocumentType;
            evidence.SeparatorMetadataJson = tentative.SeparatorMetadataJson;
        }

        // Pages are joined with newlines, so a keyword that breaks across two pages will not match
        // later.
        evidence.FullText = string.Join("\n", evidence.PageTexts);
        // The average covers only pages that had a raw page, and is 0 when none did. For example,
        // confidences 80, 90 and a missing one (counted as 0) average 170 / 3 ≈ 56.67.
        evidence.AverageOcrConfidence = evidence.OcrConfidences.Count > 0
            ? evidence.OcrConfidences.Average()
            : 0;

        return evidence;
    }

    /// <summary>
    /// Phân loại dựa trên metadata từ separator cover sheet (operator đã chỉ định).
    /// </summary>
    private ClassificationResult? ClassifyFromSeparatorMetadata(AppDbContext db, Document document, ClassificationEvidence evidence)
    {
        // Any non-empty suggested type wins outright with a fixed score of 0.95 and High
        // confidence, with no check against the OCR text or the templates.
        if (string.IsNullOrEmpty(evidence.SuggestedDocumentType))
            return null;

        var result = new ClassificationResult
        {
            DocumentId = document.Id,
            PredictedDocumentType = evidence.SuggestedDocumentType,
            Confidence = Domain.Enums.ClassificationConfidence.High,
            ConfidenceScore = 0.95,
            ClassificationMethod = "separator",
            NeedsReview = false,
            ReasoningJson = JsonSerializer.Serialize(new { Note = "Document type specified by separator cover sheet.", Source = "separator_metadata" })
        };

        if (!string.IsNullOrEmpty(evidence.SeparatorMetadataJson))
        {
            // The separator metadata is passed through unchanged as the extracted metadata.
            result.ExtractedMetadataJson = evidence.SeparatorMetadataJson;
        }

        return result;
    }

    /// <summary>
    /// Phân loại dựa trên rule-based keyword + regex từ OCR.
    /// </summary>
    private async Task<ClassificationResult?> ClassifyFromRulesAsync(
        AppDbContext db, Document document, ClassificationEvidence evidence, Guid projectId, CancellationToken ct)
    {
        // With no OCR text nothing can match, so the decision passes to the template layer.
        if (string.IsNullOrEmpty(evidence.FullText))
            return null;

        // Get metadata templates for this project
        var templates = await db.MetadataTemplates
            .Where(t => t.ProjectId == projectId || t.ProjectId == null)
            .ToListAsync(ct);

        // Get auto metadata rules
        var rules = await db.AutoMetadataRules
            .Where(r => r.ProjectId == projectId)
            .ToListAsync(ct);

        // Each template, project-specific or global, is scored as follows. Finding its
        // DocumentType in the text adds 0.3, and finding its Name adds 0.2. Each matching OcrRegex
        // rule then adds 0.25, but rules are tried only after one of the two text checks has
        // scored.
        double bestScore = 0;
        string? bestDocType = null;
        var reasoning = new List<string>();

        foreach (var template in templates)
        {
            // Check document type match by keyword
            double typeScore = 0;
            var matchedKeywords = new List<string>();

            // Simple keyword matching against template name & document type
            if (evidence.FullText.Contains(template.DocumentType, StringComparison.OrdinalIgnoreCase))
            {
                typeScore += 0.3;
                matchedKeywords.Add(template.DocumentType);
            }
            if (evidence.FullText.Contains(template.Name, StringComparison.OrdinalIgnoreCase))
            {
                typeScore += 0.2;
                matchedKeywords.Add(template.Name);
            }

            // Check auto rules
            foreach (var rule in rules.Where(r => r.SourceType == "OcrRegex" && typeScore > 0))
            {
                try
                {
                    // Rules belong to the project, not to a template, so a matching rule adds the
                    // same bonus to every template that had a text hit. An invalid pattern throws
                    // and is skipped by the empty catch. For example, type and name found (0.5)
                    // plus two matching rules gives 1.0.
                    var match = Regex.Match(evidence.FullText, rule.Pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                    if (match.Success)
                    {
                        typeScore += 0.25;
                        matchedKeywords.Add($"Rule '{rule.TargetFieldName}' matched");
                    }
                }
                catch { }
            }

            // Strict greater-than keeps the earlier template, in query order, when two scores tie.
            if (typeScore > bestScore)
            {
                bestScore = typeScore;
                bestDocType = template.DocumentType;
                // The reasoning list holds only the matches of the current best template.
                reasoning.Clear();
                reasoning.AddRange(matchedKeywords.Select(k => $"Matched: {k}"));
            }
        }

        // Any template with a hit scores at least 0.2, so this returns null only when no template
        // matched at all.
        if (bestDocType is null || bestScore < 0.2)
            return null;

        // A score of 0.5 or more is High. For example, type alone (0.3) is Medium, type plus name
        // (0.5) is High, and name plus one rule (0.45) is Medium.
        var confidence = bestScore >= 0.5 ?
            Domain.Enums.ClassificationConfidence.High :
            Domain.Enums.ClassificationConfidence.Medium;

        // The stored score is capped at 1.0 because rule bonuses have no limit, while the Method
        // text shows the uncapped score.
        return new ClassificationResult
        {
            DocumentId = document.Id,
            PredictedDocumentType = bestDocType,
            Confidence = confidence,
            ConfidenceScore = Math.Min(bestScore, 1.0),
            ClassificationMethod = "keyword",
            NeedsReview = confidence == Domain.Enums.ClassificationConfidence.Medium,
            ReasoningJson = JsonSerializer.Serialize(new
            {
                Method = $"Keyword matching (score: {bestScore:F2})",
                Reasons = reasoning,
                OcrConfidence = evidence.AverageOcrConfidence
            })
        };
    }

    /// <summary>
    /// Phân loại dựa trên template matching (phát hiện các field pattern tương đồng).
    /// </summary>
    private async Task<ClassificationResult?> ClassifyFromTemplateAsync(
        AppDbContext db, Document document, ClassificationEvidence evidence, Guid projectId, CancellationToken ct)
    {
        // Only identifiers collected from raw pages count; with none, this layer declines and the
        // caller falls back to Unknown.
        if (evidence.AllIdentifiers.Count == 0)
            return null;

        // Get all templates and check how many fields they match
        var templates = await db.MetadataTemplates
            .Include(t => t.Fields)
            .Where(t => t.ProjectId == projectId || t.ProjectId == null)
            .ToListAsync(ct);

        // Templates are checked in query order, and the first one that reaches the 0.3 ratio is
        // returned, not the best-scoring one.
        foreach (var template in templates)
        {
            // Field names must equal the identifier keys exactly, including case.
            var matchedFields = template.Fields
                .Where(f => evidence.AllIdentifiers.ContainsKey(f.Name))
                .ToList();

            if (matchedFields.Count > 0)
            {
                // At least some fields matched
                var fieldConfidence = (double)matchedFields.Count / template.Fields.Count;
                // The ratio is matched fields over total fields. For example, 3 of 5 gives 0.6
                // (High, no review), while 1 of 4 gives 0.25 and the template is skipped. A
                // non-empty match list guarantees Fields.Count is not zero.
                if (fieldConfidence >= 0.3)
                {
                    var extractedMetadata = new Dictionary<string, object>();
                    foreach (var field in matchedFields)
                    {
                        // Every field gets the same confidence, the document's average OCR
                        // confidence divided by 100.
                        extractedMetadata[field.Name] = new
                        {
                            Value = evidence.AllIdentifiers[field.Name],
                            Confidence = evidence.AverageOcrConfidence / 100.0,
                            Source = "ocr_extraction"
                        };
                    }

                    // A Medium result here already sets NeedsReview, which ClassifyAsync would
                    // also force.
                    return new ClassificationResult
                    {
                        DocumentId = document.Id,
                        PredictedDocumentType = template.DocumentType,
                        Confidence = fieldConfidence >= 0.6 ?
                            Domain.Enums.ClassificationConfidence.High :
                            Domain.Enums.ClassificationConfidence.Medium,
                        ConfidenceScore = fieldConfidence,
                        ClassificationMethod = "template",
                        NeedsReview = fieldConfidence < 0.6,
                        ExtractedMetadataJson = JsonSerializer.Serialize(extractedMetadata),
                        ReasoningJson = JsonSerializer.Serialize(new
                        {
                            Method = $"Template matching ({matchedFields.Count}/{template.Fields.Count} fields matched)",
                            TemplateName = template.Name,
                            FieldConfidence = fieldConfidence
                        })
                    };
                }
            }
        }

        return null;
    }
}

/// <summary>
/// Evidence gathered for classification: OCR text, separator metadata, identifiers.
/// </summary>
internal class ClassificationEvidence
{
    /// <summary>
    /// Each list gains one entry per raw page found, in page order.
    /// </summary>
    public List<string> PageTexts { get; set; } = new();
    public List<double> OcrConfidences { get; set; } = new();
    public List<string> SeparatorPayloads { get; set; } = new();
    public Dictionary<string, string> AllIdentifiers { get; set; } = new();
    public string? SuggestedDocumentType { get; set; }
    public string? SeparatorMetadataJson { get; set; }
    public double AverageOcrConfidence { get; set; }
    public string FullText { get; set; } = string.Empty;
}
