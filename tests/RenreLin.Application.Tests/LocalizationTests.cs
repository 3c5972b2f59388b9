using RenreLin.Application.Services;
using RenreLin.Domain.Enums;
using RenreLin.Shared;

namespace RenreLin.Application.Tests;

[CollectionDefinition(nameof(LocalizationTests), DisableParallelization = true)]
public sealed class LocalizationCollection;

// LocalizationService is process-wide (every view model reads LocalizationService.Instance): run alone.
[Collection(nameof(LocalizationTests))]
public sealed class LocalizationTests
{
    static LocalizationTests()
    {
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("VHDOC_DATA_DIR")))
            Environment.SetEnvironmentVariable("VHDOC_DATA_DIR", Path.Combine(Path.GetTempPath(), "rl-app-data"));
    }

    [Fact]
    public void Answers_in_vietnamese_and_english_switches_and_falls_back_to_the_key()
    {
        Directory.CreateDirectory(AppPaths.LocalesRoot);
        File.WriteAllText(Path.Combine(AppPaths.LocalesRoot, "vi-VN.json"), """{ "Test.Scan": "Quét tài liệu" }""");
        File.WriteAllText(Path.Combine(AppPaths.LocalesRoot, "en-US.json"), """{ "_meta": { "code": "en-US", "nativeName": "English" }, "Test.Scan": "Scan documents" }""");
        LocalizationService.LoadExternalLanguagePacks();

        var loc = LocalizationService.Instance;
        var before = loc.CurrentLanguage;
        try
        {
            Assert.Equal(["vi-VN", "en-US"], LocalizationService.SupportedLanguages.Select(l => l.Code).Take(2));

            loc.SetLanguage("vi");
            Assert.Equal("vi-VN", loc.CurrentLanguage);
            Assert.Equal("Quét tài liệu", loc["Test.Scan"]);
            Assert.Equal("Đang quét", loc.GetEnumText(BatchStatus.Scanning));

            loc.SetLanguage("en-US");
            Assert.True(loc.IsEnglish);
            Assert.Equal("Scan documents", loc["Test.Scan"]);
            Assert.Equal("OCR Processing", loc.GetEnumText(BatchStatus.OcrProcessing));

            Assert.Equal("Test.Unknown", loc["Test.Unknown"]);
            Assert.Equal("Test.Unknown", loc.Format("Test.Unknown", 1));
        }
        finally
        {
            loc.SetLanguage(before);
        }
    }
}
