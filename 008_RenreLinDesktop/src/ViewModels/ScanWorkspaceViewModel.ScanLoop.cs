using System.IO;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RenreLin.Application.Services;
using RenreLin.Barcode;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Interfaces;
using RenreLin.Persistence;
using RenreLin.Scanner.Abstractions;

namespace RenreLin.ViewModels;

public partial class ScanWorkspaceViewModel
{
    // Quota ran out while the feeder is still drained: keep the operator informed in the status bar;
    // the dialog is shown once at the end of the scan.
    private Action _showQuotaExceededMessage => () =>
    {
        // The quota is checked again when this runs on the UI thread, so the status bar shows the
        // message current at that moment. If the quota is valid again, the status is left
        // unchanged.
        if (!_licenseManager.ValidatePhysicalPageQuota(out var quotaMessage))
            StatusText = quotaMessage;
    };

    // No page fitted in the quota: show the quota message alone (no processed-pages summary).
    private Action _showQuotaStatusMessageOnly => () =>
        ShowScanMessageBox(StatusText, LocalizationService.Instance["scanpipe.S002"], MessageBoxImage.Warning);

    /// <summary>
    /// Pages of one scan run: a single feeder pass, or an auto-scan session that keeps
    /// scanning each new stack until it is stopped (RequestAutoScanStop) or idles out.
    /// </summary>
    private IAsyncEnumerable<ScannedPage> BuildScanPageStream(IScannerDevice scanner, CancellationToken ct)
    {
        // A single pass is returned as-is. No graceful-stop source is created for it.
        if (!IsAutoScanEnabled)
            return scanner.ScanAsync(ct);

        // Each auto-scan run gets a new graceful-stop source and the previous one is disposed. The
        // run sees only this source as GracefulStop, separate from ct.
        _autoScanStopCts?.Dispose();
        _autoScanStopCts = new CancellationTokenSource();
        // The idle delay is clamped to 2–300 seconds and then converted to milliseconds. For
        // example, 1 becomes 2000 ms and 600 becomes 300000 ms.
        return _autoScanCoordinator.RunAsync(scanner, new AutoScanOptions
        {
            IdleDelayMs = Math.Clamp(AutoScanIdleDelaySeconds, 2, 300) * 1000,
            GracefulStop = _autoScanStopCts.Token
        }, ct);
    }

    /// <summary>Deferred OCR of one scanned page (then metadata extraction when enabled).</summary>
    private async Task RunOcrAsync(Page page, CancellationToken ct)
    {
        try
        {
            // This method uses its own scope because it runs after the scan has returned. It reads
            // only entities loaded in that scope.
            using var scope = _scopeFactory.CreateScope();
            var ocr = scope.ServiceProvider.GetRequiredService<OcrService>();
            var pages = scope.ServiceProvider.GetRequiredService<IPageRepository>();
            var docs = scope.ServiceProvider.GetRequiredService<IDocumentRepository>();

            var pageInScope = await pages.GetByIdAsync(page.Id, ct);
            // If the page or its document was deleted after scanning, there is nothing to
            // recognize and the method returns quietly.
            if (pageInScope is null) return;
            var doc = await docs.GetByIdAsync(pageInScope.DocumentId, ct);
            if (doc is null) return;

            var ocrResult = await ocr.RecognizePageAsync(pageInScope, GetOcrProfileForSelectedScanProfile(), SelectedProject?.Code, doc.Code, ct);
            AddToOcrCache(pageInScope.Id, ocrResult);

            if (IsAutoMetadataEnabled && ocrResult.Success)
            {
                var meta = scope.ServiceProvider.GetRequiredService<MetadataService>();
                // An empty barcode list is passed, so metadata comes only from the OCR text and
                // the file name.
                await meta.AutoExtractMetadataAsync(doc, new List<BarcodeResult>(), ocrResult.FullText, Path.GetFileName(pageInScope.OriginalFilePath), ct);
            }

            // Page view-model state is changed only on the dispatcher thread.
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                if (FindPageViewModel(pageInScope.Id) is { } pageVm)
                    pageVm.OcrStatus = pageInScope.OcrStatus;
                if (SelectedPage?.Id == pageInScope.Id)
                    ApplyOcrResultForDisplay(ocrResult, null);
            });
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Cancellation ends quietly. Any other failure is recorded against the page and does
            // not reach the caller, so the caller's loop moves on to the next page.
            RegisterBackgroundFailure(page.Id, "OCR", ex);
        }
    }

    /// <summary>Reloads the boundary markers of the selected batch from the database and applies them to the pages.</summary>
    private async Task RefreshBreakPointMarkersAsync()
    {
        if (SelectedBatch is null) return;
        var batchId = SelectedBatch.Id;

        List<PageBoundary> boundaries;
        using (var scope = _scopeFactory.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            // This query is left unexecuted. EF Core turns the Contains into a subquery, so the
            // boundaries load in one round-trip.
            var sessionIds = db.ScanSessions.Where(s => s.BatchId == batchId).Select(s => s.Id);
            boundaries = await db.PageBoundaries.AsNoTracking()
                .Where(b => sessionIds.Contains(b.ScanSessionId))
                .OrderBy(b => b.BoundaryIndex)
                .ToListAsync();
        }

        await RunOnUiThreadAsync(() =>
        {
            // The marker list is rebuilt from scratch in BoundaryIndex order on the UI thread.
            BreakPointMarkers.Clear();
            foreach (var b in boundaries)
            {
                BreakPointMarkers.Add(new BreakPointMarker
                {
                    BoundaryId = b.Id,
                    RightRawPageId = b.RightRawPageId,
                    LeftRawPageId = b.LeftRawPageId,
                    BoundaryIndex = b.BoundaryIndex,
                    Status = b.Status,
                    IsSplit = b.IsSplit ?? false,
                    Reason = b.Reason ?? string.Empty,
                    SourceText = DescribeDecisionSource(b.DecisionSource)
                });
            }

            // The attention count and the two derived flags are refreshed before the markers are
            // applied to pages.
            BreakPendingReviewCount = BreakPointMarkers.Count(m => m.NeedsOperatorAttention);
            OnPropertyChanged(nameof(HasBreakPointsNeedingReview));
            OnPropertyChanged(nameof(HasBreakPointMarkers));
            ApplyBreakMarkersToPages();
            return Task.CompletedTask;
        });
    }

    /// <summary>Runs the break-point analysis on the batch pages that were never analysed (no raw page yet).</summary>
    private async Task EnsureBatchPagesAnalyzedAsync(Guid batchId, CancellationToken ct = default)
    {
        List<Page> notAnalyzed;
        using (var scope = _scopeFactory.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            // Only live pages with no RawPageId are selected, skipping documents archived by a
            // resplit. They are ordered by document SortOrder and then PageNumber, so the analysis
            // sees them in batch order.
            notAnalyzed = await db.Pages.AsNoTracking()
                .Where(p => p.Document!.BatchId == batchId && !p.Document.IsArchivedByResplit && !p.IsDeleted && p.RawPageId == null)
                .OrderBy(p => p.Document!.SortOrder).ThenBy(p => p.PageNumber)
                .ToListAsync(ct);
        }

        // An empty result does nothing. Document structure is not applied on this path
        // (applyStructure: false).
        if (notAnalyzed.Count > 0)
            await AnalyzeAndSplitImportedPagesAsync(notAnalyzed, ct, applyStructure: false);
    }
}
