/*
 * Sends OCR text to a remote generate endpoint and turns the JSON object the model answers with
 * into extracted fields. ExtractAsync reads the server URL and model from app settings through a
 * fresh DI scope, builds the prompt with BuildPrompt and posts a non-streaming request under a
 * fifteen-second limit. ParseServerResponse then writes fields into the same ExtractionResult.
 * Network, timeout and parse failures become warnings; Success is true only when at least one
 * field was filled.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Interfaces;

namespace RenreLin.Application.Extraction.Engines;

/// <summary>
/// Bộ máy trích xuất gửi yêu cầu tới máy chủ AI tập trung (cơ quan hoặc đám mây).
/// </summary>
public class ServerLlmExtractionEngine : IExtractionEngine
{
    /// <summary>
    /// Each extraction resolves IAppSettingsService from a new scope created with this factory,
    /// disposed when ExtractAsync returns.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly HttpClient _httpClient;
    private readonly ILogger<ServerLlmExtractionEngine>? _logger;

    public string EngineId => "server-llm";

    public string DisplayName => "AI Doanh nghiệp (Server/Cloud KIE)";

    public string Description => "Mô hình ngôn ngữ lớn (LLM/VLM) chạy trên máy chủ tập trung của cơ quan hoặc đám mây.";

    public ExtractionTier Tier => ExtractionTier.CloudServer;

    public ExtractionEngineRequirements Requirements { get; } = new(
        MinRamGb: 2,
        MinCpuCores: 2,
        RequiresGpu: false,
        RequiresNetwork: true,
        RequiresModelWeights: false
    );

    public ServerLlmExtractionEngine(
        IServiceScopeFactory scopeFactory,
        HttpClient? httpClient = null,
        ILogger<ServerLlmExtractionEngine>? logger = null)
    {
        _scopeFactory = scopeFactory;
        _httpClient = httpClient ?? new HttpClient();
        _logger = logger;
    }

    public bool IsSupportedOnCurrentMachine(HardwareProfile profile, out string? reasonIfNotSupported)
    {
        if (!profile.IsNetworkAvailable)
        {
            reasonIfNotSupported = "Thiết bị hiện không có kết nối mạng để kết nối tới máy chủ AI.";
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

        // Cấu hình địa chỉ máy chủ AI
        using var scope = _scopeFactory.CreateScope();
        // Settings are read before the try block, so a failure in the settings service propagates
        // to the caller instead of becoming a warning.
        var appSettingsService = scope.ServiceProvider.GetRequiredService<IAppSettingsService>();
        string? serverUrl = await appSettingsService.GetValueAsync("ExtractionServerUrl").ConfigureAwait(false);
        string urlStr = (serverUrl ?? LocalAiManager.DefaultOllamaUrl).Trim().TrimEnd('/') + "/api/generate";
        string model = await appSettingsService.GetValueAsync("ExtractionServerModel").ConfigureAwait(false) ?? "qwen2.5:7b";

        // Giới hạn thời gian yêu cầu mạng máy chủ = 15s
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The limit covers both the POST and reading the body; the linked source still honours the
        // caller's token.
        timeoutCts.CancelAfter(TimeSpan.FromSeconds(15));

        try
        {
            var prompt = BuildPrompt(context);
            // stream=false makes the server answer with one JSON body instead of line-by-line
            // chunks, which is what ParseServerResponse parses; format json asks the model to
            // reply with JSON text.
            var payload = new
            {
                model = model,
                prompt = prompt,
                stream = false,
                format = "json"
            };

            var requestContent = new StringContent(
                JsonSerializer.Serialize(payload),
                System.Text.Encoding.UTF8,
                "application/json");

            var response = await _httpClient.PostAsync(urlStr, requestContent, timeoutCts.Token).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                var body = await response.Content.ReadAsStringAsync(timeoutCts.Token).ConfigureAwait(false);
                ParseServerResponse(body, result, context);
                // A response that parses but yields no non-blank values still leaves Success
                // false.
                result.Success = result.Fields.Count > 0;
            }
            else
            {
                result.Warnings.Add($"Máy chủ AI trả về mã lỗi HTTP {(int)response.StatusCode}: {response.ReasonPhrase}");
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Reached only for the internal timeout; caller cancellation fails the filter and is
            // reported by the general catch below as a connection failure.
            result.Warnings.Add("Quá thời gian chờ phản hồi từ máy chủ AI (Timeout 15 giây).");
            _logger?.LogWarning("Server LLM Extraction timed out after 15 seconds.");
        }
        catch (Exception ex)
        {
            result.Warnings.Add($"Không kết nối được tới máy chủ AI ({urlStr}): {ex.Message}");
            _logger?.LogWarning(ex, "Failed to connect to extraction server {ServerUrl}", urlStr);
        }

        sw.Stop();
        result.Duration = sw.Elapsed;
        return result;
    }

    private static string BuildPrompt(ExtractionContext context)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("Bạn là trợ lý AI trích xuất thông tin từ tài liệu OCR. Hãy bóc tách các trường chính dưới dạng JSON key-value:");
        // The field list is added only when the template has at least one field; otherwise the
        // model gets the instruction and the OCR text, which is empty when there is no OCR result.
        if (context.Template?.Fields != null && context.Template.Fields.Count > 0)
        {
            sb.AppendLine("Danh sách các trường cần trích xuất:");
            foreach (var f in context.Template.Fields)
            {
                sb.AppendLine($"- {f.Name} ({f.Label}): kiểu {f.DataType}");
            }
        }
        sb.AppendLine("Văn bản OCR của tài liệu:");
        sb.AppendLine(context.OcrResult?.FullText ?? string.Empty);

        return sb.ToString();
    }

    private static void ParseServerResponse(string body, ExtractionResult result, ExtractionContext context)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;

            string jsonResponse = string.Empty;
            // The generate API wraps the model's text in a string property named response; when it
            // is absent the whole body is treated as the model's JSON.
            if (root.TryGetProperty("response", out var respElem))
            {
                jsonResponse = respElem.GetString() ?? string.Empty;
            }
            else
            {
                jsonResponse = body;
            }

            if (!string.IsNullOrWhiteSpace(jsonResponse))
            {
                // The inner text must be a JSON object, since an array or scalar makes
                // EnumerateObject throw and the outer catch records a warning. For {"a":"1","b":"
                // ","c":42}, a="1" and c="42" are stored and b is skipped; nested objects are
                // stored as raw JSON text.
                using var innerDoc = JsonDocument.Parse(jsonResponse);
                foreach (var prop in innerDoc.RootElement.EnumerateObject())
                {
                    string val = prop.Value.ToString();
                    if (!string.IsNullOrWhiteSpace(val))
                    {
                        // Assignment by key means a repeated key keeps the later value; every
                        // field gets the fixed confidence 90 and the GlobalRegex direction.
                        result.Fields[prop.Name] = new ExtractedFieldValue
                        {
                            FieldName = prop.Name,
                            Value = val,
                            Confidence = 90.0,
                            Direction = ExtractionDirection.GlobalRegex,
                            SourceRule = "Server LLM Extraction"
                        };
                    }
                }
            }
        }
        catch (Exception ex)
        {
            result.Warnings.Add($"Lỗi phân tích cú pháp JSON phản hồi từ máy chủ: {ex.Message}");
        }
    }
}
