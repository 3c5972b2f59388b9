/*
 * Tests metadata extraction in several layers: the spatial-anchor engine on synthetic OCR pages,
 * and learning a template from a filled example. It also covers MetadataService end to end with
 * its licence gate, the engine registry's fallback, and the Ollama and Gemini engines against a
 * local LLM stub. Each instance builds its own service provider the way the app does, over a fresh
 * SQLite file in a temporary folder, and tears it down in Dispose. Settings are written through
 * IAppSettingsService in their own scope before the code under test reads them.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RenreLin.Application.Extraction;
using RenreLin.Application.Extraction.Engines;
using RenreLin.Application.Services;
using RenreLin.Barcode;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;
using RenreLin.Domain.Interfaces;
using RenreLin.Infrastructure;
using RenreLin.License;
using RenreLin.Ocr.Abstractions;
using RenreLin.Persistence;
using RenreLin.Stubs.LicenseServer;
using RenreLin.Stubs.LlmServer;

namespace RenreLin.Application.Tests;

// MetadataService.FeatureGate and the trial are static: the tests of this class run alone, one after another.
[CollectionDefinition(nameof(ExtractionTests), DisableParallelization = true)]
public sealed class ExtractionCollection;

[Collection(nameof(ExtractionTests))]
public class ExtractionTests : IDisposable
{
    /// <summary>
    /// A GUID suffix gives each test instance its own folder, database and storage.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "rl-extraction-" + Guid.NewGuid().ToString("N"));
    private readonly ServiceProvider _services;
    private readonly LlmServerStub _llm = new();

    /// <summary>
    /// Runs once before any test here, and sets the data directory only when the environment leaves
    /// it empty, so an outer value wins.
    /// </summary>
    static ExtractionTests()
    {
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("VHDOC_DATA_DIR")))
            Environment.SetEnvironmentVariable("VHDOC_DATA_DIR", Path.Combine(Path.GetTempPath(), "rl-app-data"));
    }

    public ExtractionTests()
    {
        Directory.CreateDirectory(_dir);
        var dbPath = Path.Combine(_dir, "digitization.db");

        // As App.xaml.cs joins the program.
        var services = new ServiceCollection().AddLogging();
        services.AddRenreLinServices(dbPath, Path.Combine(_dir, "storage"));
        // ValidateScopes makes resolving a scoped service from the root provider throw, so
        // AppDbContext and other scoped services are taken from CreateScope here and below.
        _services = services.BuildServiceProvider(new ServiceProviderOptions { ValidateScopes = true });

        using var scope = _services.CreateScope();
        scope.ServiceProvider.GetRequiredService<AppDbContext>().Database.EnsureCreated();
    }

    public void Dispose()
    {
        // Clearing the static gate keeps one test's licence check from carrying into the next.
        MetadataService.FeatureGate = null;
        _llm.Dispose();
        _services.Dispose();
        // ClearAllPools closes pooled SQLite connections so the database file can be deleted; any
        // failure of the delete is ignored.
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(_dir, true); } catch { }
    }

    /// <summary>
    /// Builds an OcrResult from (text, x, y) lines. Each word is 15 units wide per character and is
    /// followed by a one-character gap, and every line is 30 high at confidence 90. For "ab cde" at
    /// x 100 the words sit at 100 (width 30) and 145 (width 45), and the line's Width is 205 - 100
    /// = 105, trailing gap included.
    /// </summary>
    private static OcrResult Page(params (string Text, int X, int Y)[] lines)
    {
        var block = new OcrBlock();
        foreach (var (text, x, y) in lines)
        {
            var line = new OcrLine { Text = text, X = x, Y = y, Height = 30, Confidence = 90 };
            int cx = x;
            foreach (var w in text.Split(' '))
            {
                line.Words.Add(new OcrWord { Text = w, X = cx, Y = y, Width = w.Length * 15, Height = 30, Confidence = 90 });
                cx += (w.Length + 1) * 15;
            }
            line.Width = cx - x;
            block.Lines.Add(line);
        }
        return new OcrResult { Success = true, Blocks = { block }, FullText = string.Join("\n", lines.Select(l => l.Text)) };
    }

    private static readonly OcrResult EmployeePage = Page(
        ("CỘNG HÒA XÃ HỘI CHỦ NGHĨA VIỆT NAM", 300, 40),
        ("Họ tên: Nguyễn Văn An Giới tính: Nam", 100, 200),
        ("Ngày sinh: 01/02/1990", 100, 260),
        ("Địa chỉ:", 100, 320),
        ("12 Lê Lợi, Hà Nội", 120, 360),
        ("Ghi chú: CCCD số 001234567890 cấp năm 2021", 100, 420));

    /// <summary>
    /// The six fields exercise each way the engine is asserted to read a value: text right of the
    /// label, text below it, a Date-typed field, a page-wide regex on identity_card, and a
    /// Barcode-typed field. SortOrder follows insertion order and starts at 1.
    /// </summary>
    private static MetadataTemplate EmployeeTemplate()
    {
        var template = new MetadataTemplate { Name = "Hồ sơ nhân viên", DocumentType = "Hồ sơ nhân viên" };
        (string Name, string Label, MetadataFieldType Type, string? Regex)[] fields =
        [
            ("fullname", "Họ tên", MetadataFieldType.Text, null),
            ("gender", "Giới tính", MetadataFieldType.Text, null),
            ("dob", "Ngày sinh", MetadataFieldType.Date, null),
            ("address", "Địa chỉ", MetadataFieldType.Text, null),
            ("identity_card", "Số CCCD", MetadataFieldType.Text, @"^\d{12}$"),
            ("code", "Mã hồ sơ", MetadataFieldType.Barcode, null),
        ];
        foreach (var f in fields)
            template.Fields.Add(new MetadataFieldDefinition { TemplateId = template.Id, Name = f.Name, Label = f.Label, DataType = f.Type, RegexValidation = f.Regex, SortOrder = template.Fields.Count + 1 });
        return template;
    }

    private async Task SetAsync(params (string Key, string Value)[] settings)
    {
        using var scope = _services.CreateScope();
        foreach (var (key, value) in settings)
            await scope.ServiceProvider.GetRequiredService<IAppSettingsService>().SetValueAsync(key, value);
    }

    /// <summary>
    /// The 1000 by 1400 image size is what the percentage part of each bounding box is measured
    /// against, and the single CODE_128 barcode supplies the Barcode-typed field.
    /// </summary>
    private static ExtractionContext Context(OcrResult ocr, MetadataTemplate template) => new()
    {
        OcrResult = ocr,
        Template = template,
        ImageWidth = 1000,
        ImageHeight = 1400,
        Barcodes = [new BarcodeResult { Value = "HS-0042", Format = "CODE_128" }]
    };

    [Fact]
    public async Task Sad_kie_reads_fields_by_label_regex_and_barcode_and_with_a_template_learned_from_an_example()
    {
        var result = await new SpatialAnchorExtractionEngine().ExtractAsync(Context(EmployeePage, EmployeeTemplate()));

        Assert.True(result.Success);
        // Sorting by field name keeps the comparison independent of the dictionary's order.
        var read = result.Fields.Values.Select(f => (f.FieldName, f.Value, f.Direction)).OrderBy(f => f.FieldName);
        // Most labels take the text to their right, stopping before a second label on the same
        // line. The address label has nothing to its right, so its value comes from the line
        // below. The identity number has no label of its own and is found by the field's regex
        // anywhere on the page.
        Assert.Equal(new[]
        {
            ("address", "12 Lê Lợi, Hà Nội", ExtractionDirection.Vertical),
            ("code", "HS-0042", ExtractionDirection.Barcode),
            ("dob", "01/02/1990", ExtractionDirection.Horizontal),
            ("fullname", "Nguyễn Văn An", ExtractionDirection.Horizontal),
            ("gender", "Nam", ExtractionDirection.Horizontal),
            ("identity_card", "001234567890", ExtractionDirection.GlobalRegex),
        }, read);
        Assert.Equal(MetadataFieldType.Date, result.Fields["dob"].InferredType);
        // The label box spans its two words, from X 100 to the second word's end at 160 + 60 =
        // 220, so its width is 120, not the line's 135. The percentages are 100/1000 = 10,
        // 320/1400 ≈ 22.86, 120/1000 = 12 and 30/1400 ≈ 2.14.
        Assert.Equal(new ExtractionBoundingBox(100, 320, 120, 30, 10, 22.86, 12, 2.14), result.Fields["address"].LabelBoundingBox);

        // A template learned from a filled example reads another page.
        var engine = new SpatialAnchorExtractionEngine();
        var example = Page(("QUYẾT ĐỊNH", 400, 40), ("Số hiệu: 12/QĐ-UBND", 100, 150), ("Ngày ban hành: 05/03/2024", 100, 210), ("Người ký:", 600, 900), ("Trần Văn Bình", 600, 950));

        // Of the example's five lines only the three labels become fields, in page order; the
        // title line and the value line under the signer label do not. The date value makes its
        // field a Date.
        var template = engine.LearnTemplateFromExtractedData(example, "QuyetDinh", "Mẫu quyết định", 1000, 1400);

        Assert.Equal(("Mẫu quyết định", "QuyetDinh"), (template.Name, template.DocumentType));
        Assert.Equal(new[] { ("SoHieu", "Số hiệu", MetadataFieldType.Text), ("NgayBanHanh", "Ngày ban hành", MetadataFieldType.Date), ("NguoiKy", "Người ký", MetadataFieldType.Text) },
            template.Fields.Select(f => (f.Name, f.Label, f.DataType)));
        Assert.All(template.Fields, f => Assert.Equal(template.Id, f.TemplateId));

        // The second page moves every line by 10 to 20 units, so reading it shows the learned
        // template copes with small shifts.
        var other = Page(("QUYẾT ĐỊNH", 380, 60), ("Số hiệu: 7/QĐ-UBND", 110, 170), ("Ngày ban hành: 20/11/2025", 110, 230), ("Người ký:", 620, 880), ("Lê Thị Cúc", 620, 930));
        var learned = await engine.ExtractAsync(new ExtractionContext { OcrResult = other, Template = template });

        Assert.Equal(new[] { "7/QĐ-UBND", "20/11/2025", "Lê Thị Cúc" }, template.Fields.Select(f => learned.Fields[f.Name].Value));
        // The signer label ends its line, so its value is read from the line below.
        Assert.Equal(ExtractionDirection.Vertical, learned.Fields["NguoiKy"].Direction);
    }

    [Fact]
    public async Task Metadata_service_fills_a_documents_metadata_through_the_registry()
    {
        using var licenseServer = new LicenseServerStub();
        // The trial state is static and is reset here so activation does not depend on earlier
        // tests.
        TrialTracker.ResetTrialForTesting();
        var license = new LicenseManager(Path.Combine(_dir, "app.lic"));
        Assert.True((await license.ActivateTrialAsync(7, licenseServer.Url)).Success);
        MetadataService.FeatureGate = license.IsFeatureAllowed;
        await SetAsync(("ExtractionEngineMode", "SAD-KIE"));

        var template = EmployeeTemplate();
        // Adding the document also inserts the new batch and project it references, in the same
        // SaveChanges call.
        var document = new Document { Code = "DOC-001", DocumentType = template.DocumentType, Batch = new Batch { Code = "BATCH-001", Project = new Project { Code = "PRJ-001", Name = "Nhân sự" } } };
        using (var scope = _services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            db.AddRange(template, document);
            await db.SaveChangesAsync();
        }

        using (var scope = _services.CreateScope())
        {
            var service = scope.ServiceProvider.GetRequiredService<MetadataService>();
            // The preferred template selects the employee fields, and the call stores the
            // extracted values, which the next scope reads back.
            var outcome = await service.AutoExtractMetadataDetailedAsync(document, [], EmployeePage.FullText, "scan.tif", EmployeePage, imageWidth: 1000, imageHeight: 1400, preferredTemplate: template);
            Assert.Equal(("sad-kie", "SAD-KIE (Spatial Anchor Dynamic Engine)", false), (outcome.EngineId, outcome.EngineDisplayName, outcome.IsFallback));
        }

        using (var scope = _services.CreateScope())
        {
            var values = await scope.ServiceProvider.GetRequiredService<IDocumentMetadataValueRepository>().GetByDocumentIdAsync(document.Id);
            // Values are keyed by FieldDefinitionId, so each one is mapped back to its field name
            // through the template.
            var byName = values.ToDictionary(v => template.Fields.Single(f => f.Id == v.FieldDefinitionId).Name, v => v.Value);
            Assert.Equal("Nguyễn Văn An", byName["fullname"]);
            Assert.Equal("12 Lê Lợi, Hà Nội", byName["address"]);
            Assert.Equal("001234567890", byName["identity_card"]);
        }
    }

    [Fact]
    public async Task Metadata_service_refuses_when_the_licence_gate_says_no()
    {
        // The licence file is never written, so the gate belongs to an unlicensed manager.
        MetadataService.FeatureGate = new LicenseManager(Path.Combine(_dir, "none.lic")).IsFeatureAllowed;
        var document = new Document { Code = "DOC-002" };

        using var scope = _services.CreateScope();
        var outcome = await scope.ServiceProvider.GetRequiredService<MetadataService>()
            .AutoExtractMetadataDetailedAsync(document, [], EmployeePage.FullText, "scan.tif", EmployeePage, preferredTemplate: EmployeeTemplate());

        Assert.Equal("license-gated", outcome.EngineId);
        Assert.Empty(outcome.Values);
        // The document was never saved, and the check shows the refused call wrote nothing for it
        // either.
        Assert.Empty(await scope.ServiceProvider.GetRequiredService<IDocumentMetadataValueRepository>().GetByDocumentIdAsync(document.Id));
    }

    [Fact]
    public async Task Registry_falls_back_from_an_unreachable_gemini_to_sad_kie_and_says_why()
    {
        // Binding port 0 lets the OS pick a free port, and stopping the listener leaves it closed,
        // so the Gemini URL refuses connections.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var closedPort = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        await SetAsync(("ExtractionEngineMode", "Gemini"), ("GeminiApiKey", "test-key"), ("GeminiApiBaseUrl", $"http://127.0.0.1:{closedPort}"));

        using var scope = _services.CreateScope();
        var result = await scope.ServiceProvider.GetRequiredService<ExtractionEngineRegistry>().ExtractWithAdaptiveFallbackAsync(Context(EmployeePage, EmployeeTemplate()));

        Assert.Equal("sad-kie", result.EngineId);
        Assert.True(result.Success);
        Assert.True(result.IsFallback);
        // The reason text starts with the failed Gemini engine and also names the Local ONNX KIE
        // engine.
        Assert.StartsWith("Google Gemini", result.FallbackReason);
        Assert.Contains("AI Cục bộ (Local ONNX KIE)", result.FallbackReason);
        Assert.Equal("Nguyễn Văn An", result.Fields["fullname"].Value);
    }

    [Fact]
    public async Task Ollama_engine_asks_the_configured_server_and_model()
    {
        await SetAsync(("ExtractionServerUrl", _llm.BaseUrl), ("ExtractionServerModel", "qwen2.5:1.5b"));
        // The engine is resolved from the root provider. Its result is not a success against the
        // stub, so the test inspects the request the stub recorded instead.
        var result = await _services.GetRequiredService<ServerLlmExtractionEngine>().ExtractAsync(Context(EmployeePage, EmployeeTemplate()));

        Assert.False(result.Success);
        // Exactly one POST to /api/generate must be recorded. Its JSON body carries the model from
        // settings and a prompt containing the page's OCR text.
        var request = JsonDocument.Parse(Assert.Single(_llm.Requests, r => r.Request == "POST /api/generate").Body).RootElement;
        Assert.Equal("qwen2.5:1.5b", request.GetProperty("model").GetString());
        Assert.Contains("Nguyễn Văn An", request.GetProperty("prompt").GetString());
    }

    [Fact]
    public async Task Ollama_pull_of_a_model_the_server_cannot_find_fails()
    {
        var manager = new LocalAiManager(new HttpClient(new PullErrorHandler()));

        await Assert.ThrowsAsync<InvalidOperationException>(() => manager.PullModelAsync("qwen2.5:missing"));
    }

    // Ollama answers a pull of an unknown model with an error line in its stream.
    private sealed class PullErrorHandler : HttpMessageHandler
    {
        /// <summary>
        /// The status is 200, yet the pull must still fail, so the error has to be taken from the
        /// streamed JSON line rather than the HTTP status.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("{\"error\":\"pull model manifest: file does not exist\"}\n") });
    }

    [Fact]
    public async Task Gemini_engine_refuses_a_missing_key_and_sends_the_template_fields_to_generate_content()
    {
        await SetAsync(("GeminiApiBaseUrl", _llm.BaseUrl));
        var gemini = _services.GetRequiredService<GeminiExtractionEngine>();

        // An empty key sent to the stub yields a failure whose message contains HTTP 403.
        var (success, message) = await gemini.TestConnectionAsync("", null);
        Assert.False(success);
        Assert.Contains("HTTP 403", message);

        // Without GeminiApiKey stored, extraction returns exactly one warning, and it names that
        // setting.
        Assert.Contains("GeminiApiKey", Assert.Single((await gemini.ExtractAsync(Context(EmployeePage, EmployeeTemplate()))).Warnings));

        await SetAsync(("GeminiApiKey", "test-key"));
        var result = await gemini.ExtractAsync(Context(EmployeePage, EmployeeTemplate()));
        Assert.False(result.Success);
        // Among the requests sent to generateContent, Single with a predicate picks the one whose
        // prompt lists the identity_card field.
        var prompt = _llm.Requests.Where(r => r.Request == "POST /v1beta/models/gemini-2.5-flash-lite:generateContent")
            .Select(r => JsonDocument.Parse(r.Body).RootElement.GetProperty("contents")[0].GetProperty("parts")[0].GetProperty("text").GetString()!)
            .Single(t => t.Contains("identity_card"));
        Assert.Contains("Nguyễn Văn An", prompt);
    }
}
