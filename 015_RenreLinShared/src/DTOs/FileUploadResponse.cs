/*
 * Carries a file upload's result: a success flag, the storage path and optional error text.
 */
namespace RenreLin.Shared.DTOs;

public record FileUploadResponse
{
    public string StoragePath { get; init; } = string.Empty;
    public bool Success { get; init; }
    public string? ErrorMessage { get; init; }
}
