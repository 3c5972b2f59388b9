using System.Text.Json;
using System.Threading.Channels;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RenreLin.Application.Services.DocumentFlow;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;
using RenreLin.Domain.ValueObjects;
using RenreLin.Persistence;

namespace RenreLin.Application.Services;

/// <summary>
/// Break Point Analysis Pipeline — phân tích trang + boundary theo thời gian thực.
///
/// <para>
/// Sản xuất-tiêu thụ: producer (Scanner/Import) ghi <see cref="PageIngestItem"/>
/// vào <see cref="Channel{T}"/>; consumer (background task) chạy
/// <see cref="PageAnalyzer"/> + <see cref="SeparationRuleEngine"/> rồi ghi <see cref="RawPage"/> +
/// <see cref="PageBoundary"/> + checkpoint vào DB.
/// </para>
///
/// <para>
/// <b>KHÔNG tạo Document trong khi scan</b>: khi scan chỉ có Page/Boundary;
/// chỉ group thành Document ở stage Configuring.
/// </para>
/// </summary>
public class BreakPointPipeline : IDisposable
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly PageAnalyzer _pageAnalyzer;
    private readonly SeparationRuleEngine _ruleEngine;

    private Channel<PageIngestItem>? _channel;
    private Task? _worker;
    private CancellationTokenSource? _cts;
    private ScanSession? _session;
    private SeparationProfile? _profile;
    private string? _projectCode;
    private bool _checkEveryPageForText;
    private int _lastBreakAtAnalyzedCount;    // số entry phân tích đã đóng doc, để tính PagesSinceLastBreak

    private readonly List<RawPage> _pages = [];
    private readonly List<PageBoundary> _boundaries = [];
    private readonly List<PageAnalysisResult> _analyses = [];
    private readonly object _lock = new();

    private BreakPointProgress _progress = new();

    public event Action<BreakPointProgress>? ProgressChanged;
    public event Action<BoundaryResolvedEventArgs>? BoundaryResolved;
    public event Action<BreakPointPipelineResult>? Completed;
    public event Action<Exception>? Faulted;

    public BreakPointProgress CurrentProgress
    {
        get { lock (_lock) return _progress; }
    }

    public ScanSession? CurrentSession => _session;
    public IReadOnlyList<PageBoundary> Boundaries => _boundaries;
    public IReadOnlyList<RawPage> Pages => _pages;

    public BreakPointPipeline(
        IServiceScopeFactory scopeFactory,
        PageAnalyzer pageAnalyzer,
        SeparationRuleEngine ruleEngine)
    {
        _scopeFactory = scopeFactory;
        _pageAnalyzer = pageAnalyzer;
        _ruleEngine = ruleEngine;
    }

    // ----------------------------------------------------------------
    // Start / Stop
    // ----------------------------------------------------------------

    /// <summary>
    /// Mở <see cref="ScanSession"/> + bắt đầu worker. Trả về session id.
    /// Phải gọi 1 lần trước khi <see cref="EnqueueAsync"/>.
    /// </summary>
    public async Task<ScanSession> StartSessionAsync(
        Guid batchId,
        SeparationProfile profile,
        string? projectCode = null,
        string? scannerName = null,
        bool isDuplex = false,
        int channelCapacity = 256,
        CancellationToken ct = default)
    {
        if (_channel != null)
            throw new InvalidOperationException("Pipeline đang chạy. Hãy kết thúc phiên hiện tại trước.");

        _profile = profile;
        _projectCode = projectCode;
        _pages.Clear();
        _boundaries.Clear();
        _analyses.Clear();
        _lastBreakAtAnalyzedCount = 0;
        _checkEveryPageForText = ComputeCheckEveryPage(profile);
        lock (_lock) _progress = new BreakPointProgress();

        using (var scope = _scopeFactory.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();

            Guid? profileId = null;
            if (profile.Id != Guid.Empty)
            {
                var exists = await db.SeparationProfiles.AnyAsync(p => p.Id == profile.Id, ct);
                if (exists) profileId = profile.Id;
            }

            _session = new ScanSession
            {
                BatchId = batchId,
                SeparationProfileId = profileId,
                SeparationProfileVersion = profile.ProfileVersion,
                Status = ScanSessionStatus.Running,
                ScannerName = scannerName,
                IsDuplex = isDuplex,
                StartedAt = DateTime.UtcNow,
            };

            db.ScanSessions.Add(_session);
            await db.SaveChangesAsync(ct);
        }

        _channel = Channel.CreateUnbounded<PageIngestItem>(new UnboundedChannelOptions
        {
            SingleWriter = false,
            SingleReader = true,
        });

        _cts = new CancellationTokenSource();
        _worker = Task.Run(() => RunWorkerAsync(_cts.Token), CancellationToken.None);

        return _session;
    }

    /// <summary>
    /// Queue 1 trang vào consumer. Nếu chưa <see cref="StartSessionAsync"/> thì no-op.
    /// </summary>
    public async Task EnqueueAsync(PageIngestItem item, CancellationToken ct = default)
    {
        if (_channel == null || _session == null) return;
        await _channel.Writer.WriteAsync(item, ct).ConfigureAwait(false);

        lock (_lock)
        {
            _progress.TotalReceived++;
            _progress.StatusMessage = $"Đã nhận {_progress.TotalReceived} trang";
        }
        RaiseProgress();
    }

    /// <summary>
    /// Báo hiệu kết thúc nguồn dữ liệu, chờ consumer phân tích xong các entry
    /// đã nhận, ghi session + tail checkpoint, dọn dai.
    /// </summary>
    public async Task<BreakPointPipelineResult> FinishAsync(CancellationToken ct = default)
    {
        _channel?.Writer.TryComplete();

        if (_worker != null)
        {
            try { await _worker.ConfigureAwait(false); }
            catch (OperationCanceledException) { /* ignore */ }
        }

        _cts?.Dispose();
        _cts = null;
        _channel = null;
        _worker = null;

        // Sau khi worker xong, FinishAsync vẫn cần DB calls — dùng CancellationToken.None
        // để tránh bỏ dở update Status/EndedAt (pipeline cancel đã xử lý ở consumer).
        var finalizeCt = CancellationToken.None;

        var pendingReview = _boundaries.Count(b =>
            b.Status == BoundaryStatus.SeparatorLike ||
            b.Status == BoundaryStatus.Uncertain);

        var status = pendingReview > 0
            ? ScanSessionStatus.WaitingForSeparationReview
            : ScanSessionStatus.Scanned;

        if (_session != null)
        {
            try
            {
                using var scope = _scopeFactory.CreateScope();
                var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
                var attached = await db.ScanSessions.FirstOrDefaultAsync(
                    s => s.Id == _session.Id, finalizeCt);
                if (attached != null)
                {
                    attached.EndedAt = DateTime.UtcNow;
                    attached.Status = status;
                    attached.TotalPagesReceived = _pages.Count;
                    attached.PagesProcessed = _analyses.Count;
                    attached.BoundariesResolved = _boundaries.Count(b =>
                        b.Status == BoundaryStatus.AutoSame ||
                        b.Status == BoundaryStatus.AutoSplit ||
                        b.Status == BoundaryStatus.SeparatorSplit);
                    attached.BoundariesPendingReview = pendingReview;
                    attached.LastCheckpointPageIndex = _pages.Count - 1;

                    await db.SaveChangesAsync(finalizeCt);
                }
            }
            catch (Exception)
            {
                /* Nếu AppDbContext dispose hoặc không có bản ghi, bỏ qua */
            }
        }

        lock (_lock)
        {
            _progress.IsComplete = true;
            _progress.StatusMessage = pendingReview > 0
                ? $"Hoàn tất phân tích {_pages.Count} trang — {pendingReview} điểm ngắt cần xem lại."
                : $"Hoàn tất phân tích {_pages.Count} trang.";
        }
        RaiseProgress();

        var result = new BreakPointPipelineResult
        {
            ScanSessionId = _session?.Id ?? Guid.Empty,
            TotalPages = _pages.Count,
            AnalyzedPages = _analyses.Count,
            BoundariesEvaluated = _boundaries.Count,
            BoundariesNeedingReview = pendingReview,
            HasSeparator = _pages.Any(p => p.IsSeparatorSheet),
            SessionStatus = status,
        };

        Completed?.Invoke(result);
        return result;
    }

    /// <summary>Yêu cầu huỷ worker, KHÔNG ghi session Cancelled (để Checkpoint Recovery retry).</summary>
    public void RequestCancel()
    {
        try { _cts?.Cancel(); } catch { /* ignore */ }
    }

    // ----------------------------------------------------------------
    // Worker
    // ----------------------------------------------------------------

    private async Task RunWorkerAsync(CancellationToken ct)
    {
        try
        {
            await foreach (var item in _channel!.Reader.ReadAllAsync(ct).ConfigureAwait(false))
            {
                try
                {
                    await ProcessPageAsync(item, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    Faulted?.Invoke(ex);
                    // Một trang lỗi không block cả phiên; tiếp tục
                }
            }
        }
        catch (OperationCanceledException)
        {
            /* Hai trường: stop chủ động hoặc timeout — caller xử lý */
        }
        catch (Exception ex)
        {
            if (_session != null)
            {
                _session.LastError = ex.Message;
                _session.Status = ScanSessionStatus.Faulted;
            }
            Faulted?.Invoke(ex);
        }
    }

    private async Task ProcessPageAsync(PageIngestItem item, CancellationToken ct)
    {
        if (_session == null || _profile == null) return;

        // 1) Phân tích trang
        var rawPage = new RawPage
        {
            ScanSessionId = _session.Id,
            ScanSequence = item.ScanSequence,
            OriginalFilePath = item.ImageFilePath,
            Width = item.Width,
            Height = item.Height,
            Dpi = item.Dpi,
            FileSize = item.FileSize,
            Side = item.Side,
        };

        PageAnalysisResult analysis;
        try
        {
            var checkText = ShouldCheckTextBreaks(item.ScanSequence);
            analysis = await _pageAnalyzer.AnalyzeAsync(item.ImageFilePath,
                _profile, _projectCode, checkText, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception)
        {
            analysis = new PageAnalysisResult();
        }

        // 2) Gán kết quả scalar vào RawPage
        rawPage.IsBlankPage = analysis.IsBlank;
        rawPage.BlankScore = analysis.BlankScore;
        rawPage.FileHash = analysis.FileHash;
        rawPage.QuickOcrText = analysis.QuickOcrText;
        rawPage.OcrConfidence = analysis.OcrConfidence;
        rawPage.LayoutHash = analysis.LayoutHash;
        rawPage.IsSeparatorSheet = analysis.SeparatorResult?.IsSeparator ?? false;
        rawPage.BarcodeScanPerformed = analysis.BarcodeScanPerformed;
        rawPage.IsAnalyzed = true;

        // 2a) QR có TokenDetected nhưng không hợp lệ ⇒ KHÔNG coi là tờ phân cách.
        // Page vẫn được lưu là RawPage bình thường (IsSeparatorSheet=false) để người dùng quyết định.
        // Cảnh báo rõ nguyên nhân — không tự gán tên tài liệu.
        var sep = analysis.SeparatorResult;
        if (sep != null && !sep.IsSeparator && sep.ErrorCode != RenreLin.Barcode.SeparatorErrorCode.None)
        {
            lock (_lock)
            {
                _progress.InvalidSeparatorQr++;
                _progress.LastWarning = sep.ErrorCode switch
                {
                    RenreLin.Barcode.SeparatorErrorCode.HmacKeyMissing =>
                        $"Trang {item.ScanSequence + 1}: QR tờ phân cách hợp lệ nhưng cấu hình CHƯA có khoá HMAC — không thể xác thực.",
                    RenreLin.Barcode.SeparatorErrorCode.InvalidHmac =>
                        $"Trang {item.ScanSequence + 1}: QR tờ phân cách KHÔNG khớp khoá HMAC — tờ in từ cấu hình/dự án khác.",
                    RenreLin.Barcode.SeparatorErrorCode.ProjectCodeMismatch =>
                        $"Trang {item.ScanSequence + 1}: QR tờ phân cách thuộc DỰ ÁN KHÁC — không dùng cho lô này.",
                    RenreLin.Barcode.SeparatorErrorCode.InvalidVersion =>
                        $"Trang {item.ScanSequence + 1}: QR tờ phân cách dùng phiên bản định dạng không hỗ trợ.",
                    RenreLin.Barcode.SeparatorErrorCode.InvalidHmacKeyFormat =>
                        $"Trang {item.ScanSequence + 1}: khoá HMAC trong cấu hình KHÔNG hợp lệ (không phải Base64) — QR không thể xác thực.",
                    _ => $"Trang {item.ScanSequence + 1}: QR tờ phân cách không hợp lệ ({sep.ErrorCode}) — đã bỏ qua.",
                };
            }
            RaiseProgress();
        }

        // Payload QR được serialize sang JSON để SeparatorSplitPredictor đọc lại
        // (lệnh /next, /close v.v.) mà không cần parse cả PayloadJson column cũ.
        if (analysis.SeparatorResult?.Payload != null)
        {
            rawPage.SeparatorPayloadJson = JsonSerializer.Serialize(analysis.SeparatorResult.Payload);
        }

        if (analysis.ExtractedIdentifiers.Count > 0)
        {
            rawPage.ExtractedIdentifiersJson = JsonSerializer.Serialize(analysis.ExtractedIdentifiers);
        }

        if (analysis.SeparatorResult?.AllBarcodes.Count > 0)
        {
            rawPage.BarcodeResultsJson = JsonSerializer.Serialize(analysis.SeparatorResult.AllBarcodes);
        }

        // 3) Boundary với trang trước (nếu đã có cặp)
        PageBoundary? boundary = null;
        BoundaryEvaluation? boundaryEvaluation = null;
        RawPage? previousPage = null;
        using (var scope = _scopeFactory.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            db.RawPages.Add(rawPage);

            // Cập nhật Page tương ứng (nếu có trước đó)
            var page = await db.Pages.FirstOrDefaultAsync(p => p.Id == item.PageId, ct);
            if (page != null)
            {
                page.RawPageId = rawPage.Id;
                page.ScanSessionId = _session.Id;
                page.IsBlankPage = analysis.IsBlank;
                page.BlankScore = analysis.BlankScore;
                page.FileHash ??= analysis.FileHash;
            }

            _pages.Add(rawPage);
            _analyses.Add(analysis);

            if (_pages.Count > 1)
            {
                var prevIdx = _pages.Count - 2;
                previousPage = _pages[prevIdx];
                var prevAnalysis = _analyses[prevIdx];

                var ctxBoundary = new BoundaryEvaluationContext
                {
                    LeftPage = previousPage,
                    RightPage = rawPage,
                    Profile = _profile,
                    LeftAnalysis = prevAnalysis,
                    RightAnalysis = analysis,
                    RightTextMatches = analysis.TextBreakMatches,
                    LeftTextMatches = prevAnalysis.TextBreakMatches,
                    PagesSinceLastBreak = ComputePagesSinceLastBreak(),
                    CurrentDocumentPageCount = ComputeCurrentDocumentPageCount(),
                    ConsecutiveBlankCount = ComputeConsecutiveBlankCount(),
                };

                boundaryEvaluation = _ruleEngine.Evaluate(ctxBoundary);

                boundary = new PageBoundary
                {
                    ScanSessionId = _session.Id,
                    LeftRawPageId = previousPage.Id,
                    RightRawPageId = rawPage.Id,
                    BoundaryIndex = rawPage.ScanSequence,
                    Status = boundaryEvaluation.Status,
                    IsSplit = boundaryEvaluation.IsSplit,
                    SplitProbability = boundaryEvaluation.SplitProbability,
                    DecisionSource = boundaryEvaluation.DecisionSource,
                    Reason = boundaryEvaluation.Reason,
                    SignalsJson = JsonSerializer.Serialize(boundaryEvaluation.Signals),
                };

                // Tờ PC hợp lệ là event MẠNH luôn thắng QR generic.
                // Nếu SeparatorSplitPredictor không bắt được IsNote (QR rác,
                // hoặc bỏ qua validation), enforce cứng ở producer để downstream
                // không bị mất tín hiệu.
                if (rawPage.IsSeparatorSheet)
                {
                    boundary.Status = BoundaryStatus.SeparatorSplit;
                    boundary.IsSplit = true;
                    boundary.DecisionSource = BoundaryDecisionSource.Separator;
                    if (string.IsNullOrWhiteSpace(boundary.Reason))
                    {
                        boundary.Reason = "Tờ phân cách vật lý — luôn bắt đầu tài liệu mới.";
                    }
                }

                db.PageBoundaries.Add(boundary);
            }

            // 4) Cập nhật session checkpoint
            var session = await db.ScanSessions.FirstOrDefaultAsync(s => s.Id == _session.Id, ct);
            if (session != null)
            {
                session.LastCheckpointPageIndex = item.ScanSequence;
                session.PagesProcessed = _analyses.Count;
            }

            try
            {
                await db.SaveChangesAsync(ct);
            }
            catch
            {
                _pages.RemoveAt(_pages.Count - 1);
                _analyses.RemoveAt(_analyses.Count - 1);
                throw;
            }

            if (boundary != null)
            {
                _boundaries.Add(boundary);
                if (boundary.IsSplit == true)
                    _lastBreakAtAnalyzedCount = _pages.Count - 1;

                lock (_lock)
                {
                    _progress.BoundariesEvaluated++;
                    switch (boundary.Status)
                    {
                        case BoundaryStatus.AutoSplit:
                            _progress.AutoSplit++;
                            break;
                        case BoundaryStatus.AutoSame:
                            _progress.AutoSame++;
                            break;
                        case BoundaryStatus.SeparatorSplit:
                            _progress.SeparatorConfirmed++;
                            _progress.AutoSplit++;
                            break;
                        default:
                            _progress.NeedsReview++;
                            break;
                    }
                }
            }
        }

        // 5) Phát sự kiện ngoài scope DB
        if (boundary != null && boundaryEvaluation != null && previousPage != null)
        {
            BoundaryResolved?.Invoke(new BoundaryResolvedEventArgs
            {
                ScanSessionId = _session.Id,
                BoundaryId = boundary.Id,
                LeftRawPageId = previousPage.Id,
                RightRawPageId = rawPage.Id,
                BoundaryIndex = boundary.BoundaryIndex,
                Status = boundary.Status,
                IsSplit = boundary.IsSplit,
                SplitProbability = boundary.SplitProbability ?? 0,
                DecisionSource = boundary.DecisionSource,
                Reason = boundary.Reason ?? string.Empty,
                Signals = boundaryEvaluation.Signals,
            });
        }

        lock (_lock)
        {
            _progress.Analyzed++;
            _progress.StatusMessage = $"Đã phân tích {_progress.Analyzed}/{_progress.TotalReceived} trang";
        }
        RaiseProgress();
    }

    // ----------------------------------------------------------------
    // Helpers
    // ----------------------------------------------------------------

    /// <summary>
    /// <para>
    /// Tách rõ hai khái niệm.
    /// </para>
    /// <para>
    /// <b>Phân tịch text-break (OCR đắt)</b> → chạy mỗi trang khi profile bật
    /// EnableTextSeparator và có rule. Lý do: để Page Review UI hiển thị
    /// highlight match cho tất cả trang, và để boundary tự phân quyết
    /// AutoSplit khi match conf cao.
    /// </para>
    /// <para>
    /// <b>Tập được phép commit Split thực tế</b> → quyết định ở
    /// <see cref="BuildBoundaryRules"/> (NoOcrMode / CheckEveryPageForText
    /// cho phép commit Split trên mọi trang thay vì chỉ ở stride grid).
    /// </para>
    /// </summary>
    private bool ShouldCheckTextBreaks(int scanSequence) => _checkEveryPageForText;

    private static bool ComputeCheckEveryPage(SeparationProfile profile)
    {
        if (!profile.EnableTextSeparator) return false;
        return StructuredTextBreakDetector.ParseRules(profile.TextBreakRulesJson)
                                          .Any(r => r.IsEnabled);
    }

    private int ComputePagesSinceLastBreak()
        => _pages.Count - _lastBreakAtAnalyzedCount;

    private int ComputeCurrentDocumentPageCount()
        => Math.Max(0, _pages.Count - 1 - _lastBreakAtAnalyzedCount);

    private int ComputeConsecutiveBlankCount()
    {
        int n = 0;
        for (int i = _pages.Count - 1; i >= 0; i--)
        {
            if (!_pages[i].IsBlankPage) break;
            n++;
        }
        return n;
    }

    private void RaiseProgress()
    {
        BreakPointProgress snapshot;
        lock (_lock)
        {
            snapshot = new BreakPointProgress
            {
                TotalReceived = _progress.TotalReceived,
                Analyzed = _progress.Analyzed,
                BoundariesEvaluated = _progress.BoundariesEvaluated,
                AutoSplit = _progress.AutoSplit,
                AutoSame = _progress.AutoSame,
                NeedsReview = _progress.NeedsReview,
                SeparatorConfirmed = _progress.SeparatorConfirmed,
                InvalidSeparatorQr = _progress.InvalidSeparatorQr,
                LastWarning = _progress.LastWarning,
                IsComplete = _progress.IsComplete,
                StatusMessage = _progress.StatusMessage,
            };
        }
        ProgressChanged?.Invoke(snapshot);
    }

    public void Dispose()
    {
        try { _cts?.Cancel(); } catch { /* ignore */ }
        _cts?.Dispose();
        _cts = null;
        _channel = null;
        _worker = null;
    }
}
