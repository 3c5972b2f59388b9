using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using RenreLin.Domain.Common;
using RenreLin.Domain.Entities;

namespace RenreLin.Persistence;

/// <summary>
/// EF Core context of the local SQLite database. The schema is created with EnsureCreated and
/// upgraded by SqliteSchemaMigrator / ModelSchemaReconciler (no EF migrations).
/// </summary>
public class AppDbContext : DbContext
{
    public AppDbContext(DbContextOptions<AppDbContext> options) : base(options)
    {
    }

    public DbSet<Project> Projects => Set<Project>();
    public DbSet<Batch> Batches => Set<Batch>();
    public DbSet<Document> Documents => Set<Document>();
    public DbSet<Page> Pages => Set<Page>();
    public DbSet<ScanSession> ScanSessions => Set<ScanSession>();
    public DbSet<RawPage> RawPages => Set<RawPage>();
    public DbSet<PageBoundary> PageBoundaries => Set<PageBoundary>();
    public DbSet<TentativeDocument> TentativeDocuments => Set<TentativeDocument>();
    public DbSet<TentativeDocumentPage> TentativeDocumentPages => Set<TentativeDocumentPage>();
    public DbSet<DocumentVersion> DocumentVersions => Set<DocumentVersion>();
    public DbSet<DocumentVersionFile> DocumentVersionFiles => Set<DocumentVersionFile>();
    public DbSet<SignatureRecord> SignatureRecords => Set<SignatureRecord>();
    public DbSet<ArchivalPackage> ArchivalPackages => Set<ArchivalPackage>();
    public DbSet<ArchivalMetadata> ArchivalMetadatas => Set<ArchivalMetadata>();
    public DbSet<DisposalRecord> DisposalRecords => Set<DisposalRecord>();
    public DbSet<FixityCheckLog> FixityCheckLogs => Set<FixityCheckLog>();
    public DbSet<AppSetting> AppSettings => Set<AppSetting>();
    public DbSet<ActivityLog> ActivityLogs => Set<ActivityLog>();
    public DbSet<AutoMetadataRule> AutoMetadataRules => Set<AutoMetadataRule>();
    public DbSet<ClassificationResult> ClassificationResults => Set<ClassificationResult>();
    public DbSet<ConsentRecord> ConsentRecords => Set<ConsentRecord>();
    public DbSet<DsrRequest> DsrRequests => Set<DsrRequest>();
    public DbSet<DataBreachIncident> DataBreachIncidents => Set<DataBreachIncident>();
    public DbSet<FeedbackRecord> FeedbackRecords => Set<FeedbackRecord>();
    public DbSet<QcHistory> QcHistories => Set<QcHistory>();
    public DbSet<MetadataTemplate> MetadataTemplates => Set<MetadataTemplate>();
    public DbSet<MetadataFieldDefinition> MetadataFieldDefinitions => Set<MetadataFieldDefinition>();
    public DbSet<DocumentMetadataValue> DocumentMetadataValues => Set<DocumentMetadataValue>();
    public DbSet<SeparationProfile> SeparationProfiles => Set<SeparationProfile>();
    public DbSet<ScanStatisticsSession> ScanStatisticsSessions => Set<ScanStatisticsSession>();
    public DbSet<ScanStatisticsPage> ScanStatisticsPages => Set<ScanStatisticsPage>();
    public DbSet<SyncRecord> SyncRecords => Set<SyncRecord>();
    public DbSet<ScanProfile> ScanProfiles => Set<ScanProfile>();
    public DbSet<ProcessingProfile> ProcessingProfiles => Set<ProcessingProfile>();
    public DbSet<ExportProfile> ExportProfiles => Set<ExportProfile>();
    public DbSet<DocumentStructureJournal> DocumentStructureJournals => Set<DocumentStructureJournal>();
    public DbSet<Workstation> Workstations => Set<Workstation>();
    public DbSet<DocumentLock> DocumentLocks => Set<DocumentLock>();
    public DbSet<ProcessingJob> ProcessingJobs => Set<ProcessingJob>();
    public DbSet<SignatureAppearanceProfile> SignatureAppearanceProfiles => Set<SignatureAppearanceProfile>();
    public DbSet<SignatureUserMapping> SignatureUserMappings => Set<SignatureUserMapping>();
    public DbSet<Organization> Organizations => Set<Organization>();
    public DbSet<OrganizationClient> OrganizationClients => Set<OrganizationClient>();
    public DbSet<OrganizationEmployee> OrganizationEmployees => Set<OrganizationEmployee>();
    public DbSet<BatchDefinition> BatchDefinitions => Set<BatchDefinition>();
    public DbSet<SeparationLayout> SeparationLayouts => Set<SeparationLayout>();
    public DbSet<SeparationRule> SeparationRules => Set<SeparationRule>();
    public DbSet<MergeGroup> MergeGroups => Set<MergeGroup>();
    public DbSet<MergeDocument> MergeDocuments => Set<MergeDocument>();
    public DbSet<DefaultSeparationProfile> DefaultSeparationProfiles => Set<DefaultSeparationProfile>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // The base configuration runs first, so the relationships, indexes and filters below apply
        // on top of it.
        base.OnModelCreating(modelBuilder);

        // Two separate relationships: a project's default profile, and the profiles owned by a project.
        modelBuilder.Entity<Project>()
            .HasOne(p => p.DefaultSeparationProfile).WithMany()
            .HasForeignKey(p => p.DefaultSeparationProfileId).OnDelete(DeleteBehavior.SetNull);
        // Both Project–SeparationProfile links use WithMany() without a navigation, so EF keeps
        // them as two independent foreign keys. A hard-deleted project removes its own profiles,
        // while a deleted default profile only clears the project's reference.
        modelBuilder.Entity<SeparationProfile>()
            .HasOne(s => s.Project).WithMany()
            .HasForeignKey(s => s.ProjectId).OnDelete(DeleteBehavior.Cascade);

        // Deleting a profile leaves its scan sessions in place with no profile.
        modelBuilder.Entity<ScanSession>()
            .HasOne(s => s.SeparationProfile).WithMany()
            .HasForeignKey(s => s.SeparationProfileId).OnDelete(DeleteBehavior.SetNull);
        // RawPage is referenced twice, so each foreign key is configured explicitly. Restrict
        // blocks hard-deleting a raw page while any boundary still points at it.
        modelBuilder.Entity<PageBoundary>().HasOne(b => b.LeftRawPage).WithMany()
            .HasForeignKey(b => b.LeftRawPageId).OnDelete(DeleteBehavior.Restrict);
        modelBuilder.Entity<PageBoundary>().HasOne(b => b.RightRawPage).WithMany()
            .HasForeignKey(b => b.RightRawPageId).OnDelete(DeleteBehavior.Restrict);
        // Removing the committed document clears the link and keeps the tentative record.
        modelBuilder.Entity<TentativeDocument>().HasOne(t => t.CommittedDocument).WithMany()
            .HasForeignKey(t => t.CommittedDocumentId).OnDelete(DeleteBehavior.SetNull);
        // A raw page cannot be hard-deleted while a tentative document still lists it.
        modelBuilder.Entity<TentativeDocumentPage>().HasOne(t => t.RawPage).WithMany()
            .HasForeignKey(t => t.RawPageId).OnDelete(DeleteBehavior.Restrict);

        // Partial unique indexes: only active rows take part (see SqliteSchemaMigrator.PartialUniqueIndexes).
        modelBuilder.Entity<Project>().HasIndex(p => p.Code).IsUnique().HasFilter(SqliteSchemaMigrator.ActiveRowFilter);
        // A soft-deleted row keeps its code without blocking a new active row that uses the same
        // code.
        modelBuilder.Entity<Batch>().HasIndex(b => b.Code).IsUnique().HasFilter(SqliteSchemaMigrator.ActiveRowFilter);
        modelBuilder.Entity<DocumentMetadataValue>().HasIndex(v => new { v.DocumentId, v.FieldDefinitionId }).IsUnique().HasFilter(SqliteSchemaMigrator.ActiveRowFilter);
        // Within a session, each scan sequence number belongs to at most one active raw page.
        modelBuilder.Entity<RawPage>().HasIndex(r => new { r.ScanSessionId, r.ScanSequence }).IsUnique().HasFilter(SqliteSchemaMigrator.ActiveRowFilter);
        modelBuilder.Entity<PageBoundary>().HasIndex(b => new { b.ScanSessionId, b.BoundaryIndex }).IsUnique().HasFilter(SqliteSchemaMigrator.ActiveRowFilter);
        modelBuilder.Entity<Workstation>().HasIndex(w => w.MachineId).IsUnique().HasFilter(SqliteSchemaMigrator.ActiveRowFilter);
        // This index allows at most one active lock per document.
        modelBuilder.Entity<DocumentLock>().HasIndex(l => l.DocumentId).IsUnique().HasFilter(SqliteSchemaMigrator.ActiveRowFilter);
        modelBuilder.Entity<SignatureUserMapping>().HasIndex(m => new { m.UserName, m.ProviderName }).IsUnique().HasFilter(SqliteSchemaMigrator.ActiveRowFilter);

        // Indexes named by the dashboard statistics SQL (INDEXED BY).
        modelBuilder.Entity<Page>().HasIndex(p => new { p.IsDeleted, p.QcStatus, p.OcrStatus, p.FileSize }).HasDatabaseName("IX_Pages_StatsCover");
        // These index names must match the INDEXED BY clauses. SQLite rejects a query that names
        // an index that does not exist.
        modelBuilder.Entity<Page>().HasIndex(p => new { p.DocumentId, p.PageNumber }).HasDatabaseName("IX_Pages_DocumentId_PageNumber");
        modelBuilder.Entity<Document>().HasIndex(d => new { d.IsDeleted, d.IsArchivedByResplit }).HasDatabaseName("IX_Documents_Active");

        // Soft delete: deleted rows are hidden unless a query calls IgnoreQueryFilters().
        foreach (var entityType in modelBuilder.Model.GetEntityTypes())
        {
            // Entities not derived from BaseEntity get no filter and are always visible.
            if (!typeof(BaseEntity).IsAssignableFrom(entityType.ClrType))
            {
                continue;
            }

            // The entity type is known only at runtime, so the e => !e.IsDeleted lambda is built
            // as an expression tree. SetQueryFilter replaces any filter set earlier for the type.
            var entity = Expression.Parameter(entityType.ClrType, "e");
            var notDeleted = Expression.Not(Expression.Property(entity, nameof(BaseEntity.IsDeleted)));
            entityType.SetQueryFilter(Expression.Lambda(notDeleted, entity));
        }
    }
}
