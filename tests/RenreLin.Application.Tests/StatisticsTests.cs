/*
 * Feeds a scan statistics collector a two-page session with fixed timestamps and saves snapshots
 * through the scoped statistics service. It then checks that the stored session, its per-page
 * rows, the step totals, the latest-session lookup and the per-project aggregate read back with
 * the derived numbers.
 */
using Microsoft.Extensions.DependencyInjection;
using RenreLin.Application.Services;
using RenreLin.Domain.Interfaces;
using RenreLin.Domain.ValueObjects;

namespace RenreLin.Application.Tests;

public class StatisticsTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own host, which xUnit disposes after the test through
    /// IDisposable.
    /// </summary>
    private readonly ServicesTestHost _host = new();

    public void Dispose() => _host.Dispose();

    [Fact]
    public async Task Scan_session_statistics_are_recorded_and_read_back()
    {
        var (project, batch, document) = await _host.CreateDocumentAsync();
        var pages = await _host.AddPagesAsync(batch, document, ServicesTestHost.DrawPage("1"), ServicesTestHost.DrawPage("2"));
        // All times are offsets from t0: prepare runs from 0 to 2 s, scanning from 2 to 10 s, and
        // OCR finishes at 15 s, which gives the 2000, 8000 and 15000 ms checked below.
        var t0 = new DateTime(2026, 12, 1, 8, 0, 0, DateTimeKind.Utc);
        var collector = new ScanStatisticsCollector();
        collector.StartSession(t0, project.Id, batch.Id, project.Code, batch.Code, "Fujitsu fi-7160", true, 300);
        collector.MarkScanStarted(t0.AddSeconds(2));
        for (int i = 0; i < 2; i++)
        {
            collector.RecordPageScan(i, pages[i].Id, i + 1, 800, t0.AddSeconds(3 + i));
            // Each page records Deskew at 150 ms and Despeckle at 50 ms, so over two pages the
            // step totals are 300 and 100 with count 2.
            collector.RecordProcessing(i, 400, success: true, new[] { ("Deskew", 150L), ("Despeckle", 50L) }, isBlank: false);
            // Only page 0's OCR succeeds, at 92.5, so one page completes OCR, the other fails at
            // the Ocr stage, and the average confidence comes from that single value.
            collector.RecordOcr(i, 1000, success: i == 0, i == 0 ? 92.5 : null);
        }
        collector.MarkScanCompleted(t0.AddSeconds(10));
        collector.MarkOcrCompleted(t0.AddSeconds(15));
        collector.SetStatus(ScanStatisticsStatus.Completed);
        using var scope = _host.Services.CreateScope();
        var service = scope.ServiceProvider.GetRequiredService<IScanStatisticsService>();

        // A second snapshot is saved after adding a 300 ms queue wait for page 1, under the same
        // collector Id. The reread shows the 300 ms, and the aggregate still counts one session.
        await service.SaveAsync(collector.BuildSnapshot());
        collector.RecordQueueWait(1, 300);
        await service.SaveAsync(collector.BuildSnapshot());

        var read = await service.GetSessionAsync(collector.Id);
        Assert.NotNull(read);
        Assert.Equal((ScanStatisticsStatus.Completed, "Fujitsu fi-7160", 300, true), (read!.Status, read.ScannerName, read.Dpi, read.IsDuplex));
        Assert.Equal((15_000L, 2_000L, 8_000L, 300L), (read.TotalDurationMs, read.PrepareDurationMs, read.ScanDurationMs, read.QueueWaitTotalMs));
        Assert.Equal((2, 2, 1, 1, 92.5), (read.PagesReceived, read.PagesProcessed, read.PagesOcrCompleted, read.PagesFailed, read.AverageOcrConfidence!.Value));
        Assert.Equal(new[] { (pages[0].Id, (string?)null), (pages[1].Id, "Ocr") }, read.Pages.Select(p => (p.PageId!.Value, p.FailureStage)));
        Assert.Equal(new[] { ("Deskew", 2, 300L), ("Despeckle", 2, 100L) }, read.Steps.Select(s => (s.StepName, s.Count, s.TotalMs)));
        Assert.Equal(collector.Id, (await service.GetLatestAsync(document.Id, null))!.Id);
        var aggregate = await service.GetAggregateAsync(new ScanStatisticsFilter { ProjectId = project.Id });
        Assert.Equal((1, 2, 1), (aggregate.SessionCount, aggregate.PageCount, aggregate.FailedPageCount));
    }
}
