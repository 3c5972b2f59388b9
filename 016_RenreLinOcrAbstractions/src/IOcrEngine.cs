/*
 * Contract for a disposable OCR engine: it is initialized from a data path, then reads an image
 * file or image bytes into an OcrResult under an OcrProfile.
 */
namespace RenreLin.Ocr.Abstractions;

public interface IOcrEngine : IDisposable
{
    string EngineName { get; }
    IReadOnlyList<string> SupportedLanguages { get; }

    Task InitializeAsync(string dataPath, CancellationToken ct = default);

    Task<OcrResult> RecognizeAsync(string imagePath, OcrProfile profile, CancellationToken ct = default);
    Task<OcrResult> RecognizeAsync(byte[] imageData, OcrProfile profile, CancellationToken ct = default);

    bool IsInitialized { get; }
}
