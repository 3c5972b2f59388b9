/*
 * Immutable data records passed to and from archive operations: a disposal result, requests to
 * create and validate a package, the validation outcome, a stored package's details and a fixity
 * check request. Members use init-only setters, so values are fixed once object initialization
 * ends, and most string members default to empty rather than null.
 */
using System;
using System.Collections.Generic;

namespace RenreLin.Shared.DTOs;

public record DisposalResultDto
{
    public Guid Id { get; init; }
    public string DecisionNumber { get; init; } = string.Empty;
    public string ApprovedBy { get; init; } = string.Empty;
    public int ItemsCount { get; init; }
    public string DestructionMethod { get; init; } = string.Empty;
    public DateTime ExecutedAtUtc { get; init; }
    public string ExecutedBy { get; init; } = string.Empty;
    public string CertificateSha256 { get; init; } = string.Empty;
}

public record CreateSipPackageRequest
{
    public string PackageIdentifier { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public Guid DocumentId { get; init; }
    /// <summary>
    /// Starts as an empty list, so callers can add paths without a null check; record equality
    /// compares this list by reference, not by its contents.
    /// </summary>
    public List<string> FileRelativePaths { get; init; } = new();
    public string CreatedBy { get; init; } = string.Empty;
}

public record ValidatePackageRequest
{
    public string PackageIdentifier { get; init; } = string.Empty;
}

public record ValidatePackageResponse
{
    public bool IsValid { get; init; }
    /// <summary>
    /// Has no initializer, so it stays null unless set, unlike the record's other string members.
    /// </summary>
    public string Message { get; init; }
    public int FilesChecked { get; init; }
}

public record ArchivalPackageDto
{
    public Guid Id { get; init; }
    public string PackageIdentifier { get; init; } = string.Empty;
    public int PackageType { get; init; }
    public string Title { get; init; } = string.Empty;
    public string PackagePath { get; init; } = string.Empty;
    public long PackageSizeBytes { get; init; }
    public string ManifestSha256 { get; init; } = string.Empty;
    public int FilesCount { get; init; }
    public string CreatedBy { get; init; } = string.Empty;
    public DateTime CreatedAt { get; init; }
}

public record FixityCheckRequest
{
    public string TargetIdentifier { get; init; } = string.Empty;
    public string RelativePath { get; init; } = string.Empty;
    public string ExpectedSha256 { get; init; } = string.Empty;
    public string CheckedBy { get; init; } = string.Empty;
}
