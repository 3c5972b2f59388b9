/*
 * Publishes documents into the repository through RepositoryService and checks the version rows,
 * their files on disk, and the document's status. The host's storage path is set as the default
 * before each test, and the file paths stored on versions are read relative to it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RenreLin.Application.Services;
using RenreLin.Domain.Enums;
using RenreLin.Domain.Interfaces;
using RenreLin.Persistence;

namespace RenreLin.Application.Tests;

public class RepositoryTests : IDisposable
{
    private readonly ServicesTestHost _host = new();

    /// <summary>
    /// A constructor cannot await, so the storage path is set by blocking on the task.
    /// </summary>
    public RepositoryTests() => _host.InScopeAsync(sp => sp.GetRequiredService<IAppSettingsService>().SetDefaultStoragePathAsync(_host.StoragePath)).GetAwaiter().GetResult();

    public void Dispose() => _host.Dispose();

    [Fact]
    public async Task Document_is_published_as_version_1_and_republished_as_version_2()
    {
        var (_, batch, document) = await _host.CreateDocumentAsync();
        await _host.AddPagesAsync(batch, document, ServicesTestHost.DrawPage("Trang 1"), ServicesTestHost.DrawPage("Trang 2"));

        // Two publishes of the same document, each with its own note.
        var v1 = await _host.InScopeAsync(sp => sp.GetRequiredService<RepositoryService>().PublishDocumentAsync(document.Id, "Lưu kho"));
        var v2 = await _host.InScopeAsync(sp => sp.GetRequiredService<RepositoryService>().PublishDocumentAsync(document.Id, "Cập nhật"));

        Assert.Equal((1, 2), (v1.VersionNumber, v2.VersionNumber));
        var versions = await _host.InScopeAsync(sp => sp.GetRequiredService<AppDbContext>().DocumentVersions
            .Include(v => v.Files).Where(v => v.DocumentId == document.Id).OrderBy(v => v.VersionNumber).ToListAsync());
        // Only the newest version is current.
        Assert.Equal(new[] { false, true }, versions.Select(v => v.IsCurrent));
        // Each version holds exactly a Metadata file and a PDF.
        Assert.All(versions, v => Assert.Equal(new[] { "Metadata", "PDF" }, v.Files.Select(f => f.FileType).Order()));
        // Every stored file exists under the storage path and is not empty.
        Assert.All(versions.SelectMany(v => v.Files), f => Assert.True(new FileInfo(Path.Combine(_host.StoragePath, f.FilePath)).Length > 0, f.FilePath));
        // The second PDF goes in a V2 folder named after the document code and version.
        Assert.EndsWith(Path.Combine("V2", "HS-01_v2.pdf"), versions[1].Files.Single(f => f.FileType == "PDF").FilePath);
        var doc = await _host.InScopeAsync(sp => sp.GetRequiredService<IDocumentRepository>().GetByIdAsync(document.Id));
        // The document is Published and its page count matches its two pages.
        Assert.Equal((RepositoryStatus.Published, 2), (doc!.RepositoryStatus, doc.PageCount));
    }

    [Fact]
    public async Task New_version_carries_the_previous_files_forward_and_restore_brings_back_old_metadata()
    {
        var (_, batch, document) = await _host.CreateDocumentAsync();
        await _host.AddPagesAsync(batch, document, ServicesTestHost.DrawPage("Trang 1"));
        var v1 = await _host.InScopeAsync(sp => sp.GetRequiredService<RepositoryService>().PublishDocumentAsync(document.Id, "V1"));
        var extra = Path.Combine(_host.Dir, "bang_ke.xlsx");
        await File.WriteAllTextAsync(extra, "x");

        // The extra file is given as (name, source path, file type); the metadata dictionary is
        // stored on the version.
        var v2 = await _host.InScopeAsync(sp => sp.GetRequiredService<RepositoryService>().CreateNewVersionAsync(document.Id, "Thêm bảng kê", "KTV",
            new Dictionary<string, string> { ["Số hồ sơ"] = "12" }, new List<(string, string, string)> { ("bang_ke.xlsx", extra, "Excel") }));
        // Restoring version 1 creates version 3 instead of reviving the old row.
        var v3 = await _host.InScopeAsync(sp => sp.GetRequiredService<RepositoryService>().RestoreVersionAsync(document.Id, v1.Id, "KTV"));

        // Version 2 carries the PDF and metadata forward and adds the Excel file.
        Assert.Equal(new[] { "Excel", "Metadata", "PDF" }, v2.Files.Select(f => f.FileType).Order());
        Assert.Contains("12", v2.MetadataJson);
        Assert.Equal(3, v3.VersionNumber);
        Assert.Equal(new[] { "Metadata", "PDF" }, v3.Files.Select(f => f.FileType).Order());
        // The restored version takes version 1's metadata, so the value added in version 2 is
        // gone.
        Assert.DoesNotContain("12", v3.MetadataJson);
    }

    [Fact]
    public async Task Document_without_pages_is_not_published()
    {
        var (_, _, document) = await _host.CreateDocumentAsync();

        // A document with no pages is refused with InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            _host.InScopeAsync(sp => sp.GetRequiredService<RepositoryService>().PublishDocumentAsync(document.Id, "V1")));
    }
}
