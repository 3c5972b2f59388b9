/*
 * Runs OCR on an image file or a byte array. The image is first loaded with ImageSharp and
 * recolored pixel by pixel: near-white and bright yellow pixels become white, and saturated
 * mid-tone pixels become dark gray. It is then re-encoded as BMP and handed to Tesseract as a Pix;
 * if loading or preprocessing fails, the raw image goes to Tesseract instead. One cached
 * TesseractEngine is shared by all calls under a lock and rebuilt only when the profile's
 * languages, engine mode or whitelist change. Errors are caught and returned inside the OcrResult
 * rather than thrown.
 */
using Tesseract;
using RenreLin.Ocr.Abstractions;

namespace RenreLin.Ocr.Tesseract;

/// <summary>
/// OCR engine using the native Tesseract engine wrapped with Tesseract.NET.
/// Images are preprocessed in memory to clear light backgrounds and yellow
/// areas and to darken colored text before recognition.
/// </summary>
public class TesseractOcrEngine : IOcrEngine
{
    /// <summary>
    /// Set only by InitializeAsync and passed to every TesseractEngine created; recognizing before
    /// initialization passes the empty string as the data path.
    /// </summary>
    private string _dataPath = string.Empty;
    private TesseractEngine? _engine;
    /// <summary>
    /// Together with the next two fields, records the settings the cached engine was built with;
    /// EnsureEngine compares them against each incoming profile.
    /// </summary>
    private string _currentLanguages = string.Empty;
    private int _currentEngineMode;
    private string? _currentWhitelist;
    /// <summary>
    /// Serializes engine creation, recognition and disposal, because the single TesseractEngine is
    /// shared across Task.Run calls.
    /// </summary>
    private readonly object _gate = new();

    public string EngineName => "Tesseract 5.x";
    /// <summary>
    /// True as soon as InitializeAsync stored a non-empty path, even though no engine exists until
    /// the first recognition.
    /// </summary>
    public bool IsInitialized => _engine != null || !string.IsNullOrEmpty(_dataPath);

    public IReadOnlyList<string> SupportedLanguages => new[]
    {
        "vie", "eng", "fra", "deu", "jpn", "kor", "chi_sim", "chi_tra"
    };

    public Task InitializeAsync(string dataPath, CancellationToken ct = default)
    {
        // Only stores the path and creates the folder; no language data is checked here, so a
        // missing traineddata file surfaces later as a failed OcrResult.
        _dataPath = dataPath;
        if (!Directory.Exists(dataPath))
        {
            Directory.CreateDirectory(dataPath);
        }
        return Task.CompletedTask;
    }

    public async Task<OcrResult> RecognizeAsync(string imagePath, OcrProfile profile, CancellationToken ct = default)
    {
        // The token only prevents the task from starting; once ProcessImage runs, it is not
        // observed.
        return await Task.Run(() => ProcessImage(imagePath, null, profile), ct);
    }

    public async Task<OcrResult> RecognizeAsync(byte[] imageData, OcrProfile profile, CancellationToken ct = default)
    {
        return await Task.Run(() => ProcessImage(null, imageData, profile), ct);
    }

    private OcrResult ProcessImage(string? imagePath, byte[]? imageData, OcrProfile profile)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var result = new OcrResult
        {
            ImagePath = imagePath ?? "(memory)",
            Languages = profile.Languages
        };

        try
        {
            // Because the whole recognition runs inside the lock, concurrent calls execute one at
            // a time.
            lock (_gate)
            {
                EnsureEngine(profile);

                Pix pix = LoadPix(imagePath, imageData);

                using (pix)
                {
                    using var page = _engine!.Process(pix, (PageSegMode)profile.PageSegmentationMode);
                    result.FullText = page.GetText().Trim();
                    // The page mean confidence is a 0–1 fraction scaled to percent, e.g. 0.87
                    // becomes 87.0, matching the 0–100 scale of per-word confidences.
                    result.MeanConfidence = page.GetMeanConfidence() * 100.0;

                    if (profile.OutputHocr)
                    {
                        result.HocrOutput = page.GetHOCRText(0);
                    }

                    using var iter = page.GetIterator();
                    ExtractStructuredResult(iter, result, profile.ConfidenceThreshold);
                }
            }
            result.Success = true;
        }
        catch (Exception ex)
        {
            // Any failure, including engine creation or image loading, ends here; Duration is
            // still filled in by the finally block.
            result.Success = false;
            result.ErrorMessage = ex.Message;
        }
        finally
        {
            result.Duration = sw.Elapsed;
        }

        return result;
    }

    private static Pix LoadPix(string? imagePath, byte[]? imageData)
    {
        // Preprocess the image in memory using SixLabors.ImageSharp; fall back to the raw image on failure
        if (!string.IsNullOrEmpty(imagePath))
        {
            try
            {
                // Rgb24 discards any alpha channel before the pixel rules run.
                using var image = SixLabors.ImageSharp.Image.Load<SixLabors.ImageSharp.PixelFormats.Rgb24>(imagePath);
                PreprocessImageForOcr(image);
                using var ms = new MemoryStream();
                // BMP is lossless, so Tesseract receives exactly the recolored pixels.
                image.Save(ms, new SixLabors.ImageSharp.Formats.Bmp.BmpEncoder());
                return Pix.LoadFromMemory(ms.ToArray());
            }
            catch
            {
                // Falls back to the unprocessed file; if this also throws, the exception reaches
                // ProcessImage's catch.
                return Pix.LoadFromFile(imagePath);
            }
        }
        else if (imageData != null && imageData.Length > 0)
        {
            try
            {
                using var image = SixLabors.ImageSharp.Image.Load<SixLabors.ImageSharp.PixelFormats.Rgb24>(imageData);
                PreprocessImageForOcr(image);
                using var ms = new MemoryStream();
                image.Save(ms, new SixLabors.ImageSharp.Formats.Bmp.BmpEncoder());
                return Pix.LoadFromMemory(ms.ToArray());
            }
            catch
            {
                return Pix.LoadFromMemory(imageData);
            }
        }

        // Reached when the path is null or empty and the byte array is null or empty.
        throw new ArgumentException("Cần cung cấp đường dẫn tệp ảnh hoặc mảng byte dữ liệu ảnh.");
    }

    private static void PreprocessImageForOcr(SixLabors.ImageSharp.Image<SixLabors.ImageSharp.PixelFormats.Rgb24> image)
    {
        image.ProcessPixelRows(accessor =>
        {
            for (int y = 0; y < accessor.Height; y++)
            {
                var row = accessor.GetRowSpan(y);
                for (int x = 0; x < row.Length; x++)
                {
                    ref var p = ref row[x];
                    int r = p.R, g = p.G, b = p.B;
                    int max = Math.Max(Math.Max(r, g), b);
                    int min = Math.Min(Math.Min(r, g), b);
                    int delta = max - min;

                    // 1. Chroma-Aware White Border/Stripe Cleaner:
                    if (min >= 188 && delta <= 30)
                    {
                        p = new SixLabors.ImageSharp.PixelFormats.Rgb24(255, 255, 255);
                    }
                    // 2. Bright Yellow Profile Photo/Background Cleaner:
                    else if (r >= 185 && g >= 130 && b <= 105 && (r - b) >= 85)
                    {
                        p = new SixLabors.ImageSharp.PixelFormats.Rgb24(255, 255, 255);
                    }
                    // 3. Colored Text Extractor (Overlapping Red Text & Blue Numerals):
                    else
                    {
                        // The weights sum to 256, so the shift divides by 256. For example,
                        // (200,40,40) gives 22560>>8 = 88, and with delta 160 and min 40 it
                        // becomes dark gray. Dark text such as black has luma below 55 and stays
                        // unchanged.
                        int luma = (r * 77 + g * 150 + b * 29) >> 8;
                        if (delta >= 70 && min <= 100 && luma >= 55 && luma <= 175)
                        {
                            p = new SixLabors.ImageSharp.PixelFormats.Rgb24(35, 35, 35);
                        }
                    }
                }
            }
        });
    }

    private void ExtractStructuredResult(ResultIterator iter, OcrResult result, int confidenceThreshold)
    {
        int blockIdx = 0;
        int lineIdx = 0;

        OcrBlock? currentBlock = null;
        OcrLine? currentLine = null;

        // Walks the page word by word; the block and line checks on each word detect where new
        // blocks and lines start.
        iter.Begin();
        do
        {
            // Block detection
            if (iter.IsAtBeginningOf(PageIteratorLevel.Block))
            {
                currentBlock = new OcrBlock { Index = blockIdx++ };
                if (iter.TryGetBoundingBox(PageIteratorLevel.Block, out var blockRect))
                {
                    currentBlock.X = blockRect.X1;
                    currentBlock.Y = blockRect.Y1;
                    currentBlock.Width = blockRect.Width;
                    currentBlock.Height = blockRect.Height;
                }
                result.Blocks.Add(currentBlock);
                // Line indexes restart at zero in each block.
                lineIdx = 0;
            }

            // Line detection
            if (iter.IsAtBeginningOf(PageIteratorLevel.TextLine))
            {
                currentLine = new OcrLine { Index = lineIdx++ };
                if (iter.TryGetBoundingBox(PageIteratorLevel.TextLine, out var lineRect))
                {
                    currentLine.X = lineRect.X1;
                    currentLine.Y = lineRect.Y1;
                    currentLine.Width = lineRect.Width;
                    currentLine.Height = lineRect.Height;
                }
                // A line is attached only if a block has already been seen.
                currentBlock?.Lines.Add(currentLine);
            }

            // Word detection
            var word = iter.GetText(PageIteratorLevel.Word);
            if (!string.IsNullOrWhiteSpace(word))
            {
                var ocrWord = new OcrWord
                {
                    Text = word.Trim(),
                    Confidence = iter.GetConfidence(PageIteratorLevel.Word),
                    NeedsReview = iter.GetConfidence(PageIteratorLevel.Word) < confidenceThreshold
                };

                if (iter.TryGetBoundingBox(PageIteratorLevel.Word, out var wordRect))
                {
                    ocrWord.X = wordRect.X1;
                    ocrWord.Y = wordRect.Y1;
                    ocrWord.Width = wordRect.Width;
                    ocrWord.Height = wordRect.Height;
                }

                currentLine?.Words.Add(ocrWord);
            }

            // Populate line text & average confidence
            if (currentLine != null)
            {
                // Recomputed after every word, so the final text and average include all words of
                // the line; a line without words keeps confidence 0.
                currentLine.Text = string.Join(" ", currentLine.Words.Select(w => w.Text));
                currentLine.Confidence = currentLine.Words.Count > 0
                    ? currentLine.Words.Average(w => w.Confidence)
                    : 0;
            }

        } while (iter.Next(PageIteratorLevel.Word));
    }

    private void EnsureEngine(OcrProfile profile)
    {
        var languages = ResolveEffectiveLanguages(profile.Languages);
        // A cache hit needs all three settings to match; a null whitelist and an empty one count
        // as different and force a rebuild.
        if (_engine != null && _currentLanguages == languages
            && _currentEngineMode == profile.OcrEngineMode && _currentWhitelist == profile.CharacterWhitelist)
        {
            return;
        }

        // The old engine is released first; if the constructor throws, _engine stays null and the
        // next call tries again.
        _engine?.Dispose();
        _engine = null;
        _engine = new TesseractEngine(_dataPath, languages, (EngineMode)profile.OcrEngineMode);
        _currentLanguages = languages;
        _currentEngineMode = profile.OcrEngineMode;
        _currentWhitelist = profile.CharacterWhitelist;

        // A null whitelist is passed as the empty string.
        _engine.SetVariable("tessedit_char_whitelist", profile.CharacterWhitelist ?? string.Empty);
        // Disables Tesseract's search for vertical text during layout analysis.
        _engine.SetVariable("textord_tabfind_vertical_text", "0");
    }

    private static string ResolveEffectiveLanguages(string requestedLanguages)
    {
        // A blank request falls back to Vietnamese plus English; the trimmed string also serves as
        // the cache key, so " eng" and "eng" share one engine.
        if (string.IsNullOrWhiteSpace(requestedLanguages))
            return "vie+eng";

        return requestedLanguages.Trim();
    }

    public void Dispose()
    {
        // Waits for any running recognition to finish before the engine is released.
        lock (_gate)
        {
            _engine?.Dispose();
            _engine = null;
        }
        GC.SuppressFinalize(this);
    }
}
