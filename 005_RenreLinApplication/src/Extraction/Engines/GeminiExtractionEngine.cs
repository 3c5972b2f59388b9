using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using RenreLin.Domain.Interfaces;

namespace RenreLin.Application.Extraction.Engines;

/// <summary>
/// Bộ máy trích xuất gửi văn bản OCR và danh sách trường tới Google Gemini (generateContent).
/// </summary>
public class GeminiExtractionEngine : IExtractionEngine
{
    public const string DefaultModel = "gemini-2.5-flash-lite";
    public const string DefaultApiBaseUrl = "https://generativelanguage.googleapis.com";

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly HttpClient _httpClient;
    private readonly ILogger<GeminiExtractionEngine>? _logger;

    public string EngineId => "gemini-flash";

    public string DisplayName => "Google Gemini Flash (Cloud AI)";

    public string Description => "Mô hình Gemini của Google trích xuất trường metadata từ văn bản OCR qua Internet (cần khóa API).";

    public ExtractionTier Tier => ExtractionTier.CloudServer;

    public ExtractionEngineRequirements Requirements { get; } = new(
        MinRamGb: 2,
        MinCpuCores: 1,
        RequiresGpu: false,
        RequiresNetwork: true,
        RequiresModelWeights: false
    );

    public GeminiExtractionEngine(
        IServiceScopeFactory scopeFactory,
        HttpClient? httpClient = null,
        ILogger<GeminiExtractionEngine>? logger = null)
    {
        _scopeFactory = scopeFactory;
        _httpClient = httpClient ?? new HttpClient();
        _logger = logger;
    }

    /// <summary>
    /// Only the network is checked here. A missing API key surfaces later as a failed result with a
    /// warning, not as an unsupported engine.
    /// </summary>
    public bool IsSupportedOnCurrentMachine(HardwareProfile profile, out string? reasonIfNotSupported)
    {
        if (!profile.IsNetworkAvailable)
        {
            reasonIfNotSupported = "Thiết bị hiện không có kết nối mạng để gọi Google Gemini.";
            return false;
        }

        reasonIfNotSupported = null;
        return true;
    }

    public async Task<ExtractionResult> ExtractAsync(ExtractionContext context, CancellationToken ct = default)
    {
        var sw = Stopwatch.StartNew();
        var result = new ExtractionResult
        {
            EngineId = EngineId,
            EngineTier = Tier,
            Success = false
        };

        // Settings are read through a fresh scope on every call, so changes to the key, model or
        // base URL apply to the next extraction.
        var (apiKey, model, baseUrl) = await ReadSettingsAsync().ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            result.Warnings.Add("Chưa cấu hình khóa API Google Gemini (GeminiApiKey).");
            result.Duration = sw.Elapsed;
            return result;
        }

        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The 30-second limit is linked to the caller's token. Only a timeout reaches the timeout
        // catch; cancellation by the caller propagates to the registry.
        timeoutCts.CancelAfter(TimeSpan.FromSeconds(30));

        try
        {
            var text = await GenerateContentAsync(baseUrl, apiKey, model, BuildPrompt(context), timeoutCts.Token).ConfigureAwait(false);
            // Malformed JSON throws JsonException, which the general catch turns into a warning.
            ParseFields(text, result);
            // An empty JSON object counts as failure, which lets the registry fall back to a lower
            // tier.
            result.Success = result.Fields.Count > 0;
            if (!result.Success)
            {
                result.Warnings.Add("Gemini không trả về trường metadata nào.");
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            result.Warnings.Add("Quá thời gian chờ phản hồi từ Google Gemini (Timeout 30 giây).");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            result.Warnings.Add($"Không gọi được Google Gemini ({baseUrl}): {ex.Message}");
            _logger?.LogWarning(ex, "Gemini extraction failed");
        }

        sw.Stop();
        result.Duration = sw.Elapsed;
        return result;
    }

    /// <summary>
    /// Gửi một yêu cầu nhỏ tới Gemini để kiểm tra khóa API và tên mô hình.
    /// </summary>
    public async Task<(bool Success, string? Message)> TestConnectionAsync(string apiKey, string? model, CancellationToken ct = default)
    {
        // Only the base URL comes from settings. The key and model are the ones passed in, so
        // values that have not been saved can still be tested, with a 15-second limit.
        var (_, _, baseUrl) = await ReadSettingsAsync().ConfigureAwait(false);
        model = string.IsNullOrWhiteSpace(model) ? DefaultModel : model;
        // Caller cancellation propagates. Timeouts and HTTP or JSON errors become a failure
        // message.
        try
        {
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(TimeSpan.FromSeconds(15));
            await GenerateContentAsync(baseUrl, apiKey, model, "ping", timeoutCts.Token).ConfigureAwait(false);
            return (true, $"Kết nối Google Gemini ({model}) thành công.");
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            return (false, $"Kết nối Google Gemini thất bại: {ex.Message}");
        }
    }

    private async Task<(string? ApiKey, string Model, string BaseUrl)> ReadSettingsAsync()
    {
        using var scope = _scopeFactory.CreateScope();
        var settings = scope.ServiceProvider.GetRequiredService<IAppSettingsService>();
        var apiKey = await settings.GetValueAsync("GeminiApiKey").ConfigureAwait(false);
        var model = await settings.GetValueAsync("GeminiModel").ConfigureAwait(false);
        var baseUrl = await settings.GetValueAsync("GeminiApiBaseUrl").ConfigureAwait(false);
        return (apiKey?.Trim(),
            string.IsNullOrWhiteSpace(model) ? DefaultModel : model.Trim(),
            (string.IsNullOrWhiteSpace(baseUrl) ? DefaultApiBaseUrl : baseUrl.Trim()).TrimEnd('/'));
    }

    private async Task<string> GenerateContentAsync(string baseUrl, string apiKey, string model, string prompt, CancellationToken ct)
    {
        // The JSON response type makes the reply text a JSON object that ParseFields can read.
        // Temperature 0 keeps answers repeatable for the same prompt.
        var payload = new
        {
            contents = new[] { new { parts = new[] { new { text = prompt } } } },
            generationConfig = new { responseMimeType = "application/json", temperature = 0 }
        };

        // The model name is escaped as a path segment, and the key is sent in a header.
        using var request = new HttpRequestMessage(HttpMethod.Post, $"{baseUrl}/v1beta/models/{Uri.EscapeDataString(model)}:generateContent");
        request.Headers.Add("x-goog-api-key", apiKey);
        request.Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");

        using var response = await _httpClient.SendAsync(request, ct).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // The message is taken from error.message in the body when present, otherwise from the
            // reason phrase. Example: "HTTP 400: <message>".
            throw new HttpRequestException($"HTTP {(int)response.StatusCode}: {ReadErrorMessage(body) ?? response.ReasonPhrase}");
        }

        using var doc = JsonDocument.Parse(body);
        var sb = new StringBuilder();
        if (doc.RootElement.TryGetProperty("candidates", out var candidates))
        {
            foreach (var candidate in candidates.EnumerateArray())
            {
                if (candidate.TryGetProperty("content", out var content) && content.TryGetProperty("parts", out var parts))
                {
                    foreach (var part in parts.EnumerateArray())
                    {
                        if (part.TryGetProperty("text", out var t)) sb.Append(t.GetString());
                    }
                }
                // Only the first candidate is read, with all of its text parts concatenated.
                break;
            }
        }
        return sb.ToString();
    }

    private static string? ReadErrorMessage(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.TryGetProperty("error", out var e) && e.TryGetProperty("message", out var m) ? m.GetString() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string BuildPrompt(ExtractionContext context)
    {
        var sb = new StringBuilder();
        sb.AppendLine("Trích xuất các trường sau từ văn bản OCR của tài liệu. Trả về một đối tượng JSON: khóa là tên trường, giá trị là chuỗi (để trống nếu không tìm thấy).");
        // Fields are listed in SortOrder. Without a template, the prompt holds only the
        // instruction and the OCR text.
        if (context.Template?.Fields != null)
        {
            foreach (var f in context.Template.Fields.OrderBy(f => f.SortOrder))
            {
                sb.AppendLine($"- {f.Name} ({f.Label}): kiểu {f.DataType}");
            }
        }
        sb.AppendLine("Văn bản OCR:");
        sb.AppendLine(context.OcrResult?.FullText ?? string.Empty);
        return sb.ToString();
    }

    private static void ParseFields(string json, ExtractionResult result)
    {
        if (string.IsNullOrWhiteSpace(json)) return;

        using var doc = JsonDocument.Parse(json);
        if (doc.RootElement.ValueKind != JsonValueKind.Object) return;

        foreach (var prop in doc.RootElement.EnumerateObject())
        {
            // Non-string values such as numbers, booleans or nested objects are kept as raw JSON
            // text. Null and blank values are skipped.
            var value = prop.Value.ValueKind == JsonValueKind.String ? prop.Value.GetString() : prop.Value.ToString();
            if (string.IsNullOrWhiteSpace(value) || prop.Value.ValueKind == JsonValueKind.Null) continue;

            // A repeated key overwrites the earlier one. Every field gets the fixed confidence
            // 0.9.
            result.Fields[prop.Name] = new ExtractedFieldValue
            {
                FieldName = prop.Name,
                Value = value.Trim(),
                Confidence = 0.9,
                Direction = ExtractionDirection.GlobalRegex,
                SourceRule = "Gemini generateContent"
            };
        }
    }
}
