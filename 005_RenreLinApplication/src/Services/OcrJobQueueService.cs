namespace RenreLin.Application.Services;

public enum OcrJobKind
{
    PageOcr
}

/// <summary>Cấp mã công việc (Job #) cho các lượt OCR tự động mà màn hình quét chạy.</summary>
public class OcrJobQueueService
{
    private int _lastJobId;

    /// <summary>
    /// Ids run 1, 2, 3… per instance, and Interlocked keeps them unique across threads.
    /// </summary>
    public int Enqueue(OcrJobKind kind, Guid targetId, int priority) => Interlocked.Increment(ref _lastJobId);
}
