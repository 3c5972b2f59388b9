using System.Threading.Channels;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;
using RenreLin.Domain.Interfaces;
using RenreLin.Persistence;

namespace RenreLin.Application.Services;

/// <summary>
/// Đại diện cho một trang trong hàng đợi OCR bất đồng bộ.
/// </summary>
public record OcrQueueItem(
    Guid DocumentId,
    Guid PageId,
    string DocumentCode,
    string ProjectCode,
    int PageNumber,
    RenreLin.Ocr.Abstractions.OcrProfile Profile);

/// <summary>
/// Đối số sự kiện cập nhật tiến trình OCR theo thời gian thực.
/// </summary>
public class OcrProgressEventArgs : EventArgs
{
    public bool IsRunning { get; init; }
    public int ProcessedPages { get; init; }
    public int TotalPages { get; init; }
    public int FailedPages { get; init; }
    public string CurrentDocumentCode { get; init; } = string.Empty;
    public int CurrentPageNumber { get; init; }
    /// <summary>
    /// Clamped to 100 and 0 when nothing is queued; for example 3 of 4 pages processed gives 75.0.
    /// Failed pages count as processed, so this shows pages handled, not pages recognised.
    /// </summary>
    public double ProgressPercentage => TotalPages > 0 ? Math.Min(100.0, (double)ProcessedPages / TotalPages * 100.0) : 0.0;
    public string StatusMessage { get; init; } = string.Empty;
}

/// <summary>
/// Dịch vụ phát luồng nhận dạng OCR bất đồng bộ tập trung (Single Consumer Queue Pipeline).
/// Đảm bảo chỉ có 1 trang OCR chạy tại một thời điểm để bảo toàn tuyệt đối RAM/GPU/CPU 
/// của thiết bị Notebook phổ thông.
/// </summary>
public class OcrQueueService
{
    /// <summary>
    /// The service outlives any scoped DbContext, so each query and each page attempt creates its
    /// own scope.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;

    /// <summary>
    /// Not readonly because it is replaced when a job finishes.
    /// </summary>
    private Channel<OcrQueueItem> _channel;
    private readonly object _lock = new();
    
    private CancellationTokenSource? _cts;
    private Task? _consumerTask;
    
    private int _totalPages;
    private int _processedPages;
    private int _failedPages;
    private bool _isRunning;

    // Lưu trữ trạng thái tiến trình của từng Hồ sơ để cập nhật OcrStatus khi xử lý xong
    private readonly System.Collections.Concurrent.ConcurrentDictionary<Guid, (int RemainingPages, int FailedPages, int TotalPages)> _documentPageTrackers = new();

    public event EventHandler<OcrProgressEventArgs>? ProgressChanged;
    public event EventHandler<string>? JobCompleted;
    public event EventHandler<string>? JobCancelled;

    public bool IsRunning => _isRunning;
    public int TotalPages => _totalPages;
    public int ProcessedPages => _processedPages;
    public int FailedPages => _failedPages;

    public OcrQueueService(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
        _channel = CreateNewChannel();
    }

    private static Channel<OcrQueueItem> CreateNewChannel()
    {
        return Channel.CreateUnbounded<OcrQueueItem>(new UnboundedChannelOptions
        {
            SingleReader = true,
            SingleWriter = false
        });
    }

    /// <summary>
    /// Đưa hàng loạt Hồ sơ vào hàng đợi xử lý OCR.
    /// </summary>
    public async Task EnqueueDocumentsAsync(IEnumerable<Guid> documentIds, RenreLin.Ocr.Abstractions.OcrProfile profile, CancellationToken ct = default)
    {
        // Duplicate ids are removed so a document is queued and tracked only once per call.
        var docIdList = documentIds.Distinct().ToList();
        if (docIdList.Count == 0) return;

        var itemsToQueue = new List<OcrQueueItem>();

        // Mở Scope tạm thời để truy vấn Database lấy danh sách trang
        using (var scope = _scopeFactory.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            
            // Lấy toàn bộ Hồ sơ kèm trang dữ liệu và thông tin Dự án
            var docs = await db.Documents
                .Include(d => d.Batch)
                    .ThenInclude(b => b.Project)
                .Include(d => d.Pages.Where(p => !p.IsDeleted))
                .Where(d => docIdList.Contains(d.Id) && !d.IsDeleted)
                .ToListAsync(ct);

            foreach (var doc in docs)
            {
                var pages = doc.Pages.OrderBy(p => p.PageNumber).ToList();
                // A document without live pages gets no tracker, so its OcrStatus is never changed
                // here.
                if (pages.Count == 0) continue;

                // "PROJ" is used when the document has no batch or the batch has no project.
                string projectCode = doc.Batch?.Project?.Code ?? "PROJ";

                // Khởi tạo tracker cho Hồ sơ này
                _documentPageTrackers[doc.Id] = (pages.Count, 0, pages.Count);

                foreach (var page in pages)
                {
                    itemsToQueue.Add(new OcrQueueItem(
                        doc.Id,
                        page.Id,
                        doc.Code,
                        projectCode,
                        page.PageNumber,
                        profile));
                }
            }
        }

        if (itemsToQueue.Count == 0) return;

        lock (_lock)
        {
            // Counters and the token are only reset when no job is running. Documents added during
            // a run extend the current totals and share its token.
            if (!_isRunning)
            {
                _totalPages = 0;
                _processedPages = 0;
                _failedPages = 0;
                _cts = new CancellationTokenSource();
            }

            _totalPages += itemsToQueue.Count;
            _isRunning = true;

            foreach (var item in itemsToQueue)
            {
                // Writing inside the lock keeps _totalPages and the queued items in step with the
                // consumer's completion check. The channel is unbounded and never completed, so
                // TryWrite does not reject items here.
                _channel.Writer.TryWrite(item);
            }

            // At most one consumer runs at a time, which the SingleReader channel option relies
            // on.
            if (_consumerTask == null || _consumerTask.IsCompleted)
            {
                _consumerTask = Task.Run(ProcessQueueAsync);
            }
        }

        NotifyProgress($"Đã thêm {itemsToQueue.Count} trang vào hàng đợi OCR.");
    }

    /// <summary>
    /// Hủy toàn bộ hoặc một phần tiến trình OCR tuần tự.
    /// </summary>
    public void Cancel()
    {
        lock (_lock)
        {
            if (!_isRunning) return;
            _cts?.Cancel();

            // Dọn sạch hàng đợi đang chờ
            while (_channel.Reader.TryRead(out _)) { }

            _isRunning = false;
            _documentPageTrackers.Clear();
        }

        JobCancelled?.Invoke(this, $"Đã hủy tiến trình OCR. Giữ nguyên {_processedPages} trang đã xử lý thành công.");
        NotifyProgress("Đã dừng hàng đợi OCR.");
    }

    /// <summary>
    /// Vòng lặp tuần tự xử lý xếp hàng (Consumer Loop).
    /// </summary>
    private async Task ProcessQueueAsync()
    {
        while (true)
        {
            OcrQueueItem? item = null;

            CancellationToken token;
            lock (_lock)
            {
                // A cancelled or missing token ends the loop without raising JobCompleted.
                if (_cts == null || _cts.IsCancellationRequested)
                {
                    _isRunning = false;
                    _consumerTask = null;
                    return;
                }
                // Every queued page is done (the channel is never completed): finish the job.
                if (_processedPages >= _totalPages) break;
                token = _cts.Token;
            }

            try
            {
                // Đợi đến khi có dữ liệu trong Channel hoặc bị hủy
                if (!await _channel.Reader.WaitToReadAsync(token))
                {
                    break;
                }

                // Cancel drains the channel from another thread, so a read can find nothing even
                // after WaitToReadAsync returned true.
                if (!_channel.Reader.TryRead(out item) || item == null)
                {
                    continue;
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }

            // An item read just as cancellation arrives is dropped without being counted.
            if (token.IsCancellationRequested) break;

            bool success = false;
            int retryCount = 0;
            const int maxRetries = 3; // Tối đa 3 lần thử lại cho 1 trang lỗi

            NotifyProgress($"Đang OCR trang {item.PageNumber} (Hồ sơ {item.DocumentCode})...", item.DocumentCode, item.PageNumber);

            // Up to 3 attempts per page, with a 250 ms pause between attempts but none after the
            // last one.
            while (retryCount < maxRetries && !success && !token.IsCancellationRequested)
            {
                try
                {
                    // Tạo Scope mới biệt lập cho từng trang xử lý để bảo đảm cô lập hoàn toàn Background Context
                    using (var scope = _scopeFactory.CreateScope())
                    {
                        var pageRepo = scope.ServiceProvider.GetRequiredService<IPageRepository>();
                        var ocrService = scope.ServiceProvider.GetRequiredService<OcrService>();

                        var page = await pageRepo.GetByIdAsync(item.PageId, token);
                        // A page that no longer exists is not retried and ends up counted as
                        // failed.
                        if (page == null) break;

                        var ocrResult = await ocrService.RecognizePageAsync(
                            page,
                            item.Profile,
                            item.ProjectCode,
                            item.DocumentCode,
                            token);

                        if (ocrResult != null && ocrResult.Success)
                        {
                            await ocrService.SavePageOcrResultAsync(page, ocrResult, item.ProjectCode, item.DocumentCode, token);
                            success = true;
                        }
                        else
                        {
                            retryCount++;
                            if (retryCount < maxRetries)
                            {
                                await Task.Delay(250, token); // Nghỉ ngắn trước khi thử lại
                            }
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception)
                {
                    retryCount++;
                    if (retryCount < maxRetries)
                    {
                        await Task.Delay(250, token);
                    }
                }
            }

            // Every dequeued page counts as processed, even when it failed. This lets the
            // processed >= total check end the loop.
            Interlocked.Increment(ref _processedPages);
            if (!success)
            {
                Interlocked.Increment(ref _failedPages);
            }

            // Cập nhật tiến trình OcrStatus của Hồ sơ
            await UpdateDocumentProgressAsync(item.DocumentId, success, token);

            NotifyProgress(
                success ? $"Đã hoàn tất trang {item.PageNumber} ({item.DocumentCode})." 
                        : $"Trang {item.PageNumber} ({item.DocumentCode}) nhận dạng thất bại.",
                item.DocumentCode,
                item.PageNumber);
        }

        lock (_lock)
        {
            // Trang mới được thêm sau khi vòng lặp quyết định dừng: tiếp tục xử lý bằng consumer mới
            if (_processedPages < _totalPages && _cts != null && !_cts.IsCancellationRequested)
            {
                _consumerTask = Task.Run(ProcessQueueAsync);
                return;
            }
            _isRunning = false;
            // A fresh channel is created for the next job. This only happens after a normal
            // finish, not after cancellation.
            _channel = CreateNewChannel();
            _consumerTask = null;
        }

        JobCompleted?.Invoke(this, $"Hoàn tất OCR: {_processedPages - _failedPages}/{_totalPages} trang thành công" + 
            (_failedPages > 0 ? $", {_failedPages} trang lỗi." : "."));
        
        NotifyProgress("Hàng đợi OCR đã hoàn tất.");
    }

    /// <summary>
    /// Cập nhật nhãn tiến độ OCR cho Hồ sơ: Completed, Partial, Failed.
    /// </summary>
    private async Task UpdateDocumentProgressAsync(Guid documentId, bool pageSuccess, CancellationToken token)
    {
        // No tracker means the document was cleared by Cancel or never tracked, so its status is
        // left alone.
        if (_documentPageTrackers.TryGetValue(documentId, out var tracker))
        {
            int remainingPages = tracker.RemainingPages - 1;
            int newFailed = tracker.FailedPages + (!pageSuccess ? 1 : 0);
            _documentPageTrackers[documentId] = (remainingPages, newFailed, tracker.TotalPages);

            if (remainingPages <= 0)
            {
                // Khi tất cả các trang của Hồ sơ đã chạy xong hoặc thất bại
                try
                {
                    using (var scope = _scopeFactory.CreateScope())
                    {
                        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
                        var doc = await db.Documents.FindAsync(new object[] { documentId }, token);
                        if (doc != null)
                        {
                            // With 5 pages, 0 failed gives Completed, 2 failed gives
                            // PartialCompleted and 5 failed gives Failed.
                            if (newFailed == 0)
                            {
                                doc.OcrStatus = OcrStatus.Completed;
                            }
                            else if (newFailed < tracker.TotalPages)
                            {
                                doc.OcrStatus = OcrStatus.PartialCompleted;
                            }
                            else
                            {
                                doc.OcrStatus = OcrStatus.Failed;
                            }

                            doc.UpdatedAt = DateTime.UtcNow;
                            await db.SaveChangesAsync(token);
                        }
                    }
                }
                catch (Exception)
                {
                    // Bỏ qua lỗi cập nhật trạng thái nhằm tránh sập consumer loop
                }
                finally
                {
                    // The tracker is removed even when saving the status fails.
                    _documentPageTrackers.TryRemove(documentId, out _);
                }
            }
        }
    }

    /// <summary>
    /// Events are raised on the caller's thread, which is a thread-pool thread when called from the
    /// consumer loop.
    /// </summary>
    private void NotifyProgress(string message, string currentDoc = "", int currentPage = 0)
    {
        ProgressChanged?.Invoke(this, new OcrProgressEventArgs
        {
            IsRunning = _isRunning,
            ProcessedPages = _processedPages,
            TotalPages = _totalPages,
            FailedPages = _failedPages,
            CurrentDocumentCode = currentDoc,
            CurrentPageNumber = currentPage,
            StatusMessage = message
        });
    }
}
