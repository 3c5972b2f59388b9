/*
 * Watches configured folders for incoming files and turns them into batches for an async handler
 * supplied to Start. Watcher events and an optional startup sweep put paths into a pending map. A
 * background pump polls that map under one shared lock, moves files that have stopped changing and
 * can be opened exclusively into groups keyed by job key, and emits each group once it has been
 * quiet long enough. After the handler returns, handled files are deleted, moved or logged
 * according to the after-import option, and unhandled files are re-queued until a retry cap moves
 * them into the error subfolder. Stop or StopAsync cancels the pump, which then force-flushes
 * whatever is still grouped.
 */
using System.IO;

namespace RenreLin.Application.Services;

/// <summary>
/// Thư mục "hộp đầu vào" cho máy photo/scan lạ mà không có TWAIN/WIA.
/// Theo dõi thư mục trên máy chủ; khi có tệp mới (ảnh/PDF) rơi vào thì biên thành
/// một lô [SCAN] như nhập lô ảnh, rồi hàng đợi nhận xử lý như lô khác.
///
/// Hành vi:
/// - Quét sẵn có khi bật theo dõi → việc đang treo lúc khởi động ứng dụng không bị sót.
/// - Chờ tệp ngừng ghi (khoá loại trừ chia sẻ) trước khi nhập, kể cả file rỗng.
/// - Gom tệp liên tiếp thành MỘT lô theo cửa sổ im lặng — máy scan đa trang/nhiều file
///   không bị tách lô. Vẫn có thể tắt gom để xử lý tệp ngay.
/// - Khởi động lại không nhập lặp: chế độ "Bỏ qua" ghi nhật ký các tệp đã nhập.
/// - Tệp lỗi được thử lại vài lần rồi mới hạ vào thư mục Errors.
/// </summary>
public sealed class ScanFolderInbox : IDisposable
{
    /// <summary>
    /// Guards _pending, _grouped, _groups, _failures and _ingestedLog, because watcher callbacks
    /// run on their own threads while the pump reads and edits the same collections.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Paths seen but not yet confirmed stable; every collection here compares paths
    /// case-insensitively.
    /// </summary>
    private readonly Dictionary<string, PendingFile> _pending = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Paths already moved from _pending into a group; TrackFile and the sweep check it so that a
    /// late Changed event does not queue a grouped file a second time.
    /// </summary>
    private readonly HashSet<string> _grouped = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, GroupState> _groups = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Entries have the form "path|length|ticks", so a file that is rewritten with a new size or
    /// write time no longer matches its old entry and counts as new.
    /// </summary>
    private readonly HashSet<string> _ingestedLog = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Per-file count of unhandled emits, used against MaxRetries and cleared once a file is
    /// handled, dropped or exhausted.
    /// </summary>
    private readonly Dictionary<string, int> _failures = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<FileSystemWatcher> _watchers = new();

    private ScanFolderWatchOptions _options = new();
    private Func<ScanFolderBatch, CancellationToken, Task<ScanFolderBatchResult>>? _handler;
    private CancellationTokenSource? _cts;
    private Task? _pump;
    /// <summary>
    /// Set by the first sweep and never reset, so only that first sweep can report how many files
    /// already existed.
    /// </summary>
    private bool _loggedExistingFiles;

    /// <summary>
    /// Stays false when Start returned early for lack of a valid folder, since no pump was created.
    /// </summary>
    public bool IsRunning => _pump is { IsCompleted: false };

    public event EventHandler<string>? StatusChanged;
    public event EventHandler<ScanFolderBatch>? BatchIngested;

    public void Start(
        ScanFolderWatchOptions options,
        Func<ScanFolderBatch, CancellationToken, Task<ScanFolderBatchResult>> handler)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(handler);
        // Disposes watchers from a previous Start before new ones are added; the earlier pump is
        // cancelled here but not awaited.
        Stop();

        _options = options;
        _handler = handler;

        lock (_sync)
        {
            _pending.Clear();
            _grouped.Clear();
            _groups.Clear();
            _failures.Clear();
            // Only Ignore mode reads the log; IsAlreadyIngested returns false in every other mode.
            if (_options.AfterImport == ScanFolderAfterImport.Ignore) LoadIngestedLogs();
        }

        var sources = new List<ScanFolderSource>();
        foreach (var source in options.Sources)
        {
            if (string.IsNullOrWhiteSpace(source.Path)) continue;
            if (!Directory.Exists(source.Path))
            {
                Report($"Thư mục theo dõi không tồn tại: {source.Path}");
                continue;
            }
            sources.Add(source);
        }
        // No token source or pump exists on this path, so nothing is polled until Start succeeds.
        if (sources.Count == 0)
        {
            Report("Không có thư mục hợp lệ nào để theo dõi.");
            return;
        }

        _cts = new CancellationTokenSource();
        foreach (var source in sources)
        {
            try
            {
                // Size and LastWrite are watched so that a file still being written keeps raising
                // Changed. The 64 KB buffer gives room for bursts of events; an overflow only
                // reaches the Error handler, which reports it.
                var watcher = new FileSystemWatcher(source.Path)
                {
                    IncludeSubdirectories = source.IncludeSubfolders,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                    InternalBufferSize = 64 * 1024,
                };
                // All three events feed TrackFile, which ignores paths already pending or grouped,
                // so many events for one file give one entry.
                watcher.Created += (_, e) => TrackFile(e.FullPath);
                watcher.Renamed += (_, e) => TrackFile(e.FullPath);
                watcher.Changed += (_, e) => TrackFile(e.FullPath);
                watcher.Error += (_, e) => Report($"Lỗi theo dõi thư mục '{source.Path}': {e.GetException().Message}");
                watcher.EnableRaisingEvents = true;
                _watchers.Add(watcher);
            }
            catch (Exception ex)
            {
                Report($"Không theo dõi được thư mục '{source.Path}': {ex.Message}");
            }
        }

        // The sweep runs after the watchers are enabled, so a file arriving during the sweep is
        // caught by at least one of them, and the lock check in both paths keeps a single entry.
        if (options.IngestExistingFilesOnStart)
        {
            foreach (var source in sources) SweepExistingFiles(source);
        }

        _pump = Task.Run(() => PumpAsync(_cts.Token));
        Report($"Đang theo dõi {_watchers.Count} thư mục — chờ tệp từ máy quét...");
    }

    /// <summary>
    /// Cancels the pump and removes the watchers without waiting; the pump notices the cancellation
    /// and runs its final flush on its own.
    /// </summary>
    public void Stop()
    {
        try { _cts?.Cancel(); } catch { }
        foreach (var watcher in _watchers)
        {
            try
            {
                watcher.EnableRaisingEvents = false;
                watcher.Dispose();
            }
            catch { }
        }
        _watchers.Clear();
    }

    /// <summary>Dừng bơm và chờ xả nốt lô đang gom; chốt lô còn dở tức thì.</summary>
    public async Task StopAsync(int timeoutMs = 15000)
    {
        // Captured locally because _pump is cleared below even if the wait times out.
        var pump = _pump;
        Stop();
        if (pump is not null)
        {
            // WhenAny returns whichever task finishes first without rethrowing a pump fault. With
            // the default 15000 ms against the pump's 20 s flush limit, a slow flush can still be
            // running after this method returns.
            try { await Task.WhenAny(pump, Task.Delay(timeoutMs)).ConfigureAwait(false); }
            catch { }
        }
        _pump = null;
        try { _cts?.Dispose(); } catch { }
        _cts = null;
    }

    public void Dispose()
    {
        Stop();
        // The pump is not awaited here, so a flush may still be running after Dispose.
        try { _cts?.Dispose(); } catch { }
    }

    /// <summary>
    /// Each pass collects due batches and emits them one at a time, in order. Batches taken but not
    /// yet emitted when cancellation arrives stay in leftover and go into the shutdown flush
    /// instead of being lost.
    /// </summary>
    private async Task PumpAsync(CancellationToken ct)
    {
        var leftover = new List<ScanFolderBatch>();
        while (!ct.IsCancellationRequested)
        {
            try
            {
                leftover.AddRange(TakeDueBatches(force: false));
                while (leftover.Count > 0 && !ct.IsCancellationRequested)
                {
                    var batch = leftover[0];
                    // Removed before awaiting, so a batch whose emit throws is dropped from the
                    // list rather than emitted again on the next pass.
                    leftover.RemoveAt(0);
                    await EmitAsync(batch, ct).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception) { /* pump giữ sống, thử lại ở vòng sau */ }

            // Poll interval is floored at 100 ms, so PollIntervalMs of 0 still waits 100 ms
            // between passes.
            try { await Task.Delay(Math.Max(100, _options.PollIntervalMs), ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }

        // Dừng: chốt ngay mọi lô đang gom, giới hạn 20 giây để không treo lúc tắt ứng dụng.
        try
        {
            // The flush needs a fresh token because ct is already cancelled, and a handler given
            // ct would give up at once.
            using var flushCts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            // Forcing skips the stable delay and the quiet period, but files that are still
            // changing or locked are left out of the flush.
            foreach (var batch in leftover.Concat(TakeDueBatches(force: true)))
            {
                await EmitAsync(batch, flushCts.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception) { }
    }

    /// <summary>Gom lại các tệp "đã ổn định" theo quy tắc tên + khoảng im lặng.</summary>
    private List<ScanFolderBatch> TakeDueBatches(bool force)
    {
        // One timestamp serves the whole pass, so files added together share the same
        // LastAddedUtc.
        var nowUtc = DateTime.UtcNow;
        var batches = new List<ScanFolderBatch>();

        lock (_sync)
        {
            // 1) Thu các tệp ổn định vào nhóm theo JobKey.
            var readyFiles = CollectReadyFilesLocked(nowUtc, force);
            foreach (var file in readyFiles)
            {
                // A file under no source gets an empty SourceFolder but is still grouped.
                var sourceFolder = FindSourceFolder(file);
                var jobKey = ScanFolderFileRules.ComputeJobKey(file, sourceFolder, _options.Grouping);
                if (!_groups.TryGetValue(jobKey, out var group))
                {
                    group = new GroupState { SourceFolder = sourceFolder };
                    _groups[jobKey] = group;
                }
                if (!group.Files.Contains(file, StringComparer.OrdinalIgnoreCase))
                {
                    group.Files.Add(file);
                }
                // Each new file restarts the group's quiet period. With JobQuietPeriodMs 3000 and
                // pages arriving at 0 s, 2 s and 4 s, the group becomes due at the first pass at
                // or after 7 s.
                group.LastAddedUtc = nowUtc;
                _grouped.Add(file);
            }

            // 2) Chốt các nhóm đã đủ yên lặng (hoặc ép chốt khi dừng).
            foreach (var key in _groups.Keys.ToList())
            {
                var group = _groups[key];
                if (group.Files.Count == 0) { _groups.Remove(key); continue; }

                // PerFile grouping makes every group due in the same pass that formed it.
                bool due = force
                    || _options.Grouping == ScanFolderGrouping.PerFile
                    || (nowUtc - group.LastAddedUtc).TotalMilliseconds >= Math.Max(0, _options.JobQuietPeriodMs);
                if (!due) continue;

                batches.Add(new ScanFolderBatch
                {
                    JobKey = key,
                    SourceFolder = group.SourceFolder,
                    Files = ScanFolderFileRules.NaturalSort(group.Files).ToList(),
                });
                // The files leave _grouped so that a retry, or a later event on the same path, can
                // queue them again.
                foreach (var file in group.Files) _grouped.Remove(file);
                _groups.Remove(key);
            }
        }
        return batches;
    }

    /// <summary>Xác định các tệp trong <see cref="_pending"/> đã qua xác nhận ổn định và sẵn sàng nhập lô.</summary>
    private List<string> CollectReadyFilesLocked(DateTime nowUtc, bool force)
    {
        var ready = new List<string>();
        var vanished = new List<string>();

        foreach (var (path, state) in _pending)
        {
            FileInfo info;
            try
            {
                info = new FileInfo(path);
                if (!info.Exists) { vanished.Add(path); continue; }
            }
            catch { vanished.Add(path); continue; }

            // A new entry starts with LastLength -1, so its first poll always counts as a change.
            // Even a forced flush therefore needs a second poll before it can take a newly seen
            // file.
            if (info.Length != state.LastLength || info.LastWriteTimeUtc != state.LastWriteUtc)
            {
                state.LastLength = info.Length;
                state.LastWriteUtc = info.LastWriteTimeUtc;
                state.LastChangedUtc = nowUtc;
                continue;
            }
            if (nowUtc < state.RetryAfterUtc) continue;
            // With FileStableDelayMs 2000 and a last change at 10:00:00.000, a poll at
            // 10:00:01.500 skips the file (1500 < 2000) and a poll at 10:00:02.000 lets it
            // through.
            if (!force && (nowUtc - state.LastChangedUtc).TotalMilliseconds < Math.Max(0, _options.FileStableDelayMs)) continue;

            // Mở thử độc quyền để chắc ứng dụng khác đã ghi xong tệp.
            if (!CanOpenExclusively(path))
            {
                state.LastChangedUtc = nowUtc;
                continue;
            }
            ready.Add(path);
        }

        // Removal waits until after the loop because the dictionary cannot be changed while it is
        // being enumerated.
        foreach (var path in vanished) _pending.Remove(path);
        foreach (var path in ready) _pending.Remove(path);
        return ready;
    }

    private async Task EmitAsync(ScanFolderBatch batch, CancellationToken ct)
    {
        var handler = _handler;
        if (handler is null) return;

        ScanFolderBatchResult result;
        try
        {
            result = await handler(batch, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Rethrown so that the pump loop or the flush stops. This batch's files are then
            // neither cleaned up nor re-queued.
            throw;
        }
        catch (Exception ex)
        {
            Report($"Lỗi nhập lô {Path.GetFileName(batch.JobKey)}: {ex.Message}");
            // Any other handler exception is treated as an unhandled result, so the retry counting
            // below applies to it.
            result = ScanFolderBatchResult.Retry(ex.Message);
        }

        if (!string.IsNullOrWhiteSpace(result.Message)) Report(result.Message);

        // In a handled result, files the handler rejected go to the error subfolder and the rest
        // get the after-import action. BatchIngested still receives the original batch, including
        // the rejected files.
        if (result.Handled)
        {
            // Tách các tệp bị máy chủ từ chối khỏi phần còn lại chịu dọn dẹp.
            var failed = result.FailedFiles;
            lock (_sync)
            {
                foreach (var f in failed) { _pending.Remove(f); _failures.Remove(f); }
            }
            foreach (var f in failed) MoveToSubfolder(f, _options.ErrorFolderName);
            var succeeded = batch.Files.Where(f => !failed.Contains(f, StringComparer.OrdinalIgnoreCase)).ToList();
            lock (_sync)
            {
                foreach (var f in succeeded) _failures.Remove(f);
            }
            ApplyAfterImportAction(new ScanFolderBatch
            {
                JobKey = batch.JobKey,
                SourceFolder = batch.SourceFolder,
                Files = succeeded,
            });
            BatchIngested?.Invoke(this, batch);
            return;
        }

        // Lô không nhập được: đếm lần thử từng tệp, quá ngưỡng thì hạ vào Errors để
        // không bị đọc-và-lỗi vô hạn (vd máy chủ không phải máy quét).
        var exhausted = new List<string>();
        lock (_sync)
        {
            foreach (var f in batch.Files)
            {
                // A file that has disappeared drops its count and is not re-queued.
                if (!File.Exists(f)) { _failures.Remove(f); continue; }
                var count = _failures.GetValueOrDefault(f) + 1;
                _failures[f] = count;
                // MaxRetries is floored at 1. With MaxRetries 3, the first two failed emits
                // re-queue the file and the third moves it to the error subfolder.
                if (count >= Math.Max(1, _options.MaxRetries))
                {
                    _failures.Remove(f);
                    _pending.Remove(f);
                    exhausted.Add(f);
                }
                else
                {
                    if (!_pending.TryGetValue(f, out var state))
                    {
                        state = new PendingFile();
                        _pending[f] = state;
                    }
                    // Resetting LastLength forces a fresh change-then-stable cycle, and
                    // RetryAfterUtc keeps the file out for at least 5 s.
                    state.LastLength = -1;
                    state.LastChangedUtc = DateTime.UtcNow;
                    state.RetryAfterUtc = DateTime.UtcNow.AddSeconds(5);
                }
            }
        }
        foreach (var f in exhausted)
        {
            MoveToSubfolder(f, _options.ErrorFolderName);
            Report($"Không nhập được tệp '{Path.GetFileName(f)}' sau {_options.MaxRetries} lần — đã chuyển vào '{_options.ErrorFolderName}'.");
        }
    }

    /// <summary>
    /// Errors are caught per file, so one failing file does not stop cleanup of the rest.
    /// </summary>
    private void ApplyAfterImportAction(ScanFolderBatch batch)
    {
        foreach (var file in batch.Files)
        {
            try
            {
                if (_options.AfterImport == ScanFolderAfterImport.Delete)
                {
                    // Báo cho người dùng biết tệp nguồn còn nguyên hay đã vào thư mục cách ly.
                    var outcome = SafeFileDisposer.Dispose(file, _options.QuarantineFolderName);
                    // Only the Failed and Quarantined outcomes are reported; any other outcome
                    // passes silently.
                    if (outcome == SafeFileDisposer.DisposalOutcome.Failed)
                    {
                        Report($"Không xử lý được tệp nguồn '{Path.GetFileName(file)}' — giữ nguyên để an toàn.");
                    }
                    else if (outcome == SafeFileDisposer.DisposalOutcome.Quarantined)
                    {
                        Report($"Đã chuyển tệp nguồn '{Path.GetFileName(file)}' vào thư mục cách ly '{_options.QuarantineFolderName}' (khôi phục được).");
                    }
                    continue;
                }

                if (_options.AfterImport == ScanFolderAfterImport.Ignore)
                {
                    AppendIngestedLog(file);
                    continue;
                }

                // Any AfterImport value other than Delete or Ignore falls through to a move into
                // the processed subfolder.
                MoveToSubfolder(file, _options.ProcessedFolderName);
            }
            catch (Exception ex)
            {
                Report($"Không dọn được tệp '{Path.GetFileName(file)}': {ex.Message}");
            }
        }
    }

    private void MoveToSubfolder(string file, string subfolderName)
    {
        try
        {
            var dir = Path.GetDirectoryName(file);
            if (string.IsNullOrEmpty(dir)) return;
            // Thư mục con theo ngày yyyy-MM-dd tách rõ từng đợt nhập — dọn dẹp sau này
            // chỉ cần xoá nguyên thư mục ngày.
            var dateFolder = DateTime.Now.ToString("yyyy-MM-dd");
            var targetDir = Path.Combine(dir, subfolderName, dateFolder);
            Directory.CreateDirectory(targetDir);
            var target = Path.Combine(targetDir, Path.GetFileName(file));
            if (File.Exists(target))
            {
                var stamp = DateTime.Now.ToString("HHmmssfff");
                var name = Path.GetFileNameWithoutExtension(file);
                var ext = Path.GetExtension(file);
                target = Path.Combine(targetDir, $"{name}_{stamp}{ext}");
            }
            File.Move(file, target);
        }
        catch (Exception ex)
        {
            Report($"Không chuyển được tệp '{Path.GetFileName(file)}' vào '{subfolderName}': {ex.Message}");
        }
    }

    private void TrackFile(string? fullPath)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(fullPath)) return;
            // Skips files inside the processed, error and quarantine folders, so moves made by
            // this class do not trigger another import.
            if (IsInManagedSubfolder(fullPath)) return;

            var fileName = Path.GetFileName(fullPath);
            // A path under no configured source is not queued: the comparison below either finds
            // no match or throws into the catch.
            var source = FindSourceFolder(fullPath);
            if (source is null) return;
            var matched = _options.Sources.FirstOrDefault(s =>
                string.Equals(Path.GetFullPath(s.Path).TrimEnd(Path.DirectorySeparatorChar), Path.GetFullPath(source).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase));
            if (matched is null || !ScanFolderFileRules.MatchesFilter(fileName, matched.Filter)) return;

            if (IsAlreadyIngested(fullPath)) return;
            // Watcher events are checked for reparse points here; the sweep skips such entries
            // through its enumeration options.
            if (IsUnderReparsePoint(fullPath, matched.Path)) return;

            lock (_sync)
            {
                // The check and the insert happen under one lock, so two events for the same path
                // cannot both add it.
                if (_grouped.Contains(fullPath) || _pending.ContainsKey(fullPath)) return;
                _pending[fullPath] = new PendingFile();
            }
        }
        catch (Exception)
        {
            // Đổi tên tức thời hoặc biến mất trước khi kịp xác nhận — pump sẽ tự bỏ qua.
        }
    }

    /// <summary>Chống symlink/junction trong thư mục quan sát trỏ thoát ra ngoài.</summary>
    private static bool IsUnderReparsePoint(string fullPath, string? sourceRoot)
    {
        try
        {
            // FileAttributes.ReparsePoint được đặt cho cả symlink lẫn junction trên Windows;
            // kiểm tra từng thư mục từ thư mục chứa tệp ngược lên tới gốc nguồn.
            var full = Path.GetFullPath(fullPath);
            var root = !string.IsNullOrWhiteSpace(sourceRoot)
                ? Path.GetFullPath(sourceRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                : Path.GetPathRoot(full) ?? string.Empty;

            var current = Path.GetDirectoryName(full);
            while (!string.IsNullOrEmpty(current))
            {
                if (string.Equals(current, root, StringComparison.OrdinalIgnoreCase)) break;
                if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) return true;
                if (!current.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) break;
                var parent = Path.GetDirectoryName(current);
                if (string.IsNullOrEmpty(parent) || string.Equals(parent, current, StringComparison.OrdinalIgnoreCase)) break;
                current = parent;
            }
        }
        catch { }
        return false;
    }

    private void SweepExistingFiles(ScanFolderSource source)
    {
        try
        {
            // Hidden and system files are skipped, and so are reparse-point entries, which also
            // keeps the sweep from recursing into them.
            var option = new EnumerationOptions
            {
                RecurseSubdirectories = source.IncludeSubfolders,
                AttributesToSkip = FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint,
            };
            var count = 0;
            foreach (var file in Directory.EnumerateFiles(source.Path, "*", option))
            {
                if (IsInManagedSubfolder(file)) continue;
                if (!ScanFolderFileRules.MatchesFilter(Path.GetFileName(file), source.Filter)) continue;
                if (IsAlreadyIngested(file)) continue;

                lock (_sync)
                {
                    if (_grouped.Contains(file) || _pending.ContainsKey(file)) continue;
                    _pending[file] = new PendingFile();
                }
                count++;
            }
            if (count > 0 && !_loggedExistingFiles)
            {
                Report($"Thư mục '{source.Path}': có {count} tệp sẵn có — sẽ nhập lần lượt.");
            }
        }
        catch (Exception ex)
        {
            Report($"Không đọc được thư mục '{source.Path}': {ex.Message}");
        }
        // Set even when the sweep failed or found nothing.
        _loggedExistingFiles = true;
    }

    /// <summary>
    /// Returns the normalized root of the first configured source that contains the path, so the
    /// earliest listed of overlapping sources wins. The root path itself does not match; with no
    /// match, an empty string is returned.
    /// </summary>
    private string? FindSourceFolder(string fullPath)
    {
        foreach (var source in _options.Sources)
        {
            if (string.IsNullOrWhiteSpace(source.Path)) continue;
            try
            {
                var root = Path.GetFullPath(source.Path).TrimEnd(Path.DirectorySeparatorChar);
                var fullSource = Path.GetFullPath(fullPath);
                if (fullSource.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    return root;
                }
            }
            catch { }
        }
        return string.Empty;
    }

    /// <summary>
    /// Matches any segment of the full path, including segments above the source root.
    /// </summary>
    private bool IsInManagedSubfolder(string fullPath)
    {
        var segments = fullPath.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return segments.Any(s =>
            string.Equals(s, _options.ProcessedFolderName, StringComparison.OrdinalIgnoreCase)
            || string.Equals(s, _options.ErrorFolderName, StringComparison.OrdinalIgnoreCase)
            || string.Equals(s, _options.QuarantineFolderName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// FileShare.None fails while any other handle is open. Every exception counts as not ready;
    /// the length test only completes the open.
    /// </summary>
    private static bool CanOpenExclusively(string path)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None);
            return stream.Length >= 0;
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Each source keeps its log file in its own root, one entry per trimmed line. All entries are
    /// merged into one set, and an unreadable log is skipped without a report.
    /// </summary>
    private void LoadIngestedLogs()
    {
        foreach (var source in _options.Sources)
        {
            if (string.IsNullOrWhiteSpace(source.Path)) continue;
            var logPath = Path.Combine(source.Path, _options.IngestedLogFileName);
            if (!File.Exists(logPath)) continue;
            try
            {
                foreach (var line in File.ReadAllLines(logPath))
                {
                    if (!string.IsNullOrWhiteSpace(line)) _ingestedLog.Add(line.Trim());
                }
            }
            catch (Exception) { }
        }
    }

    private bool IsAlreadyIngested(string fullPath)
    {
        if (_options.AfterImport != ScanFolderAfterImport.Ignore) return false;
        lock (_sync)
        {
            return _ingestedLog.Contains(BuildLogLine(fullPath));
        }
    }

    /// <summary>
    /// The entry is added to the set before the write, so it is written once. If the write fails,
    /// the entry stays in memory only for this run.
    /// </summary>
    private void AppendIngestedLog(string file)
    {
        try
        {
            var source = FindSourceFolder(file);
            if (string.IsNullOrEmpty(source)) return;
            var line = BuildLogLine(file);
            lock (_sync)
            {
                if (!_ingestedLog.Add(line)) return;
            }
            File.AppendAllLines(Path.Combine(source, _options.IngestedLogFileName), new[] { line });
        }
        catch (Exception) { }
    }

    /// <summary>
    /// For a file that cannot be read, only the bare full path is returned, which matches only a
    /// bare entry in the log.
    /// </summary>
    private static string BuildLogLine(string fullPath)
    {
        try
        {
            var info = new FileInfo(fullPath);
            return $"{Path.GetFullPath(fullPath)}|{info.Length}|{info.LastWriteTimeUtc.Ticks}";
        }
        catch
        {
            return Path.GetFullPath(fullPath);
        }
    }

    private void Report(string message) => StatusChanged?.Invoke(this, message);

    /// <summary>
    /// LastLength -1 guarantees the first poll records a change. RetryAfterUtc defaults to
    /// DateTime.MinValue, so a fresh entry has no retry wait.
    /// </summary>
    private sealed class PendingFile
    {
        public long LastLength { get; set; } = -1;
        public DateTime LastWriteUtc { get; set; }
        public DateTime LastChangedUtc { get; set; } = DateTime.UtcNow;
        public DateTime RetryAfterUtc { get; set; }
    }

    /// <summary>
    /// LastAddedUtc is the time of the most recent addition, and the quiet period is measured from
    /// it.
    /// </summary>
    private sealed class GroupState
    {
        public string SourceFolder { get; init; } = string.Empty;
        public List<string> Files { get; } = new();
        public DateTime LastAddedUtc { get; set; }
    }
}
