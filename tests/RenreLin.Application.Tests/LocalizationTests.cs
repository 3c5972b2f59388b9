/*
 * Checks that the shipped language packs answer keys and enum names in Vietnamese and in English,
 * fill values into format strings, and fall back to the key itself for an unknown key.
 */
using RenreLin.Application.Services;
using RenreLin.Domain.Enums;
using RenreLin.Shared;

namespace RenreLin.Application.Tests;

/// <summary>
/// DisableParallelization keeps this collection from running alongside other collections, so no
/// other test sees the language switch.
/// </summary>
[CollectionDefinition(nameof(LocalizationTests), DisableParallelization = true)]
public sealed class LocalizationCollection;

// LocalizationService is process-wide (every view model reads LocalizationService.Instance): run alone.
[Collection(nameof(LocalizationTests))]
public sealed class LocalizationTests
{
    /// <summary>
    /// Runs once before the first test of the class and points VHDOC_DATA_DIR at a shared temp
    /// folder, leaving a value the run already set alone.
    /// </summary>
    static LocalizationTests()
    {
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("VHDOC_DATA_DIR")))
            Environment.SetEnvironmentVariable("VHDOC_DATA_DIR", Path.Combine(Path.GetTempPath(), "rl-app-data"));
    }

    [Fact]
    public void Shipped_packs_answer_in_vietnamese_and_english_and_fill_in_values()
    {
        LocalizationService.LoadExternalLanguagePacks();

        var loc = LocalizationService.Instance;
        var before = loc.CurrentLanguage;
        try
        {
            // The short code "vi" settles on the full culture name "vi-VN", as the next line
            // asserts.
            loc.SetLanguage("vi");
            Assert.Equal("vi-VN", loc.CurrentLanguage);
            Assert.StartsWith("Không tìm thấy máy quét", loc["Scv.S064"]);
            Assert.Equal("Đang quét", loc.GetEnumText(BatchStatus.Scanning));

            loc.SetLanguage("en-US");
            Assert.True(loc.IsEnglish);
            Assert.StartsWith("No scanner was found", loc["Scv.S064"]);
            Assert.Contains("batch 'L-07'", loc.Format("BatchManagement.ConfirmDeleteBatchMsg", "L-07"));

            // A key with no entry comes back unchanged.
            Assert.Equal("Test.Unknown", loc["Test.Unknown"]);
        }
        finally
        {
            // Restores whatever language was active before, even when an assertion failed.
            loc.SetLanguage(before);
        }
    }
}
