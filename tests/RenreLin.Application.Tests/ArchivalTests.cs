using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;
using RenreLin.Domain.Interfaces;
using RenreLin.Persistence;

namespace RenreLin.Application.Tests;

public class ArchivalTests : IDisposable
{
    private readonly StorageTestHost _host = new();

    public void Dispose() => _host.Dispose();

    private static ArchivalMetadata Metadata(Guid documentId, string subject, DateTime docDate, int? retentionYears) => new()
    {
        DocumentId = documentId,
        ArchivalIdentifier = "H01.2020.01." + documentId.ToString("N")[..4],
        SubjectHeading = subject,
        DocDate = docDate,
        StorageDuration = retentionYears is null ? StorageDurationType.Permanent : StorageDurationType.Limited,
        RetentionYears = retentionYears
    };

    [Fact]
    public async Task Legal_hold_blocks_disposal_until_released()
    {
        using var scope = _host.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        var archival = scope.ServiceProvider.GetRequiredService<IArchivalService>();
        var project = new Project { Code = "ARC", Name = "Archive" };
        var batch = new Batch { ProjectId = project.Id, Code = "B1" };
        var document = new Document { BatchId = batch.Id, Code = "DOC-1" };
        var pageFile = Path.Combine(_host.Dir, "p1.png");
        StorageTestHost.WriteFile(pageFile, 100);
        db.AddRange(project, batch, document);
        db.Pages.Add(new Page { DocumentId = document.Id, PageNumber = 1, OriginalFilePath = pageFile });
        await db.SaveChangesAsync();
        await archival.RegisterArchivalMetadataAsync(Metadata(document.Id, "Hợp đồng", new DateTime(2010, 1, 1), 10));

        Assert.True(await archival.ApplyLegalHoldAsync(document.Id, "Tranh chấp", "legal"));
        Assert.Empty(await archival.GetEligibleForDisposalAsync(DateTime.UtcNow));
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            archival.ExecuteDisposalAsync("QD-01", "director", [document.Id], "clerk"));

        Assert.True(await archival.ReleaseLegalHoldAsync(document.Id, "Đã xử lý xong", "legal"));
        Assert.False(await archival.ReleaseLegalHoldAsync(document.Id, "again", "legal"));
        Assert.Empty(await archival.GetEligibleForDisposalAsync(new DateTime(2019, 12, 31)));
        Assert.Equal(document.Id, Assert.Single(await archival.GetEligibleForDisposalAsync(DateTime.UtcNow)).DocumentId);

        var record = await archival.ExecuteDisposalAsync("QD-01", "director", [document.Id], "clerk");

        Assert.Equal(1, record.ItemsCount);
        Assert.Equal(64, record.CertificateSha256.Length);
        Assert.Contains(document.Id.ToString(), record.DestructionManifestJson);
        Assert.False(File.Exists(pageFile));
        db.ChangeTracker.Clear();
        Assert.Single(await db.Set<DisposalRecord>().Where(r => r.DecisionNumber == "QD-01").ToListAsync());
        Assert.False(await db.Documents.AnyAsync(d => d.Id == document.Id));
        Assert.Null(await archival.GetByDocumentIdAsync(document.Id));
        Assert.True(await db.ActivityLogs.AnyAsync(l => l.Action == "ExecuteDisposal"));
    }

    [Fact]
    public async Task Disposal_is_recorded_before_a_locked_file_stops_the_shredding()
    {
        using var scope = _host.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        var archival = scope.ServiceProvider.GetRequiredService<IArchivalService>();
        var document = new Document { Batch = new Batch { Code = "B1", Project = new Project { Code = "ARC", Name = "Archive" } }, Code = "DOC-1" };
        var (original, processed) = (Path.Combine(_host.Dir, "p1.png"), Path.Combine(_host.Dir, "p1_processed.png"));
        StorageTestHost.WriteFile(original, 100);
        StorageTestHost.WriteFile(processed, 100);
        db.AddRange(document, new Page { DocumentId = document.Id, PageNumber = 1, OriginalFilePath = original, ProcessedFilePath = processed });
        await db.SaveChangesAsync();
        await archival.RegisterArchivalMetadataAsync(Metadata(document.Id, "Hợp đồng", new DateTime(2010, 1, 1), 10));

        using (new FileStream(processed, FileMode.Open, FileAccess.Read, FileShare.None))
            await Assert.ThrowsAnyAsync<IOException>(() => archival.ExecuteDisposalAsync("QD-01", "director", [document.Id], "clerk"));

        db.ChangeTracker.Clear();
        Assert.Single(await db.Set<DisposalRecord>().ToListAsync());
    }

    [Fact]
    public async Task Fixity_finds_a_changed_file()
    {
        var file = Path.Combine(_host.Dir, "master.pdf");
        StorageTestHost.WriteFile(file, 256);
        var expected = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file)));
        using var scope = _host.Services.CreateScope();
        var fixity = scope.ServiceProvider.GetRequiredService<IFixityService>();

        Assert.True((await fixity.CheckFixityAsync("DOC-1", file, expected, "worker")).IsPassed);
        Assert.True((await fixity.CheckFixityAsync("DOC-1", file, expected + "\n", "worker")).IsPassed);
        File.AppendAllText(file, "x");
        var changed = await fixity.CheckFixityAsync("DOC-1", file, expected, "worker");

        Assert.False(changed.IsPassed);
        Assert.NotEqual(expected, changed.ActualSha256);
    }

    [Fact]
    public async Task Sip_package_stores_the_hash_of_its_manifest_file_and_validates()
    {
        var file = Path.Combine(_host.Dir, "HS-01.pdf");
        StorageTestHost.WriteFile(file, 300);
        using var scope = _host.Services.CreateScope();
        var packaging = scope.ServiceProvider.GetRequiredService<IOaisPackagingService>();

        var package = await packaging.CreateSipPackageAsync("SIP-01", "Hồ sơ 01", [file], Metadata(Guid.NewGuid(), "Hồ sơ 01", new DateTime(2020, 1, 1), null), "lt", Path.Combine(_host.Dir, "sip"));

        var manifest = File.ReadAllBytes(Path.Combine(package.PackagePath, "manifest-sha256.txt"));
        Assert.Equal(package.ManifestSha256, Convert.ToHexString(SHA256.HashData(manifest)));
        Assert.True((await packaging.ValidatePackageAsync(package.PackagePath)).Item1);
    }

    [Fact]
    public async Task Dsr_erasure_is_deferred_by_a_legal_hold()
    {
        using var scope = _host.Services.CreateScope();
        var archival = scope.ServiceProvider.GetRequiredService<IArchivalService>();
        var dsr = scope.ServiceProvider.GetRequiredService<IDsrService>();
        var documentId = Guid.NewGuid();
        await archival.RegisterArchivalMetadataAsync(Metadata(documentId, "Hồ sơ của CCCD-001", new DateTime(2020, 1, 1), 5));
        await archival.ApplyLegalHoldAsync(documentId, "Điều tra", "legal");
        var request = await dsr.SubmitRequestAsync("CCCD-001", "Nguyễn Văn A", DsrRequestType.Erasure, "Yêu cầu xóa");

        var (success, _, deferred) = await dsr.ExecuteErasureAsync(request.Id, "CCCD-001", "dpo");

        Assert.False(success);
        Assert.True(deferred);
    }

    [Fact]
    public async Task Dsr_takes_only_the_subjects_own_records_not_those_of_a_longer_id()
    {
        using var scope = _host.Services.CreateScope();
        var archival = scope.ServiceProvider.GetRequiredService<IArchivalService>();
        var dsr = scope.ServiceProvider.GetRequiredService<IDsrService>();
        var (own, other) = (Guid.NewGuid(), Guid.NewGuid());
        await archival.RegisterArchivalMetadataAsync(Metadata(own, "Hồ sơ của CCCD-001", new DateTime(2020, 1, 1), 5));
        await archival.RegisterArchivalMetadataAsync(Metadata(other, "Hồ sơ của CCCD-0015", new DateTime(2020, 1, 1), 5));
        await archival.ApplyLegalHoldAsync(other, "Điều tra", "legal");
        var request = await dsr.SubmitRequestAsync("CCCD-001", "Nguyễn Văn A", DsrRequestType.Erasure, "Yêu cầu xóa");

        var export = await dsr.ExportSubjectDataAsync(request.Id, "CCCD-001", Path.Combine(_host.Dir, "dsr"));
        var (erased, _, _) = await dsr.ExecuteErasureAsync(request.Id, "CCCD-001", "dpo");

        var records = JsonDocument.Parse(File.ReadAllBytes(export)).RootElement.GetProperty("ArchivalMetadata");
        Assert.Equal("Hồ sơ của CCCD-001", Assert.Single(records.EnumerateArray()).GetProperty("SubjectHeading").GetString());
        Assert.True(erased);
    }
}
