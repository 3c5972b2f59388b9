/*
 * Captures the machine's memory, CPU, GPU and network state once and derives an extraction tier
 * from it. HardwareProfiler builds the immutable HardwareProfile, and the tier is computed on each
 * read from those fixed values.
 */
using System.Net.NetworkInformation;

namespace RenreLin.Application.Extraction;

public class HardwareProfile
{
    public double TotalPhysicalRamGb { get; init; }
    public double AvailableRamGb { get; init; }
    public int CpuCores { get; init; }
    public string GpuDescription { get; init; } = string.Empty;
    public bool IsNetworkAvailable { get; init; }

    /// <summary>
    /// For example, 16 GB with 8 cores gives Tier3_Privacy, while 16 GB with 2 cores gives
    /// Tier4_Cloud if the network is up and LightweightFast if it is not.
    /// </summary>
    public ExtractionTier RecommendedTier =>
        TotalPhysicalRamGb >= 8 && CpuCores >= 4 ? ExtractionTier.Tier3_Privacy
        : IsNetworkAvailable ? ExtractionTier.Tier4_Cloud
        : ExtractionTier.LightweightFast;
}

public static class HardwareProfiler
{
    private const double BytesPerGb = 1024d * 1024 * 1024;

    public static HardwareProfile GetCurrentProfile()
    {
        // Memory figures come from the GC's view of available memory, not from an OS query, and
        // are rounded to 0.1 GB.
        var memory = GC.GetGCMemoryInfo();
        return new HardwareProfile
        {
            TotalPhysicalRamGb = Math.Round(memory.TotalAvailableMemoryBytes / BytesPerGb, 1),
            AvailableRamGb = Math.Round(Math.Max(0, memory.TotalAvailableMemoryBytes - memory.MemoryLoadBytes) / BytesPerGb, 1),
            CpuCores = Environment.ProcessorCount,
            GpuDescription = DetectGpu(),
            IsNetworkAvailable = NetworkInterface.GetIsNetworkAvailable()
        };
    }

    /// <summary>
    /// Joins the "Model:" value of each card's information file, for example two cards give "A, B";
    /// otherwise it returns the CPU-only message.
    /// </summary>
    private static string DetectGpu()
    {
        // Linux NVIDIA driver lists its cards here; other GPUs are not probed.
        const string nvidiaRoot = "/proc/driver/nvidia/gpus";
        if (Directory.Exists(nvidiaRoot))
        {
            var models = Directory.GetDirectories(nvidiaRoot)
                .Select(d => Path.Combine(d, "information"))
                .Where(File.Exists)
                .SelectMany(File.ReadLines)
                .Where(l => l.StartsWith("Model:", StringComparison.Ordinal))
                .Select(l => l["Model:".Length..].Trim())
                .ToList();
            if (models.Count > 0) return string.Join(", ", models);
        }
        return "Không phát hiện GPU tăng tốc (chạy bằng CPU)";
    }
}
