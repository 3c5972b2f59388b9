/*
 * Exports the detailed production report to .xlsx and reads the single sheet back as rows of cell
 * text, checking the title, project name, totals, per-batch line and totals line. A second test
 * checks the OCR confidence bands and the QC error breakdown computed from page confidences and
 * rejection notes.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Microsoft.Extensions.DependencyInjection;
using RenreLin.Application.Services;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;
using RenreLin.Domain.Interfaces;

namespace RenreLin.Application.Tests;

public class ReportTests : IDisposable
{
    private readonly ServicesTestHost _host = new();

    public void Dispose() => _host.Dispose();

    /// <summary>
    /// Flattens the workbook's only worksheet into rows of cell InnerText; Single throws if the
    /// export wrote more than one sheet.
    /// </summary>
    private static List<List<string>> ReadRows(string xlsx)
    {
        using var sheet = SpreadsheetDocument.Open(xlsx, false);
        // Cells are taken in document order, so a row's list positions follow the cells written,
        // not column letters.
        return sheet.WorkbookPart!.WorksheetParts.Single().Worksheet.Descendants<Row>()
            .Select(r => r.Elements<Cell>().Select(c => c.InnerText).ToList()).ToList();
    }

    [Fact]
    public async Task Production_report_is_written_to_xlsx_with_the_batch_counts()
    {
        var (project, batch, document) = await _host.CreateDocumentAsync();
        // Three pages in the first batch; a fourth page is added in a second batch below.
        var pages = await _host.AddPagesAsync(batch, document, ServicesTestHost.DrawPage("1"), ServicesTestHost.DrawPage("2"), ServicesTestHost.DrawPage("3"));
        await _host.InScopeAsync(async sp =>
        {
            var repo = sp.GetRequiredService<IPageRepository>();
            (pages[0].QcStatus, pages[0].OcrConfidence) = (QcStatus.Approved, 90);
            (pages[1].QcStatus, pages[1].OcrConfidence) = (QcStatus.Rejected, 60);
            // Page one Approved at 90, page two Rejected at 60, page three untouched.
            await repo.UpdateRangeAsync(pages);
        });
        // A second batch in the same project, so the project totals span both batches.
        var other = new Batch { ProjectId = project.Id, Code = "LO-02" };
        var otherDocument = new Document { BatchId = other.Id, Code = "HS-02", Title = "Hồ sơ HS-02" };
        await _host.InScopeAsync(async sp =>
        {
            await sp.GetRequiredService<IBatchRepository>().AddAsync(other);
            await sp.GetRequiredService<IDocumentRepository>().AddAsync(otherDocument);
        });
        // Reports are written under the host's folder.
        await _host.AddPagesAsync(other, otherDocument, ServicesTestHost.DrawPage("4"));
        var path = Path.Combine(_host.Dir, "reports", "bao_cao.xlsx");

        // Null for the two middle arguments leaves the report unfiltered by them.
        await _host.InScopeAsync(sp => sp.GetRequiredService<ReportService>().ExportDetailedReportXlsxAsync(project.Id, null, null, path));

        var rows = ReadRows(path);
        Assert.Equal(new[] { "BÁO CÁO THỐNG KÊ SỐ HÓA & NGHIỆM THU TÀI LIỆU" }, rows[0]);
        Assert.Equal(project.Name, rows[1][0]);
        // Four pages across both batches.
        Assert.Contains(rows, r => r.SequenceEqual(new[] { "Sản lượng trang trong kỳ", "4" }));
        // Mean confidence of the pages that have one: (90 + 60) / 2 = 75.0.
        Assert.Contains(rows, r => r.SequenceEqual(new[] { "Điểm tin cậy OCR TB", "75.0%" }));
        // One Approved and one Rejected give 50.0%; the third page with no QC result does not
        // lower the rate.
        Assert.Contains(rows, r => r.SequenceEqual(new[] { "Tỷ lệ đạt chuẩn QC", "50.0%" }));
        var line = rows.Single(r => r.Count > 2 && r[2] == batch.Code);
        // Columns from the sixth onward of the first batch's line; 33.3 is one page out of three
        // and 75.0 the mean confidence.
        Assert.Equal(new[] { "1", "3", "1", "1", "0", "33.3", "75.0" }, line.Skip(5).Take(7));
        // The last row is the totals line, with the mean confidence in its twelfth cell.
        Assert.Equal(("TỔNG CỘNG", "75.0"), (rows[^1][0], rows[^1][11]));
    }

    [Fact]
    public async Task Ocr_and_qc_reports_group_the_pages()
    {
        var (project, batch, document) = await _host.CreateDocumentAsync();
        // Three pages given confidences 95, 80 and 40; the last two are rejected with different
        // notes.
        var pages = await _host.AddPagesAsync(batch, document, ServicesTestHost.DrawPage("1"), ServicesTestHost.DrawPage("2"), ServicesTestHost.DrawPage("3"));
        await _host.InScopeAsync(async sp =>
        {
            (pages[0].OcrConfidence, pages[1].OcrConfidence, pages[2].OcrConfidence) = (95, 80, 40);
            (pages[1].QcStatus, pages[1].Notes) = (QcStatus.Rejected, "Ảnh bị nghiêng");
            (pages[2].QcStatus, pages[2].Notes) = (QcStatus.Rejected, "Trang trắng");
            await sp.GetRequiredService<IPageRepository>().UpdateRangeAsync(pages);
        });

        // Both reports are read in one scope.
        var (ocr, qc) = await _host.InScopeAsync(async sp =>
        {
            var reports = sp.GetRequiredService<ReportService>();
            return (await reports.GetOcrConfidenceDistributionAsync(project.Id, null, null), await reports.GetQcErrorBreakdownAsync(project.Id, null, null));
        });

        // One page per band; the mean (95 + 80 + 40) / 3 = 71.67 is expected rounded to 71.7.
        Assert.Equal((1, 1, 1, 71.7), (ocr.HighConfidenceCount, ocr.MediumConfidenceCount, ocr.LowConfidenceCount, ocr.AvgConfidence));
        // Each rejection note falls into its own category; Order sorts the tuples so the
        // comparison does not depend on the order the report returns.
        Assert.Equal(new[] { ("Nghiêng lệch góc (> 2°)", 1), ("Trang trắng chưa loại bỏ", 1) }, qc.Select(c => (c.Category, c.Count)).Order());
    }
}
