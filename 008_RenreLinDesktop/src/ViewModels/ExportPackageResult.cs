/*
 * Carries an export's zip path plus its document and file counts.
 */
namespace RenreLin.ViewModels;

public sealed record ExportPackageResult(string ZipPath, int DocumentCount, int FileCount);
