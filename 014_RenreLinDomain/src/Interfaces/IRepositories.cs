using System.Linq.Expressions;
using RenreLin.Domain.Entities;

namespace RenreLin.Domain.Interfaces;

/// <summary>Generic CRUD repository contract.</summary>
public interface IRepository<T> where T : Domain.Common.BaseEntity
{
    Task<T?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task<IReadOnlyList<T>> GetAllAsync(CancellationToken ct = default);
    Task<T> AddAsync(T entity, CancellationToken ct = default);
    Task AddRangeAsync(IEnumerable<T> entities, CancellationToken ct = default);
    Task UpdateAsync(T entity, CancellationToken ct = default);
    Task UpdateRangeAsync(IEnumerable<T> entities, CancellationToken ct = default);
    Task DeleteAsync(Guid id, CancellationToken ct = default);
    Task<int> CountAsync(CancellationToken ct = default);
    Task<IReadOnlyList<T>> QueryAsync(Expression<Func<T, bool>> predicate, CancellationToken ct = default);
}

public interface IProcessingProfileRepository : IRepository<ProcessingProfile>
{
    Task<ProcessingProfile?> GetDefaultProfileAsync(CancellationToken ct = default);
}

public interface IScanProfileRepository : IRepository<ScanProfile>
{
    Task<ScanProfile?> GetDefaultProfileAsync(CancellationToken ct = default);
}

public interface IMetadataTemplateRepository : IRepository<MetadataTemplate>
{
    Task<MetadataTemplate?> GetByNameAsync(string name, CancellationToken ct = default);
    Task<IReadOnlyList<MetadataTemplate>> GetByProjectIdAsync(Guid projectId, CancellationToken ct = default);
    /// <summary>Get the template matching a DocumentType (e.g. "Sözleşme"). Used by auto-metadata.</summary>
    Task<MetadataTemplate?> GetByDocumentTypeAsync(string documentType, CancellationToken ct = default);
    /// <summary>Get all active templates with their field definitions eagerly loaded. Used by auto-metadata.</summary>
    Task<IReadOnlyList<MetadataTemplate>> GetAllTemplatesWithFieldsAsync(CancellationToken ct = default);
}

public interface IMetadataFieldDefinitionRepository : IRepository<MetadataFieldDefinition>
{
    Task<IReadOnlyList<MetadataFieldDefinition>> GetByTemplateIdAsync(Guid templateId, CancellationToken ct = default);
}

public interface IBatchRepository : IRepository<Batch>
{
    Task<IReadOnlyList<Batch>> GetByProjectIdAsync(Guid projectId, CancellationToken ct = default);
    Task<Batch?> GetByCodeAsync(string code, CancellationToken ct = default);
    Task<Batch?> GetWithDocumentsAsync(Guid id, CancellationToken ct = default);
}

public interface IDocumentRepository : IRepository<Document>
{
    Task<IReadOnlyList<Document>> GetByBatchIdAsync(Guid batchId, CancellationToken ct = default);
    Task<Document?> GetByCodeAsync(string code, CancellationToken ct = default);
    Task<Document?> GetWithPagesAsync(Guid id, CancellationToken ct = default);
}

public interface IPageRepository : IRepository<Page>
{
    Task<IReadOnlyList<Page>> GetByDocumentIdAsync(Guid documentId, bool includeDeleted = false, CancellationToken ct = default);
    /// <summary>One-call fetch of all pages (incl. soft-deleted) for many documents — keeps Document↔Page↔BoundaryDecision reconciliation in memory instead of a per-document round trip.</summary>
    Task<IReadOnlyList<Page>> GetByDocumentIdsAsync(IReadOnlyCollection<Guid> documentIds, bool includeDeleted = false, CancellationToken ct = default);
    Task<int> GetMaxPageNumberAsync(Guid documentId, CancellationToken ct = default);
    Task<IReadOnlyList<Page>> GetByIdsAsync(IReadOnlyCollection<Guid> pageIds, CancellationToken ct = default);
    /// <summary>Stores each page's new processing-steps JSON in one save.</summary>
    Task BatchUpdateStepsJsonByPageIdsAsync(IReadOnlyCollection<(Guid PageId, string State)> rows, CancellationToken ct = default);
    Task ReorderPagesAsync(Guid documentId, IList<Guid> pageIdsInOrder, CancellationToken ct = default);
    /// <summary>Saves a page range, deliberately bypassing the blanket trace-snapshot capture in
    /// SaveChanges. Use this for a BATCH of bulk processing-lane updates that do not change the
    /// page's OCR/processing trace — the capture-time enhancement pipeline (deskew, crop, despeckle,
    /// border) — across potentially thousands of pages. Still snapshots the page going from an
    /// un-snapshotted baseline (original processed path recorded), so the originally-captured version
    /// is never lost — only the snapshot-on-EVERY-later-edit behavior is skipped.</summary>
    Task UpdateRangePreservingTraceAsync(IEnumerable<Page> pages, CancellationToken ct = default);
    /// <summary>Hard-deletes the soft-deleted ("In Trash") pages for the given documents. Only ever removes rows
    /// whose parent process is already Deleted (the caller scopes this to documents in Deleted projects).</summary>
    Task<int> PurgeDeletedAsync(IReadOnlyCollection<Guid> documentIds, CancellationToken ct = default);
    /// <summary>Hard-deletes specific page ids (caller has already removed/deleted their files). Skips ids that don't
    /// exist. Used by batch-level disposal, where the page set is gathered by batch rather than document.</summary>
    Task<int> PurgeDeletedByIdsAsync(IReadOnlyCollection<Guid> pageIds, CancellationToken ct = default);
}

public interface IDocumentMetadataValueRepository : IRepository<DocumentMetadataValue>
{
    Task<IReadOnlyList<DocumentMetadataValue>> GetByDocumentIdAsync(Guid documentId, CancellationToken ct = default);
    Task<DocumentMetadataValue?> GetByDocumentAndFieldAsync(Guid documentId, Guid fieldDefId, CancellationToken ct = default);
}

public interface IDocumentVersionRepository : IRepository<DocumentVersion>
{
    Task<IReadOnlyList<DocumentVersion>> GetByDocumentIdAsync(Guid documentId, CancellationToken ct = default);
    Task<DocumentVersion?> GetCurrentVersionAsync(Guid documentId, CancellationToken ct = default);
    Task<DocumentVersion?> GetWithFilesAsync(Guid versionId, CancellationToken ct = default);
}

public interface IQcHistoryRepository : IRepository<QcHistory>
{
    Task<IReadOnlyList<QcHistory>> GetByTargetIdAsync(Guid targetId, string targetType, CancellationToken ct = default);
}

public interface ISeparationProfileRepository : IRepository<SeparationProfile>
{
    Task<SeparationProfile?> GetByProjectIdAsync(Guid projectId, CancellationToken ct = default);
    Task<SeparationProfile?> GetGlobalDefaultAsync(CancellationToken ct = default);
    Task<IReadOnlyList<SeparationProfile>> GetActiveAsync(CancellationToken ct = default);
    Task<SeparationProfile> CreateNewVersionAsync(SeparationProfile source, string? reason = null, CancellationToken ct = default);
}

public interface IAutoMetadataRuleRepository : IRepository<AutoMetadataRule>
{
    Task<IReadOnlyList<AutoMetadataRule>> GetByProjectIdAsync(Guid projectId, CancellationToken ct = default);
}

public interface IDocumentStructureJournalRepository : IRepository<DocumentStructureJournal>
{
    Task<IReadOnlyList<DocumentStructureJournal>> GetRecentByBatchAsync(Guid batchId, int take = 20, CancellationToken ct = default);
    Task<DocumentStructureJournal?> GetLastUndoableAsync(Guid batchId, CancellationToken ct = default);
}

public interface IExportProfileRepository : IRepository<ExportProfile>
{
    Task<ExportProfile?> GetDefaultAsync(CancellationToken ct = default);
    Task<IReadOnlyList<ExportProfile>> GetActiveProfilesAsync(CancellationToken ct = default);
}
