/*
 * Holds the outcome of one sync cycle: whether it succeeded, how many records were processed,
 * failed or conflicted, an optional error message, and a UTC completion time set when the result
 * is created.
 */
using RenreLin.Shared.DTOs;

namespace RenreLin.Sync.Models;

public record SyncResult
{
    public bool Success { get; init; }
    public int ProcessedCount { get; init; }
    public int FailedCount { get; init; }
    public int ConflictCount { get; init; }
    public List<ConflictInfo> Conflicts { get; init; } = new();
    public string? ErrorMessage { get; init; }
    public DateTime CompletedAt { get; init; } = DateTime.UtcNow;
}
