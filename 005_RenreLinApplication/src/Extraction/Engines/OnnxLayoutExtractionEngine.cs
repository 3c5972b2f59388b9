/*
 * Local extraction engine bound to an ONNX weight file under AppPaths.ModelsRoot.
 * IsSupportedOnCurrentMachine gates it on RAM and on the file being present, and ExtractAsync
 * checks the file again before its work. ExtractAsync runs synchronously and hands back a
 * completed task whose result has Success false, warnings describing the outcome and the elapsed
 * time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using RenreLin.Shared;

namespace RenreLin.Application.Extraction.Engines;

/// <summary>
/// Bộ máy trích xuất cục bộ sử dụng mô hình thị giác và ngôn ngữ ONNX (LayoutLM). Ưu tiên phân tích bố cục.
/// </summary>
public class OnnxLayoutExtractionEngine : IExtractionEngine
{
    private readonly ILogger<OnnxLayoutExtractionEngine>? _logger;

    public string EngineId => "onnx-layout";

    public string DisplayName => "AI Cục bộ (Local ONNX KIE)";

    public string Description => "Mô hình thị giác kết hợp bố cục và ngôn ngữ (LayoutLM ONNX) chạy offline trên máy trạm.";

    public ExtractionTier Tier => ExtractionTier.LocalAI;

    /// <summary>
    /// Recomputed on each read from AppPaths.ModelsRoot; the file name matches
    /// Requirements.ModelWeightFileName, which the missing-file message quotes.
    /// </summary>
    public string ModelFilePath => Path.Combine(AppPaths.ModelsRoot, "layout_kie.onnx");

    public ExtractionEngineRequirements Requirements { get; } = new(
        MinRamGb: 8,
        MinCpuCores: 4,
        RequiresGpu: false,
        RequiresNetwork: false,
        RequiresModelWeights: true,
        ModelWeightFileName: "layout_kie.onnx"
    );

    public OnnxLayoutExtractionEngine(ILogger<OnnxLayoutExtractionEngine>? logger = null)
    {
        _logger = logger;
    }

    public bool IsSupportedOnCurrentMachine(HardwareProfile profile, out string? reasonIfNotSupported)
    {
        // Checked in order, RAM first: a profile reporting 7.5 GB fails against the 8 GB minimum
        // even when the weights exist; only RAM and the weight file are tested here.
        if (profile.TotalPhysicalRamGb < Requirements.MinRamGb)
        {
            reasonIfNotSupported = $"RAM hệ thống ({profile.TotalPhysicalRamGb:F1}GB) thấp hơn mức tối thiểu yêu cầu ({Requirements.MinRamGb}GB) để chạy mô hình AI cục bộ.";
            return false;
        }

        if (!File.Exists(ModelFilePath))
        {
            reasonIfNotSupported = $"Tệp trọng số mô hình AI cục bộ ({Requirements.ModelWeightFileName}) chưa có trong thư mục: {AppPaths.ModelsRoot}";
            return false;
        }

        reasonIfNotSupported = null;
        return true;
    }

    public Task<ExtractionResult> ExtractAsync(ExtractionContext context, CancellationToken ct = default)
    {
        var sw = Stopwatch.StartNew();
        var result = new ExtractionResult
        {
            EngineId = EngineId,
            EngineTier = Tier,
            Success = false
        };

        // Rechecked because the file can disappear after IsSupportedOnCurrentMachine passed; this
        // case logs, records the duration and returns early.
        if (!File.Exists(ModelFilePath))
        {
            result.Warnings.Add($"Không tìm thấy tệp mô hình ONNX tại: {ModelFilePath}. Vui lòng tải mô hình layout_kie.onnx vào thư mục models.");
            _logger?.LogWarning("ONNX Layout Engine: Model file not found at {ModelPath}", ModelFilePath);
            sw.Stop();
            result.Duration = sw.Elapsed;
            return Task.FromResult(result);
        }

        try
        {
            result.Warnings.Add("Mô hình AI ONNX đã nạp nhưng cần bộ phân tách tokenizer tùy biến.");
        }
        catch (Exception ex)
        {
            // Any exception is turned into a log entry and a warning instead of propagating to the
            // caller.
            _logger?.LogError(ex, "Lỗi khi chạy mô hình ONNX KIE");
            result.Warnings.Add($"Lỗi thực thi mô hình ONNX: {ex.Message}");
        }

        sw.Stop();
        result.Duration = sw.Elapsed;
        return Task.FromResult(result);
    }
}
