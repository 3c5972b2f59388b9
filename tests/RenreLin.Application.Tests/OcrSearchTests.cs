/*
 * Runs pages through the OCR queue and then the full-text search, each test on its own
 * ServicesTestHost. OcrDocumentsAsync enqueues documents and waits for the queue's completion
 * event. SearchAsync turns the SearchService hits into page ids that still exist. The tests cover
 * the licence gate on OCR, the per-page JSON written to disk, rebuilding the index from those
 * files, migrating an index table in an older layout, and a document left partly OCRed when one
 * page image is missing. Trial licence state is reset or activated per test, which is why the
 * collection runs on its own.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RenreLin.Application.Services;
using RenreLin.Domain.Enums;
using RenreLin.Domain.Interfaces;
using RenreLin.License;
using RenreLin.Ocr.Abstractions;
using RenreLin.Persistence;

namespace RenreLin.Application.Tests;

// Trial licence state is process-wide: the tests that OCR run alone.
[CollectionDefinition(nameof(OcrSearchTests), DisableParallelization = true)]
public sealed class OcrSearchCollection;

/// <summary>
/// Joins the collection defined above, so these tests never overlap with another collection.
/// </summary>
[Collection(nameof(OcrSearchTests))]
public class OcrSearchTests : IDisposable
{
    /// <summary>
    /// A new host for each test, because xUnit builds a new class instance per test; Dispose tears
    /// it down.
    /// </summary>
    private readonly ServicesTestHost _host = new();

    public void Dispose() => _host.Dispose();

    /// <summary>
    /// Every OCR run here reads English only.
    /// </summary>
    private static readonly OcrProfile Profile = new() { Languages = "eng" };

    // The documents screen's OCR: the queue OCRs every page of the documents one after another.
    private async Task OcrDocumentsAsync(params Guid[] documentIds)
    {
        var queue = _host.Services.GetRequiredService<OcrQueueService>();
        // RunContinuationsAsynchronously keeps the awaiting test from running inline on the thread
        // that raises JobCompleted.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Subscribed before enqueueing so a fast job cannot finish unseen; TrySetResult tolerates
        // the event being raised more than once.
        queue.JobCompleted += (_, _) => done.TrySetResult();
        await queue.EnqueueDocumentsAsync(documentIds, Profile);
        // A stuck queue fails the test with a TimeoutException after two minutes instead of
        // hanging the run.
        await done.Task.WaitAsync(TimeSpan.FromMinutes(2));
    }

    // The search screen: FTS hits joined to the live pages (deleted pages and documents drop out).
    private Task<List<Guid>> SearchAsync(string query) => _host.InScopeAsync(async sp =>
    {
        var search = sp.GetRequiredService<SearchService>();
        // The FTS table is set up before the first query.
        await search.InitializeFtsAsync();
        // Caps the search at 200 hits and keeps only their page ids.
        var hits = (await search.SearchAsync(query, 200)).Select(r => r.PageId).ToList();
        // The hits are filtered against the Pages table, so a page soft-deleted after indexing is
        // dropped even while its text stays in the index.
        return await sp.GetRequiredService<AppDbContext>().Pages.Include(p => p.Document)
            .Where(p => hits.Contains(p.Id) && !p.IsDeleted).Select(p => p.Id).ToListAsync();
    });

    [Fact]
    public async Task Ocred_pages_are_found_by_a_word_on_them_until_their_document_is_deleted()
    {
        // Clears any trial left by another test so the first OCR pass runs unlicensed.
        TrialTracker.ResetTrialForTesting();
        var (project, batch, document) = await _host.CreateDocumentAsync();
        var pages = await _host.AddPagesAsync(batch, document,
            ServicesTestHost.DrawPage("Invoice for the harbour warehouse"),
            ServicesTestHost.DrawPage("Delivery receipt signed in Saigon"));

        // Without a licence the OCR engine refuses every page.
        await OcrDocumentsAsync(document.Id);
        var refused = await _host.InScopeAsync(sp => sp.GetRequiredService<IPageRepository>().GetByDocumentIdAsync(document.Id));
        // The refused pass still marks every page Failed rather than leaving it pending, and
        // indexes nothing.
        Assert.All(refused, p => Assert.Equal(OcrStatus.Failed, p.OcrStatus));
        Assert.Empty(await SearchAsync("saigon"));

        // With a trial active, the same documents are enqueued again.
        await _host.ActivateTrialAsync();
        await OcrDocumentsAsync(document.Id);

        var stored = await _host.InScopeAsync(sp => sp.GetRequiredService<IPageRepository>().GetByDocumentIdAsync(document.Id));
        Assert.All(stored, p => Assert.Equal(OcrStatus.Completed, p.OcrStatus));
        // Two clean rendered lines are expected to read with a confidence between 60 and 100.
        Assert.All(stored, p => Assert.InRange(p.OcrConfidence!.Value, 60, 100));
        var doc = await _host.InScopeAsync(sp => sp.GetRequiredService<IDocumentRepository>().GetByIdAsync(document.Id));
        Assert.Equal(OcrStatus.Completed, doc!.OcrStatus);
        // The OCR result of each page is stored as <page id>.json under the batch's ocr folder in
        // the project storage.
        Assert.True(File.Exists(Path.Combine(project.StoragePath, "batches", batch.Code, "ocr", $"{pages[1].Id}.json")));
        // The lower-case query finds the page with "Saigon", and the word only matches the second
        // page.
        Assert.Equal(new[] { pages[1].Id }, await SearchAsync("saigon"));
        Assert.Equal(new[] { pages[0].Id }, await SearchAsync("Harbour warehouse"));
        Assert.Contains("Delivery receipt", await _host.InScopeAsync(sp => sp.GetRequiredService<SearchService>().GetPageOcrTextAsync(pages[1].Id)));

        await _host.InScopeAsync(async sp =>
        {
            // Pages and then the document are deleted in one scope.
            foreach (var page in pages) await sp.GetRequiredService<IPageRepository>().DeleteAsync(page.Id);
            await sp.GetRequiredService<IDocumentRepository>().DeleteAsync(document.Id);
        });

        // The deleted pages no longer come back from SearchAsync.
        Assert.Empty(await SearchAsync("saigon"));
    }

    [Fact]
    public async Task Index_is_rebuilt_from_the_ocr_files_on_disk()
    {
        await _host.ActivateTrialAsync();
        var (_, batch, document) = await _host.CreateDocumentAsync();
        var page = (await _host.AddPagesAsync(batch, document, ServicesTestHost.DrawPage("Quarterly archive report")))[0];
        await OcrDocumentsAsync(document.Id);
        // Empties the index while the OCR JSON files stay on disk.
        await _host.InScopeAsync(sp => sp.GetRequiredService<SearchService>().ClearIndexAsync());
        Assert.Empty(await SearchAsync("quarterly"));

        // Rebuilds purely from the files written by the OCR pass.
        var result = await _host.InScopeAsync(sp => sp.GetRequiredService<SearchService>().RebuildFromOcrFilesAsync());

        // One file on disk: one processed, one indexed, none failed.
        Assert.Equal((1, 1, 0), (result.Processed, result.Indexed, result.Failed));
        Assert.Equal(new[] { page.Id }, await SearchAsync("quarterly"));
    }

    // The index an older version left: contentless, or without the project column; its map points at rowids 1 and 3.
    [Theory]
    [InlineData("PageId, OcrText, content=''", null)]
    [InlineData("PageId, DocumentId, DocumentCode, PageNumber, OcrText", "third page")]
    public async Task Older_index_is_migrated_with_its_map_in_step(string columns, string? textOfThirdRow)
    {
        // Page ids for rowid 1, rowid 3, and a page indexed after the migration.
        var (first, third, added) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        // Builds an index table in the given column layout by hand and a map pointing at rowids 1
        // and 3, with no row 2.
        await _host.InScopeAsync(sp => sp.GetRequiredService<AppDbContext>().Database.ExecuteSqlRawAsync($@"
CREATE VIRTUAL TABLE OcrTextSearch USING fts5({columns});
CREATE TABLE OcrTextSearchMap(PageId TEXT NOT NULL PRIMARY KEY, RowId INTEGER NOT NULL UNIQUE, IndexedAt TEXT NOT NULL);
INSERT INTO OcrTextSearch(rowid, PageId, OcrText) VALUES (1, '{first}', 'first page'), (3, '{third}', 'third page');
INSERT INTO OcrTextSearchMap VALUES ('{first}', 1, ''), ('{third}', 3, '');"));

        await _host.InScopeAsync(async sp =>
        {
            var search = sp.GetRequiredService<SearchService>();
            // A contentless table (content='') keeps no text to return, so null is expected; the
            // other layout still yields "third page".
            Assert.Equal(textOfThirdRow, await search.GetPageOcrTextAsync(third));
            await search.IndexPageAsync(added, Guid.NewGuid(), "PRJ-01", "HS-01", 1, "harbour ledger");
            // Single: the new page must be the only hit and come back under its own id, so the
            // migrated table and its map have to agree.
            Assert.Equal(added, Assert.Single(await search.SearchAsync("harbour")).PageId);
        });
    }

    [Fact]
    public async Task Page_whose_image_is_gone_fails_and_the_document_is_partly_ocred()
    {
        await _host.ActivateTrialAsync();
        var (_, batch, document) = await _host.CreateDocumentAsync();
        var pages = await _host.AddPagesAsync(batch, document, ServicesTestHost.DrawPage("First page"), ServicesTestHost.DrawPage("Second page"));
        // Removes the second page's image before the queue runs.
        File.Delete(pages[1].OriginalFilePath);

        await OcrDocumentsAsync(document.Id);

        var stored = await _host.InScopeAsync(sp => sp.GetRequiredService<IPageRepository>().GetByDocumentIdAsync(document.Id));
        // Ordered by page number: the first page reads, the second fails.
        Assert.Equal(new[] { OcrStatus.Completed, OcrStatus.Failed }, stored.OrderBy(p => p.PageNumber).Select(p => p.OcrStatus));
        var doc = await _host.InScopeAsync(sp => sp.GetRequiredService<IDocumentRepository>().GetByIdAsync(document.Id));
        // One page done and one failed gives the document PartialCompleted rather than Completed
        // or Failed.
        Assert.Equal(OcrStatus.PartialCompleted, doc!.OcrStatus);
        // ProcessedPages counts the failed page too: two processed, one failed.
        Assert.Equal((2, 1), (_host.Services.GetRequiredService<OcrQueueService>().ProcessedPages, _host.Services.GetRequiredService<OcrQueueService>().FailedPages));
    }
}
