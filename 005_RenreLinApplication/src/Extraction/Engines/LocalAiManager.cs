/*
 * Talks to a local Ollama server over HTTP. CheckOllamaStatusAsync queries /api/tags within five
 * seconds and turns every failure into a tuple carrying a message rather than an exception.
 * PullModelAsync posts to /api/pull and reports each streamed JSON line as progress. Both
 * normalise the base URL the same way, fall back to DefaultOllamaUrl, and share the one HttpClient
 * the instance holds; RecommendedModels is static data not read here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace RenreLin.Application.Extraction.Engines;

/// <summary>
/// Quản trị kết nối, kiểm tra trạng thái và tải xuống mô hình trên máy chủ Ollama cục bộ (localhost:11434).
/// </summary>
public class LocalAiManager
{
    /// <summary>
    /// Either injected or created once in the constructor, then reused by both requests for the
    /// instance's lifetime.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly ILogger<LocalAiManager>? _logger;

    public const string DefaultOllamaUrl = "http://localhost:11434";

    public LocalAiManager(HttpClient? httpClient = null, ILogger<LocalAiManager>? logger = null)
    {
        _httpClient = httpClient ?? new HttpClient();
        _logger = logger;
    }

    /// <summary>
    /// Kiểm tra kết nối Ollama và lấy danh sách các mô hình đã tải xuống về máy.
    /// </summary>
    public async Task<(bool IsRunning, List<OllamaModelInfo> Models, string? ErrorMessage)> CheckOllamaStatusAsync(string? baseUrl = null, CancellationToken ct = default)
    {
        string url = string.IsNullOrWhiteSpace(baseUrl) ? DefaultOllamaUrl : baseUrl.Trim();
        if (url.EndsWith("/"))
        {
            url = url.TrimEnd('/');
        }
        string endpoint = url + "/api/tags";

        // Linked to the caller's token, so either the caller or the five-second limit cancels both
        // the request and the body read below.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(TimeSpan.FromSeconds(5));

        try
        {
            var response = await _httpClient.GetAsync(endpoint, timeoutCts.Token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return (false, new List<OllamaModelInfo>(), $"Máy chủ Ollama trả về HTTP {(int)response.StatusCode}: {response.ReasonPhrase}");
            }

            string json = await response.Content.ReadAsStringAsync(timeoutCts.Token).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(json);

            var models = new List<OllamaModelInfo>();
            // A missing models property still yields running with an empty list; a models value
            // that is not an array makes EnumerateArray throw, ending in the general catch.
            if (doc.RootElement.TryGetProperty("models", out var modelsElement))
            {
                foreach (var m in modelsElement.EnumerateArray())
                {
                    // Absent name gives empty, absent or non-integer size gives 0, absent or
                    // unparsable modified_at leaves DateTime.MinValue; only entries with a
                    // non-empty name are kept.
                    string name = m.TryGetProperty("name", out var nElem) ? nElem.GetString() ?? string.Empty : string.Empty;
                    long size = m.TryGetProperty("size", out var sElem) && sElem.TryGetInt64(out var s) ? s : 0L;
                    DateTime modified = DateTime.MinValue;
                    if (m.TryGetProperty("modified_at", out var dElem) && dElem.TryGetDateTime(out var d))
                    {
                        modified = d;
                    }

                    if (!string.IsNullOrEmpty(name))
                    {
                        models.Add(new OllamaModelInfo(name, size, modified));
                    }
                }
            }

            return (true, models, null);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return (false, new List<OllamaModelInfo>(), "Quá thời gian kết nối tới Ollama (Timeout 5s). Vui lòng đảm bảo tiến trình Ollama đang chạy.");
        }
        catch (HttpRequestException ex)
        {
            // Connection-refused is recognised by the text "refused" in the exception or its inner
            // exception message, ignoring case; any other HTTP failure reports the URL and
            // message.
            string friendlyMsg = ex.InnerException?.Message.Contains("refused", StringComparison.OrdinalIgnoreCase) == true || ex.Message.Contains("refused", StringComparison.OrdinalIgnoreCase)
                ? $"Dịch vụ Ollama chưa chạy trên cổng 11434. Vui lòng mở ứng dụng Ollama hoặc cài đặt từ ollama.com."
                : $"Không thể kết nối tới Ollama ({url}): {ex.Message}";
            return (false, new List<OllamaModelInfo>(), friendlyMsg);
        }
        catch (Exception ex)
        {
            return (false, new List<OllamaModelInfo>(), $"Lỗi kiểm tra Ollama: {ex.Message}");
        }
    }

    /// <summary>
    /// Tải xuống mô hình từ Ollama registry. Stream tiến độ qua IProgress.
    /// </summary>
    public async Task PullModelAsync(string modelName, string? baseUrl = null, IProgress<OllamaPullProgress>? progress = null, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(modelName);

        string url = string.IsNullOrWhiteSpace(baseUrl) ? DefaultOllamaUrl : baseUrl.Trim();
        if (url.EndsWith("/"))
        {
            url = url.TrimEnd('/');
        }
        string endpoint = url + "/api/pull";

        // stream=true makes the server send one JSON object per line, which the loop below reads
        // as they arrive; the name is trimmed before sending.
        var requestContent = new StringContent(
            JsonSerializer.Serialize(new { name = modelName.Trim(), stream = true }),
            Encoding.UTF8,
            "application/json");

        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint);
        request.Content = requestContent;

        // ResponseHeadersRead returns once headers arrive, so progress lines are read while the
        // download runs instead of after buffering the whole body; a non-success status throws
        // HttpRequestException to the caller.
        using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();

        using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var reader = new StreamReader(stream, Encoding.UTF8);

        // Cancellation is checked between lines, so the loop can end without throwing; completion
        // is signalled only by the task finishing.
        while (!reader.EndOfStream && !ct.IsCancellationRequested)
        {
            string? line = await reader.ReadLineAsync(ct).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            try
            {
                using var doc = JsonDocument.Parse(line);
                var root = doc.RootElement;

                // An error line becomes an InvalidOperationException, which is not a
                // JsonException, so the catch below does not swallow it and the pull stops.
                if (root.TryGetProperty("error", out var eElem))
                {
                    throw new InvalidOperationException($"Ollama không thể tải mô hình '{modelName}': {eElem.GetString()}");
                }

                string status = root.TryGetProperty("status", out var sElem) ? sElem.GetString() ?? string.Empty : string.Empty;
                long completed = root.TryGetProperty("completed", out var cElem) && cElem.TryGetInt64(out var c) ? c : 0L;
                long total = root.TryGetProperty("total", out var tElem) && tElem.TryGetInt64(out var t) ? t : 0L;

                // Rounded to one decimal and 0 when total is unknown: 512 of 2048 gives 25.0, 1 of
                // 3 gives 33.3.
                double percent = total > 0 ? Math.Round((double)completed / total * 100.0, 1) : 0.0;
                progress?.Report(new OllamaPullProgress(status, completed, total, percent));
            }
            catch (JsonException)
            {
                // Bỏ qua các dòng JSON không hoàn chỉnh hoặc lỗi định dạng trực tuyến
            }
        }
    }

    /// <summary>
    /// Danh sách gợi ý các mô hình mã nguồn mở tối ưu nhất cho Tiếng Việt và trích xuất biểu mẫu.
    /// </summary>
    public static readonly IReadOnlyList<RecommendedModelInfo> RecommendedModels =
    [
        new RecommendedModelInfo("qwen2.5:1.5b", "Qwen 2.5 1.5B (Khuyến nghị cho Tiếng Việt)", "~1.0 GB RAM — Tốc độ cao, tối ưu biểu mẫu"),
        new RecommendedModelInfo("llama3.2:1b", "Llama 3.2 1B (Siêu nhẹ)", "~1.3 GB RAM — Chạy mượt trên mọi máy tính"),
        new RecommendedModelInfo("phi3.5:mini", "Phi-3.5 Mini 3.8B (Độ chính xác cao)", "~2.2 GB RAM — Microsoft AI"),
        new RecommendedModelInfo("qwen2.5:7b", "Qwen 2.5 7B (Chuyên sâu)", "~4.7 GB RAM — Cần GPU hoặc RAM lớn")
    ];
}
