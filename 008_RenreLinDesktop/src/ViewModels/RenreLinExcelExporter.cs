/*
 * Orders report rows in memory by an optional group column and then an optional sort column. It
 * then hands the ordered rows, with the title, project and period info, KPIs, headers and summary
 * row, to ExcelExportHelper.CreateDetailedReportXlsx, which writes the file.
 */
using System.Globalization;
using RenreLin.Application.Services;

namespace RenreLin.ViewModels;

/// <summary>Writes the documents report sheet, rows grouped by one column and sorted by another.</summary>
public static class RenreLinExcelExporter
{
    public static void Export(
        string filePath,
        string reportTitle,
        IReadOnlyList<string> headers,
        IEnumerable<IReadOnlyList<string>> rows,
        IReadOnlyList<(string Label, string Value)> kpis,
        string projectInfo,
        string periodInfo,
        IReadOnlyList<string>? summaryRow,
        int groupByColumnIndex = -1,
        int sortByColumnIndex = -1)
    {
        // An index of -1 gives every row the same empty key, and LINQ OrderBy is stable, so rows
        // keep their incoming order on that level. Group keys compare by current culture and sort
        // keys compare ordinally.
        var ordered = rows
            .OrderBy(r => groupByColumnIndex >= 0 ? r[groupByColumnIndex] : string.Empty, StringComparer.CurrentCulture)
            .ThenBy(r => sortByColumnIndex >= 0 ? SortKey(r[sortByColumnIndex]) : string.Empty, StringComparer.Ordinal)
            .ToList();

        ExcelExportHelper.CreateDetailedReportXlsx(
            filePath, reportTitle, projectInfo, periodInfo, kpis, headers, ordered, summaryRow);
    }

    /// <summary>
    /// A text in dd/MM/yyyy HH:mm form is turned into yyyyMMddHHmm, with year first, so ordinal
    /// comparison follows time rather than day-of-month. Any other text is compared as it is.
    /// </summary>
    private static string SortKey(string value) =>
        DateTime.TryParseExact(value, "dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            ? date.ToString("yyyyMMddHHmm", CultureInfo.InvariantCulture)
            : value;
}
