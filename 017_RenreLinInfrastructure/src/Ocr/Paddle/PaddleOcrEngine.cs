/*
 * Runs OCR by starting a separate worker process for each image and reading its JSON result from
 * standard output. InitializeAsync only records the worker path, and only when
 * PaddlePackageService reports nothing missing; until then recognition returns failed results. The
 * byte-array overload writes a temporary PNG and delegates to the path overload.
 */
using System.Diagnostics;
using System.Text.Json;
using RenreLin.Application.Services;
using RenreLin.Ocr.Abstractions;
using RenreLin.Shared;

namespace RenreLin.Ocr.Paddle;

/// <summary>
/// PaddleOCR through the external worker that PaddlePackageService installs under
/// AppPaths.PaddleWorkerRoot: the worker reads one image and writes the OcrResult as JSON on stdout.
/// </summary>
public class PaddleOcrEngine : IOcrEngine
{
    private string? _workerPath;

    public string EngineName => "PaddleOCR";

    public IReadOnlyList<string> SupportedLanguages { get; } = new[] { "vie", "eng" };

    public bool IsInitialized => _workerPath != null;

    public Task InitializeAsync(string dataPath, CancellationToken ct = default)
    {
        var root = AppPaths.PaddleWorkerRoot;
        // Calling this again re-checks the install and can reset the path to null.
        _workerPath = PaddlePackageService.DescribeMissingParts(root) is null
            ? Path.Combine(root, PaddlePackageService.WorkerExecutableName)
            : null;
        return Task.CompletedTask;
    }

    public async Task<OcrResult> RecognizeAsync(string imagePath, OcrProfile profile, CancellationToken ct = default)
    {
        var sw = Stopwatch.StartNew();
        // An uninstalled engine reports failure in the result rather than throwing.
        if (_workerPath == null)
        {
            return new OcrResult { ImagePath = imagePath, Languages = profile.Languages, Success = false, ErrorMessage = "Gói PaddleOCR chưa được cài." };
        }

        try
        {
            var psi = new ProcessStartInfo(_workerPath)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(_workerPath)!
            };
            psi.ArgumentList.Add("--image");
            psi.ArgumentList.Add(imagePath);
            psi.ArgumentList.Add("--lang");
            psi.ArgumentList.Add(profile.Languages);

            using var process = Process.Start(psi)!;
            // Both streams are read before waiting for exit, so neither pipe can fill up and block
            // the worker.
            var stdout = process.StandardOutput.ReadToEndAsync(ct);
            var stderr = process.StandardError.ReadToEndAsync(ct);
            await process.WaitForExitAsync(ct);

            if (process.ExitCode != 0)
            {
                // A non-zero exit code becomes a failed result carrying the trimmed stderr text.
                return new OcrResult { ImagePath = imagePath, Languages = profile.Languages, Success = false, ErrorMessage = (await stderr).Trim() };
            }

            // Names match case-insensitively, and a JSON null gives an empty OcrResult. ImagePath,
            // Languages, Duration and Success are then overwritten whatever the worker wrote.
            var result = JsonSerializer.Deserialize<OcrResult>(await stdout, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new OcrResult();
            result.ImagePath = imagePath;
            result.Languages = profile.Languages;
            result.Duration = sw.Elapsed;
            result.Success = true;
            return result;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation propagates. Any other exception, including a failed start or bad JSON,
            // becomes a failed result.
            return new OcrResult { ImagePath = imagePath, Languages = profile.Languages, Success = false, ErrorMessage = ex.Message, Duration = sw.Elapsed };
        }
    }

    public async Task<OcrResult> RecognizeAsync(byte[] imageData, OcrProfile profile, CancellationToken ct = default)
    {
        var temp = Path.Combine(Path.GetTempPath(), $"paddle_{Guid.NewGuid():N}.png");
        await File.WriteAllBytesAsync(temp, imageData, ct);
        try
        {
            return await RecognizeAsync(temp, profile, ct);
        }
        finally
        {
            // The temp file is deleted even after failure or cancellation, and delete errors are
            // ignored.
            try { File.Delete(temp); } catch { }
        }
    }

    public void Dispose()
    {
    }
}
