/*
 * Records quality-control decisions for pages, documents and batches, and lists rejected documents
 * awaiting correction. Each Perform method loads its target, throwing ArgumentException when it is
 * missing, saves the new status, then appends a QcHistory entry tagged with the target kind. A
 * page rejection spreads up to its document, a document approval spreads down to its pages, and
 * any other outcome stays on the target alone.
 */
using System.Text.Json;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;
using RenreLin.Domain.Interfaces;

namespace RenreLin.Application.Services;

public class QcWorkflowService
{
    private readonly IQcHistoryRepository _qcHistoryRepository;
    private readonly IBatchRepository _batchRepository;
    private readonly IDocumentRepository _documentRepository;
    private readonly IPageRepository _pageRepository;

    public QcWorkflowService(
        IQcHistoryRepository qcHistoryRepository,
        IBatchRepository batchRepository,
        IDocumentRepository documentRepository,
        IPageRepository pageRepository)
    {
        _qcHistoryRepository = qcHistoryRepository;
        _batchRepository = batchRepository;
        _documentRepository = documentRepository;
        _pageRepository = pageRepository;
    }

    /// <summary>
    /// operatorName falls back to "Operator" when omitted. The checklist is stored as a JSON object
    /// string, for example {"Skew":true}, or as null when none is given.
    /// </summary>
    public async Task PerformPageQcAsync(Guid pageId, QcStatus status, string? rejectReason = null, Dictionary<string, bool>? checklist = null, string? notes = null, string operatorName = "Operator", CancellationToken ct = default)
    {
        var page = await _pageRepository.GetByIdAsync(pageId, ct) ?? throw new ArgumentException("Page not found");
        
        page.QcStatus = status;
        await _pageRepository.UpdateAsync(page, ct);

        var history = new QcHistory
        {
            TargetId = pageId,
            TargetType = "Page",
            Status = status,
            RejectReason = rejectReason,
            ChecklistFlags = checklist is not null ? JsonSerializer.Serialize(checklist) : null,
            Notes = notes,
            OperatorName = operatorName,
        };
        await _qcHistoryRepository.AddAsync(history, ct);

        // If page is rejected, document QC might also need to be checked.
        if (status == QcStatus.Rejected)
        {
            var document = await _documentRepository.GetByIdAsync(page.DocumentId, ct);
            // A missing document is skipped without error, and an already rejected one is not
            // saved again. Approving a page never clears a document's rejection.
            if (document != null && document.QcStatus != QcStatus.Rejected)
            {
                document.QcStatus = QcStatus.Rejected;
                await _documentRepository.UpdateAsync(document, ct);
            }
        }
    }

    public async Task PerformDocumentQcAsync(Guid documentId, QcStatus status, string? rejectReason = null, Dictionary<string, bool>? checklist = null, string? notes = null, string operatorName = "Operator", CancellationToken ct = default)
    {
        var document = await _documentRepository.GetByIdAsync(documentId, ct) ?? throw new ArgumentException("Document not found");
        
        document.QcStatus = status;
        await _documentRepository.UpdateAsync(document, ct);

        var history = new QcHistory
        {
            TargetId = documentId,
            TargetType = "Document",
            Status = status,
            RejectReason = rejectReason,
            ChecklistFlags = checklist is not null ? JsonSerializer.Serialize(checklist) : null,
            Notes = notes,
            OperatorName = operatorName
        };
        await _qcHistoryRepository.AddAsync(history, ct);

        // If document is approved, normally all pages are approved (cascade)
        if (status == QcStatus.Approved)
        {
            // Only pages reachable through document.Pages are cascaded, each saved separately, and
            // pages already approved are skipped. A rejected document leaves its page statuses
            // untouched.
            foreach (var p in document.Pages)
            {
                if (p.QcStatus != QcStatus.Approved)
                {
                    p.QcStatus = QcStatus.Approved;
                    await _pageRepository.UpdateAsync(p, ct);
                }
            }
        }
    }

    public async Task PerformBatchQcAsync(Guid batchId, QcStatus status, string? rejectReason = null, string? notes = null, string operatorName = "Operator", CancellationToken ct = default)
    {
        var batch = await _batchRepository.GetByIdAsync(batchId, ct) ?? throw new ArgumentException("Batch not found");
        
        // Page-style QcStatus values are mapped onto batch lifecycle values: Approved becomes
        // QcApproved and Rejected returns the batch to Created. Any other status leaves the batch
        // value unchanged, yet the batch is still saved and a history entry is still written.
        if (status == QcStatus.Approved)
        {
            batch.QcStatus = BatchStatus.QcApproved;
        }
        else if (status == QcStatus.Rejected)
        {
            batch.QcStatus = BatchStatus.Created;
        }

        await _batchRepository.UpdateAsync(batch, ct);

        var history = new QcHistory
        {
            TargetId = batchId,
            TargetType = "Batch",
            Status = status,
            RejectReason = rejectReason,
            Notes = notes,
            OperatorName = operatorName
        };
        await _qcHistoryRepository.AddAsync(history, ct);
    }
    
    /// <summary>
    /// Runs one document query per batch in the project. Results keep the batch order, then the
    /// repository's document order. A project with no batches or no rejected documents yields an
    /// empty list.
    /// </summary>
    public async Task<IReadOnlyList<Document>> GetCorrectionQueueAsync(Guid projectId, CancellationToken ct = default)
    {
        var batches = await _batchRepository.GetByProjectIdAsync(projectId, ct);
        var rejectedDocs = new List<Document>();
        
        foreach (var batch in batches)
        {
            var docs = await _documentRepository.GetByBatchIdAsync(batch.Id, ct);
            rejectedDocs.AddRange(docs.Where(d => d.QcStatus == QcStatus.Rejected));
        }
        
        return rejectedDocs;
    }
}
