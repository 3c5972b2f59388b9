/*
 * Drives TWAIN image acquisition for one scanner and exposes the pages as an async stream.
 * ScanAsync either claims a pre-opened session kept by a WarmTwainWorker on its own STA thread, or
 * starts a fresh STA thread. Both paths end in ScanOperation.Run, whose NTwain event handlers
 * write each transferred image into an unbounded channel that ScanAsync yields. A process-wide
 * one-permit semaphore serialises every open session, and a static active-scan counter keeps
 * background pre-warming out while a scan runs. Cancellation flows from the caller's token through
 * a linked teardown source into staged feeder stops, dialog dismissal and a forced state
 * step-down.
 */
namespace RenreLin.Scanner.Twain;

using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Channels;
using System.Windows.Threading;
using NTwain;
using NTwain.Data;
using RenreLin.Domain.Enums;
using RenreLin.Scanner.Abstractions;
using RenreLin.Domain.Entities;

/// <summary>
/// TWAIN scanner device.
///
/// Each scan runs on a dedicated STA thread with a WPF Dispatcher loop:
/// 1. Reuse a pre-warmed session (State 4) when one is open for this scanner,
///    otherwise open a new TwainSession and resolve the data source by name.
/// 2. Apply the profile capabilities.
/// 3. Enable the source (NoUI first, then ShowUI as fallback) and run the Dispatcher.
/// 4. DataTransferred parses each image and pushes a ScannedPage into a Channel
///    that <see cref="ScanAsync"/> yields to the caller.
/// </summary>
public class TwainScannerDevice : IScannerDevice
{
    // Cache serial theo scanner node (không lưu trong UI/persistence; chỉ để TWAIN worker điền ScannerInfo).
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> s_cachedSerialsBySource
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Profile set by ApplyProfileAsync. Run reads it on the STA thread for its duplex, flatbed and
    /// page-limit decisions and passes it to ApplyCapabilitiesToSource. When it is null, the
    /// defaults from ScanProfileSnapshot.From apply.
    /// </summary>
    private ScanProfile? _currentProfile;

    /// <summary>
    /// Win32 imports used by PinLoadedTwainDataSources. LoadLibraryExW brings a module in, and
    /// GetModuleHandleExW with the pin flag keeps it loaded until the process exits. The two K32
    /// functions list and name the modules already loaded in this process.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint LoadLibraryExW(string lpLibFileName, nint hFile, uint dwFlags);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetModuleHandleExW(uint dwFlags, string lpModuleName, out nint phModule);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool K32EnumProcessModules(nint hProcess, [Out] nint[] lphModule, uint cb, out uint lpcbNeeded);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint K32GetModuleFileNameExW(nint hProcess, nint hModule, System.Text.StringBuilder lpFilename, uint nSize);

    /// <summary>
    /// Passed to GetModuleHandleExW so the module's reference can no longer be released. A pinned
    /// data source therefore stays in memory for the rest of the process lifetime.
    /// </summary>
    private const uint GET_MODULE_HANDLE_EX_FLAG_PIN = 0x00000001;

    // cache pins v1.0.6: giữ lại mọi DLL data source TWAIN trong process
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte> s_pinnedDsModules
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Set to 1 through CompareExchange by the first EnsureHpTwainDriverPinnedInBackground call, so
    /// the background pin task starts at most once per process.
    /// </summary>
    private static int s_hpDriverPinStarted;
    /// <summary>
    /// Counts scans between the increment at the start of ScanAsync and ReleaseActiveScanFlag. Both
    /// ScanAsync and Run call the release, but each ScanOperation decrements the count only once.
    /// </summary>
    private static int s_activeScanCount;

    // cache pre-warm: chương trình (single-thread) chỉ cần một phiên TWAIN mở sẵn rẻ tiền tại một thời điểm.
    private static readonly System.Threading.SemaphoreSlim s_twainSessionGate = new(1, 1);
    /// <summary>
    /// Guards s_preWarmTimerCts so that SchedulePreWarm installing a new debounce timer and
    /// CancelPendingPreWarmTimer clearing it cannot interleave. The session gate declared above
    /// holds a single permit. Whoever owns it (a warm worker, a scan thread, or an
    /// AcquireSessionGate caller) is the only code that opens a TWAIN session.
    /// </summary>
    private static readonly object s_preWarmLock = new();
    /// <summary>
    /// The single pre-warm worker. It is swapped with Interlocked operations, so ScanAsync can take
    /// it out with CompareExchange and a newer pre-warm can replace and discard an older one.
    /// </summary>
    private static WarmTwainWorker? s_activeWarmWorker;
    /// <summary>
    /// Cancels the pending pre-warm delay. It is replaced on every SchedulePreWarm call that gets
    /// past its checks, which debounces rapid scanner selection down to the last one.
    /// </summary>
    private static System.Threading.CancellationTokenSource? s_preWarmTimerCts;
    /// <summary>
    /// The last profile seen by SchedulePreWarm or ApplyProfileAsync. It is used when a pre-warm is
    /// scheduled without a profile, so the warm session opens with the current capabilities.
    /// </summary>
    private static ScanProfile? s_lastKnownProfile;

    /// <summary>
    /// Đang có phiên quét TWAIN chiếm máy quét.
    /// Background pre-warm không được chen vào khi cờ này bật.
    /// </summary>
    internal static bool IsScanActive => System.Threading.Volatile.Read(ref s_activeScanCount) > 0;

    /// <summary>
    /// Pause between session attempts in OpenFreshSession. It is also the post-cancel settle time
    /// when there is no USB stop helper and isHpDriver is false.
    /// </summary>
    private const int DSM_RESET_DELAY_MS     = 400;
    /// <summary>
    /// How long ScanAsync's cleanup waits for the STA thread to signal completion once acquisition
    /// has finished. Otherwise it waits only 500 ms.
    /// </summary>
    private const int STA_THREAD_JOIN_TIMEOUT_SECONDS = 8;
    /// <summary>
    /// The time a running acquisition gets after a stop request before ForceStopAcquisition steps
    /// the session down. The stop watchdog also treats it as the earliest point at which it may
    /// complete the channel.
    /// </summary>
    private const int CANCEL_GRACE_MS                = 3500;
    // HP drivers need a long settle after a cancelled scan before the source can be closed safely.
    private const int DRIVER_SETTLE_MS                = 30000;

    /// <summary>
    /// Wall-clock timeout cho phase activation (mở session + nguồn quét).
    /// Nếu hết hạn, máy quét được coi là treo và TeardownCts bị cancel để app không
    /// còn phải đợi vô hạn (nguyên nhân gây UI đóng băng).
    /// </summary>
    private static readonly TimeSpan ACTIVATION_TIMEOUT = TimeSpan.FromSeconds(60);

    // Per-WorkerThread cancellation hooks shared giữa ScanAsync() và WorkerThread.
    private CancellationTokenSource? _teardownCts;
    /// <summary>
    /// Window messages posted by TryDismissDriverModalDialogs. For WM_COMMAND, wParam carries the
    /// button id.
    /// </summary>
    private const uint WM_CLOSE   = 0x0010;
    private const uint WM_COMMAND = 0x0111;
    /// <summary>
    /// Callback shape for EnumThreadWindows: returning true keeps the enumeration going.
    /// </summary>
    private delegate bool EnumThreadWndProc(nint hWnd, nint lParam);

    /// <summary>
    /// GetCurrentThreadId gives the native id of the STA thread. Run records it so the stop
    /// watchdog, running on a pool thread, can enumerate that thread's windows.
    /// </summary>
    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
    [DllImport("user32.dll")]   private static extern bool EnumThreadWindows(uint dwThreadId, EnumThreadWndProc lpfn, nint lParam);
    [DllImport("user32.dll")]   private static extern bool IsWindowVisible(nint hWnd);
    [DllImport("user32.dll", CharSet = CharSet.Auto)] private static extern int  GetWindowText(nint hWnd, System.Text.StringBuilder lpString, int nMaxCount);
    [DllImport("user32.dll", SetLastError = true)]   private static extern bool PostMessage(nint hWnd, uint Msg, nint wParam, nint lParam);

    /// <summary>
    /// Best-effort dismissal of driver modal dialogs that block a cancelled scan.
    /// We enumerate every visible window owned by the STA thread (where DSM's
    /// child windows live) and post IDCANCEL, IDOK and WM_CLOSE to each.
    /// Returns the count of windows closed for diagnostics.
    /// </summary>
    private static int TryDismissDriverModalDialogs(uint staThreadId)
    {
        // Zero means Run has not stored its native thread id yet, so there is no thread whose
        // windows could be enumerated.
        if (staThreadId == 0) return 0;
        int closed = 0;
        try
        {
            // The callback runs synchronously for each non-child window of the thread. Exceptions
            // are swallowed per window, so one failure does not stop the rest.
            EnumThreadWindows(staThreadId, (hWnd, _) =>
            {
                try
                {
                    if (!IsWindowVisible(hWnd)) return true;
                    var sb = new System.Text.StringBuilder(256);
                    GetWindowText(hWnd, sb, sb.Capacity);
                    // Cancel then close in quick succession — modal dialogs
                    // ignore WM_CLOSE until the user dismisses them but
                    // standard task dialogs map IDCANCEL/IDOK.
                    PostMessage(hWnd, WM_COMMAND, 2, 0);
                    PostMessage(hWnd, WM_COMMAND, 1, 0);
                    PostMessage(hWnd, WM_CLOSE, 0, 0);
                    // The count rises once the three posts are queued, not once the window
                    // actually closes, because PostMessage returns immediately.
                    closed++;
                }
                catch { }
                return true; // continue enumeration
            }, 0);
        }
        catch { }
        return closed;
    }

    /// <summary>Best-effort session/source close. Swallows driver-side exceptions.</summary>
    private static void SafeCloseSession(TwainSession? session)
    {
        try
        {
            // Only sessions whose DSM is open are closed. A null session or an already-closed
            // session is a no-op.
            if (session != null && session.IsDsmOpen)
            {
                session.Close();
            }
        }
        catch (Exception) { /* driver may already be gone */ }
    }

    private static void LogTwainTelemetry(string message)
    {
        // Writes to the trace listeners first, then appends a timestamped line to a fixed file in
        // the user's temp folder. Any file error is ignored, so logging cannot interrupt a scan.
        System.Diagnostics.Trace.WriteLine(message);
        try
        {
            var logPath = System.IO.Path.Combine(
                System.IO.Path.GetTempPath(),
                "renrelin-twain-live.log");
            System.IO.File.AppendAllText(
                logPath,
                $"[{System.DateTime.Now:HH:mm:ss.fff}] {message}{System.Environment.NewLine}");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Asks the driver to stop feeding paper (DG_CONTROL/DAT_PENDINGXFERS/MSG_STOPFEEDER)
    /// through NTwain's triplet API. Returns true when the driver accepted the request.
    /// </summary>
    private static bool TryStopFeeder(DataSource? source)
    {
        // The triplet is reached through reflection. The code finds the PendingXfers object on the
        // source's DGControl, then its StopFeeder method, and invokes it with a new instance of
        // its first parameter type (non-public constructors allowed). A missing member, a null
        // instance or any thrown exception all yield false.
        if (source == null) return false;
        try
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            var control = source.DGControl;
            var pendingXfers = control.GetType().GetProperty("PendingXfers", flags)?.GetValue(control);
            var stopFeeder = pendingXfers?.GetType().GetMethod("StopFeeder", flags);
            if (stopFeeder == null) return false;

            var parameterType = stopFeeder.GetParameters().FirstOrDefault()?.ParameterType;
            if (parameterType == null) return false;

            var pending = Activator.CreateInstance(parameterType, true);
            if (pending == null) return false;

            // The boxed return value is cast to ReturnCode, and only Success counts as an accepted
            // stop.
            return (ReturnCode)stopFeeder.Invoke(pendingXfers, new object[] { pending })! == ReturnCode.Success;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Waits for the driver to settle after a cancelled scan. With a USB stop helper the
    /// device is polled until it reports idle twice in a row; otherwise a fixed delay is used.
    /// </summary>
    private static void WaitForDriverSettle(HpUsbScanCancellation? usbStop, bool sourceAlreadyDisabled, bool isHpDriver)
    {
        // With a USB stop helper, the wait polls the device. It first sleeps 1000 ms (250 ms if
        // the source was already disabled), then checks every 250 ms. Two idle readings in a row
        // end the wait after a final 500 ms (or 250 ms), and a busy reading resets the count.
        // Example: idle, busy, idle, idle ends on the fourth poll. The loop gives up once
        // DRIVER_SETTLE_MS has elapsed in total, counting the first sleep.
        if (usbStop != null)
        {
            var settleWatch = System.Diagnostics.Stopwatch.StartNew();
            Thread.Sleep(sourceAlreadyDisabled ? 250 : 1000);
            var idleSamples = 0;
            while (settleWatch.ElapsedMilliseconds < DRIVER_SETTLE_MS)
            {
                if (usbStop.IsDeviceIdle())
                {
                    idleSamples++;
                    if (idleSamples >= 2)
                    {
                        Thread.Sleep(sourceAlreadyDisabled ? 250 : 500);
                        return;
                    }
                }
                else
                {
                    idleSamples = 0;
                }
                Thread.Sleep(250);
            }
            return;
        }

        // Without the helper, an already-disabled source needs no wait. Otherwise the full 30 s is
        // used when isHpDriver is set, and the 400 ms reset delay for other drivers.
        if (!sourceAlreadyDisabled)
        {
            Thread.Sleep(isHpDriver ? DRIVER_SETTLE_MS : DSM_RESET_DELAY_MS);
        }
    }

    private static void ShutdownDispatcher(System.Windows.Threading.Dispatcher? dispatcher)
    {
        try
        {
            // Queues the shutdown at Normal priority, so work already queued ahead of it on the
            // dispatcher runs first. Dispatcher.Run on the STA thread then returns. Exceptions are
            // ignored.
            dispatcher?.BeginInvokeShutdown(System.Windows.Threading.DispatcherPriority.Normal);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Đẩy sớm DLL hãng (HP hpxsTwai*, ...) vào memory và pin bằng
    /// GET_MODULE_HANDLE_EX_FLAG_PIN để DLL data source không bị unload giữa các phiên quét.
    /// </summary>
    internal static void PinLoadedTwainDataSources()
    {
        // TWAIN_32 data sources are 32-bit DLLs, and a process can only load modules of its own
        // bitness, so pinning is skipped in 64-bit or non-Windows processes.
        if (!OperatingSystem.IsWindows() || Environment.Is64BitProcess) return;

        try
        {
            // 1) pin DLL DS đã biết bằng path cố định
            foreach (var knownPath in new[] {
                @"C:\Windows\twain_32\HP Scan\hpxsTwain.ds",
                @"C:\Windows\twain_32\hpxsTwain\hpxsTwain.ds",
            })
            {
                // Each path is added to s_pinnedDsModules before it is loaded. A path is therefore
                // attempted at most once per process, and a failed load is not retried on later
                // calls.
                if (!System.IO.File.Exists(knownPath)) continue;
                if (!s_pinnedDsModules.TryAdd(knownPath, 1)) continue;
                // Chỉ LoadLibraryEx (nạp đầy đủ, resolve imports), không gọi DS_Entry của DS.
                var hLib = LoadLibraryExW(knownPath, nint.Zero, 0);
                if (hLib != nint.Zero)
                {
                    // The pin call takes a second reference that can never be released, so the
                    // module stays resident even after a session unloads it. The handle from
                    // LoadLibraryExW is kept as well.
                    GetModuleHandleExW(GET_MODULE_HANDLE_EX_FLAG_PIN, knownPath, out _);
                }
            }

            // 2) duyệt toàn bộ module đã load trong process, tìm DS khác chưa biết path
            var hProc = System.Diagnostics.Process.GetCurrentProcess().Handle;
            // There is room for 1024 module handles. If the process has more, cbNeeded reports the
            // larger size and count is clamped, so the extra modules are not examined on this
            // pass.
            nint[] mods = new nint[1024];
            if (!K32EnumProcessModules(hProc, mods, (uint)(mods.Length * nint.Size), out var cbNeeded)) return;
            // cbNeeded is in bytes. In a 32-bit process nint.Size is 4, so 800 bytes means 200
            // modules.
            var count = Math.Min(mods.Length, (int)(cbNeeded / (uint)nint.Size));
            var sb = new System.Text.StringBuilder(512);
            for (int i = 0; i < count; i++)
            {
                sb.Clear();
                if (K32GetModuleFileNameExW(hProc, mods[i], sb, (uint)sb.Capacity) == 0) continue;
                var name = sb.ToString();
                if (string.IsNullOrWhiteSpace(name)) continue;
                if (name.EndsWith("wiatwain.ds", StringComparison.OrdinalIgnoreCase)) continue; // Microsoft WIA bridge — không pin
                // A module counts as a data source when its path runs through a twain_32 folder or
                // ends in .ds.
                if (!name.Contains("\\twain_32\\", StringComparison.OrdinalIgnoreCase)
                    && !name.EndsWith(".ds",       StringComparison.OrdinalIgnoreCase)) continue;
                // TryAdd skips modules already pinned, both the fixed paths above and modules from
                // earlier calls. This matters because the method also runs after every source open
                // in the session-opening paths.
                if (!s_pinnedDsModules.TryAdd(name, 1)) continue;
                GetModuleHandleExW(GET_MODULE_HANDLE_EX_FLAG_PIN, name, out _);
            }
        }
        catch
        {
            // Cache pin là cache-optimization; nếu fail vẫn đi đường cũ
        }
    }

    /// <summary>
    /// Startup prime: pin DLL data source của hãng trên thread pool, chỉ chạy một lần mỗi process.
    /// </summary>
    internal static void EnsureHpTwainDriverPinnedInBackground()
    {
        if (!OperatingSystem.IsWindows() || Environment.Is64BitProcess) return;
        // CompareExchange flips the flag from 0 to 1 for the first caller only, and later callers
        // return. Because the bitness check comes first, the flag stays 0 in 64-bit processes.
        if (Interlocked.CompareExchange(ref s_hpDriverPinStarted, 1, 0) != 0) return;
        Task.Run(() =>
        {
            try
            {
                // Runs on the thread pool right after construction, so it only finds data sources
                // already loaded by then, plus the fixed paths. Later calls made after each source
                // open pick up the rest.
                PinLoadedTwainDataSources();
            }
            catch
            {
            }
        });
    }

    public ScannerInfo Info { get; private set; }
    public ScannerCapabilities Capabilities { get; }
    public bool IsConnected { get; private set; }

    public event EventHandler<ScanProgressEventArgs>? Progress;
    public event EventHandler<ScanErrorEventArgs>? Error;

    public TwainScannerDevice(ScannerInfo info)
    {
        Info = info;

        // The name test is a case-insensitive substring match against the literal in the
        // condition. Any name containing those letters therefore starts the background pinning and
        // the USB cache warm-up.
        if (!string.IsNullOrWhiteSpace(Info.Name) &&
            Info.Name.Contains("HP", StringComparison.OrdinalIgnoreCase))
        {
            EnsureHpTwainDriverPinnedInBackground();

            // Pre-warm the USB cache used to stop HP scans.
            HpUsbScanCancellation.PreWarmCacheInBackground();
        }

        if (string.IsNullOrWhiteSpace(Info.SerialNumber))
        {
            // No serial known yet: look it up from the cache, HP USB metadata or PnP ids.
            TryReadHardwareSerial();
        }
        else if (!string.IsNullOrWhiteSpace(Info.Name))
        {
            // A caller-supplied serial is normalized and cached under the trimmed name, so later
            // device instances for the same source can reuse it. A serial that normalizes to blank
            // is not cached.
            var normalizedSerial = ImagingDevicePresence.NormalizeHardwareSerial(Info.SerialNumber);
            if (!string.IsNullOrWhiteSpace(normalizedSerial))
            {
                s_cachedSerialsBySource[Info.Name.Trim()] = normalizedSerial!;
            }
        }

        // Set unconditionally: nothing here probes the device, and Dispose is the only place that
        // clears it.
        IsConnected = true;

        // These capabilities are fixed values declared here, not read from the driver.
        Capabilities = new ScannerCapabilities
        {
            SupportsFlatbed = true,
            SupportsAdf = true,
            SupportsDuplex = true,
            SupportedResolutions = [150, 200, 300, 400, 600],
            SupportedPaperSizes = ["A4", "A3", "Letter"],
            SupportedColorModes = ["Color", "Grayscale", "BlackWhite"]
        };
    }

    /// <summary>
    /// Resolves the hardware serial of this scanner without opening a TWAIN session and stores it in <see cref="Info"/>.
    /// Returns the serial, or the current <c>Info.SerialNumber</c> when none was found.
    /// </summary>
    public string? TryReadHardwareSerial()
    {
        // The trimmed name is the cache key. A null name becomes empty, which disables every cache
        // read and write below.
        var sourceName = Info.Name?.Trim() ?? string.Empty;

        // 1) Fast path: use the serial already embedded in ScannerInfo.SerialNumber.
        if (!string.IsNullOrWhiteSpace(Info.SerialNumber))
        {
            var n = ImagingDevicePresence.NormalizeHardwareSerial(Info.SerialNumber);
            if (!string.IsNullOrWhiteSpace(n))
            {
                if (!string.IsNullOrEmpty(sourceName))
                {
                    s_cachedSerialsBySource[sourceName] = n!;
                }
                // Info is a record, so each successful branch replaces it with a copy carrying the
                // resolved serial.
                Info = Info with { SerialNumber = n! };
                return n;
            }
        }

        // 2) Fast path: cached serial from previously opening this TWAIN source in this app session.
        if (!string.IsNullOrEmpty(sourceName)
            && s_cachedSerialsBySource.TryGetValue(sourceName, out var cached)
            && !string.IsNullOrWhiteSpace(cached))
        {
            Info = Info with { SerialNumber = cached! };
            return cached;
        }

        // 2.5) HP fast path: read the USB metadata exposed by the HP driver.
        if (!string.IsNullOrEmpty(sourceName)
            && sourceName.Contains("HP", StringComparison.OrdinalIgnoreCase)
            && HpUsbScanCancellation.TryGetFastHpUsbMetadata(sourceName, out var hpFastUid, out _)
            && !string.IsNullOrWhiteSpace(hpFastUid))
        {
            // The serial from the USB metadata lookup is cached and stored as returned, without
            // normalization.
            s_cachedSerialsBySource[sourceName] = hpFastUid!;
            Info = Info with { SerialNumber = hpFastUid! };
            return hpFastUid;
        }

        // 3) Last resort: extract the serial from the PnP device id of the present imaging device.
        try
        {
            // One device snapshot feeds both the PnP id listing and the serial extraction, so both
            // steps read the same view of present devices.
            var retrySnapshot = ImagingDevicePresence.GetPresentDevices();
            var pnpIdsRetry = ImagingDevicePresence.GetPresentImagingDevicesWithPnpId(retrySnapshot);
            var foundIdRetry = ImagingDevicePresence.TryFindPresentPnpDeviceId(
                Info.Name,
                pnpIdsRetry);
            var retrySerial = ImagingDevicePresence.ExtractSerialFromPnpDeviceId(foundIdRetry, retrySnapshot);
            if (!string.IsNullOrWhiteSpace(retrySerial))
            {
                if (!string.IsNullOrEmpty(sourceName))
                {
                    s_cachedSerialsBySource[sourceName] = retrySerial!;
                }
                Info = Info with { SerialNumber = retrySerial };
                return retrySerial;
            }
        }
        catch
        {
            // Ignore PnP snapshot failures; this is purely an additional hardware identity probe.
        }

        // Falls through with the existing value, which may be null or blank. If a non-blank serial
        // normalized to blank, it may still be the unnormalized original.
        return Info.SerialNumber;
    }

    /// <summary>
    /// Áp dụng feeder/duplex/resolution/màu/trang — giữ TwainSession và DataSource mở.
    /// Chỉ đụng capabilities khi profile thay đổi so với snapshot trước.
    /// </summary>
    private static ScanProfileSnapshot ApplyCapabilitiesToSource(
        DataSource source,
        ScannerInfo info,
        ScanProfile? profile,
        ScanProfileSnapshot? previous)
    {
        // next is always returned, so the caller can pass it back as previous on the following
        // call. The warm worker chains snapshots this way across UpdateProfile commands.
        var next = ScanProfileSnapshot.From(profile);

        // Fast path: nothing changed → skip expensive TWAIN SetValue round-trips.
        if (previous is { } last && last == next)
        {
            return next;
        }

        // When previous is null this is a default snapshot. Every block below also tests previous
        // is null, so those default values never decide anything.
        var prev = previous.GetValueOrDefault();

        // ── Feeder vs Flatbed ─────────────────────────────────────────────
        if (previous is null || prev.Source != next.Source)
        {
            try
            {
                if (source.Capabilities.CapFeederEnabled.CanSet)
                {
                    // Any source other than Flatbed enables the feeder. Auto-feed and auto-scan
                    // are only ever set to True here; switching to flatbed disables the feeder but
                    // leaves them as they were.
                    var useFeeder = next.Source != ScanSource.Flatbed;
                    source.Capabilities.CapFeederEnabled.SetValue(useFeeder ? BoolType.True : BoolType.False);

                    if (useFeeder)
                    {
                        if (source.Capabilities.CapAutoFeed.CanSet)
                            source.Capabilities.CapAutoFeed.SetValue(BoolType.True);
                        if (source.Capabilities.CapAutoScan.CanSet)
                        {
                            // An auto-scan failure is isolated, so the feeder and auto-feed
                            // settings above still stand.
                            try { source.Capabilities.CapAutoScan.SetValue(BoolType.True); }
                            catch { }
                        }
                    }
                }
            }
            catch (Exception) { }
        }

        // ── Duplex ────────────────────────────────────────────────────────
        if (previous is null || prev.Duplex != next.Duplex || prev.Source != next.Source)
        {
            try
            {
                // Duplex is rewritten when the source changes as well as when the duplex flag
                // changes.
                if (source.Capabilities.CapDuplexEnabled.CanSet)
                {
                    source.Capabilities.CapDuplexEnabled.SetValue(next.Duplex ? BoolType.True : BoolType.False);
                }
            }
            catch (Exception) { }
        }

        // ── Resolution ────────────────────────────────────────────────────
        if (previous is null || prev.Resolution != next.Resolution)
        {
            try
            {
                // X and Y get the same value, sent as a TWFix32 with only the whole part. For
                // example, 300 dpi becomes Whole = 300 with a zero fraction.
                var dpi = next.Resolution > 0 ? next.Resolution : 300;
                if (source.Capabilities.ICapXResolution.CanSet)
                    source.Capabilities.ICapXResolution.SetValue(new TWFix32 { Whole = (short)dpi });
                if (source.Capabilities.ICapYResolution.CanSet)
                    source.Capabilities.ICapYResolution.SetValue(new TWFix32 { Whole = (short)dpi });
            }
            catch (Exception) { }
        }

        // ── Màu sắc ───────────────────────────────────────────────────────
        if (previous is null || prev.ColorMode != next.ColorMode)
        {
            try
            {
                // Any colour mode other than BlackWhite and Grayscale, Color included, maps to
                // RGB.
                if (source.Capabilities.ICapPixelType.CanSet)
                    source.Capabilities.ICapPixelType.SetValue(next.ColorMode switch
                    {
                        ColorMode.BlackWhite => PixelType.BlackWhite,
                        ColorMode.Grayscale => PixelType.Gray,
                        _ => PixelType.RGB
                    });
            }
            catch (Exception) { }
        }

        // ── First apply only: turn off blank-page discard and progress indicators ──
        if (previous is null)
        {
            // These two capabilities are set only when there is no previous snapshot, which means
            // on a freshly opened source. The profile's AutoRemoveBlankPages value does not affect
            // them.
            try
            {
                if (source.Capabilities.ICapAutoDiscardBlankPages.CanSet)
                    source.Capabilities.ICapAutoDiscardBlankPages.SetValue(BlankPage.Disabled);
            }
            catch (Exception) { }

            try
            {
                if (source.Capabilities.CapIndicators.CanSet)
                    source.Capabilities.CapIndicators.SetValue(BoolType.False);
            }
            catch (Exception) { }
        }

        // ── CAP_XFERCOUNT (multi-page control) ───────────────────────────
        // When reusing a warm session, re-apply if Source / PageLimit / MaxPages changed.
        if (previous is null
            || prev.Source != next.Source
            || prev.PageLimitMode != next.PageLimitMode
            || prev.MaxPages != next.MaxPages)
        {
            try
            {
                if (source.Capabilities.CapXferCount.CanSet)
                {
                    // A flatbed with EffectiveMaxPages 1 asks for exactly 1 transfer, and a Custom
                    // flatbed limit of 5 asks for 5. Feeder scans always ask for -1. Their page
                    // limit is enforced instead by DataTransferred, which drops pages beyond the
                    // limit.
                    var isFlatbed = next.Source == ScanSource.Flatbed;
                    var capped = next.EffectiveMaxPages;
                    var xferCount = isFlatbed && capped > 0
                        ? (short)Math.Min(32767, capped)
                        : (short)-1; // -1 = TWAIN_XFERCOUNT_INFINITE
                    source.Capabilities.CapXferCount.SetValue(xferCount);
                }
            }
            catch (Exception) { }
        }

        return next;
    }

    /// <summary>
    /// Cache serial ngay khi nguồn quét đã mở (CAP_SERIALNUMBER:GET).
    /// </summary>
    private static void TryReadAndCacheSerialFromOpenSource(
        DataSource source,
        ref ScannerInfo info)
    {
        // An already-known serial wins; the driver is only queried when the info has none.
        if (!string.IsNullOrWhiteSpace(info.SerialNumber))
        {
            return;
        }

        try
        {
            if (source.Capabilities.CapSerialNumber.CanGet)
            {
                // The capability's current value is turned into text. If normalization returns
                // null, the trimmed raw value is used instead.
                var serialRaw = source.Capabilities.CapSerialNumber.GetCurrent()?.ToString();
                if (!string.IsNullOrWhiteSpace(serialRaw))
                {
                    var normalized = ImagingDevicePresence.NormalizeHardwareSerial(serialRaw) ?? serialRaw.Trim();
                    if (!string.IsNullOrWhiteSpace(info.Name))
                    {
                        s_cachedSerialsBySource[info.Name.Trim()] = normalized;
                    }
                    info = info with { SerialNumber = normalized };
                }
            }
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Key dùng để so khớp máy quét với WarmTwainWorker.ScannerKey: Id nếu có, không thì Name.
    /// </summary>
    private static string GetScannerMatchKey(ScannerInfo info) => (info?.Id ?? info?.Name ?? string.Empty).Trim();

    /// <summary>
    /// Lên lịch mở sẵn một phiên TWAIN (State 4) cho máy quét đã chọn sau <paramref name="delayMs"/>,
    /// để lần quét kế tiếp bỏ qua bước mở session/nguồn quét. Không block thread gọi.
    /// </summary>
    public static void SchedulePreWarm(ScannerInfo info, ScanProfile? profile = null, int delayMs = 800)
    {
        // The profile is remembered even when the checks below reject the pre-warm, so a later
        // call without a profile still uses it.
        if (profile is not null)
        {
            // Cache latest profile so future pre-warms apply the right Source/Duplex/PaperSize.
            s_lastKnownProfile = profile;
        }

        // Bail-out conditions: a 64-bit or non-Windows process, an offline or non-TWAIN device, a
        // source the presence matcher treats as network-only or as the WIA bridge, a running scan,
        // or a blank match key.
        if (!OperatingSystem.IsWindows() || Environment.Is64BitProcess) return;
        if (info is null || !info.IsOnline) return;
        if (!string.Equals(info.Interface, "TWAIN", StringComparison.OrdinalIgnoreCase)) return;
        if (ScannerPresenceMatcher.IsNetworkOnlySource(info.Name)) return;
        if (ScannerPresenceMatcher.IsWiaTwainBridgeName(info.Name)) return;
        if (IsScanActive) return; // Don't queue a pre-warm while a scan session is in progress
        var targetKey = GetScannerMatchKey(info);
        if (string.IsNullOrEmpty(targetKey)) return;

        // If an idle worker already serves this scanner, it only gets the new profile queued; no
        // timer or new session is created.
        var existing = Volatile.Read(ref s_activeWarmWorker);
        if (existing is { IsConsumedOrDisposed: false } &&
            string.Equals(existing.ScannerKey, targetKey, StringComparison.OrdinalIgnoreCase))
        {
            if (profile is not null) existing.UpdateProfile(profile);
            return;
        }

        // One-slot throttle: cancel pending timer if user picked another scanner within debounce window.
        CancellationTokenSource preWarmCts;
        // Cancelling the previous timer makes its pending Task.Delay throw
        // OperationCanceledException, so only the latest call within the delay window starts a
        // worker. Example: two selections 300 ms apart with the default 800 ms delay start a
        // single worker, for the second scanner.
        lock (s_preWarmLock)
        {
            try { s_preWarmTimerCts?.Cancel(); } catch { }
            try { s_preWarmTimerCts?.Dispose(); } catch { }
            preWarmCts = new CancellationTokenSource();
            s_preWarmTimerCts = preWarmCts;
        }

        // The profile is resolved when the call is made, before the delay starts.
        var effectiveProfile = profile ?? s_lastKnownProfile;

        _ = Task.Run(async () =>
        {
            try
            {
                if (delayMs > 0)
                {
                    await Task.Delay(delayMs, preWarmCts.Token).ConfigureAwait(false);
                }

                // Checked again after the delay, because a scan may have started or the timer been
                // replaced in the meantime. A delay of zero skips Task.Delay entirely.
                if (preWarmCts.Token.IsCancellationRequested || IsScanActive) return;

                var current = Volatile.Read(ref s_activeWarmWorker);
                if (current is { IsConsumedOrDisposed: false } &&
                    string.Equals(current.ScannerKey, targetKey, StringComparison.OrdinalIgnoreCase))
                {
                    if (effectiveProfile is not null) current.UpdateProfile(effectiveProfile);
                    return;
                }

                // The new worker is published before it starts. The previous worker is told to
                // discard, which closes its session and releases the gate on its own thread, so
                // the new worker's gate wait can succeed.
                var worker = new WarmTwainWorker(info, effectiveProfile);
                var previous = Interlocked.Exchange(ref s_activeWarmWorker, worker);
                previous?.RequestDiscard();
                worker.Start();
            }
            catch (OperationCanceledException) { }
            catch (Exception) { /* Pre-warm chỉ là cache-optimization */ }
        });
    }

    /// <summary>
    /// Hủy pre-warm timer đang chờ (gọi khi bắt đầu quét) — tránh pre-warm chen vào phiên quét.
    /// </summary>
    private static void CancelPendingPreWarmTimer()
    {
        // Cancel and dispose happen under the same lock SchedulePreWarm uses to install a new
        // timer, so no timer can be installed between these steps.
        lock (s_preWarmLock)
        {
            try { s_preWarmTimerCts?.Cancel(); } catch { }
            try { s_preWarmTimerCts?.Dispose(); } catch { }
            s_preWarmTimerCts = null;
        }
    }

    /// <summary>
    /// Hủy timer và worker pre-warm đang chạy (nếu có). Không chờ worker hoàn tất.
    /// </summary>
    public static void DiscardWarmSession()
    {
        // The timer is cancelled first, so a pending delay ends instead of starting a worker. The
        // current worker is only asked to discard, so the gate may stay held briefly while it
        // closes its session.
        CancelPendingPreWarmTimer();
        var existing = Interlocked.Exchange(ref s_activeWarmWorker, null);
        existing?.RequestDiscard();
    }

    /// <summary>
    /// Bỏ phiên pre-warm rồi chiếm gate phiên TWAIN dùng chung.
    /// Trả về null nếu không lấy được gate trong <paramref name="timeoutMs"/>;
    /// dispose kết quả để nhả gate.
    /// </summary>
    internal static IDisposable? AcquireSessionGate(int timeoutMs = 4000)
    {
        // Giải phóng pre-warm đang chiếm gate trước
        DiscardWarmSession();

        // Waits up to timeoutMs for a discarded worker to close its session and release the single
        // permit. A null return means the permit is still held elsewhere.
        if (!s_twainSessionGate.Wait(timeoutMs)) return null;
        return new SessionGateReleaser();
    }

    private sealed class SessionGateReleaser : IDisposable
    {
        private int _disposed;
        public void Dispose()
        {
            // Exchange makes a second Dispose a no-op, so the permit is released once per
            // acquisition.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                try { s_twainSessionGate.Release(); } catch { }
            }
        }
    }

    /// <summary>
    /// Lưu profile cho lần quét tới và đẩy nó sang phiên warm của máy quét này (nếu có).
    /// </summary>
    public Task ApplyProfileAsync(ScanProfile profile, CancellationToken ct = default)
    {
        // _currentProfile is read by this device's next scan in Run. s_lastKnownProfile is static,
        // so it also feeds pre-warms scheduled without a profile.
        _currentProfile = profile;
        s_lastKnownProfile = profile; // Persisted profile even if no scan is currently warm
        var warm = Volatile.Read(ref s_activeWarmWorker);
        // Only an idle worker keyed to this scanner receives the profile.
        if (warm is { IsConsumedOrDisposed: false }
            && string.Equals(warm.ScannerKey, GetScannerMatchKey(Info), StringComparison.OrdinalIgnoreCase))
        {
            warm.UpdateProfile(profile);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Resolves a <see cref="DataSource"/> from NTwain's enumerator by id or friendly name,
    /// falling back to a substring match and finally to the only source available.
    /// </summary>
    private static DataSource? ResolveSource(TwainSession session, ScannerInfo info, out List<string> availableNames)
    {
        // If enumeration fails, availableNames stays empty and null is returned, which
        // OpenFreshSession reports as a missing source.
        availableNames = new List<string>();
        List<DataSource> sources;
        try
        {
            sources = session.ToList();
            availableNames = sources
                .Select(s => s.Name)
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Select(n => n!)
                .ToList();
        }
        catch (Exception)
        {
            return null;
        }

        // Matching order: exact id; id ignoring case and whitespace; name ignoring case; substring
        // in either direction against the id; finally the sole source. The name is only used in
        // the exact comparison. Example: id "Scanner 5000 TWAIN" with sources "Scanner 5000" and
        // "Other" fails the three equality steps but matches "Scanner 5000" by substring, because
        // the id contains that name.
        var wantedId = info.Id?.Trim();
        var wantedName = info.Name?.Trim();

        // 1) Exact id equality (case-sensitive).
        var match = sources.FirstOrDefault(s => string.Equals(s.Name, info.Id, StringComparison.Ordinal));

        // 2) Exact ignore-case equality on the id
        if (match is null && !string.IsNullOrWhiteSpace(wantedId))
            match = sources.FirstOrDefault(s =>
                string.Equals(s.Name?.Trim(), wantedId, StringComparison.OrdinalIgnoreCase));

        // 3) Exact ignore-case equality on the name
        if (match is null && !string.IsNullOrWhiteSpace(wantedName))
            match = sources.FirstOrDefault(s =>
                string.Equals(s.Name?.Trim(), wantedName, StringComparison.OrdinalIgnoreCase));

        // 4) Substring bidirectional between id and source name
        if (match is null && !string.IsNullOrWhiteSpace(wantedId))
            match = sources.FirstOrDefault(s =>
                !string.IsNullOrWhiteSpace(s.Name)
                && (s.Name!.Contains(wantedId, StringComparison.OrdinalIgnoreCase)
                    || wantedId.Contains(s.Name.Trim(), StringComparison.OrdinalIgnoreCase)));

        // 5) Single-scanner fallback
        if (match is null && sources.Count == 1)
            match = sources[0];

        // Null when the list is empty, or when several sources exist and none matched.
        return match;
    }

    public async IAsyncEnumerable<ScannedPage> ScanAsync([EnumeratorCancellation] CancellationToken ct = default)
    {
        // Each call gets its own ScanOperation and unbounded channel, so the handlers never block
        // on a slow consumer; pages accumulate in memory until they are read.
        var operation = new ScanOperation(this, Channel.CreateUnbounded<ScannedPage>());
        // The pending pre-warm timer is cancelled, and the active-scan count rises before any
        // session work. A pre-warm that wakes up now therefore sees IsScanActive and stops.
        CancelPendingPreWarmTimer();
        Interlocked.Increment(ref s_activeScanCount);
        operation.activeScanFlagReleased = 0;
        // The previous scan's teardown source is disposed and replaced, and Dispose on the device
        // cancels whichever source is current. The new source is linked to ct, so cancelling the
        // caller's token is what starts OnTeardownRequested.
        _teardownCts?.Dispose();
        operation.teardown = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _teardownCts = operation.teardown;
        operation.staCompletedSignal = new ManualResetEventSlim(false);
        try
        {
            operation.activationPhaseDone = 0;
            operation.usbStop = null;
            operation.usbStopTask = null;
            operation.acquisitionStarted = 0;
            operation.acquisitionFinished = 0;
            // Native cancellation is allowed by default. OnTeardownRequested clears it only while
            // a USB stop attempt is in flight, and sets it again if that attempt fails.
            operation.nativeCancellationReady = 1;
            operation.usbCanceled = 0;
            operation.stopFeederAttempted = 0;
            operation.feederStopped = 0;
            // -1 means no page threshold has been computed yet. The first of OnTeardownRequested
            // or TransferReady to see a cancel fills it in.
            operation.minPagesBeforeNativeCancel = -1;
            operation.consumerDisconnected = 0;
            operation.stopWatchdogStarted = 0;
            operation.staNativeThreadId = 0;
            // Seeded with the current time, so the stop watchdog's idle measurement starts from
            // the scan start rather than from zero.
            operation.lastTransferActivityTicks = Environment.TickCount64;
            operation.lastDataTransferredTicks = 0;

            // Claim the pre-warmed session for this scanner, or drop a warm session for another one.
            WarmTwainWorker? claimedWorker = null;
            var warm = Volatile.Read(ref s_activeWarmWorker);
            if (warm != null && !warm.IsConsumedOrDisposed
                && string.Equals(warm.ScannerKey, GetScannerMatchKey(Info), StringComparison.OrdinalIgnoreCase))
            {
                // The worker is taken out of the static slot with CompareExchange before it is
                // claimed, so later ApplyProfileAsync or SchedulePreWarm calls no longer find it.
                // TryClaimForScan then moves it from Idle to Claimed, which fails if it was
                // discarded in between.
                if (ReferenceEquals(Interlocked.CompareExchange(ref s_activeWarmWorker, null, warm), warm)
                    && warm.TryClaimForScan())
                {
                    claimedWorker = warm;
                }
            }
            else if (warm != null)
            {
                // A worker for a different scanner is discarded, so its session and gate are freed
                // for the fresh thread below.
                DiscardWarmSession();
            }

            var handedToWarmWorker = false;
            if (claimedWorker != null)
            {
                var warmReady = false;
                try
                {
                    // WarmReadyTask completes with false on any failure during warm-up.
                    // RunContinuationsAsynchronously keeps this continuation off the worker
                    // thread.
                    warmReady = await claimedWorker.WarmReadyTask.ConfigureAwait(false);
                }
                catch { }

                if (warmReady)
                {
                    if (!string.IsNullOrWhiteSpace(claimedWorker.ScannerInfo.SerialNumber)
                        && string.IsNullOrWhiteSpace(Info.SerialNumber))
                    {
                        Info = Info with { SerialNumber = claimedWorker.ScannerInfo.SerialNumber };
                    }
                    // TryRunScan queues the operation as the worker's last command. The scan then
                    // runs on the worker's STA thread, using its dispatcher, session, source and
                    // gate. False means the queue was already closed by a discard.
                    handedToWarmWorker = claimedWorker.TryRunScan(operation.RunWithWarmSession);
                }

                if (!handedToWarmWorker)
                {
                    // A claimed worker that cannot take the scan is discarded, so it closes its
                    // session and releases the gate the fresh thread will wait on.
                    claimedWorker.RequestDiscard();
                }
            }

            if (!handedToWarmWorker)
            {
                // Run pumps a WPF dispatcher on the thread that calls it, so the fresh path gets
                // its own STA thread. IsBackground keeps a stuck driver call from holding the
                // process open at exit.
                var scanThread = new Thread(operation.RunWithFreshSession) { IsBackground = true, Name = "TWAIN-ScanThread" };
                scanThread.SetApartmentState(ApartmentState.STA);
                scanThread.Start();
            }

            var activationWatchdog = new CancellationTokenSource();
            try
            {
                // The activation watchdog runs during the whole enumeration and is only cancelled
                // after the finally block below has finished.
                var watchdogTask = Task.Run(() => operation.WatchActivationAsync(activationWatchdog));
                try
                {
                    // ReadAllAsync ends when the writer is completed. If it was completed with an
                    // exception, that exception surfaces here to the caller.
                    await foreach (var page in operation.channel.Reader.ReadAllAsync())
                    {
                        yield return page;
                    }
                }
                finally
                {
                    // Runs when the stream ends, faults, or the consumer stops enumerating early.
                    // Marking the consumer gone stops DataTransferred from writing more pages.
                    // Cancelling teardown starts the staged stop even on a normal finish, where
                    // the finished flags make it return at once.
                    Volatile.Write(ref operation.consumerDisconnected, 1);
                    try { operation.teardown.Cancel(); } catch { }

                    if (operation.usbStopTask != null)
                    {
                        // A USB stop started by the cancel is awaited before the writer is
                        // completed and the STA thread is joined.
                        try { await operation.usbStopTask; } catch { }
                    }

                    operation.channel.Writer.TryComplete();

                    try
                    {
                        // The wait runs on the thread pool so this async finally does not block: 8
                        // s when acquisition has finished, otherwise 500 ms. Run sets the signal
                        // before the driver settle and the source close, so this wait never
                        // includes the settle delay.
                        if (!operation.staCompletedSignal.IsSet)
                        {
                            var joinTimeout = Volatile.Read(ref operation.acquisitionFinished) != 0
                                ? TimeSpan.FromSeconds(STA_THREAD_JOIN_TIMEOUT_SECONDS)
                                : TimeSpan.FromMilliseconds(500);
                            await Task.Run(() => operation.staCompletedSignal.Wait(joinTimeout));
                        }
                    }
                    catch { }
                    finally
                    {
                        // Released here as well as in Run, so an STA thread that is still stuck
                        // does not keep pre-warming blocked. The exchange guard makes the second
                        // release a no-op.
                        operation.ReleaseActiveScanFlag();
                    }

                    // Drop pages nobody will consume; remove any temp files they reference.
                    while (operation.channel.Reader.TryRead(out var leftover))
                    {
                        if (!string.IsNullOrEmpty(leftover.FilePath) && System.IO.File.Exists(leftover.FilePath))
                        {
                            try { System.IO.File.Delete(leftover.FilePath); } catch { }
                        }
                    }
                }

                // The activation watchdog is stopped only after the page stream has been drained
                // and its leftovers removed.
                try { activationWatchdog.Cancel(); } catch { }
                try { await watchdogTask; } catch { }
            }
            finally
            {
                activationWatchdog.Dispose();
            }
        }
        finally
        {
            operation.staCompletedSignal.Dispose();
        }
    }

    public void Dispose()
    {
        // Dispose does not close the session itself. Cancelling the teardown source runs the same
        // staged stop as a caller cancellation.
        IsConnected = false;
        try { _teardownCts?.Cancel(); } catch { }
    }

    /// <summary>
    /// Immutable view of the profile values that drive TWAIN capabilities.
    /// </summary>
    internal readonly record struct ScanProfileSnapshot(
        ScanSource Source,
        bool Duplex,
        int Resolution,
        ColorMode ColorMode,
        PageLimitMode PageLimitMode,
        int MaxPages,
        PaperSize PaperSize,
        int Brightness,
        int Contrast,
        bool AutoDeskew,
        bool AutoRemoveBlankPages)
    {
        /// <summary>
        /// Examples: SinglePage gives 1, and Custom with MaxPages 5 gives 5. Custom with MaxPages
        /// 0, and Unlimited, fall back to 1 for Flatbed and 0 (no limit) for a feeder.
        /// </summary>
        public int EffectiveMaxPages => PageLimitMode switch
        {
            PageLimitMode.SinglePage => 1,
            PageLimitMode.Custom when MaxPages > 0 => MaxPages,
            _ => Source == ScanSource.Flatbed ? 1 : 0
        };

        public static ScanProfileSnapshot From(ScanProfile? profile)
        {
            if (profile is null)
            {
                // With no profile, the defaults are feeder, simplex, 300 dpi, grayscale and no
                // page limit, with both automatic cleanups on.
                return new ScanProfileSnapshot(ScanSource.Adf, false, 300, ColorMode.Grayscale, PageLimitMode.Unlimited, 0, PaperSize.A4, 0, 0, true, true);
            }

            return new ScanProfileSnapshot(
                profile.Source,
                profile.Duplex,
                profile.Resolution > 0 ? profile.Resolution : 300,
                profile.ColorMode,
                profile.PageLimitMode,
                profile.MaxPages,
                profile.PaperSize,
                profile.Brightness,
                profile.Contrast,
                profile.AutoDeskew,
                profile.AutoRemoveBlankPages);
        }
    }

    /// <summary>
    /// Keeps a TWAIN session with the source opened (State 4) on its own STA thread,
    /// so a scan can start without the open cost. The session is handed to the scan
    /// on the same thread through <see cref="TryRunScan"/>.
    /// </summary>
    private sealed class WarmTwainWorker
    {
        /// <summary>
        /// State leaves Idle in one of two ways: a single CompareExchange in TryClaimForScan moves
        /// it to Claimed, or RequestDiscard overwrites it with Discarded, even after a claim.
        /// </summary>
        private const int StateIdle = 0;
        private const int StateClaimedForScan = 1;
        private const int StateDiscarded = 2;

        private readonly ScanProfile? _initialProfile;
        /// <summary>
        /// Not readonly, because the serial read after the source opens is written back into it by
        /// reference.
        /// </summary>
        private ScannerInfo _scannerInfo;
        private int _state;
        /// <summary>
        /// Commands are consumed on the STA thread. RunScan and Discard both complete adding and
        /// both end the loop, so at most one of them is ever acted on.
        /// </summary>
        private readonly System.Collections.Concurrent.BlockingCollection<WorkerCommand> _commands = new();
        /// <summary>
        /// RunContinuationsAsynchronously keeps ScanAsync's continuation off this worker's thread,
        /// which must return to its command loop.
        /// </summary>
        private readonly TaskCompletionSource<bool> _warmReadyTcs = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public string ScannerKey { get; }
        public ScannerInfo ScannerInfo => _scannerInfo;
        public Thread StaThread { get; }
        public Task<bool> WarmReadyTask => _warmReadyTcs.Task;
        public bool IsConsumedOrDisposed => Volatile.Read(ref _state) != StateIdle;

        public WarmTwainWorker(ScannerInfo info, ScanProfile? initialProfile)
        {
            _scannerInfo = info;
            _initialProfile = initialProfile;
            ScannerKey = GetScannerMatchKey(info);
            StaThread = new Thread(ThreadMain) { IsBackground = true, Name = "TWAIN-WarmWorker" };
            StaThread.SetApartmentState(ApartmentState.STA);
        }

        public void Start() => StaThread.Start();

        /// <summary>
        /// Succeeds only from Idle, so at most one scan claims a worker, and never after a discard.
        /// </summary>
        public bool TryClaimForScan()
            => Interlocked.CompareExchange(ref _state, StateClaimedForScan, StateIdle) == StateIdle;

        public void UpdateProfile(ScanProfile profile)
        {
            // Profiles are queued only while the worker is Idle. Once it is claimed, Run reapplies
            // the device's current profile itself.
            if (Volatile.Read(ref _state) != StateIdle) return;
            try
            {
                _commands.TryAdd(new WorkerCommand(CommandKind.UpdateProfile, profile, null));
            }
            catch { }
        }

        public bool TryRunScan(Action<TwainSession, DataSource, ScanProfileSnapshot, Dispatcher> scanRunner)
        {
            try
            {
                // A closed queue means a discard or an earlier scan has already ended this
                // worker's use.
                if (_commands.IsAddingCompleted) return false;
                var added = _commands.TryAdd(new WorkerCommand(CommandKind.RunScan, null, scanRunner));
                // Completing adding right after RunScan lets the consuming loop end after the scan
                // instead of waiting for more commands.
                _commands.CompleteAdding();
                return added;
            }
            catch
            {
                return false;
            }
        }

        public void RequestDiscard()
        {
            // The state is set before the command is queued. The loop therefore also stops on the
            // next command it reads, even when adding was already completed and the Discard
            // command could not be queued.
            Interlocked.Exchange(ref _state, StateDiscarded);
            try
            {
                _commands.TryAdd(new WorkerCommand(CommandKind.Discard, null, null));
                _commands.CompleteAdding();
            }
            catch { }
        }

        private void ThreadMain()
        {
            var gateHeld = false;
            TwainSession? session = null;
            DataSource? source = null;
            var handedOffToScan = false;
            try
            {
                // Checked both before and after the gate wait: a discard, or a scan that starts
                // while this thread waits, makes it give up without opening anything.
                if (Volatile.Read(ref _state) == StateDiscarded || IsScanActive)
                {
                    _warmReadyTcs.TrySetResult(false);
                    return;
                }

                // Waits at most 10 s for the gate. A worker that times out reports not ready, and
                // ScanAsync falls back to a fresh session.
                if (!s_twainSessionGate.Wait(TimeSpan.FromSeconds(10)))
                {
                    _warmReadyTcs.TrySetResult(false);
                    return;
                }
                gateHeld = true;

                if (Volatile.Read(ref _state) == StateDiscarded || IsScanActive)
                {
                    _warmReadyTcs.TrySetResult(false);
                    return;
                }

                var warmWatch = System.Diagnostics.Stopwatch.StartNew();
                // Captures this STA thread's dispatcher and later hands it to the scan runner, so
                // Run's Dispatcher.Run pumps on this same thread.
                var dispatcher = Dispatcher.CurrentDispatcher;
                // The application identity is built from the assembly that contains
                // TwainScannerProvider, the same identity Run builds for fresh sessions.
                session = new TwainSession(TWIdentity.CreateFromAssembly(DataGroups.Image, typeof(TwainScannerProvider).Assembly));
                if (session.Open() != ReturnCode.Success)
                {
                    _warmReadyTcs.TrySetResult(false);
                    return;
                }

                source = ResolveSource(session, _scannerInfo, out _);
                // A discard that arrives while the DSM is opening takes effect before the source
                // is opened.
                if (source == null || Volatile.Read(ref _state) == StateDiscarded)
                {
                    _warmReadyTcs.TrySetResult(false);
                    return;
                }

                if (source.Open() != ReturnCode.Success)
                {
                    _warmReadyTcs.TrySetResult(false);
                    return;
                }

                // Once the source is open, the serial is cached, data-source modules are pinned,
                // and the initial profile is applied with no previous snapshot, so every
                // capability is written once.
                TryReadAndCacheSerialFromOpenSource(source, ref _scannerInfo);
                PinLoadedTwainDataSources();
                var snapshot = ApplyCapabilitiesToSource(source, _scannerInfo, _initialProfile, null);
                warmWatch.Stop();
                LogTwainTelemetry($"[TWAIN-PreWarm] Đã mở sẵn State 4 cho '{_scannerInfo.Name}' (serial={_scannerInfo.SerialNumber}, elapsed={warmWatch.ElapsedMilliseconds}ms).");
                // Ready is signalled only after the source is open and configured, which is the
                // State 4 that Run checks for.
                _warmReadyTcs.TrySetResult(true);

                // GetConsumingEnumerable blocks this thread until a command arrives or adding is
                // completed; the session stays open in between.
                foreach (var command in _commands.GetConsumingEnumerable())
                {
                    if (command.Kind == CommandKind.Discard || Volatile.Read(ref _state) == StateDiscarded)
                    {
                        break;
                    }

                    if (command.Kind == CommandKind.UpdateProfile && command.Profile != null)
                    {
                        if (session.IsDsmOpen && source.IsOpen)
                        {
                            // The previous snapshot is passed back in, so only changed
                            // capabilities are rewritten.
                            snapshot = ApplyCapabilitiesToSource(source, _scannerInfo, command.Profile, snapshot);
                        }
                    }
                    else if (command.Kind == CommandKind.RunScan && command.ScanRunner != null)
                    {
                        // The scan now owns the session, the source and the gate.
                        handedOffToScan = true;
                        // gateHeld is cleared before the runner is called, so this finally block
                        // does not release a gate the scan now owns; Run releases it instead.
                        gateHeld = false;
                        // The runner executes synchronously here, including its Dispatcher.Run
                        // loop, so this thread serves as the scan thread until acquisition ends.
                        command.ScanRunner(session, source, snapshot, dispatcher);
                        break;
                    }
                }
            }
            catch (Exception)
            {
                // Any failure reports not ready. If ready was already set to true, TrySetResult
                // leaves it unchanged.
                _warmReadyTcs.TrySetResult(false);
            }
            finally
            {
                // After a hand-off this cleanup is skipped, because Run closes the source and
                // session itself.
                if (!handedOffToScan)
                {
                    try
                    {
                        if (source != null && source.IsOpen)
                        {
                            source.Close();
                        }
                    }
                    catch { }
                    SafeCloseSession(session);
                }

                // Released here only when no scan took ownership of the gate.
                if (gateHeld)
                {
                    try { s_twainSessionGate.Release(); } catch { }
                }

                // After the queue is disposed, later TryAdd calls from UpdateProfile or
                // RequestDiscard throw, and those callers swallow the exception.
                try { _commands.Dispose(); } catch { }
            }
        }

        private readonly record struct WorkerCommand(
            CommandKind Kind,
            ScanProfile? Profile = null,
            Action<TwainSession, DataSource, ScanProfileSnapshot, Dispatcher>? ScanRunner = null);

        private enum CommandKind
        {
            UpdateProfile = 0,
            RunScan = 1,
            Discard = 2,
        }
    }

    /// <summary>
    /// State of one scan shared between <see cref="ScanAsync"/>, the STA scan thread,
    /// the NTwain event handlers and the cancellation watchdogs.
    /// </summary>
    private sealed class ScanOperation
    {
        public readonly TwainScannerDevice device;
        public readonly Channel<ScannedPage> channel;
        public CancellationTokenSource teardown = null!;
        public ManualResetEventSlim staCompletedSignal = null!;
        /// <summary>
        /// 0 until ReleaseActiveScanFlag decrements the static scan count. Interlocked.Exchange
        /// sets it to 1 so the decrement happens once.
        /// </summary>
        public int activeScanFlagReleased;
        /// <summary>
        /// Native id of the thread running Run, read by the stop watchdog; 0 until Run starts.
        /// </summary>
        public uint staNativeThreadId;
        /// <summary>
        /// Page count at or above which a cancel may end the transfer, rounded up to whole sheets
        /// for duplex; -1 until it is computed.
        /// </summary>
        public int minPagesBeforeNativeCancel;
        /// <summary>
        /// Set just before Enable. While it is set and acquisitionFinished is clear, a cancel gives
        /// the driver a grace period instead of stepping the session down at once.
        /// </summary>
        public int acquisitionStarted;
        /// <summary>
        /// Set by the SourceDisabled, TransferCanceled and TransferError handlers and by Run's
        /// finally. Watchdogs and deferred stops check it and stand down once it is set.
        /// </summary>
        public int acquisitionFinished;
        public HpUsbScanCancellation? usbStop;
        /// <summary>
        /// Cleared while a USB stop attempt is running, so TransferReady and DataTransferred do not
        /// issue their own stop at the same time.
        /// </summary>
        public int nativeCancellationReady;
        public Task? usbStopTask;
        /// <summary>
        /// Set when the USB stop succeeded; the handlers then skip their native feeder stop and
        /// cancel.
        /// </summary>
        public int usbCanceled;
        /// <summary>
        /// Ensures RequestStop starts only one watchdog loop per scan.
        /// </summary>
        public int stopWatchdogStarted;
        /// <summary>
        /// Last time any transfer event fired; the watchdog measures driver silence from it.
        /// </summary>
        public long lastTransferActivityTicks;
        /// <summary>
        /// Time the last page was written to the channel. It stays 0 until the first page, and
        /// TransferReady then skips its delay check.
        /// </summary>
        public long lastDataTransferredTicks;
        public int stopFeederAttempted;
        public int feederStopped;
        /// <summary>
        /// Set by ScanAsync once the consumer stops reading; DataTransferred then drops pages.
        /// </summary>
        public int consumerDisconnected;
        /// <summary>
        /// Set once a session and source are in hand; WatchActivationAsync only acts while it is
        /// still 0.
        /// </summary>
        public int activationPhaseDone;

        private TwainSession? session;
        private DataSource? source;
        /// <summary>
        /// Incremented only on the STA thread in DataTransferred; other threads read it through
        /// Volatile.
        /// </summary>
        private int pageIndex;
        private bool isDuplexScan;
        private bool isFlatbedScan;
        private int maxAllowedPages;
        private TWIdentity? appId;
        private Dispatcher? threadDispatcher;
        private EventHandler<TransferReadyEventArgs>? onTransferReady;
        private EventHandler<DataTransferredEventArgs>? onDataTransferred;
        private EventHandler? onSourceDisabled;
        private EventHandler<TransferCanceledEventArgs>? onTransferCanceled;
        private EventHandler<TransferErrorEventArgs>? onTransferError;

        public ScanOperation(TwainScannerDevice device, Channel<ScannedPage> channel)
        {
            this.device = device;
            this.channel = channel;
        }

        internal void ReleaseActiveScanFlag()
        {
            if (Interlocked.Exchange(ref activeScanFlagReleased, 1) == 0)
            {
                Interlocked.Decrement(ref s_activeScanCount);
            }
        }

        /// <summary>
        /// Called on the warm worker's thread, which already holds the gate.
        /// </summary>
        internal void RunWithWarmSession(TwainSession warmSession, DataSource warmSource, ScanProfileSnapshot snapshot, Dispatcher dispatcher)
            => Run(warmSession, warmSource, snapshot, dispatcher, true);

        /// <summary>
        /// Runs on the newly created STA thread, where CurrentDispatcher creates that thread's
        /// dispatcher.
        /// </summary>
        internal void RunWithFreshSession()
            => Run(null, null, null, Dispatcher.CurrentDispatcher, false);

        /// <summary>
        /// Cancels the scan when the source could not be opened within <see cref="ACTIVATION_TIMEOUT"/>.
        /// </summary>
        internal async Task WatchActivationAsync(CancellationTokenSource activationWatchdog)
        {
            try
            {
                // ScanAsync cancels this delay after the stream ends, which ends the watchdog
                // without acting.
                await Task.Delay(ACTIVATION_TIMEOUT, activationWatchdog.Token);
                if (Volatile.Read(ref activationPhaseDone) == 0 && !teardown.IsCancellationRequested)
                {
                    try { teardown.Cancel(); } catch { }
                    // TryComplete with an exception only takes effect if nothing has completed the
                    // channel first. When it does take effect, the reader in ScanAsync throws this
                    // TimeoutException.
                    channel.Writer.TryComplete(new TimeoutException(
                        $"Máy quét '{device.Info.Name}' không phản hồi sau {ACTIVATION_TIMEOUT.TotalSeconds:F0} giây "
                        + "khi mở nguồn quét. Phiên quét đã được đóng để tránh treo ứng dụng. Vui lòng kiểm tra driver/kết nối máy quét rồi thử lại."));
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception) { }
        }

        private void Run(
            TwainSession? warmSession,
            DataSource? warmSource,
            ScanProfileSnapshot? warmSnapshot,
            Dispatcher dispatcher,
            bool gateAlreadyHeld)
        {
            threadDispatcher = dispatcher;
            var gateHeld = gateAlreadyHeld;
            // Recorded at thread start so TryDismissDriverModalDialogs can target this thread's
            // windows.
            Volatile.Write(ref staNativeThreadId, GetCurrentThreadId());
            session = null;
            source = null;
            pageIndex = 0;
            isDuplexScan = device._currentProfile?.Duplex ?? false;
            onTransferReady = null;
            onDataTransferred = null;
            onSourceDisabled = null;
            onTransferCanceled = null;
            onTransferError = null;

            // The registration is removed when this using block ends, so a cancel arriving after
            // Run has finished no longer reaches this operation. If teardown is already cancelled,
            // Register runs OnTeardownRequested immediately on this thread.
            using (teardown.Token.Register(OnTeardownRequested))
            {
                try
                {
                    if (!gateHeld)
                    {
                        // The fresh path waits for the gate without a timeout. While it waits,
                        // activationPhaseDone stays 0, so after 60 s the activation watchdog
                        // completes the channel and the caller is released.
                        s_twainSessionGate.Wait();
                        gateHeld = true;
                    }

                    appId = TWIdentity.CreateFromAssembly(DataGroups.Image, typeof(TwainScannerProvider).Assembly);
                    isFlatbedScan = device._currentProfile?.Source == ScanSource.Flatbed;
                    var profile = device._currentProfile;
                    // Same rule as ScanProfileSnapshot.EffectiveMaxPages. With no profile the
                    // default arm applies and isFlatbedScan is false, so the result is 0, meaning
                    // no limit.
                    maxAllowedPages = profile?.PageLimitMode switch
                    {
                        PageLimitMode.SinglePage => 1,
                        PageLimitMode.Custom when profile!.MaxPages > 0 => profile.MaxPages,
                        _ => isFlatbedScan ? 1 : 0
                    };

                    var activationWatch = System.Diagnostics.Stopwatch.StartNew();
                    var usedWarmSession = false;
                    // The warm pair is used only if both handles are still open and the session
                    // reports State 4.
                    if (warmSession != null && warmSource != null
                        && warmSession.IsDsmOpen && warmSource.IsOpen && warmSession.State == 4)
                    {
                        usedWarmSession = true;
                        session = warmSession;
                        source = warmSource;
                        AttachHandlers(session);
                        Interlocked.Exchange(ref activationPhaseDone, 1);
                        var info = device.Info;
                        TryReadAndCacheSerialFromOpenSource(source, ref info);
                        device.Info = info;
                        // Passing the warm snapshot means only capabilities that differ from what
                        // the worker applied are rewritten. The returned snapshot is not kept.
                        ApplyCapabilitiesToSource(source, device.Info, device._currentProfile, warmSnapshot);
                    }
                    else
                    {
                        // A warm pair that fails the check is closed before a fresh session is
                        // opened, while this thread still holds the gate.
                        if (warmSource != null || warmSession != null)
                        {
                            try
                            {
                                if (warmSource != null && warmSource.IsOpen)
                                {
                                    warmSource.Close();
                                }
                            }
                            catch { }
                            SafeCloseSession(warmSession);
                        }

                        OpenFreshSession();
                        Interlocked.Exchange(ref activationPhaseDone, 1);
                    }

                    var state4Ms = activationWatch.ElapsedMilliseconds;
                    if (source == null)
                    {
                        throw new InvalidOperationException($"Không tìm thấy nguồn quét TWAIN '{device.Info.Name}'.");
                    }

                    device.Progress?.Invoke(device, new ScanProgressEventArgs { CurrentPage = 0, Message = "Đang kích hoạt máy quét..." });

                    var currentProfile = device._currentProfile;
                    // For feeder profiles, an empty tray ends the scan before Enable, with zero
                    // pages and no error. If the driver cannot report CAP_FEEDERLOADED or throws,
                    // feederLoaded stays null and the scan proceeds.
                    if (currentProfile != null && currentProfile.Source != ScanSource.Flatbed)
                    {
                        bool? feederLoaded = null;
                        try
                        {
                            if (source.Capabilities.CapFeederLoaded.IsSupported)
                            {
                                feederLoaded = source.Capabilities.CapFeederLoaded.GetCurrent() == BoolType.True;
                            }
                        }
                        catch (Exception) { }

                        if (feederLoaded == false)
                        {
                            device.Progress?.Invoke(device, new ScanProgressEventArgs { CurrentPage = 0, Message = "Không có giấy trong khay nạp (ADF)." });
                            channel.Writer.TryComplete();
                            // The dispatcher is not running yet, so the shutdown is only queued;
                            // the return goes straight to the cleanup in finally.
                            ShutdownDispatcher(threadDispatcher);
                            return;
                        }
                    }

                    var prepareWatch = System.Diagnostics.Stopwatch.StartNew();
                    if (!isFlatbedScan)
                    {
                        // The USB stop helper is prepared only for feeder scans. A null result
                        // leaves cancellation to the TWAIN-side stops.
                        usbStop = HpUsbScanCancellation.TryPrepare(device.Info);
                    }
                    prepareWatch.Stop();

                    // A cancel that arrived during activation stops the scan here, before Enable.
                    // The catch below then completes the channel without an error.
                    teardown.Token.ThrowIfCancellationRequested();
                    Volatile.Write(ref lastTransferActivityTicks, Environment.TickCount64);
                    // Set just before Enable, so any cancel from this point takes the grace-period
                    // path in RequestStop.
                    Volatile.Write(ref acquisitionStarted, 1);

                    var enableWatch = System.Diagnostics.Stopwatch.StartNew();
                    var enableResult = source.Enable(SourceEnableMode.NoUI, false, IntPtr.Zero);
                    enableWatch.Stop();
                    LogTwainTelemetry($"[TWAIN] Kết quả kích hoạt máy quét (NoUI, warm={usedWarmSession}, state4Ms={state4Ms}ms, tryPrepareMs={prepareWatch.ElapsedMilliseconds}ms, enableMs={enableWatch.ElapsedMilliseconds}ms, totalToEnableMs={activationWatch.ElapsedMilliseconds}ms): {enableResult}");

                    // A stale warm session failed to enable: reopen from scratch once.
                    if (usedWarmSession
                        && enableResult != ReturnCode.Success
                        && enableResult != ReturnCode.CheckStatus
                        && Volatile.Read(ref pageIndex) == 0
                        && !teardown.IsCancellationRequested)
                    {
                        // A warm session that fails to enable gets one retry with a fresh session.
                        // Handlers are removed from the old session first, so closing it cannot
                        // fire this scan's handlers.
                        DetachHandlers(session);
                        try
                        {
                            if (source.IsOpen)
                            {
                                source.Close();
                            }
                        }
                        catch { }
                        SafeCloseSession(session);
                        session = null;
                        source = null;
                        // Short pause between closing the stale session and opening its
                        // replacement.
                        Thread.Sleep(150);
                        OpenFreshSession();
                        if (!isFlatbedScan)
                        {
                            usbStop = HpUsbScanCancellation.TryPrepare(device.Info);
                        }
                        enableResult = source!.Enable(SourceEnableMode.NoUI, false, IntPtr.Zero);
                    }

                    // If the NoUI attempts fail, the driver's own UI is tried. CheckStatus counts
                    // as success because it means the source accepted the request with
                    // adjustments.
                    if (enableResult != ReturnCode.Success && enableResult != ReturnCode.CheckStatus)
                    {
                        enableResult = source!.Enable(SourceEnableMode.ShowUI, false, IntPtr.Zero);
                    }

                    if (enableResult == ReturnCode.Success || enableResult == ReturnCode.CheckStatus)
                    {
                        // Dispatcher.Run blocks this thread and pumps until ShutdownDispatcher is
                        // called from a completion handler, the stop watchdog or
                        // ForceStopAcquisition.
                        Dispatcher.Run();
                        return;
                    }

                    throw new InvalidOperationException(
                        $"Không thể bắt đầu quét (Lý do: {enableResult}). "
                        + "Hãy kiểm tra máy quét đã bật, đã kết nối (USB/Wi‑Fi), driver đã cài và không có phần mềm quét khác đang dùng máy quét.");
                }
                catch (Exception ex)
                {
                    // Errors after a cancel are treated as part of the stop: the channel completes
                    // without an exception and no Error event is raised.
                    if (!teardown.IsCancellationRequested)
                    {
                        device.Error?.Invoke(device, new ScanErrorEventArgs
                        {
                            ErrorMessage = "Lỗi quét TWAIN: " + ex.Message,
                            Exception = ex,
                            IsFatal = true
                        });
                        channel.Writer.TryComplete(ex);
                    }
                    else
                    {
                        channel.Writer.TryComplete();
                    }
                }
                finally
                {
                    // acquisitionFinished is set first so watchdogs and deferred stops stand down.
                    // Handlers are then detached, the channel is completed and ScanAsync is
                    // released, all before the possibly long driver settle below.
                    Volatile.Write(ref acquisitionFinished, 1);
                    DetachHandlers(session);
                    channel.Writer.TryComplete();
                    staCompletedSignal.Set();

                    // Gives an in-flight USB stop up to 3 s before the session is stepped down.
                    try { usbStopTask?.Wait(3000); } catch { }

                    try
                    {
                        if (session != null)
                        {
                            // A cancelled scan that has a source steps down to State 4, waits for
                            // the driver to settle, then closes the source; otherwise the session
                            // drops straight to State 3. Example: a cancel during transfer at
                            // State 6 leads to ForceStepDown(4), the settle, then closing the
                            // source. sourceAlreadyDisabled is read before the step-down, so it
                            // tells whether the driver had already left the enabled states on its
                            // own.
                            var canceledWithSource = teardown.IsCancellationRequested && source != null;
                            var sourceAlreadyDisabled = session.State <= 4;
                            var isHpDriver = device.Info.Name.Contains("HP", StringComparison.OrdinalIgnoreCase);
                            var targetState = canceledWithSource ? 4 : 3;
                            if (session.State > targetState)
                            {
                                session.ForceStepDown(targetState);
                            }
                            if (canceledWithSource && source != null && source.IsOpen)
                            {
                                WaitForDriverSettle(usbStop, sourceAlreadyDisabled, isHpDriver);
                            }
                            if (source != null && source.IsOpen)
                            {
                                source.Close();
                            }
                        }
                    }
                    catch (Exception) { }

                    // The DSM is closed after the source, and the gate is released only
                    // afterwards, so the next session cannot open before this one is fully down.
                    SafeCloseSession(session);
                    if (gateHeld)
                    {
                        try { s_twainSessionGate.Release(); } catch { }
                    }

                    // The scan flag is dropped before scheduling; otherwise SchedulePreWarm would
                    // see IsScanActive and do nothing. The 350 ms delay then reopens a warm
                    // session for this scanner.
                    ReleaseActiveScanFlag();
                    SchedulePreWarm(device.Info, device._currentProfile, 350);
                }
            }
        }

        /// <summary>
        /// With no pages yet, at least one more page (two for duplex) must arrive. With pages
        /// already in, duplex rounds an odd count up to the end of the sheet. Examples: 0 simplex
        /// gives 1, 0 duplex gives 2, 3 duplex gives 4, 3 simplex gives 3, 4 duplex gives 4.
        /// </summary>
        private static int ComputeMinPagesBeforeCancel(int pages, bool duplex)
            => pages == 0
                ? (duplex ? 2 : 1)
                : (duplex && pages % 2 == 1 ? pages + 1 : pages);

        private void TryStopFeederOnce()
        {
            // Flatbed scans are skipped. The CompareExchange limits the stop request to one
            // attempt per scan, and feederStopped records whether the driver accepted it.
            if (!isFlatbedScan
                && Interlocked.CompareExchange(ref stopFeederAttempted, 1, 0) == 0
                && TryStopFeeder(source))
            {
                Volatile.Write(ref feederStopped, 1);
            }
        }

        private void OnTeardownRequested()
        {
            // The threshold is set with CompareExchange, so only the first computation sticks;
            // TransferReady may still raise it later.
            var pages = Volatile.Read(ref pageIndex);
            Interlocked.CompareExchange(ref minPagesBeforeNativeCancel, ComputeMinPagesBeforeCancel(pages, isDuplexScan), -1);

            // During acquisition with a USB helper, the USB stop runs on the thread pool and
            // native cancellation is paused until it finishes; RequestStop follows either way.
            // Outside acquisition, or without a helper, RequestStop runs directly on the
            // cancelling thread.
            if (Volatile.Read(ref acquisitionStarted) != 0 && Volatile.Read(ref acquisitionFinished) == 0)
            {
                var stop = usbStop;
                if (stop != null)
                {
                    Volatile.Write(ref nativeCancellationReady, 0);
                    usbStopTask = Task.Run(() =>
                    {
                        if (stop.TryCancel())
                        {
                            Volatile.Write(ref usbCanceled, 1);
                        }
                        else
                        {
                            Volatile.Write(ref nativeCancellationReady, 1);
                        }
                        RequestStop();
                    });
                    return;
                }
            }

            RequestStop();
        }

        private void RequestStop()
        {
            // One watchdog per scan polls every 250 ms until acquisitionFinished is set. From 1 s
            // after the cancel it tries to dismiss driver dialogs on each poll. It ends the scan
            // once 3.5 s have passed and the driver has either been silent for 2.5 s or 5.5 s have
            // passed in total. Example: cancel at 0, last page at 3.0 s. At 3.5 s the driver has
            // been silent only 0.5 s, so it waits; at 5.5 s both limits are met and the channel is
            // completed.
            if (Interlocked.CompareExchange(ref stopWatchdogStarted, 1, 0) == 0)
            {
                _ = Task.Run(async () =>
                {
                    var cancelStartTicks = Environment.TickCount64;
                    while (Volatile.Read(ref acquisitionFinished) == 0)
                    {
                        await Task.Delay(250).ConfigureAwait(false);
                        if (Volatile.Read(ref acquisitionFinished) != 0) return;

                        var now = Environment.TickCount64;
                        var sinceCancel = now - cancelStartTicks;
                        var sinceActivity = now - Volatile.Read(ref lastTransferActivityTicks);
                        if (sinceCancel >= 1000)
                        {
                            TryDismissDriverModalDialogs(Volatile.Read(ref staNativeThreadId));
                        }
                        if (sinceCancel >= CANCEL_GRACE_MS && (sinceActivity >= 2500 || sinceCancel >= 5500))
                        {
                            TryDismissDriverModalDialogs(Volatile.Read(ref staNativeThreadId));
                            channel.Writer.TryComplete();
                            ShutdownDispatcher(threadDispatcher);
                            return;
                        }
                    }
                });
            }

            try
            {
                // The decision runs on the scan thread's dispatcher. If acquisition is under way,
                // a one-shot timer gives the driver CANCEL_GRACE_MS to finish the current sheet;
                // otherwise the stop happens at once. Errors from a dispatcher that is already
                // gone are swallowed.
                threadDispatcher!.BeginInvoke(new Action(() =>
                {
                    if (Volatile.Read(ref acquisitionFinished) != 0) return;

                    if (Volatile.Read(ref acquisitionStarted) != 0 && Volatile.Read(ref acquisitionFinished) == 0)
                    {
                        // Give the driver a grace period to finish the current sheet.
                        new DispatcherTimer(TimeSpan.FromMilliseconds(CANCEL_GRACE_MS), DispatcherPriority.Normal, OnCancelGraceElapsed, threadDispatcher).Start();
                        return;
                    }

                    ForceStopAcquisition();
                }));
            }
            catch { }
        }

        private void ForceStopAcquisition()
        {
            // Steps an enabled session (State 5 or higher) back to State 4, which ends the
            // transfer without closing the source, then completes the channel and stops the
            // dispatcher loop.
            if (Volatile.Read(ref acquisitionFinished) != 0) return;
            try
            {
                if (session != null && session.State > 4)
                {
                    session.ForceStepDown(4);
                }
            }
            catch { }
            channel.Writer.TryComplete();
            ShutdownDispatcher(threadDispatcher);
        }

        private void OnCancelGraceElapsed(object? sender, EventArgs e)
        {
            (sender as DispatcherTimer)?.Stop();
            ForceStopAcquisition();
        }

        private void DetachHandlers(TwainSession? target)
        {
            if (target == null) return;
            try
            {
                if (onTransferReady != null) target.TransferReady -= onTransferReady;
                if (onDataTransferred != null) target.DataTransferred -= onDataTransferred;
                if (onSourceDisabled != null) target.SourceDisabled -= onSourceDisabled;
                if (onTransferCanceled != null) target.TransferCanceled -= onTransferCanceled;
                if (onTransferError != null) target.TransferError -= onTransferError;
            }
            catch { }
        }

        private void AttachHandlers(TwainSession target)
        {
            // Detaching first ensures a session never carries two copies of these handlers.
            DetachHandlers(target);

            onTransferReady = (s, e) =>
            {
                var now = Environment.TickCount64;
                var lastData = Volatile.Read(ref lastDataTransferredTicks);
                var sinceLastData = lastData > 0 ? now - lastData : 0;
                Volatile.Write(ref lastTransferActivityTicks, now);

                // For flatbed scans, once the page cap is reached the next transfer is refused and
                // all pending ones are cancelled. Example: a single-page flatbed scan with one
                // page received cancels the second.
                if (isFlatbedScan && maxAllowedPages > 0 && pageIndex >= maxAllowedPages)
                {
                    e.CancelAll = true;
                    channel.Writer.TryComplete();
                    return;
                }

                // The native cancel logic applies only after teardown, and only when no USB stop
                // is in flight and none has succeeded.
                if (teardown.IsCancellationRequested
                    && Volatile.Read(ref nativeCancellationReady) != 0
                    && Volatile.Read(ref usbCanceled) == 0)
                {
                    var pages = Volatile.Read(ref pageIndex);
                    var minPages = Volatile.Read(ref minPagesBeforeNativeCancel);
                    if (minPages < 0)
                    {
                        minPages = ComputeMinPagesBeforeCancel(pages, isDuplexScan);
                        Volatile.Write(ref minPagesBeforeNativeCancel, minPages);
                    }

                    // If the driver has paused 350 ms or more since the last page and the
                    // threshold is already met, the threshold moves one sheet further. At 4 duplex
                    // pages it becomes 6, and at 3 simplex pages it becomes 4; an odd duplex value
                    // is bumped to the next even number.
                    if (lastData > 0 && sinceLastData >= 350 && pages >= minPages)
                    {
                        var nextMin = pages + (isDuplexScan ? 2 : 1);
                        if (isDuplexScan && nextMin % 2 == 1)
                        {
                            nextMin++;
                        }
                        Volatile.Write(ref minPagesBeforeNativeCancel, nextMin);
                        minPages = nextMin;
                    }

                    // At a sheet boundary (always for simplex, at even counts for duplex), meeting
                    // the threshold stops the feeder and cancels all pending transfers. Mid-sheet,
                    // only the feeder is stopped, so the back side can still arrive. Example: a
                    // duplex cancel after 3 pages sets the threshold to 4; at 3 the feeder is
                    // stopped, and at 4 the rest is cancelled.
                    var atSheetBoundary = !isDuplexScan || pages % 2 == 0;
                    if (pages >= minPages && atSheetBoundary)
                    {
                        TryStopFeederOnce();
                        e.CancelAll = true;
                        return;
                    }

                    if (!atSheetBoundary)
                    {
                        TryStopFeederOnce();
                    }
                }
            };

            onDataTransferred = (s, e) =>
            {
                try
                {
                    Volatile.Write(ref lastTransferActivityTicks, Environment.TickCount64);
                    // Pages that arrive after the consumer has gone are neither counted nor
                    // written.
                    if (Volatile.Read(ref consumerDisconnected) != 0) return;

                    pageIndex++;
                    // pageIndex still counts pages past the limit, and those pages are dropped.
                    // This is how feeder scans honour a page limit, since CAP_XFERCOUNT stays
                    // infinite for them. Example: a Custom limit of 3 on the feeder keeps pages 1
                    // to 3 and drops the fourth.
                    if (maxAllowedPages > 0 && pageIndex > maxAllowedPages) return;

                    device.Progress?.Invoke(device, new ScanProgressEventArgs
                    {
                        CurrentPage = pageIndex,
                        Message = $"Đang nhận trang {pageIndex} từ TWAIN..."
                    });

                    // No native handle means there is nothing to read; the page has still been
                    // counted.
                    if (e.NativeData == IntPtr.Zero) return;

                    using var imageStream = e.GetNativeImageStream();
                    if (imageStream == null) return;

                    byte[] imageBytes;
                    if (imageStream is System.IO.MemoryStream memoryStream)
                    {
                        imageBytes = memoryStream.ToArray();
                    }
                    else
                    {
                        // A seekable stream sizes the buffer exactly; otherwise the buffer starts
                        // at 16 MiB and grows as needed. The bytes are copied out, so the stream
                        // can be disposed at the end of this handler.
                        using var buffer = new System.IO.MemoryStream(imageStream.CanSeek ? (int)imageStream.Length : 16 * 1024 * 1024);
                        imageStream.CopyTo(buffer);
                        imageBytes = buffer.ToArray();
                    }

                    var side = "Front";
                    if (device._currentProfile?.Duplex ?? false)
                    {
                        // Duplex order is front then back for each sheet: pageIndex 1 is Front, 2
                        // is Back, 3 is Front.
                        side = pageIndex % 2 == 0 ? "Back" : "Front";
                    }

                    var width = 0;
                    var height = 0;
                    var dpi = device._currentProfile?.Resolution ?? 300;
                    // 26 bytes covers the 4-byte height read at offset 22. The height is taken as
                    // an absolute value because BMP stores top-down images with a negative height.
                    // Dpi comes from the profile, not from the image.
                    if (imageBytes.Length >= 26)
                    {
                        // BMP header: width at offset 18, height at offset 22.
                        width = BitConverter.ToInt32(imageBytes, 18);
                        height = Math.Abs(BitConverter.ToInt32(imageBytes, 22));
                    }

                    var page = new ScannedPage
                    {
                        ImageData = imageBytes,
                        FilePath = string.Empty,
                        Width = width,
                        Height = height,
                        Dpi = dpi,
                        PageIndex = pageIndex - 1,
                        Side = side
                    };

                    // TryWrite on an unbounded channel fails only once the writer is completed; in
                    // that case the page is neither reported nor logged.
                    if (Volatile.Read(ref consumerDisconnected) != 0 || !channel.Writer.TryWrite(page)) return;

                    device.Progress?.Invoke(device, new ScanProgressEventArgs
                    {
                        CurrentPage = pageIndex,
                        Message = $"Đã quét xong trang {pageIndex} ({width}x{height} @ {dpi} DPI, {side})"
                    });
                    LogTwainTelemetry($"[TWAIN] Đã quét xong trang {pageIndex} ({width}x{height} @ {dpi} DPI, {side}, bytes={imageBytes.Length})");

                    var now = Environment.TickCount64;
                    Volatile.Write(ref lastTransferActivityTicks, now);
                    Volatile.Write(ref lastDataTransferredTicks, now);

                    if (!teardown.IsCancellationRequested)
                    {
                        // A 15 ms pause between pages during normal acquisition, skipped once a
                        // stop has been requested.
                        Thread.Sleep(15);
                    }

                    if (teardown.IsCancellationRequested
                        && usbStop == null
                        && Volatile.Read(ref nativeCancellationReady) != 0
                        && Volatile.Read(ref usbCanceled) == 0)
                    {
                        // Without a USB helper, a cancel seen after a page at a sheet boundary
                        // stops the feeder and asks the session to stop on the next transfer
                        // error.
                        if (!isDuplexScan || pageIndex % 2 == 0)
                        {
                            TryStopFeederOnce();
                            target.StopOnTransferError = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (!teardown.IsCancellationRequested)
                    {
                        device.Error?.Invoke(device, new ScanErrorEventArgs
                        {
                            ErrorMessage = $"Lỗi xử lý trang {pageIndex}: {ex.Message}",
                            Exception = ex,
                            IsFatal = false
                        });
                    }
                    // After a cancel, a page failure ends the stream without an error; otherwise
                    // the caller receives the exception from its enumeration.
                    channel.Writer.TryComplete(teardown.IsCancellationRequested ? null : ex);
                }
            };

            onSourceDisabled = (s, e) =>
            {
                // SourceDisabled is the normal end: the page count is reported as the total and
                // the dispatcher loop is released.
                Volatile.Write(ref acquisitionFinished, 1);
                device.Progress?.Invoke(device, new ScanProgressEventArgs
                {
                    CurrentPage = pageIndex,
                    TotalPages = pageIndex,
                    Message = $"Quét TWAIN hoàn thành — {pageIndex} trang."
                });
                channel.Writer.TryComplete();
                ShutdownDispatcher(threadDispatcher);
            };

            onTransferCanceled = (s, e) =>
            {
                Volatile.Write(ref acquisitionFinished, 1);
                channel.Writer.TryComplete();
                ShutdownDispatcher(threadDispatcher);
            };

            onTransferError = (s, e) =>
            {
                // A transfer error carrying an exception faults the stream, unless a cancel is
                // under way. Without an exception, or during a cancel, the stream simply ends, and
                // zero pages are reported as an empty or unreadable feeder.
                target.StopOnTransferError = true;
                Volatile.Write(ref acquisitionFinished, 1);
                if (!teardown.IsCancellationRequested && e.Exception != null)
                {
                    device.Error?.Invoke(device, new ScanErrorEventArgs
                    {
                        ErrorMessage = "Lỗi truyền dữ liệu từ máy quét: " + e.Exception.Message,
                        Exception = e.Exception,
                        IsFatal = true
                    });
                    channel.Writer.TryComplete(e.Exception);
                }
                else
                {
                    if (pageIndex == 0 && !teardown.IsCancellationRequested)
                    {
                        device.Progress?.Invoke(device, new ScanProgressEventArgs
                        {
                            CurrentPage = 0,
                            Message = "Không có giấy trong khay nạp (ADF) hoặc không đọc được trang giấy."
                        });
                    }
                    channel.Writer.TryComplete();
                }
                ShutdownDispatcher(threadDispatcher);
            };

            // All five handlers share this operation's state and capture target, so they act on
            // the session they were attached to.
            target.TransferReady += onTransferReady;
            target.DataTransferred += onDataTransferred;
            target.SourceDisabled += onSourceDisabled;
            target.TransferCanceled += onTransferCanceled;
            target.TransferError += onTransferError;
        }

        private void OpenFreshSession()
        {
            // Handlers are attached before Open, so the session carries them from its first state
            // change.
            session = new TwainSession(appId);
            AttachHandlers(session);

            List<string>? availableNames = null;
            var openResult = ReturnCode.Failure;
            // Up to two attempts. The second closes the first session, waits DSM_RESET_DELAY_MS
            // and builds a new one with handlers attached. A source found on the first attempt
            // ends the loop.
            for (var attempt = 1; attempt <= 2 && source == null; attempt++)
            {
                if (attempt > 1)
                {
                    DetachHandlers(session);
                    SafeCloseSession(session);
                    Thread.Sleep(DSM_RESET_DELAY_MS);
                    session = new TwainSession(appId);
                    AttachHandlers(session);
                }

                openResult = session.Open();
                if (openResult == ReturnCode.Success)
                {
                    source = ResolveSource(session, device.Info, out availableNames);
                    if (source != null)
                    {
                        break;
                    }
                }
            }

            if (source == null)
            {
                // There are two failure reports: the DSM never opened, or it opened but no source
                // matched, in which case the names the DSM listed are included.
                if (openResult != ReturnCode.Success)
                {
                    throw new InvalidOperationException(
                        $"Không thể mở TwainSession (Lý do: {openResult}). "
                        + "Vui lòng đóng các ứng dụng quét khác (HP Scan, PaperPort...) rồi thử lại. Nếu vẫn lỗi, hãy kiểm tra máy quét đã cài driver của hãng.");
                }

                var names = availableNames != null && availableNames.Count > 0
                    ? string.Join(", ", availableNames)
                    : "(DSM không trả về nguồn TWAIN nào)";
                throw new InvalidOperationException(
                    $"Không tìm thấy nguồn quét TWAIN '{device.Info.Name}'. Nguồn TWAIN hiện có: {names}. "
                    + "Vui lòng bấm nút 'Làm mới thiết bị quét' ở thanh trên rồi chọn lại máy quét. Nếu vẫn không thấy máy quét, hãy kiểm tra máy đã cài driver của hãng chưa.");
            }

            // Opening the source takes the session to State 4; a failure here is not retried.
            var sourceOpenResult = source.Open();
            if (sourceOpenResult != ReturnCode.Success)
            {
                throw new InvalidOperationException(
                    $"Không kết nối được máy quét '{device.Info.Name}' (Lý do: {sourceOpenResult}). "
                    + "Vui lòng kiểm tra: (1) máy quét đã BẬT và kết nối đúng cổng USB / mạng Wi‑Fi; (2) đã cài driver máy quét của hãng; (3) đóng các phần mềm quét khác đang chiếm máy quét. Sau đó bấm 'Làm mới thiết bị quét' và thử lại.");
            }

            var info = device.Info;
            TryReadAndCacheSerialFromOpenSource(source, ref info);
            device.Info = info;
            PinLoadedTwainDataSources();
            // A freshly opened source gets every capability written, because no previous snapshot
            // is passed.
            ApplyCapabilitiesToSource(source, device.Info, device._currentProfile, null);
        }
    }
}
