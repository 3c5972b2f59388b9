/*
 * Runs TesseractOcrEngine on PNG pages drawn by TestPages and checks the OcrResult it returns.
 * Every test initialises a new engine from the installed tessdata folder and disposes it at the
 * end. The cases cover recognition from a file path and from bytes, word boxes and review marks,
 * and Vietnamese diacritics. They also cover a blank page, a whitelist change with unchanged
 * languages, and a language with no data, including that the engine still recognises text
 * afterwards.
 */
using System.Text;
using RenreLin.Ocr.Abstractions;

namespace RenreLin.Ocr.Tesseract.Tests;

public class TesseractOcrEngineTests
{
    /// <summary>
    /// Initialisation must finish before RecognizeAsync is called; the caller owns and disposes the
    /// engine.
    /// </summary>
    private static async Task<TesseractOcrEngine> CreateEngineAsync()
    {
        var engine = new TesseractOcrEngine();
        await engine.InitializeAsync(TestPages.Tessdata);
        return engine;
    }

    [Fact]
    public async Task RecognizesPrintedEnglishWithWordBoxesAndReviewMarks()
    {
        // A unique temp file, so this test goes through the path overload; it is deleted as soon
        // as recognition returns.
        var path = Path.Combine(Path.GetTempPath(), $"ocr-{Guid.NewGuid():N}.png");
        await File.WriteAllBytesAsync(path, TestPages.Draw(1000, 300, "The quick brown fox jumps", "over the lazy dog 2026"));
        using var engine = await CreateEngineAsync();
        // With a threshold of 95, every word whose confidence is below 95 must come back marked
        // NeedsReview.
        var profile = new OcrProfile { Languages = "eng", ConfidenceThreshold = 95 };

        var result = await engine.RecognizeAsync(path, profile);
        File.Delete(path);

        Assert.True(result.Success, result.ErrorMessage);
        Assert.Contains("quick brown fox", result.FullText);
        Assert.Contains("lazy dog 2026", result.FullText);
        Assert.InRange(result.MeanConfidence, 70, 100);
        Assert.Contains("<div class='ocr_page'", result.HocrOutput);
        var words = result.Blocks.SelectMany(b => b.Lines).SelectMany(l => l.Words).ToList();
        // Five words on each of the two drawn lines give ten.
        Assert.Equal(10, words.Count);
        Assert.All(words, w =>
        {
            // Each box must lie inside the 1000 by 300 page.
            Assert.InRange(w.X, 0, 1000 - w.Width);
            Assert.InRange(w.Y, 0, 300 - w.Height);
            Assert.True(w.Width > 0 && w.Height > 0);
            Assert.Equal(w.Confidence < profile.ConfidenceThreshold, w.NeedsReview);
        });
        Assert.Equal(2, result.Blocks.Sum(b => b.Lines.Count));
        Assert.Contains(result.Blocks.SelectMany(b => b.Lines), l => l.Text == "The quick brown fox jumps");
    }

    [Fact]
    public async Task RecognizesVietnameseFromBytes()
    {
        using var engine = await CreateEngineAsync();

        var result = await engine.RecognizeAsync(TestPages.Draw(1000, 200, "Tiếng Việt có dấu rất đẹp"), new OcrProfile { Languages = "vie" });

        Assert.True(result.Success, result.ErrorMessage);
        // FormC composes decomposed diacritics, so the text compares equal to the precomposed
        // literal.
        Assert.Contains("Tiếng Việt có dấu", result.FullText.Normalize(NormalizationForm.FormC));
    }

    [Fact]
    public async Task EmptyPageGivesNoTextAndNoError()
    {
        using var engine = await CreateEngineAsync();

        // No lines are given, so the page is blank; recognition must still succeed, with empty
        // text and no words.
        var result = await engine.RecognizeAsync(TestPages.Draw(600, 400), new OcrProfile { Languages = "eng" });

        Assert.True(result.Success, result.ErrorMessage);
        Assert.Equal(string.Empty, result.FullText);
        Assert.Empty(result.Blocks.SelectMany(b => b.Lines).SelectMany(l => l.Words));
    }

    [Fact]
    public async Task NewWhitelistWithSameLanguagesIsApplied()
    {
        var page = TestPages.Draw(1000, 200, "Invoice 4711 paid 2026");
        using var engine = await CreateEngineAsync();

        var plain = await engine.RecognizeAsync(page, new OcrProfile { Languages = "eng" });
        // Same engine and languages as the call above, with only a digit whitelist added. No
        // letter may appear, so the whitelist must take effect even when the languages do not
        // change.
        var digits = await engine.RecognizeAsync(page, new OcrProfile { Languages = "eng", CharacterWhitelist = "0123456789" });

        Assert.Contains("Invoice", plain.FullText);
        Assert.True(digits.Success, digits.ErrorMessage);
        Assert.DoesNotContain(digits.FullText, char.IsLetter);
    }

    [Fact]
    public async Task MissingLanguageDataIsReportedAsFailure()
    {
        using var engine = await CreateEngineAsync();

        // No data exists for this language; the result must report failure with a message rather
        // than throw.
        var result = await engine.RecognizeAsync(TestPages.Draw(300, 100, "x"), new OcrProfile { Languages = "xyz" });

        Assert.False(result.Success);
        Assert.False(string.IsNullOrEmpty(result.ErrorMessage));
    }

    [Fact]
    public async Task WorkingLanguageStillRecognisesAfterMissingLanguageData()
    {
        var page = TestPages.Draw(1000, 200, "Invoice 4711 paid 2026");
        using var engine = await CreateEngineAsync();

        await engine.RecognizeAsync(page, new OcrProfile { Languages = "eng" });
        // The failed call between two English runs must not leave the engine unable to recognise.
        await engine.RecognizeAsync(page, new OcrProfile { Languages = "xyz" });
        var again = await engine.RecognizeAsync(page, new OcrProfile { Languages = "eng" });

        Assert.True(again.Success, again.ErrorMessage);
        Assert.Contains("Invoice", again.FullText);
    }
}
