/*
 * Builds its own container with the separation services on a SQLite file in a temp folder, creates
 * the schema, and scans synthetic pages through BreakPointPipeline. The pages are drawn text bars,
 * blank pages, Code 128 barcodes and rendered separator sheets. DocumentStructureService then
 * re-splits, undoes or sets manual breaks, and each batch's documents are read back as lists of
 * page file names. Other tests call the profile resolvers, the page-order and reconcile planners,
 * and the rule engine directly. BarcodeBreakRules.FeatureGate is a static set by some tests, so
 * Dispose clears it.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RenreLin.Application.Services;
using RenreLin.Barcode;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;
using RenreLin.Domain.Interfaces;
using RenreLin.License;
using RenreLin.Persistence;
using RenreLin.Persistence.Repositories;
using RenreLin.Persistence.Services;
using RenreLin.Stubs.LicenseServer;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using ZXing;
using ZXing.Common;

namespace RenreLin.Application.Tests;

// BarcodeBreakRules.FeatureGate is static: the tests of this class run one after another.
public class SeparationTests : IDisposable
{
    /// <summary>
    /// One random key for the whole class; the separator sheet renderer and the separation profiles
    /// are given the same key.
    /// </summary>
    private static readonly string Key = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "rl-separation-" + Guid.NewGuid().ToString("N"));
    private readonly ServiceProvider _services;

    /// <summary>
    /// Each test gets its own folder and database, since xUnit builds a new instance per test.
    /// </summary>
    public SeparationTests()
    {
        Directory.CreateDirectory(_dir);
        var dbPath = Path.Combine(_dir, "digitization.db");

        // The separation registrations of 017's DependencyInjection.AddRenreLinServices.
        var services = new ServiceCollection();
        services.AddSingleton<SqlitePragmaInterceptor>();
        // The context and its options are both scoped, so each scope opens its own context on the
        // same file.
        services.AddDbContext<AppDbContext>((sp, options) =>
            options
                .UseSqlite(SqliteConnectionFactory.Create(dbPath))
                .AddInterceptors(sp.GetRequiredService<SqlitePragmaInterceptor>()),
            contextLifetime: ServiceLifetime.Scoped,
            optionsLifetime: ServiceLifetime.Scoped);
        services.AddScoped<ISeparationProfileRepository, SeparationProfileRepository>();
        services.AddScoped<IDocumentStructureJournalRepository, DocumentStructureJournalRepository>();
        services.AddSingleton<BarcodeReader>();
        services.AddSingleton<PatchCodeReader>();
        services.AddScoped<SeparatorDetector>();
        services.AddScoped<PageAnalyzer>();
        services.AddSingleton<SeparationRuleEngine>();
        services.AddScoped<SeparationProfileResolver>();
        services.AddScoped(typeof(IRepository<>), typeof(Repository<>));
        services.AddScoped<IAutoProfileApplyService, AutoProfileApplyService>();
        services.AddScoped<BreakPointPipeline>();
        services.AddScoped<DocumentStructureService>();
        // ValidateScopes and ValidateOnBuild make a missing registration, or a scoped service
        // captured by a singleton, fail when the container is built rather than mid-test.
        _services = services.BuildServiceProvider(new ServiceProviderOptions { ValidateScopes = true, ValidateOnBuild = true });

        using var scope = _services.CreateScope();
        // The schema is created straight from the model.
        scope.ServiceProvider.GetRequiredService<AppDbContext>().Database.EnsureCreated();
    }

    public void Dispose()
    {
        // Cleared so a later test does not inherit this test's licence gate.
        BarcodeBreakRules.FeatureGate = null;
        _services.Dispose();
        // Pooled SQLite connections can keep the database file open, which would stop the folder
        // from being deleted.
        SqliteConnection.ClearAllPools();
        // Cleanup failures are swallowed so they cannot fail the test.
        try { Directory.Delete(_dir, true); } catch { }
    }

    private string Save(Image<L8> page, string name)
    {
        var path = Path.Combine(_dir, name + ".png");
        page.SaveAsPng(path);
        return path;
    }

    /// <summary>
    /// Paints black over columns x to x+w-1 and rows y to y+h-1.
    /// </summary>
    private static void Fill(Image<L8> image, int x, int y, int w, int h)
    {
        for (var iy = y; iy < y + h; iy++)
            for (var ix = x; ix < x + w; ix++)
                image[ix, iy] = new L8(0);
    }

    private string TextPage(string name)
    {
        using var page = new Image<L8>(620, 877, new L8(255));
        // Twelve 480 by 14 bars every 55 pixels from y=120; the last starts at 120 + 11 * 55 =
        // 725, well inside 877.
        for (var i = 0; i < 12; i++) Fill(page, 60, 120 + i * 55, 480, 14);
        return Save(page, name);
    }

    private string BlankPage(string name)
    {
        using var page = new Image<L8>(620, 877, new L8(255));
        return Save(page, name);
    }

    private string BarcodePage(string name, string value)
    {
        using var page = new Image<L8>(620, 877, new L8(255));
        // Encodes the value as Code 128, asked for at 400 by 100 with a margin of 10.
        var matrix = new BarcodeWriterGeneric
        {
            Format = BarcodeFormat.CODE_128,
            Options = new EncodingOptions { Width = 400, Height = 100, Margin = 10 }
        }.Encode(value);
        // Copies the dark modules onto the page with their top-left corner at (100, 60).
        for (var y = 0; y < matrix.Height; y++)
            for (var x = 0; x < matrix.Width; x++)
                if (matrix[x, y]) page[100 + x, 60 + y] = new L8(0);
        // Ten text bars below the barcode, from y=230.
        for (var i = 0; i < 10; i++) Fill(page, 60, 230 + i * 55, 480, 14);
        return Save(page, name);
    }

    /// <summary>
    /// Renders a sheet at 150 dpi asking to start a document of type HO_SO.
    /// </summary>
    private Task<string> SeparatorSheet(string name) => SeparatorSheetRenderer.RenderToFileAsync(new SeparatorSheetRequest
    {
        ProjectCode = "PRJ",
        Action = SeparatorAction.StartDocumentWithType,
        DocumentType = "HO_SO",
        HmacKey = Key,
        Title = "TỜ PHÂN CÁCH",
        Dpi = 150,
    }, Path.Combine(_dir, name + ".png"));

    private static SeparationProfile BarcodeProfile()
    {
        // The project default profile, built with the class key.
        var profile = SeparationProfileResolver.CreateProjectDefaultProfile("Tách theo mã", Key);
        profile.EnableStructuredBarcodeSeparator = true;
        // One rule whose pattern matches values such as "SEP|HS-006"; KeepPageInDocument keeps the
        // barcode page as the first page of the new document.
        profile.StructuredBarcodeRulesJson = JsonSerializer.Serialize(new[]
        {
            new BarcodeBreakRule { Name = "Mã hồ sơ", Pattern = @"^SEP\|(?<code>[\w\-]+)", Priority = 100, KeepPageInDocument = true }
        });
        return profile;
    }

    private async Task<Batch> NewBatchAsync()
    {
        // The project is saved along with the batch.
        var batch = new Batch { Code = "B-001", Project = new Project { Code = "PRJ", Name = "Dự án" } };
        using var scope = _services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        db.Add(batch);
        await db.SaveChangesAsync();
        return batch;
    }

    /// <param name="intoOneDocument">As an import does: the pages stand in one document before the pipeline sees them.</param>
    private async Task<(Guid BatchId, Guid SessionId)> ScanAsync(SeparationProfile profile, string[] files, bool intoOneDocument = false)
    {
        var batch = await NewBatchAsync();
        using var scope = _services.CreateScope();
        // Pages are numbered from 1 in file order.
        var pages = files.Select((f, i) => new Page { PageNumber = i + 1, OriginalFilePath = f }).ToList();
        // Import case: every page is saved into one document before the pipeline runs.
        if (intoOneDocument)
        {
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            db.Documents.Add(new Document { BatchId = batch.Id, Code = "DOC_0001", PageCount = files.Length, Pages = pages });
            await db.SaveChangesAsync();
        }
        var pipeline = scope.ServiceProvider.GetRequiredService<BreakPointPipeline>();
        // A session is started for the batch with the given profile and project code.
        var session = await pipeline.StartSessionAsync(batch.Id, profile, "PRJ");
        // Scan sequence counts from 0, so the third file has ScanSequence 2.
        for (var i = 0; i < files.Length; i++)
            await pipeline.EnqueueAsync(new PageIngestItem { PageId = pages[i].Id, ImageFilePath = files[i], ScanSequence = i });
        // FinishAsync is awaited before the batch is read back.
        await pipeline.FinishAsync();
        return (batch.Id, session.Id);
    }

    /// <summary>As the scan workspace holds the service: resolved in a scope that is disposed at once.</summary>
    private async Task<T> WithStructureAsync<T>(Func<DocumentStructureService, Task<T>> action)
    {
        DocumentStructureService service;
        using (var scope = _services.CreateScope())
            service = scope.ServiceProvider.GetRequiredService<DocumentStructureService>();
        // The action runs after the scope is gone, so anything scoped the service was given has
        // already been disposed.
        return await action(service);
    }

    /// <summary>The batch's current documents, each as its page file names in order.</summary>
    private async Task<List<string[]>> DocumentsAsync(Guid batchId)
    {
        using var scope = _services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        // Documents archived by a re-split or deleted are left out, and the rest are taken in
        // SortOrder.
        var docs = await db.Documents.Where(d => d.BatchId == batchId && !d.IsDeleted && !d.IsArchivedByResplit)
            .OrderBy(d => d.SortOrder).ToListAsync();
        // All live pages are loaded and matched to documents in memory.
        var pages = await db.Pages.Where(p => !p.IsDeleted).ToListAsync();
        // Each document becomes its page file names without extension, in page-number order.
        return docs.Select(d => pages.Where(p => p.DocumentId == d.Id).OrderBy(p => p.PageNumber)
            .Select(p => Path.GetFileNameWithoutExtension(p.OriginalFilePath)).ToArray()).ToList();
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Pipeline_breaks_at_separator_barcode_rule_blank_page_and_max_pages(bool blankAsSeparator)
    {
        // A licence server stub for the trial activation; disposed at the end of the test.
        using var licenseServer = new LicenseServerStub();
        TrialTracker.ResetTrialForTesting();
        var license = new LicenseManager(Path.Combine(_dir, "app.lic"));
        Assert.True((await license.ActivateTrialAsync(7, licenseServer.Url)).Success);
        // The barcode rules only apply once the gate allows the feature.
        BarcodeBreakRules.FeatureGate = license.IsFeatureAllowed;

        var profile = BarcodeProfile();
        profile.BlankPageAsSeparator = blankAsSeparator;
        // With at most three pages per document, t1 to t3 fill one document and t4 opens the next.
        profile.MaxPagesPerDocument = 3;
        // The separator sheet does not appear in any document; bc6 opens a document through the
        // barcode rule.
        var (batchId, sessionId) = await ScanAsync(profile,
            [TextPage("t1"), TextPage("t2"), TextPage("t3"), TextPage("t4"), await SeparatorSheet("sep"),
            TextPage("t5"), BarcodePage("bc6", "SEP|HS-006"), TextPage("t7"), BlankPage("blank8"), TextPage("t9")]);

        // Re-splits the scanned session under the same profile.
        var result = await WithStructureAsync(s => s.ReSplitAsync(sessionId, batchId, profile, "operator"));

        Assert.True(result.Success, result.Error);
        // Blank as separator: blank8 breaks and drops out. Otherwise bc6, t7 and blank8 fill the
        // three-page cap, so t9 still starts a new document.
        string[][] expected = blankAsSeparator
            ? [["t1", "t2", "t3"], ["t4"], ["t5"], ["bc6", "t7"], ["t9"]]
            : [["t1", "t2", "t3"], ["t4"], ["t5"], ["bc6", "t7", "blank8"], ["t9"]];
        Assert.Equal(expected, await DocumentsAsync(batchId));
        using var scope = _services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        // The document at SortOrder 3 carries the type the separator sheet asked for.
        Assert.Equal("HO_SO", (await db.Documents.SingleAsync(d => d.SortOrder == 3)).DocumentType);
    }

    [Fact]
    public async Task Imported_pages_split_at_separator_sheets_and_undo_brings_back_the_one_document()
    {
        // The default profile, with no barcode rules and no page cap.
        var profile = SeparationProfileResolver.CreateProjectDefaultProfile("Mặc định", Key);
        // Eight pages imported into one document, with two sheets inside it.
        var (batchId, sessionId) = await ScanAsync(profile, [TextPage("p1"), TextPage("p2"), await SeparatorSheet("sep1"), TextPage("p3"),
            TextPage("p4"), await SeparatorSheet("sep2"), TextPage("p5"), TextPage("p6")], intoOneDocument: true);
        string[][] imported = [["p1", "p2", "sep1", "p3", "p4", "sep2", "p5", "p6"]];
        Assert.Equal(imported, await DocumentsAsync(batchId));

        // Splitting at the two sheets drops them and yields three two-page documents.
        var split = await WithStructureAsync(s => s.ReSplitAsync(sessionId, batchId, profile, "operator", allowCancelIfDestructive: false));
        Assert.True(split.Success, split.Error);
        Assert.Equal([["p1", "p2"], ["p3", "p4"], ["p5", "p6"]], await DocumentsAsync(batchId));

        // A page deleted (as clean-up deletes a blank page) stays deleted through the next import's re-split.
        Guid p4;
        // p4 is deleted through the generic repository.
        using (var scope = _services.CreateScope())
        {
            p4 = (await scope.ServiceProvider.GetRequiredService<AppDbContext>().Pages.SingleAsync(p => p.OriginalFilePath.EndsWith("p4.png"))).Id;
            await scope.ServiceProvider.GetRequiredService<IRepository<Page>>().DeleteAsync(p4);
        }
        // The next re-split keeps p4 out, leaving p3 alone in its document.
        Assert.True((await WithStructureAsync(s => s.ReSplitAsync(sessionId, batchId, profile, "operator", allowCancelIfDestructive: false))).Success);
        Assert.Equal([["p1", "p2"], ["p3"], ["p5", "p6"]], await DocumentsAsync(batchId));
        // IgnoreQueryFilters shows p4's row still exists, flagged IsDeleted.
        using (var scope = _services.CreateScope())
            Assert.Equal([(p4, true)], await scope.ServiceProvider.GetRequiredService<AppDbContext>().Pages.IgnoreQueryFilters()
                .Where(p => p.OriginalFilePath.EndsWith("p4.png")).Select(p => ValueTuple.Create(p.Id, p.IsDeleted)).ToListAsync());

        // Undo brings the batch back to the single imported document.
        var undo = await WithStructureAsync(s => s.UndoLastAsync(batchId, "operator"));

        Assert.True(undo.Success, undo.Error);
        Assert.Equal(imported, await DocumentsAsync(batchId));
        var journals = await WithStructureAsync(s => s.GetRecentJournalsAsync(batchId, 5));
        // The journal holds exactly an undo and one re-split, newest first once sorted by
        // CreatedAt.
        Assert.Equal([StructureOperationType.Undo, StructureOperationType.ReSplit],
            journals.OrderByDescending(j => j.CreatedAt).Select(j => j.OperationType));
    }

    [Fact]
    public async Task Manual_break_splits_where_the_operator_set_it_and_survives_a_re_split()
    {
        var profile = SeparationProfileResolver.CreateProjectDefaultProfile("Mặc định", Key);
        // Four text pages with nothing to split on fall into one document.
        var (batchId, sessionId) = await ScanAsync(profile, [TextPage("p1"), TextPage("p2"), TextPage("p3"), TextPage("p4")]);
        await WithStructureAsync(s => s.ReSplitAsync(sessionId, batchId, profile, "operator"));
        Guid rawPageId;
        // The raw page with ScanSequence 2 is the third scanned, p3.
        using (var scope = _services.CreateScope())
            rawPageId = (await scope.ServiceProvider.GetRequiredService<AppDbContext>().RawPages.SingleAsync(r => r.ScanSequence == 2)).Id;

        // A break before p3 splits the document into p1-p2 and p3-p4.
        var result = await WithStructureAsync(s => s.SetManualBreakAsync(sessionId, batchId, rawPageId, true, "operator", profile: profile));

        Assert.True(result.Success, result.Error);
        Assert.Equal([["p1", "p2"], ["p3", "p4"]], await DocumentsAsync(batchId));
        // Re-splitting the whole batch afterwards changes nothing, so the manual break is kept.
        Assert.True((await WithStructureAsync(s => s.ReSplitBatchAsync(batchId, profile, "operator"))).NoChanges);
    }

    [Fact]
    public async Task Resolver_prefers_the_batch_override_and_profile_over_the_project_default()
    {
        // Project default: no page cap and QR separation on.
        var projectProfile = new SeparationProfile { Name = "Dự án", MaxPagesPerDocument = 0, EnableQrSeparator = true };
        var batchProfile = new SeparationProfile { Name = "Lô" };
        var project = new Project { Code = "PRJ", Name = "Dự án", DefaultSeparationProfileId = projectProfile.Id };
        // The batch override changes the cap to 5 and turns QR separation off.
        var batch = new Batch { Code = "B-001", Project = project, SeparationOverrideJson = """{"MaxPagesPerDocument":5,"EnableQrSeparator":false}""" };
        using (var scope = _services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            db.AddRange(projectProfile, batchProfile, batch);
            await db.SaveChangesAsync();
        }

        using var resolveScope = _services.CreateScope();
        var resolver = resolveScope.ServiceProvider.GetRequiredService<SeparationProfileResolver>();
        // The resolver works on the project and batch objects in memory; later changes to them are
        // not saved.
        var resolved = await resolver.ResolveAsync(project, batch, null);

        // With the override the profile keeps the project profile's id, but takes the override's
        // values.
        Assert.True(resolved.BatchOverrideApplied);
        Assert.Equal((projectProfile.Id, 5, false), (resolved.Profile.Id, resolved.Profile.MaxPagesPerDocument, resolved.Profile.EnableQrSeparator));

        // Without the override the project profile's own values come back.
        batch.SeparationOverrideJson = null;
        var withoutOverride = await resolver.ResolveAsync(project, batch, null);
        Assert.Equal((false, 0, true), (withoutOverride.BatchOverrideApplied, withoutOverride.Profile.MaxPagesPerDocument, withoutOverride.Profile.EnableQrSeparator));
        // A profile set on the batch wins over the project default.
        batch.SeparationProfileId = batchProfile.Id;
        Assert.Equal(batchProfile.Id, (await resolver.ResolveAsync(project, batch, null)).Profile.Id);
    }

    [Fact]
    public async Task Organisation_profile_takes_its_layout_rules_merge_groups_and_known_codes()
    {
        // A duplex scan profile, set as the organisation's default below.
        var scanProfile = new ScanProfile { Name = "Duplex", Duplex = true };
        var organization = new Organization { Name = "So" };
        // A layout with a fixed count of three pages and one keyword split rule.
        var layout = new SeparationLayout { Name = "Nhan su", FixedPageCount = 3 };
        var definition = new BatchDefinition { OrganizationId = organization.Id, SeparationLayoutId = layout.Id };
        var group = new MergeGroup { OrganizationId = organization.Id, Name = "PhuLuc" };
        using (var scope = _services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            db.AddRange(scanProfile, organization, layout, definition, group,
                new DefaultSeparationProfile { OrganizationId = organization.Id, ScanProfileId = scanProfile.Id, BatchDefinitionId = definition.Id },
                new SeparationRule { SeparationLayoutId = layout.Id, Name = "ToTrinh", Keyword = "TO TRINH" },
                new MergeDocument { MergeGroupId = group.Id, Keyword = "PHU LUC" },
                new OrganizationClient { OrganizationId = organization.Id, Code = "KH.01" },
                new OrganizationEmployee { OrganizationId = organization.Id, Code = "NV-7" });
            await db.SaveChangesAsync();
        }

        using var resolveScope = _services.CreateScope();
        // Local helper that resolves a repository from the resolve scope.
        IRepository<T> Repository<T>() where T : RenreLin.Domain.Common.BaseEntity => resolveScope.ServiceProvider.GetRequiredService<IRepository<T>>();
        var autoApply = resolveScope.ServiceProvider.GetRequiredService<IAutoProfileApplyService>();
        Assert.True(await autoApply.IsDefaultScanProfileAsync(organization.Id, scanProfile.Id));
        // Resolves the scan-job profile for the organisation and converts it under the name
        // "Quét".
        var job = (await autoApply.ResolveForScanJobAsync(organization.Id, null, null)).ToResolvedProfile("Quét").Profile;
        // Layout count 3; the split rule and merge group become JSON keyword maps keyed by name;
        // duplex turns on the blank-page duplex guard; auto-accept stays off.
        Assert.Equal((3, """{"ToTrinh":["TO TRINH"]}""", """{"PhuLuc":["PHU LUC"]}""", true, false),
            (job.FixedPageCount, job.HardSplitRulesJson, job.HardKeepRulesJson, job.BlankPageDuplexGuard, job.AutoAcceptAll));

        // Calls the static ProfileService.ResolveAsync with every repository it needs,
        // auto-approving and excluding unknown codes.
        Task<ResolvedSeparationProfile> Resolve(Guid? organizationId) => ProfileService.ResolveAsync(
            Repository<Organization>(), Repository<BatchDefinition>(), Repository<SeparationLayout>(), Repository<SeparationRule>(),
            Repository<OrganizationClient>(), Repository<OrganizationEmployee>(), Repository<MergeGroup>(), Repository<MergeDocument>(),
            Repository<ScanProfile>(), Repository<DefaultSeparationProfile>(), organizationId, autoApprove: true, excludeUnknowns: true);
        var known = (await Resolve(null)).Profile;
        // With no organisation the client and employee codes form an anchored barcode pattern, the
        // dot in KH.01 escaped.
        Assert.Equal((true, true, @"^(?:KH\.01|NV-7)$"), (known.AutoAcceptAll, known.EnableBarcodeSeparator, known.BarcodeSeparatorPattern));
        // An unknown organisation id falls back to the default configuration, shown by its
        // SourceDisplay text.
        Assert.Equal("Cấu hình mặc định", (await Resolve(Guid.NewGuid())).SourceDisplay);
    }

    [Fact]
    public void Page_order_demotes_a_number_misread_below_the_run_but_moves_a_first_page_scanned_last()
    {
        // Each item is its scan index, the number as text, the number, and confidence 1.0; the
        // result is the proposed order of indexes.
        static IReadOnlyList<int> Order(params int[] numbers)
            => PageOrderPlanner.Plan(numbers.Select((n, i) => new PageOrderItem(i, n.ToString(), n, 1.0)).ToList()).ProposedOrder;

        // In 5, 6, 2, 7, 8 the 2 below the run is treated as a misread and stays where it was
        // scanned.
        Assert.Equal(new[] { 0, 1, 2, 3, 4 }, Order(5, 6, 2, 7, 8));
        // In 2, 3, 4, 5, 1 the last-scanned 1 moves to the front: index 4 first.
        Assert.Equal(new[] { 4, 0, 1, 2, 3 }, Order(2, 3, 4, 5, 1));
    }

    [Fact]
    public void Barcode_break_rules_are_refused_without_the_barcode_feature()
    {
        // A manager on a licence file that was never written gives the gate.
        BarcodeBreakRules.FeatureGate = new LicenseManager(Path.Combine(_dir, "none.lic")).IsFeatureAllowed;
        var profile = BarcodeProfile();

        // Detection runs on a barcode page that would otherwise match the rule.
        var detection = new SeparatorDetector(new BarcodeReader()).Detect(BarcodePage("bc", "SEP|HS-001"), profile, "PRJ");

        // Parse returns no rules, no scan is done, no matches are found and no decision is made.
        Assert.Empty(BarcodeBreakRules.Parse(profile));
        Assert.False(detection.ScanPerformed);
        Assert.Empty(detection.BarcodeBreakMatches);
        Assert.Null(detection.BarcodeBreakDecision);
    }

    [Fact]
    public void Re_split_gives_a_document_to_the_target_it_matches_not_to_an_earlier_one_of_new_pages()
    {
        // An existing document of two pages.
        var existing = new ExistingDocumentState { DocumentId = Guid.NewGuid(), OrderedPageIds = [Guid.NewGuid(), Guid.NewGuid()] };

        // A target with one new page is listed before the target holding the existing document's
        // pages.
        var plan = StructureReconcilePlanner.Plan(
            [new DocGroupTarget { GroupKey = "new", OrderedPageIds = [Guid.NewGuid()] }, new DocGroupTarget { GroupKey = "old", OrderedPageIds = [.. existing.OrderedPageIds] }],
            [existing]);

        // The new target gets Guid.Empty and the existing document goes to the target whose pages
        // it holds.
        Assert.Equal(new[] { Guid.Empty, existing.DocumentId }, plan.DocumentPlans.Select(p => p.DocumentId));
    }
}

/// <summary>
/// Calls SeparationRuleEngine on a single boundary, with no container or database.
/// </summary>
public class SeparationRuleEngineTests
{
    [Theory]
    [InlineData("review", BoundaryStatus.NeedsReview, null)]
    [InlineData("accept", BoundaryStatus.AutoSplit, true)]
    [InlineData("discard", BoundaryStatus.AutoSame, false)]
    public void Hard_split_and_hard_keep_on_one_page_follow_the_conflict_policy(string policy, BoundaryStatus status, bool? isSplit)
    {
        // The split and keep keywords are upper case; the page text below has both in mixed case.
        var profile = new SeparationProfile
        {
            ConflictPolicy = policy,
            HardSplitRulesJson = """{"ToTrinh":["TỜ TRÌNH"]}""",
            HardKeepRulesJson = """{"TrangTiep":["TRANG 2"]}""",
        };

        // The right page's quick OCR text matches both a hard split and a hard keep rule.
        var evaluation = new SeparationRuleEngine().Evaluate(new BoundaryEvaluationContext
        {
            LeftPage = new RawPage(),
            RightPage = new RawPage { QuickOcrText = "Tờ trình số 5/TTr — trang 2" },
            Profile = profile,
            LeftAnalysis = new PageAnalysisResult(),
            RightAnalysis = new PageAnalysisResult(),
        });

        // "review" leaves the boundary NeedsReview with IsSplit null, "accept" splits and
        // "discard" keeps the pages together.
        Assert.Equal((status, isSplit), (evaluation.Status, evaluation.IsSplit));
    }
}
