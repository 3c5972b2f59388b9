using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using Tesseract;
using RenreLin.Imaging;

namespace RenreLin.Ocr.Tesseract
{
    /// <summary>
    /// IPageGeometryOracle dùng engine Tesseract OCR; chỉ hoạt động khi đã cấu hình tessdata.
    /// Nếu đã biết trục thì chỉ đo cặp góc của trục đó; nếu chưa, đo 0°/180° trước và
    /// CHỈ đo thêm 90°/270° khi kết quả còn mơ hồ. Mỗi trang có ngân sách 30 s.
    /// TesseractEngine KHÔNG thread-safe; mỗi lượt phân tích thuê một engine riêng từ pool.
    /// Kích thước pool mặc định = clamp(CPU - 1, 1, 4).
    /// </summary>
    public class TesseractGeometryOracle : IPageGeometryOracle, IDisposable
    {
        private readonly object _gate = new();
        private string _dataPath = string.Empty;
        private string _languages = "vie+eng";

        // Pool of reusable Tesseract engines. Each engine holds its own language data;
        // concurrent Process() calls on different engine instances do not conflict.
        private readonly ConcurrentBag<TesseractEngine> _enginePool = new();
        private int _poolSize = DefaultPoolSize;
        private SemaphoreSlim? _poolGate; // null until first use with a valid data path

        private bool _fastMode;         // changing these invalidates caches + engine pool
        private const int HintCacheCapacity = 512;

        public static int DefaultPoolSize =>
            Math.Clamp(Environment.ProcessorCount - 1, 1, 4);

        // Cache for geometry hints.
        // Key = first 16 bytes of SHA256(page PNG) + axis flag + current config (languages, fastMode).
        // Bounded queue eviction.
        private readonly ConcurrentDictionary<string, PageGeometryHint> _hintCache = new();
        private readonly ConcurrentQueue<string> _hintCacheOrder = new();

        /// <summary>Turns the oracle on or off.</summary>
        public bool Enabled { get; set; } = true;

        /// <summary>Trades accuracy for speed: single-block segmentation and lighter
        /// engine settings. Changing it invalidates the engine pool and the hint cache.</summary>
        public bool FastMode
        {
            get => _fastMode;
            set
            {
                if (_fastMode == value)
                    return;

                lock (_gate)
                {
                    _fastMode = value;
                    DisposePool();   // new mode = new engine variables
                    _hintCache.Clear(); // geometry hint cache is effectively stale across pipeline modes
                }
            }
        }
        /// <summary>Page segmentation mode for geometry OCR. FastMode uses SingleBlock
        /// (PSM 6); full mode keeps automatic segmentation (PSM 3).</summary>
        private PageSegMode EffectivePageSegMode =>
            _fastMode ? PageSegMode.SingleBlock : PageSegMode.Auto;

        /// <summary>Checks whether OCR is reachable without throwing.</summary>
        public bool IsAvailable =>
            Enabled && !string.IsNullOrWhiteSpace(_dataPath) && Directory.Exists(_dataPath);

        /// <summary>Pool size (number of parallel engines). Clamped to [1, 8]. Changing invalidates pool.</summary>
        public int PoolSize
        {
            get => _poolSize;
            set
            {
                int clamped = Math.Clamp(value, 1, 8);
                if (_poolSize == clamped)
                    return;

                lock (_gate)
                {
                    _poolSize = clamped;
                    DisposePool();
                    _hintCache.Clear();
                }
            }
        }

        /// <summary>Path to tessdata; changing this invalidates the engine pool.</summary>
        public string DataPath
        {
            get => _dataPath;
            set
            {
                if (_dataPath == value)
                    return;

                lock (_gate)
                {
                    _dataPath = value;
                    DisposePool();
                    _hintCache.Clear();
                }
            }
        }

        /// <summary>Languages to OCR (e.g. "vie+eng"). Changing this invalidates the engine pool.</summary>
        public string Languages
        {
            get => _languages;
            set
            {
                if (_languages == value)
                    return;

                lock (_gate)
                {
                    _languages = value;
                    DisposePool();
                    _hintCache.Clear();
                }
            }
        }

        /// <summary>
        /// Analyzes the page and returns a hint, or null when unavailable / the reading
        /// is unusable.
        /// rotationPng renders the page rotated by the given number of degrees as PNG.
        /// axis is the known reading axis: when it is not Unknown, only that axis' pair
        /// of rotations is probed.
        /// When axis stays Unknown, OCR decides landscape vs portrait itself.
        /// </summary>
        public PageGeometryHint? Analyze(Func<int, byte[]?> rotationPng, PageAxisHint axis = PageAxisHint.Unknown)
        {
            if (!Enabled || rotationPng == null)
                return null;

            // Render 0° first; its PNG also keys the cache, so a repeat with identical inputs
            // skips the pool wait, engine rent, and OCR passes.
            byte[]? basePng;
            try
            {
                basePng = rotationPng(0);
            }
            catch (Exception)
            {
                basePng = null;
            }

            string? cacheKey = (basePng != null && basePng.Length > 0)
                ? BuildCacheKey(basePng, axis)
                : null;

            if (cacheKey != null && _hintCache.TryGetValue(cacheKey, out var cached))
                return cached;

            // Bound concurrent geometry OCR to the pool size.
            var poolGate = GetOrCreatePoolGate();
            if (poolGate == null)
                return null; // tessdata path not configured

            var waitWatch = System.Diagnostics.Stopwatch.StartNew();
            poolGate.Wait();
            try
            {
                ImagingDiagnostics.RecordOcrLockWait(waitWatch.ElapsedMilliseconds);

                // Another thread may have filled the cache while we waited for the gate.
                if (cacheKey != null && _hintCache.TryGetValue(cacheKey, out var cached2))
                    return cached2;

                var engine = RentEngine();
                if (engine == null)
                    return null;

                PageGeometryHint? hint;
                try
                {
                    hint = AnalyzeUncached(engine, rotationPng, axis, basePng);
                }
                catch (Exception)
                {
                    return null;
                }
                finally
                {
                    lock (_gate) // an engine rented before a config change is disposed, not pooled again
                    {
                        if (ReferenceEquals(poolGate, _poolGate)) _enginePool.Add(engine);
                        else try { engine.Dispose(); } catch { }
                    }
                }

                if (cacheKey != null)
                    StoreHint(cacheKey, hint);

                return hint;
            }
            finally
            {
                poolGate.Release();
            }
        }

        private PageGeometryHint? AnalyzeUncached(
            TesseractEngine engine,
            Func<int, byte[]?> rotationPng,
            PageAxisHint axis,
            byte[]? basePng)
        {
            byte[]? Png(int degrees)
            {
                if (degrees == 0 && basePng is { Length: > 0 })
                    return basePng;

                return rotationPng(degrees);
            }

            if (!Enabled || rotationPng == null)
                return null;

            try
            {
                // Each page gets a time budget; passes that would start after it are skipped.
                var budget = Stopwatch.StartNew();

                var base0 = RunPass(engine, Png(0));
                if (base0 == null) return null;

                bool InBudget() => budget.ElapsedMilliseconds < 30_000;

                string note = string.Empty;

                if (axis == PageAxisHint.Unknown)
                {
                    var flip180 = InBudget() ? RunPass(engine, Png(180)) : null;
                    var horiz0 = base0.HorizontalFraction;
                    var horiz180 = flip180?.HorizontalFraction ?? 0;
                    var conf0 = base0.Confidence;
                    var conf180 = flip180?.Confidence ?? double.MinValue;
                    var best0x180 = Math.Max(horiz0, horiz180);

                    OcrPass pick;
                    int pickRot;
                    double conf;

                    // Only judge 0° vs 180° when the horizontal axis is already "clear".
                    // Otherwise the content may run in the vertical axis, so the remaining
                    // two quadrants are measured before deciding.
                    if (best0x180 >= ClearHorizontalFraction)
                    {
                        var words0 = base0.GoodWords;
                        var words180 = flip180?.GoodWords ?? 0;
                        if (flip180 != null && (words180 > words0 * 1.2 + 3 || conf180 > conf0 + 8))
                        {
                            // 180° reads markedly better
                            pick = flip180;
                            pickRot = 180;
                            conf = Math.Clamp(0.55 + (conf180 - conf0) / 60.0, 0.35, 0.95);
                            note = $"trục ngang; lật 180° đọc tốt hơn hẳn (từ đọc được {words180} vs {words0}, conf {conf180:F0} vs {conf0:F0})";
                        }
                        else
                        {
                            // 0° stays
                            var patternShift = conf0 - (flip180?.Confidence ?? conf0);
                            pick = base0;
                            pickRot = 0;
                            conf = Math.Clamp(0.55 + patternShift / 60.0, 0.35, 0.95);
                            note = flip180 == null
                                ? "trục ngang (hết ngân sách ở lượt 180°), giữ 0°"
                                : $"trục ngang; 0° đọc tốt hơn (từ đọc được {words0} vs {words180}, chênh conf {patternShift:F0})";
                        }
                    }
                    else
                    {
                        var flip90 = InBudget() ? RunPass(engine, Png(90)) : null;   // portrait, text reads top→down
                        var flip270 = InBudget() ? RunPass(engine, Png(270)) : null;  // portrait, text reads bottom→up
                        var height90 = flip90?.HorizontalFraction ?? 0;
                        var height270 = flip270?.HorizontalFraction ?? 0;
                        var best90x270 = Math.Max(height90, height270);

                        // A small gap between noisy readings is too weak to commit the page.
                        if (Math.Abs(best90x270 - best0x180) < AxisMargin)
                            return null;

                        if (best90x270 > best0x180)
                        {
                            // Portrait content: of 90° and 270°, take the one read with the
                            // higher confidence.
                            OcrPass? best = null;
                            int bestRot = 0;
                            foreach (var (pass, rot) in new (OcrPass?, int)[] { (flip90, 90), (flip270, 270) })
                            {
                                if (pass == null) continue;
                                if (best == null || pass.Confidence > best.Confidence)
                                {
                                    best = pass;
                                    bestRot = rot;
                                }
                            }
                            if (best == null) return null;
                            pick = best;
                            pickRot = bestRot;
                            conf = Math.Clamp(0.4 * best.HorizontalFraction + 0.6 * Normalize(best.Confidence), 0.3, 0.95);
                            note = $"trục dọc (ngang {best0x180:P0} < dọc {best90x270:P0}); xoay {bestRot}° cho {best.HorizontalFraction:P0} dòng nằm ngang và đọc tốt nhất (conf {best.Confidence:F0})";
                        }
                        else if (horiz180 > horiz0 + 0.1 && conf180 > conf0)
                        {
                            // horizontal axis: 180° reads better
                            pick = flip180!;
                            pickRot = 180;
                            conf = Math.Clamp(0.55 + (conf180 - conf0) / 60.0, 0.35, 0.95);
                            note = $"trục ngang (ngang {best0x180:P0} > dọc {best90x270:P0}); lật 180° tốt hơn";
                        }
                        else
                        {
                            var patternShift = conf0 - (flip180?.Confidence ?? conf0);
                            pick = base0;
                            pickRot = 0;
                            conf = Math.Clamp(0.55 + patternShift / 60.0, 0.35, 0.95);
                            note = $"trục ngang (ngang {best0x180:P0} > dọc {best90x270:P0}); 0° đọc tốt hơn";
                        }
                    }

                    var (angle, skewConf, skewEvidence) = MeasureSkew(pick);
                    return new PageGeometryHint
                    {
                        Rotation = pickRot,
                        RotationConfidence = conf,
                        SkewAngle = angle,
                        SkewConfidence = skewConf,
                        Evidence = $"{note}; nghiêng {angle:F2}° ({skewEvidence}); {budget.ElapsedMilliseconds}ms"
                    };
                }

                // Known axis: only that axis' pair of rotations is probed
                // (0°/180° for horizontal, 90°/270° for vertical).
                int baseRotation = axis == PageAxisHint.Vertical ? 90 : 0;
                var first = baseRotation == 0 ? base0 : RunPass(engine, Png(baseRotation));
                var second = InBudget() ? RunPass(engine, Png(baseRotation + 180)) : null;
                if (first == null && second == null)
                    return null;

                var scoreFirst = Math.Max(first != null ? first.HorizontalFraction : 0, second != null ? second.HorizontalFraction : 0);

                // When the hinted axis yields too few horizontal lines, probe the other axis
                // and switch when it is clearly more line-rich.
                bool clearAxisScarceOk = scoreFirst >= AxisValidationFraction;
                if (!clearAxisScarceOk)
                {
                    var otherBase = baseRotation == 0 ? 90 : 0;
                    var forced60 = InBudget() ? RunPass(engine, Png(otherBase)) : null;
                    var forced240 = InBudget() ? RunPass(engine, Png(otherBase + 180)) : null;

                    var otherScore = Math.Max(forced60 != null ? forced60.HorizontalFraction : 0,
                                              forced240 != null ? forced240.HorizontalFraction : 0);
                    if (otherScore > scoreFirst + AxisMargin && forced60 != null)
                    {
                        first = forced60;
                        second = forced240;
                        scoreFirst = otherScore;
                        baseRotation = otherBase;
                        note = "trục gợi ý không hợp lệ — đổi sang trục kia";
                    }
                }

                OcrPass? chosen;
                int chosenRotation;
                if (first == null)
                {
                    chosen = second;
                    chosenRotation = (baseRotation + 180) % 360;
                }
                else if (second == null)
                {
                    chosen = first;
                    chosenRotation = baseRotation;
                }
                else if (second.GoodWords > first.GoodWords)
                {
                    chosen = second;
                    chosenRotation = (baseRotation + 180) % 360;
                }
                else
                {
                    chosen = first;
                    chosenRotation = baseRotation;
                }

                var (angleV, skewConfV, skewEvV) = MeasureSkew(chosen!);
                int otherGoodWords = chosenRotation == baseRotation ? (second?.GoodWords ?? -1) : first?.GoodWords ?? -1;
                return new PageGeometryHint
                {
                    Rotation = chosenRotation,
                    RotationConfidence = Math.Clamp(0.45 + 0.55 * Normalize(chosen!.Confidence), 0.3, 0.95),
                    SkewAngle = angleV,
                    SkewConfidence = skewConfV,
                    Evidence =
                        $"hình học gợi ý trục {(axis == PageAxisHint.Vertical ? "DỌC" : "NGANG")}" +
                        $"{(note.Length > 0 ? $" ({note})" : "")}" +
                        $"; chọn {chosenRotation}° ({chosen.GoodWords} từ đọc được vs {otherGoodWords}, conf {chosen.Confidence:F0}); " +
                        $"nghiêng {angleV:F2}° ({skewEvV}); {budget.ElapsedMilliseconds}ms"
                };
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static double Normalize(double confidence0To100) => Math.Clamp(confidence0To100 / 100.0, 0.0, 0.99);

        // A reading is "clear" when this much of its lines lie in the horizontal axis.
        private const double ClearHorizontalFraction = 0.88;
        // Margin that must separate two axes before one of them is preferred.
        private const double AxisMargin = 0.15;
        // Minimum horizontal-line fraction for the hinted axis to be trusted without
        // probing the other axis.
        private const double AxisValidationFraction = 0.6;
        private const double GoodConfidence = 68;
        private const double WeakConfidence = 52;
        private const double ConfidenceMargin = 8;
        // 3 rows smooth out one misread row; below that the angle is a guess.
        private const int MinRowsForSkew = 3;

        private const int TimeBudgetMs = 30000;

        /// <summary>Lazily creates the gate that bounds concurrent geometry OCR passes to
        /// the pool size (engine Process() itself is not thread-safe; each analysis
        /// acquires one permit and rents one engine). Null when tessdata is not configured.</summary>
        private SemaphoreSlim? GetOrCreatePoolGate()
        {
            if (string.IsNullOrWhiteSpace(_dataPath) || !Directory.Exists(_dataPath))
                return null;

            lock (_gate) // Short lock: dispatch only; never hold across OCR measurements.
            {
                var gate = _poolGate;
                if (gate != null)
                    return gate;

                _poolGate = new SemaphoreSlim(_poolSize, _poolSize);
                return _poolGate;
            }
        }

        /// <summary>Get or create an engine from the pool (non-blocking; creates if pool is empty).</summary>
        private TesseractEngine? RentEngine()
        {
            if (_enginePool.TryTake(out var engine))
                return engine;

            return TryCreateEngine();
        }

        /// <summary>Create a new Tesseract engine from configured data path and languages.</summary>
        private TesseractEngine? TryCreateEngine()
        {
            if (string.IsNullOrWhiteSpace(_dataPath) || !Directory.Exists(_dataPath))
                return null;

            try
            {
                // OEM 3 = default engine mode.
                var engine = new TesseractEngine(_dataPath, _languages, EngineMode.Default);

                if (_fastMode)
                {
                    // Dictionaries off → faster; geometry only needs letters/numbers, not prose.
                    TrySetVariable(engine, "load_system_dawg", "0");
                    TrySetVariable(engine, "load_freq_dawg", "0");

                    TrySetVariable(engine, "tessedit_do_invert", "0");

                    // Pin the working DPI so it is not estimated per image.
                    TrySetVariable(engine, "user_defined_dpi", "300");
                }

                return engine;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>Disposes the pooled engines and drops the pool gate; both are recreated on demand.
        /// The old gate is not disposed: callers still inside Analyze release it (it holds no wait handle).</summary>
        private void DisposePool()
        {
            while (_enginePool.TryTake(out var engine))
            {
                try { engine.Dispose(); } catch { }
            }

            _poolGate = null;
        }

        private static void TrySetVariable(TesseractEngine engine, string name, string value)
        {
            try { engine.SetVariable(name, value); }
            catch (Exception) { }
        }

        /// <summary>Cache key: SHA-256 prefix of the page PNG + axis hint + OCR configuration.</summary>
        private string BuildCacheKey(byte[] basePng, PageAxisHint axis)
        {
            var hash = SHA256.HashData(basePng);
            return $"{Convert.ToHexString(hash, 0, 16)}|{(int)axis}|{_languages}|{_fastMode}";
        }

        private void StoreHint(string key, PageGeometryHint? hint)
        {
            _hintCache[key] = hint!;
            _hintCacheOrder.Enqueue(key);

            while (_hintCacheOrder.Count > HintCacheCapacity && _hintCacheOrder.TryDequeue(out var oldest))
            {
                _hintCache.TryRemove(oldest, out _);
            }
        }

        /// <summary>Runs one OCR pass over a rendered page; null when there is no image.</summary>
        private OcrPass? RunPass(TesseractEngine engine, byte[]? png)
        {
            if (png == null || png.Length == 0)
                return null;

            var passWatch = Stopwatch.StartNew();
            using (var pix = Pix.LoadFromMemory(png))
            using (var page = engine.Process(pix, EffectivePageSegMode))
            {
                var pass = new OcrPass { Confidence = page.GetMeanConfidence() * 100.0 };
                int horizontalLines = 0;
                int lines = 0;

                using (var iterator = page.GetIterator())
                {
                    iterator.Begin();
                    do
                    {
                        if (iterator.IsAtBeginningOf(PageIteratorLevel.TextLine)
                            && iterator.TryGetBoundingBox(PageIteratorLevel.TextLine, out var lineBox)
                            && lineBox.Height > 0)
                        {
                            lines++;
                            if ((double)lineBox.Width / lineBox.Height >= 1.5)
                                horizontalLines++;
                        }

                        if (iterator.TryGetBoundingBox(PageIteratorLevel.Word, out var wordBox)
                            && !string.IsNullOrWhiteSpace(iterator.GetText(PageIteratorLevel.Word)))
                        {
                            pass.Words.Add((wordBox.X1, wordBox.Y1, wordBox.Width, wordBox.Height));
                            pass.WordCount++;
                            if (iterator.GetConfidence(PageIteratorLevel.Word) >= 60f)
                                pass.GoodWords++;
                        }
                    } while (iterator.Next(PageIteratorLevel.Word));
                }

                pass.LineCount = lines;
                pass.HorizontalFraction = lines > 0 ? (double)horizontalLines / lines : 0;
                ImagingDiagnostics.RecordOcrPass(passWatch.ElapsedMilliseconds);
                return pass;
            }
        }

        /// <summary>Estimates skew from a least-squares line fit through the word centres of
        /// each text row; the median row angle wins, confidence falls with scatter.</summary>
        private static (double angle, double confidence, string evidence) MeasureSkew(OcrPass pass)
        {
            var rowAngles = new List<double>();
            foreach (var row in GroupRows(pass.Words))
            {
                if (row.Count < 4)
                    continue;

                double sumX = 0;
                double sumY = 0;
                double sumXX = 0;
                double sumXY = 0;
                int n = row.Count;
                foreach (var (x, y, w, h) in row)
                {
                    double cx = x + w / 2.0;
                    double cy = y + h / 2.0;
                    sumX += cx;
                    sumY += cy;
                    sumXX += cx * cx;
                    sumXY += cx * cy;
                }

                double denominator = n * sumXX - sumX * sumX;
                if (Math.Abs(denominator) < 1e-6)
                    continue;

                double rowAngle = Math.Atan((n * sumXY - sumX * sumY) / denominator) * 180.0 / Math.PI;
                if (Math.Abs(rowAngle) <= 20.0)
                    rowAngles.Add(rowAngle);
            }

            if (rowAngles.Count < MinRowsForSkew)
                return (0, 0, $"{rowAngles.Count} dòng đủ điều kiện");

            var sorted = rowAngles.OrderBy(a => a).ToList();
            double median = sorted[sorted.Count / 2];
            double mean = sorted.Average();
            double spread = Math.Sqrt(sorted.Sum(a => (a - mean) * (a - mean)) / sorted.Count);
            double coverage = Math.Clamp(rowAngles.Count / 10.0, 0, 1);
            double consistency = Math.Clamp(1.0 - spread / 1.5, 0, 1);
            double confidence = Math.Clamp(0.35 + 0.65 * coverage * consistency, 0, 0.95);
            return (median, confidence, $"{rowAngles.Count} dòng, tán xạ {spread:F2}°");
        }

        /// <summary>Groups word boxes into rows by their vertical centre.</summary>
        private static List<List<(int x, int y, int w, int h)>> GroupRows(List<(int x, int y, int w, int h)> boxes)
        {
            var rows = new List<List<(int x, int y, int w, int h)>>();
            foreach (var box in boxes.OrderBy(b => b.y + b.h / 2.0))
            {
                double cy = box.y + box.h / 2.0;
                var row = rows.FirstOrDefault(r =>
                    Math.Abs(r.Average(x => x.y + x.h / 2.0) - cy) < Math.Max(6.0, box.h * 0.6));
                if (row == null)
                {
                    row = new List<(int x, int y, int w, int h)>();
                    rows.Add(row);
                }

                row.Add(box);
            }

            return rows;
        }

        /// <summary>One rasterisation's worth of OCR outcome; horizontal lines are those
        /// whose bounding box is at least 1.5 times wider than tall.</summary>
        private sealed class OcrPass
        {
            /// <summary>Mean page confidence, 0–100.</summary>
            public double Confidence;
            public double HorizontalFraction;
            public int LineCount;
            /// <summary>Word bounding boxes (px), used for the skew fit.</summary>
            public List<(int x, int y, int w, int h)> Words = new();
            /// <summary>Words read with a confidence of at least 60.</summary>
            public int GoodWords;
            /// <summary>Words with non-blank text.</summary>
            public int WordCount;
        }

        public void Dispose()
        {
            lock (_gate)
            {
                DisposePool();
            }

            GC.SuppressFinalize(this);
        }
    }
}
