/*
 * Holds the archival description of one document, linked only by DocumentId and with no navigation
 * property to it. A new record defaults to permanent storage, internal security, a digitized copy
 * in the PDF/A-1b format, item ordinal 1, and no legal hold. HasLegalHold is a plain flag. Nothing
 * here fills or clears the hold reason, time or placer along with it, so code that places or lifts
 * a hold must keep those fields consistent.
 */
using RenreLin.Domain.Common;
using RenreLin.Domain.Enums;

namespace RenreLin.Domain.Entities;

public class ArchivalMetadata : BaseEntity
{
    public Guid DocumentId { get; set; }
    public string ArchivalIdentifier { get; set; } = string.Empty; // SYID.PID.FID.OID.KID
    public string FileCatalogNumber { get; set; } = string.Empty; // Ordner/Dossier-Katalognummer
    public int ItemOrdinal { get; set; } = 1; // fortlaufende Nummer nach Kassation
    public string OrganCode { get; set; } = string.Empty;
    public string OrganName { get; set; } = string.Empty;
    public string DocType { get; set; } = string.Empty; // dossier/file/doc/subdoc
    public string DocCode { get; set; } = string.Empty;
    public string SubjectHeading { get; set; } = string.Empty;
    public DateTime DocDate { get; set; }
    public int PageCount { get; set; }
    public StorageDurationType StorageDuration { get; set; } = StorageDurationType.Permanent;
    /// <summary>
    /// Nullable and independent of StorageDuration; nothing in this class links a year count to a
    /// particular duration type.
    /// </summary>
    public int? RetentionYears { get; set; }
    public ArchivalSecurityLevel SecurityLevel { get; set; } = ArchivalSecurityLevel.Internal;
    public string? PhysicalCondition { get; set; }
    public string FormatName { get; set; } = "PDF/A-1b";
    public bool IsDigitizedCopy { get; set; } = true;
    public string DigitalMasterChecksum { get; set; } = string.Empty;
    public bool HasLegalHold { get; set; } = false;
    public string? LegalHoldReason { get; set; }
    public DateTime? LegalHoldPlacedAtUtc { get; set; }
    public string? LegalHoldPlacedBy { get; set; }
}
