namespace RenreLin.Application.Extraction;

/// <summary>
/// Yêu cầu tài nguyên tối thiểu để một engine Extraction chạy được.
/// </summary>
/// <param name="MinRamGb">Bộ nhớ RAM tối thiểu yêu cầu (GB).</param>
/// <param name="MinCpuCores">Số nhân CPU logical tối thiểu yêu cầu.</param>
/// <param name="RequiresGpu">Cần GPU tăng tốc? (CUDA/ROCm/CoreML/DirectML...)</param>
/// <param name="RequiresNetwork">Cần kết nối Internet hay không?</param>
/// <param name="RequiresModelWeights">Engine phụ thuộc vào model offline (trọng số ONNX/file weights)?</param>
/// <param name="ModelWeightFileName">Tên file trọng số ONNX cần thiết (nếu RequiresModelWeights = true).</param>
public record ExtractionEngineRequirements(
    int MinRamGb,
    int MinCpuCores,
    bool RequiresGpu,
    bool RequiresNetwork,
    bool RequiresModelWeights,
    string? ModelWeightFileName = null);
