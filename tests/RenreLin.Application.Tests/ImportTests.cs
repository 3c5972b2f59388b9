/*
 * Covers how scan files enter a batch. IncomingScanFilePreparer turns a PDF, a multi-page TIFF or
 * a single image into page files, and ImportAsync copies those into the batch's originals folder,
 * adding a Page for each. ScanFolderInbox watches folders, groups arriving files into jobs, hands
 * each job to a callback and then moves or records the files. The inbox tests pass short timings,
 * wait on a TaskCompletionSource or a polling loop with a timeout, and stop the inbox before
 * asserting.
 */
using Microsoft.Extensions.DependencyInjection;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using RenreLin.Application.Services;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Interfaces;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace RenreLin.Application.Tests;

public class ImportTests : IDisposable
{
    private readonly ServicesTestHost _host = new();

    public void Dispose() => _host.Dispose();

    /// <summary>
    /// Builds a two-page PdfSharp document with one black rectangle per page, placed at a different
    /// height on each.
    /// </summary>
    private string WriteTwoPagePdf(string path)
    {
        using var pdf = new PdfDocument();
        for (int i = 0; i < 2; i++)
        {
            var page = pdf.AddPage();
            using var gfx = XGraphics.FromPdfPage(page);
            gfx.DrawRectangle(XBrushes.Black, 100, 100 + i * 200, 300, 80);
        }
        pdf.Save(path);
        return path;
    }

    // The scan workspace's import: each prepared page file is copied into the batch's originals and becomes a Page.
    private async Task<List<Page>> ImportAsync(Batch batch, Document document, IReadOnlyList<string> files)
    {
        var pages = new List<Page>();
        await _host.InScopeAsync(async sp =>
        {
            // Pages go into the originals folder that the storage service derives from the host's
            // storage root and the batch code.
            var originals = sp.GetRequiredService<IStorageService>().GetOriginalsPath(_host.StoragePath, batch.Code);
            Directory.CreateDirectory(originals);
            foreach (var file in files)
            {
                // Each prepared result is disposed once its page files are copied, and the first
                // test then expects no directory left under temp/scan_folder_temp.
                using var prepared = await IncomingScanFilePreparer.PrepareAsync(file, Path.Combine(_host.Dir, "temp"));
                Assert.True(prepared!.Success, prepared.FailureReason);
                foreach (var pageFile in prepared.PageFiles)
                {
                    // pages.Count + 1 is read before the new page is added, so page numbering runs
                    // across all input files. The first file becomes import_001 with PageNumber 1,
                    // and the next becomes import_002 with PageNumber 2.
                    var dest = Path.Combine(originals, $"import_{pages.Count + 1:D3}{Path.GetExtension(pageFile)}");
                    File.Copy(pageFile, dest);
                    pages.Add(await sp.GetRequiredService<IPageRepository>().AddAsync(new Page
                    {
                        DocumentId = document.Id, PageNumber = pages.Count + 1, OriginalFilePath = dest,
                    }));
                }
            }
        });
        return pages;
    }

    [Fact]
    public async Task Two_page_pdf_is_imported_as_two_page_images_of_the_batch()
    {
        var (_, batch, document) = await _host.CreateDocumentAsync();
        var pdf = WriteTwoPagePdf(Path.Combine(_host.Dir, "hoso.pdf"));

        await ImportAsync(batch, document, new[] { pdf });

        var pages = await _host.InScopeAsync(sp => sp.GetRequiredService<IPageRepository>().GetByDocumentIdAsync(document.Id));
        Assert.Equal(new[] { 1, 2 }, pages.Select(p => p.PageNumber));
        foreach (var page in pages)
        {
            var info = await Image.IdentifyAsync(page.OriginalFilePath);
            // Every page file must be a raster image close to 2480 pixels wide, which shows the
            // PDF pages were rendered to images.
            Assert.InRange(info.Width, 2470, 2490);
        }
        Assert.Empty(Directory.EnumerateDirectories(Path.Combine(_host.Dir, "temp", "scan_folder_temp")));
    }

    [Fact]
    public async Task Multi_page_tiff_is_split_and_a_single_image_is_used_as_is()
    {
        var tiff = Path.Combine(_host.Dir, "scan.tiff");
        using (var image = new Image<Rgb24>(200, 100, Color.White))
        {
            // The frames are white, black and grey, so the split must give three files, and the
            // second must be black.
            image.Frames.AddFrame(new Image<Rgb24>(200, 100, Color.Black).Frames.RootFrame);
            image.Frames.AddFrame(new Image<Rgb24>(200, 100, Color.Gray).Frames.RootFrame);
            await image.SaveAsTiffAsync(tiff);
        }
        var png = Path.Combine(_host.Dir, "one.png");
        await File.WriteAllBytesAsync(png, ServicesTestHost.DrawPage("one"));

        using var split = await IncomingScanFilePreparer.PrepareAsync(tiff, _host.Dir);
        using var single = await IncomingScanFilePreparer.PrepareAsync(png, _host.Dir);

        Assert.Equal(3, split!.PageFiles.Count);
        using (var second = await Image.LoadAsync<Rgb24>(split.PageFiles[1]))
            Assert.Equal(new Rgb24(0, 0, 0), second[10, 10]);
        // A single image is passed through unchanged, with no temporary folder to clean up.
        Assert.Equal(new[] { png }, single!.PageFiles);
        Assert.Null(single.TemporaryDirectory);
    }

    [Theory]
    [InlineData("notes.docx", "Định dạng '.docx' chưa được hỗ trợ")]
    [InlineData("broken.pdf", "Không mở được tệp PDF")]
    [InlineData("missing.png", "Tệp không còn tồn tại.")]
    public async Task Unreadable_or_unsupported_files_are_refused_with_a_reason(string name, string reason)
    {
        var path = Path.Combine(_host.Dir, name);
        // The missing.png case writes no file at all; the other two cases get plain text under an
        // extension that does not match it.
        if (name != "missing.png") await File.WriteAllTextAsync(path, "not a document");

        using var prepared = await IncomingScanFilePreparer.PrepareAsync(path, _host.Dir);

        Assert.False(prepared!.Success);
        Assert.Contains(reason, prepared.FailureReason);
    }

    [Theory]
    [InlineData(ScanFolderAfterImport.MoveToProcessed, "_da_xu_ly")]
    [InlineData(ScanFolderAfterImport.Delete, "_da_xoa")]
    [InlineData(ScanFolderAfterImport.Ignore, null)]
    public async Task Files_dropped_in_the_watch_folder_are_imported_as_one_job_then_put_away(ScanFolderAfterImport afterImport, string? putAwayFolder)
    {
        var (_, batch, document) = await _host.CreateDocumentAsync();
        var folder = Directory.CreateDirectory(Path.Combine(_host.Dir, "inbox")).FullName;
        // RunContinuationsAsynchronously keeps the test's continuation off the thread that
        // completes the source, so the callback returns its result without running the assertions.
        var imported = new TaskCompletionSource<ScanFolderBatch>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var inbox = new ScanFolderInbox();
        // A 100 ms stability delay and poll, with a 1500 ms quiet period, let the two files
        // written back to back fall into one job.
        inbox.Start(new ScanFolderWatchOptions
        {
            Sources = new[] { new ScanFolderSource { Path = folder } }, AfterImport = afterImport,
            FileStableDelayMs = 100, JobQuietPeriodMs = 1500, PollIntervalMs = 100,
        }, async (job, ct) =>
        {
            await ImportAsync(batch, document, job.Files);
            imported.TrySetResult(job);
            return ScanFolderBatchResult.Ok();
        });

        await File.WriteAllBytesAsync(Path.Combine(folder, "may_quet_001.png"), ServicesTestHost.DrawPage("trang 1"));
        await File.WriteAllBytesAsync(Path.Combine(folder, "may_quet_002.png"), ServicesTestHost.DrawPage("trang 2"));
        // Fails with a timeout if no job arrives within 20 seconds.
        var job = await imported.Task.WaitAsync(TimeSpan.FromSeconds(20));
        await inbox.StopAsync();

        Assert.Equal(new[] { "may_quet_001.png", "may_quet_002.png" }, job.Files.Select(Path.GetFileName));
        var pages = await _host.InScopeAsync(sp => sp.GetRequiredService<IPageRepository>().GetByDocumentIdAsync(document.Id));
        Assert.Equal(2, pages.Count);
        // With Ignore the files stay put, and .renrelin-ingested.txt gets one line per file. With
        // the other modes the files leave the folder and turn up under the mode's subfolder,
        // searched recursively, even for Delete.
        if (putAwayFolder is null)
        {
            Assert.Equal(2, Directory.GetFiles(folder, "*.png").Length);
            Assert.Equal(2, File.ReadAllLines(Path.Combine(folder, ".renrelin-ingested.txt")).Length);
        }
        else
        {
            Assert.Empty(Directory.GetFiles(folder, "*.png"));
            Assert.Equal(2, Directory.GetFiles(Path.Combine(folder, putAwayFolder), "*.png", SearchOption.AllDirectories).Length);
        }
    }

    [Fact]
    public async Task File_the_handler_keeps_failing_goes_to_the_error_folder()
    {
        var folder = Directory.CreateDirectory(Path.Combine(_host.Dir, "inbox")).FullName;
        await File.WriteAllBytesAsync(Path.Combine(folder, "hong.png"), ServicesTestHost.DrawPage("x"));
        var calls = 0;
        using var inbox = new ScanFolderInbox();
        // PerFile grouping makes the single file its own job. With MaxRetries 1, a Retry result
        // sends the file to the _loi folder after just one call, as the count of 1 confirms.
        inbox.Start(new ScanFolderWatchOptions
        {
            Sources = new[] { new ScanFolderSource { Path = folder } }, Grouping = ScanFolderGrouping.PerFile,
            FileStableDelayMs = 100, PollIntervalMs = 100, MaxRetries = 1,
        }, (_, _) =>
        {
            // Interlocked keeps the increment atomic should the callback run on another thread.
            Interlocked.Increment(ref calls);
            return Task.FromResult(ScanFolderBatchResult.Retry("máy chủ từ chối"));
        });

        var errors = Path.Combine(folder, "_loi");
        // Polls every 100 ms, at most 100 times, for the error folder to appear before stopping.
        for (int i = 0; i < 100 && !Directory.Exists(errors); i++) await Task.Delay(100);
        await inbox.StopAsync();

        Assert.Equal(1, calls);
        Assert.Single(Directory.GetFiles(errors, "hong.png", SearchOption.AllDirectories));
    }

    [Fact]
    public async Task Jobs_taken_in_one_pass_are_still_imported_when_stop_cuts_the_first_short()
    {
        var folder = Directory.CreateDirectory(Path.Combine(_host.Dir, "inbox")).FullName;
        foreach (var name in new[] { "a.png", "b.png" }) await File.WriteAllBytesAsync(Path.Combine(folder, name), ServicesTestHost.DrawPage(name));
        var handled = new List<string>();
        var first = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        using var inbox = new ScanFolderInbox();
        inbox.Start(new ScanFolderWatchOptions
        {
            Sources = new[] { new ScanFolderSource { Path = folder } }, Grouping = ScanFolderGrouping.PerFile,
            FileStableDelayMs = 100, PollIntervalMs = 100,
        }, (job, ct) =>
        {
            handled.AddRange(job.Files.Select(f => Path.GetFileName(f)));
            // On the first job the handler asks the inbox to stop and then throws if its token was
            // cancelled. The assertion below still requires the second file, taken in the same
            // pass, to be handled.
            if (handled.Count == 1)
            {
                // The program's import stops at its next file once stop is asked.
                inbox.Stop();
                first.TrySetResult();
                ct.ThrowIfCancellationRequested();
            }
            return Task.FromResult(ScanFolderBatchResult.Ok());
        });

        await first.Task.WaitAsync(TimeSpan.FromSeconds(20));
        await inbox.StopAsync();

        Assert.Equal(new[] { "a.png", "b.png" }, handled.Order());
    }

    [Fact]
    public async Task Scan_dropped_into_a_watch_folder_that_is_a_link_is_picked_up()
    {
        var scans = Directory.CreateDirectory(Path.Combine(_host.Dir, "scans")).FullName;
        // The watched path is a symbolic link to the scans folder, and the file is written through
        // the link.
        var folder = Directory.CreateSymbolicLink(Path.Combine(_host.Dir, "inbox"), scans).FullName;
        var imported = new TaskCompletionSource<ScanFolderBatch>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var inbox = new ScanFolderInbox();
        inbox.Start(new ScanFolderWatchOptions
        {
            Sources = new[] { new ScanFolderSource { Path = folder } }, Grouping = ScanFolderGrouping.PerFile,
            FileStableDelayMs = 100, PollIntervalMs = 100,
        }, (job, _) =>
        {
            imported.TrySetResult(job);
            return Task.FromResult(ScanFolderBatchResult.Ok());
        });

        await File.WriteAllBytesAsync(Path.Combine(folder, "may_quet_001.png"), ServicesTestHost.DrawPage("trang 1"));
        var job = await imported.Task.WaitAsync(TimeSpan.FromSeconds(10));
        await inbox.StopAsync();

        Assert.Equal("may_quet_001.png", Path.GetFileName(Assert.Single(job.Files)));
    }

    /// <summary>
    /// A trailing underscore group of digits, or one starting with "page", is cut off once. A name
    /// without an underscore is kept whole, and an all-digit name gives an empty prefix.
    /// </summary>
    [Theory]
    [InlineData("KT_20260601_137", "KT_20260601")]
    [InlineData("CaseCODE_page0001", "CaseCODE")]
    [InlineData("Scan001", "Scan001")]
    [InlineData("123", "")]
    public void Files_of_one_scanner_job_share_a_job_prefix(string name, string prefix)
        => Assert.Equal(prefix, ScanFolderFileRules.ExtractJobPrefix(name));
}
