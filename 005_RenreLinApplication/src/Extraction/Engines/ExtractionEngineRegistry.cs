using Microsoft.Extensions.Logging;
using RenreLin.Domain.Interfaces;

namespace RenreLin.Application.Extraction.Engines;

/// <summary>
/// Chọn engine trích xuất theo cài đặt ExtractionEngineMode và phần cứng máy trạm,
/// khi engine lỗi thì hạ dần xuống bậc thấp hơn (Cloud → AI cục bộ → SAD-KIE).
/// </summary>
public class ExtractionEngineRegistry
{
    private readonly IReadOnlyList<IExtractionEngine> _engines;
    private readonly IAppSettingsService _appSettingsService;
    private readonly ILogger<ExtractionEngineRegistry>? _logger;

    // Giá trị cũ của ExtractionEngineMode (nay lưu dạng nhãn hiển thị) → engine
    private static readonly (string Keyword, string EngineId)[] ModeKeywords =
    [
        ("Gemini", "gemini-flash"),
        ("Ollama", "server-llm"),
        ("SAD-KIE", "sad-kie"),
        ("LocalAI", "onnx-layout"),
        ("ONNX", "onnx-layout"),
        ("Server", "server-llm"),
    ];

    public ExtractionEngineRegistry(
        IEnumerable<IExtractionEngine> engines,
        IAppSettingsService appSettingsService,
        ILogger<ExtractionEngineRegistry>? logger = null)
    {
        // The engine list is copied once at construction. Its order matters because sorting by
        // tier is stable, so engines of equal tier are tried in registration order.
        _engines = engines.ToList();
        _appSettingsService = appSettingsService;
        _logger = logger;
    }

    public IReadOnlyList<IExtractionEngine> Engines => _engines;

    public IExtractionEngine? GetEngineById(string id) =>
        _engines.FirstOrDefault(e => string.Equals(e.EngineId, id, StringComparison.OrdinalIgnoreCase));

    public async Task<ExtractionResult> ExtractWithAdaptiveFallbackAsync(ExtractionContext context, CancellationToken ct = default)
    {
        var profile = HardwareProfiler.GetCurrentProfile();
        var mode = await _appSettingsService.GetValueAsync("ExtractionEngineMode", ct).ConfigureAwait(false);
        var preferred = ResolvePreferredEngine(mode);

        // Engine đã chọn trước, rồi các bậc thấp hơn; chế độ tự động đi từ bậc phần cứng khuyến nghị
        var topTier = preferred?.Tier ?? profile.RecommendedTier;
        // With a preferred engine, only strictly lower tiers follow it, so other engines on its
        // tier are never tried. In auto mode, the recommended tier itself is included.
        var candidates = _engines
            .Where(e => preferred == null ? e.Tier <= topTier : e.Tier < topTier)
            .OrderByDescending(e => e.Tier)
            .ToList();
        // The preferred engine goes first even when its tier is above the hardware recommendation.
        if (preferred != null) candidates.Insert(0, preferred);

        var reasons = new List<string>();
        bool fellBack = false;
        ExtractionResult? last = null;
        foreach (var engine in candidates)
        {
            ct.ThrowIfCancellationRequested();
            if (!engine.IsSupportedOnCurrentMachine(profile, out var reason))
            {
                reasons.Add($"{engine.DisplayName}: {reason}");
                // An unsupported engine marks the result as a fallback only when it is the
                // preferred engine.
                fellBack |= engine == preferred;
                continue;
            }

            try
            {
                // Engine exceptions become a failed result so the next tier is tried. Cancellation
                // through the caller's token propagates. An OperationCanceledException raised
                // while that token is not cancelled, such as an engine's own timeout, counts as a
                // failure.
                last = await engine.ExtractAsync(context, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                _logger?.LogWarning(ex, "Extraction engine {EngineId} failed", engine.EngineId);
                last = new ExtractionResult { EngineId = engine.EngineId, EngineTier = engine.Tier };
                last.Warnings.Add(ex.Message);
            }

            if (last.Success)
            {
                break;
            }

            reasons.Add($"{engine.DisplayName}: {(last.Warnings.Count > 0 ? string.Join("; ", last.Warnings) : "không trích xuất được trường nào")}");
            fellBack = true;
        }

        // If every candidate was skipped, an empty failed result is returned. It is tagged with
        // the preferred engine id (or "") and the top tier.
        last ??= new ExtractionResult { EngineId = preferred?.EngineId ?? string.Empty, EngineTier = topTier };
        if (fellBack)
        {
            last.IsFallback = true;
            // Reasons are joined in the order engines were tried. Example: "A: reason → B:
            // reason".
            last.FallbackReason = string.Join(" → ", reasons);
        }
        return last;
    }

    private IExtractionEngine? ResolvePreferredEngine(string? mode)
    {
        if (string.IsNullOrWhiteSpace(mode)) return null;

        var engine = _engines.FirstOrDefault(e =>
            string.Equals(e.EngineId, mode, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(e.DisplayName, mode, StringComparison.OrdinalIgnoreCase));
        if (engine != null) return engine;

        // Keywords are checked in array order and the first match wins. If the mapped id is not
        // registered, the result is null and auto mode is used; later keywords are not tried.
        foreach (var (keyword, engineId) in ModeKeywords)
        {
            if (mode.Contains(keyword, StringComparison.OrdinalIgnoreCase))
            {
                return GetEngineById(engineId);
            }
        }
        return null;
    }
}
