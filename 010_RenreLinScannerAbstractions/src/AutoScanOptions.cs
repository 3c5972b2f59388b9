/*
 * Holds init-only settings for an auto-scan loop (millisecond timings, a stop token and a
 * feeder-sensor preference), fixed once constructed.
 */
using System.Threading;

namespace RenreLin.Scanner.Abstractions;

public sealed class AutoScanOptions
{
    public int MaxIdleWaitMs { get; init; }
    public int IdleDelayMs { get; init; } = 8000;
    public int PollIntervalMs { get; init; } = 1500;
    public int MaxProbeIntervalMs { get; init; } = 10000;
    /// <summary>
    /// The default token can never be cancelled.
    /// </summary>
    public CancellationToken GracefulStop { get; init; } = default;
    public bool PreferFeederSensor { get; init; } = true;
    public int PaperStabilizationMs { get; init; } = 800;
}
