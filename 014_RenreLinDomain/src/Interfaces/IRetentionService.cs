/*
 * Declares contracts for archival metadata, legal holds and disposal, consent, data-subject
 * requests, breach incidents, fixity checks and archival packages. The deadline queries take a
 * caller-supplied nowUtc and disposal eligibility takes an asOfDateUtc, so results depend on the
 * instant passed in rather than on a clock read inside the contract. Disposal is split into
 * finding eligible documents and executing disposal over an explicit set of document ids.
 */
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;

namespace RenreLin.Domain.Interfaces;

public interface IArchivalService
{
    Task<ArchivalMetadata> RegisterArchivalMetadataAsync(ArchivalMetadata metadata, CancellationToken ct = default);
    Task<ArchivalMetadata?> GetByDocumentIdAsync(Guid documentId, CancellationToken ct = default);
    /// <summary>
    /// Returns a bool, matching ReleaseLegalHoldAsync below, so callers can tell whether the hold
    /// change took effect.
    /// </summary>
    Task<bool> ApplyLegalHoldAsync(Guid documentId, string reason, string placedBy, CancellationToken ct = default);
    /// <summary>Releases an active legal hold, recording who released it and why. Returns false when
    /// the document has no legal hold to release.</summary>
    Task<bool> ReleaseLegalHoldAsync(Guid documentId, string reason, string releasedBy, CancellationToken ct = default);
    Task<IReadOnlyList<ArchivalMetadata>> GetEligibleForDisposalAsync(DateTime asOfDateUtc, CancellationToken ct = default);
    /// <summary>
    /// One DisposalRecord is returned for the whole set of ids, and the decision number, approver
    /// and executor are separate arguments, so approval and execution can be attributed to
    /// different people.
    /// </summary>
    Task<DisposalRecord> ExecuteDisposalAsync(string decisionNumber, string approvedBy, IEnumerable<Guid> documentIds, string executedBy, CancellationToken ct = default);
}

public interface IConsentService
{
    /// <summary>
    /// Purposes are passed as a collection together with an isAffirmative flag, so a refusal can be
    /// recorded as well as an agreement.
    /// </summary>
    Task<ConsentRecord> RecordConsentAsync(string subjectId, string subjectName, string policyVersion, IEnumerable<string> purposes, bool isAffirmative, string recordedBy, string? ipAddress = null, string? deviceName = null, CancellationToken ct = default);
    Task<bool> WithdrawConsentAsync(Guid consentId, string reason, string? withdrawnBy = null, CancellationToken ct = default);
    /// <summary>
    /// Checks one purpose at a time, so a subject can hold consent for some purposes and not for
    /// others.
    /// </summary>
    Task<bool> HasActiveConsentAsync(string subjectId, string purpose, CancellationToken ct = default);
    Task<IReadOnlyList<ConsentRecord>> GetActiveConsentsAsync(string subjectId, CancellationToken ct = default);
}

public interface IDsrService
{
    Task<DsrRequest> SubmitRequestAsync(string subjectId, string subjectName, DsrRequestType type, string reason, CancellationToken ct = default);
    Task<DsrRequest> ProcessRequestAsync(Guid requestId, DsrRequestStatus newStatus, string resolutionNotes, string processedBy, CancellationToken ct = default);
    /// <summary>
    /// The tuple keeps deferredByLegalHold separate from success, so a caller can tell a deferral
    /// caused by a legal hold apart from an ordinary failure and read message for detail.
    /// </summary>
    Task<(bool success, string message, bool deferredByLegalHold)> ExecuteErasureAsync(Guid requestId, string subjectId, string processedBy, CancellationToken ct = default);
    Task<string> ExportSubjectDataAsync(Guid requestId, string subjectId, string outputDirectory, CancellationToken ct = default);
    /// <summary>Returns still-open DSRs whose statutory deadline falls within <paramref name="warningHoursRemaining"/>
    /// hours of (or has already passed) the caller-supplied <paramref name="nowUtc"/>; the caller is responsible for
    /// raising an admin alert.</summary>
    Task<IReadOnlyList<DsrRequest>> GetPendingRequestsApproachingDeadlineAsync(DateTime nowUtc, double warningHoursRemaining = 12, CancellationToken ct = default);
}

/// <summary>Incident/breach-notification service (KVKK Md. 12/5 obligations).</summary>
public interface IIncidentService
{
    Task<DataBreachIncident> ReportIncidentAsync(string incidentCode, string title, string description, IncidentSeverity severity, int affectedSubjectsEstimate, string reportedBy, CancellationToken ct = default);
    Task<bool> UpdateIncidentStatusAsync(Guid incidentId, IncidentStatus status, string? remediationPlan, string handledBy, CancellationToken ct = default);
    /// <summary>
    /// Takes an external reference string plus the handler, alongside the general status update
    /// above.
    /// </summary>
    Task<bool> MarkReportedToA05Async(Guid incidentId, string a05Reference, string handledBy, CancellationToken ct = default);
    /// <summary>Returns open incidents approaching or past the 72-hour notification mark.</summary>
    Task<IReadOnlyList<DataBreachIncident>> GetBreachesApproaching72hDeadlineAsync(DateTime nowUtc, double warningHoursRemaining = 12, CancellationToken ct = default);
}

public interface IFixityService
{
    Task<FixityCheckLog> CheckFixityAsync(string targetIdentifier, string filePath, string expectedSha256, string checkedBy, CancellationToken ct = default);
    /// <summary>
    /// Takes (identifier, path, expected SHA-256) tuples and returns a list of logs, one result
    /// shape per item checked.
    /// </summary>
    Task<IReadOnlyList<FixityCheckLog>> CheckBatchFixityAsync(IEnumerable<(string targetIdentifier, string filePath, string expectedSha256)> items, string checkedBy, CancellationToken ct = default);
}

public interface IOaisPackagingService
{
    Task<ArchivalPackage> CreateSipPackageAsync(string packageIdentifier, string title, IEnumerable<string> filePaths, ArchivalMetadata metadata, string createdBy, string destinationDirectory, CancellationToken ct = default);
    /// <summary>
    /// Accepts either a directory or a zip path; reason is nullable and verifiedFileCount is
    /// returned whatever the outcome.
    /// </summary>
    Task<(bool valid, string? reason, int verifiedFileCount)> ValidatePackageAsync(string packageDirectoryOrZip, CancellationToken ct = default);
}
