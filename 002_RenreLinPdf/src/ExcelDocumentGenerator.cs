using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using RenreLin.Ocr.Abstractions;

namespace RenreLin.Pdf;

/// <summary>
/// Writes OCR results to an Excel workbook (.xlsx), one row per page.
/// </summary>
public class ExcelDocumentGenerator
{
    public string GenerateOcrExcel(
        IReadOnlyList<(int PageNumber, OcrResult? OcrResult, string? RawText)> pages,
        string outputPath,
        string title)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputPath))!);

        using var document = SpreadsheetDocument.Create(outputPath, DocumentFormat.OpenXml.SpreadsheetDocumentType.Workbook);
        document.PackageProperties.Title = title;

        var workbookPart = document.AddWorkbookPart();
        var worksheetPart = workbookPart.AddNewPart<WorksheetPart>();
        var sheetData = new SheetData(new Row(TextCell("Trang"), TextCell("Nội dung OCR")));

        foreach (var (pageNumber, ocrResult, rawText) in pages)
        {
            var text = string.IsNullOrWhiteSpace(rawText) ? ocrResult?.FullText ?? string.Empty : rawText;
            sheetData.Append(new Row(new Cell { DataType = CellValues.Number, CellValue = new CellValue(pageNumber) }, TextCell(text)));
        }

        worksheetPart.Worksheet = new Worksheet(sheetData);
        workbookPart.Workbook = new Workbook(new Sheets(new Sheet { Id = workbookPart.GetIdOfPart(worksheetPart), SheetId = 1, Name = "OCR" }));

        return outputPath;
    }

    private static Cell TextCell(string text) =>
        new() { DataType = CellValues.InlineString, InlineString = new InlineString(new Text(text)) };
}
