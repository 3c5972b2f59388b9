/*
 * Four diff outcomes; Unchanged is zero and is what default produces.
 */
namespace RenreLin.Application.Services;

public enum DocumentDiffKind
{
    Unchanged,
    Resized,
    Created,
    Archived
}
