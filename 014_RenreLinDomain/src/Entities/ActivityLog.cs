using System;
using RenreLin.Domain.Common;

namespace RenreLin.Domain.Entities;

/// <summary>
/// Audit entry. Category, Action and Level are free strings, so the listed values are conventions
/// only and nothing here rejects others.
/// </summary>
public class ActivityLog : BaseEntity
{
    public string Category { get; set; } = string.Empty; // System, Auth, Batch, Document, License
    public string Action { get; set; } = string.Empty;   // e.g. UserLogin, BatchCreated, LicenseActivated
    public string? Description { get; set; }             // Human readable description
    public Guid? EntityId { get; set; }                  // Target Entity ID (BatchId, DocumentId, LicenseId)
    public string? EntityType { get; set; }              // Target Entity Type (Batch, Document, License)
    public string? Data { get; set; }                    // JSON metadata for structured search

    public string? UserId { get; set; }
    public string? UserName { get; set; }
    public string? UserRole { get; set; }

    public string? IpAddress { get; set; }
    public string? DeviceName { get; set; }
    /// <summary>
    /// Defaults to Info when the creator sets no level.
    /// </summary>
    public string Level { get; set; } = "Info"; // Info, Warning, Error
}
