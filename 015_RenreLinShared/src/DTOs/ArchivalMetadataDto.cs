/*
 * A read-only record that carries one document's archival metadata: its catalog placement,
 * retention, security level, format and legal-hold state. All properties are init-only, so their
 * values are set once when the record is created.
 */
namespace RenreLin.Shared.DTOs;

/// <summary>حجم بيانات الحفظ الأرشيفي لمستند. قراءة فقط.</summary>
public record ArchivalMetadataDto
{
    public Guid Id { get; init; }
    public Guid DocumentId { get; init; }
    public string ArchivalIdentifier { get; init; } = string.Empty;
    public string FileCatalogNumber { get; init; } = string.Empty;
    public int ItemOrdinal { get; init; }
    public string OrganCode { get; init; } = string.Empty;
    public string OrganName { get; init; } = string.Empty;
    public string DocType { get; init; } = string.Empty;
    public string DocCode { get; init; } = string.Empty;
    public DateTime DocDate { get; init; }
    public string SubjectHeading { get; init; } = string.Empty;
    public int PageCount { get; init; }
    public int StorageDuration { get; init; }
    /// <summary>
    /// Nullable, so a missing retention period can be told apart from zero years.
    /// </summary>
    public int? RetentionYears { get; init; }
    public int SecurityLevel { get; init; }
    public string FormatName { get; init; } = string.Empty;
    public bool IsDigitizedCopy { get; init; }
    public string? PhysicalCondition { get; init; }
    public string DigitalMasterChecksum { get; init; } = string.Empty;
    /// <summary>
    /// The legal-hold details below are nullable and separate from this flag; the record itself
    /// does not keep them consistent with it.
    /// </summary>
    public bool HasLegalHold { get; init; }
    public string? LegalHoldReason { get; init; }
    public DateTime? LegalHoldPlacedAtUtc { get; init; }
    public string? LegalHoldPlacedBy { get; init; }
}
