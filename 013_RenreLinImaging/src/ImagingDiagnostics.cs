/*
 * Accumulates process-wide timing counters for OCR passes, OCR lock waits, whole pipelines and
 * individual named steps, and formats them into a text report. All state is static and shared by
 * every caller. Each Counter updates its count and millisecond total with Interlocked operations,
 * so recording can happen from several threads while Snapshot reads and Reset clears.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Text;

namespace RenreLin.Imaging;

public static class ImagingDiagnostics
{
    /// <summary>
    /// Keyed by step name with ordinal comparison, so names that differ only in case get separate
    /// rows.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Counter> _steps = new(StringComparer.Ordinal);
    private static readonly Counter _ocrPasses = new();
    private static readonly Counter _ocrLockWaits = new();
    private static readonly Counter _pipelines = new();

    public static void RecordOcrPass(long elapsedMs) => _ocrPasses.Add(elapsedMs);

    /// <summary>
    /// Zero or negative waits are dropped, so the report's per-wait average counts only waits that
    /// actually blocked.
    /// </summary>
    public static void RecordOcrLockWait(long waitedMs)
    {
        if (waitedMs > 0)
            _ocrLockWaits.Add(waitedMs);
    }

    public static void RecordPipeline(PipelineResult result)
    {
        if (result == null)
            return;

        // The cast truncates to whole milliseconds, so 1234.9 ms is recorded as 1234.
        _pipelines.Add((long)result.TotalDuration.TotalMilliseconds);
        foreach (ImageProcessingResult step in result.StepResults)
        {
            if (step == null)
                continue;

            // Steps with a blank name share one placeholder bucket.
            var name = string.IsNullOrWhiteSpace(step.StepName) ? "(không tên)" : step.StepName;
            _steps.GetOrAdd(name, _ => new Counter()).Add((long)step.Duration.TotalMilliseconds);
        }
    }

    public static void Reset()
    {
        _steps.Clear();
        _ocrPasses.Reset();
        _ocrLockWaits.Reset();
        _pipelines.Reset();
    }

    public static string Snapshot()
    {
        // Invariant culture keeps a dot as the decimal separator on any locale.
        var inv = CultureInfo.InvariantCulture;
        var sb = new StringBuilder();

        var pipelines = _pipelines.Count;
        double totalMs = _pipelines.TotalMs;
        var ocr = _ocrPasses.Count;
        sb.AppendLine("── Chẩn đoán hiệu năng xử lý ảnh (RenreLin.Imaging) ──");
        sb.AppendLine(string.Format(inv, "Trang đã xử lý       : {0}", pipelines));
        sb.AppendLine(string.Format(inv, "Tổng thời gian       : {0:F1} s", totalMs / 1000.0));
        // Falls back to 0 when no pages were recorded; 4 pages totalling 10000 ms print as 10.0 s
        // and 2500 ms per page.
        sb.AppendLine(string.Format(inv, "Trung bình mỗi trang : {0:F0} ms", pipelines > 0 ? totalMs / pipelines : 0.0));
        sb.AppendLine(string.Format(inv, "Lượt OCR đã gọi      : {0} ({1:F1} lượt/trang, {2:F0} ms/lượt)",
            ocr, pipelines > 0 ? (double)ocr / pipelines : 0.0, _ocrPasses.AverageMs));
        sb.AppendLine(string.Format(inv, "Chờ khoá OCR         : {0:F1} s tổng ({1:F0} ms/lần chờ)",
            _ocrLockWaits.TotalMs / 1000.0, _ocrLockWaits.AverageMs));

        if (!_steps.IsEmpty)
        {
            sb.AppendLine("Thời gian theo bước (xếp theo tổng giảm dần):");
            // Sorted by total time, so the costliest step overall comes first even if its per-call
            // average is lower.
            foreach (var entry in _steps.OrderByDescending(p => p.Value.TotalMs))
            {
                sb.AppendLine(string.Format(inv, "  {0,-24} {1,6} lần  tổng {2,8:F1} ms  trung bình {3,7:F1} ms",
                    entry.Key, entry.Value.Count, entry.Value.TotalMs, entry.Value.AverageMs));
            }
        }

        return sb.ToString();
    }

    private sealed class Counter
    {
        private long _count;
        private long _totalMs;

        public void Add(long ms)
        {
            Interlocked.Increment(ref _count);
            Interlocked.Add(ref _totalMs, ms);
        }

        public long Count => Interlocked.Read(ref _count);
        public long TotalMs => Interlocked.Read(ref _totalMs);
        public double AverageMs => Count > 0 ? (double)TotalMs / Count : 0.0;

        public void Reset()
        {
            Interlocked.Exchange(ref _count, 0);
            Interlocked.Exchange(ref _totalMs, 0);
        }
    }
}
