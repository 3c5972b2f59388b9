/*
 * Builds a single-sheet .xlsx file from rows of strings. Both public methods first collect `Row`
 * objects through `BuildRow`. Each cell is an inline string, and a per-column delegate picks its
 * style index. `Write` then creates the package with a fixed stylesheet, optional column widths
 * and the one sheet. The style constants are positions in the stylesheet's `CellFormats` list, so
 * they only mean bold, wrap and center while that list keeps its order.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace RenreLin.Application.Services;

/// <summary>Writes simple .xlsx sheets (Open XML SDK).</summary>
public static class ExcelExportHelper
{
    /// <summary>
    /// Index 0 is the default `CellFormat`; 1 to 3 match the bold-font, wrap and center formats, in
    /// the order `Write` declares them.
    /// </summary>
    private const uint StyleBold = 1;
    private const uint StyleWrap = 2;
    private const uint StyleCenter = 3;

    /// <summary>One sheet: a header row then the rows.</summary>
    public static void CreateXlsx(string path, IReadOnlyList<string> headers, IEnumerable<IReadOnlyList<string>> rows, string sheetName)
    {
        // The header row is bold in every column; data rows below use style 0.
        var sheetRows = new List<Row> { BuildRow(headers, _ => StyleBold) };
        sheetRows.AddRange(rows.Select(r => BuildRow(r, _ => 0)));
        Write(path, sheetName, sheetRows, null);
    }

    /// <summary>
    /// A report sheet: title, project and period lines, the summary items (label / value),
    /// then the table (bold header row, rows, bold summary row).
    /// </summary>
    public static void CreateDetailedReportXlsx(
        string path,
        string title,
        string projectInfo,
        string periodInfo,
        IReadOnlyList<(string Label, string Value)> summaryItems,
        IReadOnlyList<string> headers,
        IEnumerable<IReadOnlyList<string>> rows,
        IReadOnlyList<string>? summaryRow,
        string sheetName = "Report",
        int highlightColumnIndex = -1,
        double[]? columnWidths = null,
        int[]? wrapColumns = null,
        int[]? centerColumns = null,
        int[]? boldColumns = null)
    {
        // The title, project and period lines are each a one-cell row, followed by an empty `Row`
        // with no cells that acts as a spacer.
        var sheetRows = new List<Row>
        {
            BuildRow(new[] { title }, _ => StyleBold),
            BuildRow(new[] { projectInfo }, _ => 0),
            BuildRow(new[] { periodInfo }, _ => 0),
            new Row()
        };
        foreach (var (label, value) in summaryItems)
            sheetRows.Add(BuildRow(new[] { label, value }, i => i == 0 ? StyleBold : 0));
        sheetRows.Add(new Row());
        sheetRows.Add(BuildRow(headers, _ => StyleBold));

        // A cell holds one style index, so a precedence applies: highlight or bold beats wrap, and
        // wrap beats center. Column 2 listed in both `wrapColumns` and `centerColumns` gets
        // `StyleWrap` only. The default `highlightColumnIndex` of -1 matches no column, since
        // column indexes start at 0.
        uint DataStyle(int col)
        {
            if (col == highlightColumnIndex || boldColumns?.Contains(col) == true) return StyleBold;
            if (wrapColumns?.Contains(col) == true) return StyleWrap;
            if (centerColumns?.Contains(col) == true) return StyleCenter;
            return 0;
        }

        sheetRows.AddRange(rows.Select(r => BuildRow(r, DataStyle)));
        // A null or empty summary row adds nothing, so there is no trailing blank bold row.
        if (summaryRow is { Count: > 0 })
            sheetRows.Add(BuildRow(summaryRow, _ => StyleBold));

        Write(path, sheetName, sheetRows, columnWidths);
    }

    /// <summary>
    /// Cells get no `CellReference` and rows no `RowIndex`, so their position comes from their
    /// order. A null value becomes empty text, and `Preserve` keeps leading and trailing spaces.
    /// </summary>
    private static Row BuildRow(IReadOnlyList<string> values, Func<int, uint> style)
    {
        var row = new Row();
        for (int i = 0; i < values.Count; i++)
        {
            row.Append(new Cell
            {
                DataType = CellValues.InlineString,
                InlineString = new InlineString(new Text(values[i] ?? string.Empty) { Space = SpaceProcessingModeValues.Preserve }),
                StyleIndex = style(i)
            });
        }
        return row;
    }

    private static void Write(string path, string sheetName, List<Row> rows, double[]? columnWidths)
    {
        var dir = Path.GetDirectoryName(path);
        // `GetDirectoryName` gives an empty string for a bare file name, and then there is no
        // folder to create.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        using var document = SpreadsheetDocument.Create(path, SpreadsheetDocumentType.Workbook);
        var workbookPart = document.AddWorkbookPart();
        workbookPart.Workbook = new Workbook();

        var stylesPart = workbookPart.AddNewPart<WorkbookStylesPart>();
        // Font 1 is the bold font. The first two fills, None and Gray125, are the reserved pair
        // spreadsheet applications expect. The four `CellFormats` line up with style indexes 0 to
        // 3.
        stylesPart.Stylesheet = new Stylesheet(
            new Fonts(new Font(), new Font(new Bold())),
            new Fills(new Fill(new PatternFill { PatternType = PatternValues.None }), new Fill(new PatternFill { PatternType = PatternValues.Gray125 })),
            new Borders(new Border()),
            new CellFormats(
                new CellFormat(),
                new CellFormat { FontId = 1, ApplyFont = true },
                new CellFormat(new Alignment { WrapText = true }) { ApplyAlignment = true },
                new CellFormat(new Alignment { Horizontal = HorizontalAlignmentValues.Center }) { ApplyAlignment = true }));

        var worksheetPart = workbookPart.AddNewPart<WorksheetPart>();
        var worksheet = new Worksheet();
        if (columnWidths is { Length: > 0 })
        {
            var columns = new Columns();
            // Widths map by position to 1-based columns: `[20, 40]` sets column A to 20 and column
            // B to 40.
            for (int i = 0; i < columnWidths.Length; i++)
                columns.Append(new Column { Min = (uint)(i + 1), Max = (uint)(i + 1), Width = columnWidths[i], CustomWidth = true });
            worksheet.Append(columns);
        }
        var sheetData = new SheetData();
        sheetData.Append(rows);
        worksheet.Append(sheetData);
        worksheetPart.Worksheet = worksheet;

        var sheets = workbookPart.Workbook.AppendChild(new Sheets());
        sheets.Append(new Sheet
        {
            Id = workbookPart.GetIdOfPart(worksheetPart),
            SheetId = 1,
            Name = sheetName.Length > 31 ? sheetName[..31] : sheetName
        });
        workbookPart.Workbook.Save();
    }
}
