/*
 * Shared request record that carries the target entity, a relative path, a size and an optional
 * checksum for a file upload.
 */
using System;

namespace RenreLin.Shared.DTOs;

public record FileUploadRequest
{
    public Guid EntityId { get; init; }
    public string EntityType { get; init; } = string.Empty;
    public string RelativePath { get; init; } = string.Empty;
    public long FileSize { get; init; }
    public string? Checksum { get; init; }
}
