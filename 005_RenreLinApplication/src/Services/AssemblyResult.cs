/*
 * Mutable result of an assembly commit: a success flag, error messages, the created documents, and
 * separately set document and page counts.
 */
using RenreLin.Domain.Entities;

namespace RenreLin.Application.Services;

/// <summary>Outcome of DocumentAssemblyService.CommitAsync.</summary>
public class AssemblyResult
{
    public bool Success { get; set; }
    public List<string> Errors { get; } = new();
    public List<Document> CreatedDocuments { get; } = new();
    public int DocumentsCreated { get; set; }
    public int TotalPages { get; set; }
}
