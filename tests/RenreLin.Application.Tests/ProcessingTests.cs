/*
 * Runs ImageProcessingService on pages drawn by ServicesTestHost and checks what is stored back on
 * the page: processed image path and file, thumbnail, and the JSON list of steps taken. One theory
 * covers the blank-page action of a profile, and one test applies a saved rotation to several
 * pages in one batch call.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RenreLin.Application.Services;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;
using RenreLin.Domain.Interfaces;
using RenreLin.Imaging;
using RenreLin.Persistence;
using SixLabors.ImageSharp;

namespace RenreLin.Application.Tests;

/// <summary>
/// Each test gets a fresh host, built with the instance and torn down in Dispose.
/// </summary>
public class ProcessingTests : IDisposable
{
    private readonly ServicesTestHost _host = new();

    public void Dispose() => _host.Dispose();

    [Fact]
    public async Task Processed_page_gets_a_processed_image_a_thumbnail_and_its_steps()
    {
        var (_, batch, document) = await _host.CreateDocumentAsync();
        var page = (await _host.AddPagesAsync(batch, document, ServicesTestHost.DrawPage("Hợp đồng lao động", "Số 12/2026")))[0];

        // Default ProcessingProfile with QC on.
        var result = await _host.InScopeAsync(sp => sp.GetRequiredService<ImageProcessingService>()
            .ProcessPageAsync(page, _host.StoragePath, batch.Code, new ProcessingProfile(), runQc: true));

        // On failure the step messages are joined into the assertion text.
        Assert.True(result.Success, string.Join("; ", result.StepResults.Select(s => s.Message)));
        var stored = await _host.InScopeAsync(sp => sp.GetRequiredService<IPageRepository>().GetByIdAsync(page.Id));
        Assert.StartsWith(Path.Combine(_host.StoragePath, "batches", batch.Code), stored!.ProcessedFilePath);
        Assert.True(File.Exists(stored.ProcessedFilePath));
        Assert.True(File.Exists(stored.ThumbnailPath));
        // The thumbnail is at most 200 pixels wide.
        Assert.True((await Image.IdentifyAsync(stored.ThumbnailPath)).Width <= 200);
        // The default profile records a Deskew step and no AutoRotate step.
        Assert.Contains("\"Deskew\"", stored.ProcessingStepsJson);
        Assert.DoesNotContain("AutoRotate", stored.ProcessingStepsJson);
    }

    [Theory]
    [InlineData(BlankPageAction.Delete, true)]
    [InlineData(BlankPageAction.Flag, false)]
    public async Task Blank_page_is_deleted_or_flagged_as_the_profile_says(BlankPageAction action, bool deleted)
    {
        var (_, batch, document) = await _host.CreateDocumentAsync();
        var page = (await _host.AddPagesAsync(batch, document, ServicesTestHost.DrawPage()))[0];
        // Only blank-page detection runs, on a page drawn with no text.
        var profile = new ProcessingProfile { BlankPageAction = action, EnabledSteps = ImageProcessingStep.BlankPageDetection };

        await _host.InScopeAsync(sp => sp.GetRequiredService<ImageProcessingService>()
            .ProcessPageAsync(page, _host.StoragePath, batch.Code, profile, runQc: true));

        // IgnoreQueryFilters reads the page even if a global query filter would leave it out once
        // it is deleted.
        var stored = await _host.InScopeAsync(sp => sp.GetRequiredService<AppDbContext>().Pages.IgnoreQueryFilters().FirstAsync(p => p.Id == page.Id));
        Assert.True(stored.IsBlankPage);
        Assert.Equal(deleted, stored.IsDeleted);
        // A deleted blank page gets no processed file; a flagged one keeps its processed file.
        Assert.Equal(deleted, stored.ProcessedFilePath is null);
        // Both actions leave the page NeedsReview.
        Assert.Equal(QcStatus.NeedsReview, stored.QcStatus);
    }

    [Fact]
    public async Task Edit_applied_to_many_pages_turns_each_stored_picture()
    {
        var (_, batch, document) = await _host.CreateDocumentAsync();
        var pages = await _host.AddPagesAsync(batch, document, ServicesTestHost.DrawPage("Trang 1"), ServicesTestHost.DrawPage("Trang 2"));
        // A quarter turn stored as a pipeline operation with a double Angle.
        var rotate = new PipelineOperation { Type = "Rotate", Parameters = new Dictionary<string, object?> { ["Angle"] = 90.0 } };
        foreach (var page in pages)
            page.ProcessingStepsJson = JsonSerializer.Serialize(new[] { rotate });

        await _host.InScopeAsync(sp =>
        {
            // The batch call runs synchronously, so the lambda returns a completed task.
            ImageProcessingService.ApplyLosslessOperationsBatch(pages, new[] { rotate }, _host.StoragePath, batch.Code, sp.GetRequiredService<ImageProcessingService>());
            return Task.CompletedTask;
        });

        foreach (var page in pages)
        {
            var stored = await _host.InScopeAsync(sp => sp.GetRequiredService<IPageRepository>().GetByIdAsync(page.Id));
            var info = await Image.IdentifyAsync(stored!.ProcessedFilePath);
            // A quarter turn swaps width and height, so each stored picture is expected at 800 by
            // 1200.
            Assert.Equal((800, 1200), (info.Width, info.Height));
            Assert.True(File.Exists(stored.ThumbnailPath));
        }
    }
}
