/*
 * Checks that the dashboard's page statistics count only live pages, both across all data and for
 * one project, whether or not the statistics indexes exist. One document gets three pages: the
 * first is approved and OCRed, and the third is deleted. A second document with one page is
 * deleted outright. In both index cases two pages remain, one approved and completed and one not
 * checked with no OCR.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RenreLin.Application.Services;
using RenreLin.Domain.Enums;
using RenreLin.Domain.Interfaces;
using RenreLin.Persistence;

namespace RenreLin.Application.Tests;

public class DashboardTests : IDisposable
{
    private readonly ServicesTestHost _host = new();

    public void Dispose() => _host.Dispose();

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Dashboard_counts_the_live_pages_by_qc_and_ocr_state(bool withoutIndexes)
    {
        var (project, batch, document) = await _host.CreateDocumentAsync();
        var pages = await _host.AddPagesAsync(batch, document, ServicesTestHost.DrawPage("1"), ServicesTestHost.DrawPage("2"), ServicesTestHost.DrawPage("3"));
        // This second document and its single page are deleted below, so neither may appear in
        // either count.
        var (_, otherBatch, gone) = await _host.CreateDocumentAsync("HS-02");
        await _host.AddPagesAsync(otherBatch, gone, ServicesTestHost.DrawPage("4"));
        await _host.InScopeAsync(async sp =>
        {
            (pages[0].QcStatus, pages[0].OcrStatus) = (QcStatus.Approved, OcrStatus.Completed);
            await sp.GetRequiredService<IPageRepository>().UpdateAsync(pages[0]);
            await sp.GetRequiredService<IPageRepository>().DeleteAsync(pages[2].Id);
            await sp.GetRequiredService<IDocumentRepository>().DeleteAsync(gone.Id);
            // An older database without the statistics indexes: the SQL with INDEXED BY fails and EF counts instead.
            if (withoutIndexes)
                await sp.GetRequiredService<AppDbContext>().Database.ExecuteSqlRawAsync("DROP INDEX IX_Pages_StatsCover; DROP INDEX IX_Documents_Active;");
        });

        var (all, ofProject) = await _host.InScopeAsync(async sp =>
        {
            var stats = sp.GetRequiredService<DashboardStatisticsService>();
            // Passing null asks for all projects; the two snapshots must agree because the only
            // other document was deleted.
            return (await stats.GetPageStatisticsAsync(null), await stats.GetPageStatisticsAsync(project.Id));
        });

        foreach (var snapshot in new[] { all, ofProject })
        {
            Assert.Equal(2, snapshot.TotalPages);
            Assert.Equal((1, 1), (snapshot.Qc(QcStatus.Approved), snapshot.Qc(QcStatus.NotChecked)));
            Assert.Equal((1, 1), (snapshot.Ocr(OcrStatus.Completed), snapshot.Ocr(OcrStatus.None)));
        }
        // Only a lower bound is asserted: the project's byte total must cover at least the file
        // sizes of the two live pages.
        Assert.True(ofProject.TotalBytes >= pages.Take(2).Sum(p => p.FileSize));
    }
}
