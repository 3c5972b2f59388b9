/*
 * Finds or obtains one Tesseract .traineddata file for each required language so OCR has a usable
 * data folder. EnsureTessdataAsync checks, in order, the folder shipped beside the app, the
 * per-user folder, a partial copy from the shipped folder into the user folder, and finally an
 * HTTP download of whatever is still missing into the user folder. The folder that passes is
 * stored in _activeTessdataPath, which TessdataPath exposes. TessdataStatus reports which step
 * succeeded, or lists the languages still missing.
 */
using System.IO;
using System.Net.Http;
using RenreLin.Application.Services;
using RenreLin.Shared;

namespace RenreLin.Services;

/// <summary>
/// Ensures tessdata (Tesseract language data) is available.
/// Downloads missing languages on first run with progress reporting.
/// </summary>
public class TessdataInitializer
{
    /// <summary>
    /// Drives the completeness checks, the copy and the download; each code maps to a file named
    /// code plus ".traineddata", e.g. "eng" becomes eng.traineddata.
    /// </summary>
    private static readonly string[] RequiredLanguages = ["eng", "vie"];

    // GitHub source for tessdata_fast (faster, smaller files)
    private static readonly string TessdataBaseUrl = "https://github.com/tesseract-ocr/tessdata_fast/raw/main/";

    private readonly string _userTessdataPath;
    private readonly string _bundledTessdataPath;
    /// <summary>
    /// Null until EnsureTessdataAsync finds a complete folder, and still null after a failed run,
    /// so TessdataPath falls back to the user folder in both cases.
    /// </summary>
    private string _activeTessdataPath;

    /// <summary>
    /// Only fixes the two candidate folders; nothing is read from or written to disk here.
    /// </summary>
    public TessdataInitializer()
    {
        _userTessdataPath = AppPaths.UserTessdataRoot;

        var baseDir = AppContext.BaseDirectory;
        _bundledTessdataPath = Path.Combine(baseDir, "tessdata");
    }

    /// <summary>
    /// Returns the path to use as TESSDATA_PREFIX.
    /// Uses the path chosen during initialization; falls back to user-writable path.
    /// </summary>
    public string TessdataPath => _activeTessdataPath ?? _userTessdataPath;

    /// <summary>
    /// Checks and ensures tessdata is available, downloading if needed.
    /// Returns a status object with info about what happened.
    /// </summary>
    public async Task<TessdataStatus> EnsureTessdataAsync(IProgress<string>? progress = null, CancellationToken ct = default)
    {
        // 1. Check bundled path first
        if (IsTessdataComplete(_bundledTessdataPath))
        {
            // The shipped folder takes priority even when the user folder is also complete.
            _activeTessdataPath = _bundledTessdataPath;
            var msg = LocalizationService.Instance["tess.S001"];
            progress?.Report(msg);
            return new TessdataStatus { IsReady = true, Message = msg, Source = "bundled" };
        }

        // 2. Check user-writable path (already downloaded previously)
        if (IsTessdataComplete(_userTessdataPath))
        {
            _activeTessdataPath = _userTessdataPath;
            var msg = LocalizationService.Instance["tess.S003"];
            progress?.Report(msg);
            return new TessdataStatus { IsReady = true, Message = msg, Source = "user" };
        }

        // 3. Try to copy from bundled (partial copy)
        CopyAvailableFromBundled(progress);

        // Re-checked because the copy may have filled the gaps, e.g. the shipped folder holds only
        // eng and the user folder already has vie.
        if (IsTessdataComplete(_userTessdataPath))
        {
            _activeTessdataPath = _userTessdataPath;
            var msg = LocalizationService.Instance["tess.S002"];
            progress?.Report(msg);
            return new TessdataStatus { IsReady = true, Message = msg, Source = "bundled-copy" };
        }

        // 4. Download missing languages
        Directory.CreateDirectory(_userTessdataPath);

        // Computed after the copy, so only files found in neither folder are downloaded; with both
        // absent the progress text lists "eng, vie".
        var missing = GetMissingLanguages(_userTessdataPath);
        progress?.Report(LocalizationService.Instance.Format("te2I.T003", string.Join(", ", missing)));

        using var httpClient = new HttpClient();
        httpClient.Timeout = TimeSpan.FromMinutes(5);

        var errors = new List<string>();
        int downloadedCount = 0;

        foreach (var lang in missing)
        {
            // Cancellation is also passed to GetAsync and CopyToAsync, but a cancel raised there
            // is caught below as an ordinary per-language error; this check then throws before the
            // next language starts.
            ct.ThrowIfCancellationRequested();

            var url = TessdataBaseUrl + lang + ".traineddata";
            var filePath = Path.Combine(_userTessdataPath, lang + ".traineddata");

            progress?.Report(LocalizationService.Instance.Format("tessI.T001", lang));

            try
            {
                // ResponseHeadersRead lets the body stream straight to disk instead of being
                // buffered in memory first.
                using var response = await httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
                response.EnsureSuccessStatusCode();

                // Download to temp then move
                var tempPath = filePath + ".tmp";
                // Writing to a .tmp name keeps a partial file from ever carrying the .traineddata
                // name that IsTessdataComplete looks for.
                await using (var fs = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    await response.Content.CopyToAsync(fs, ct);
                }

                // Replace the target file
                File.Move(tempPath, filePath, overwrite: true);
                // Counts successful downloads only, so if just vie was missing the success message
                // reports 1.
                downloadedCount++;
                progress?.Report(LocalizationService.Instance.Format("tessI.T002", lang));
            }
            catch (Exception ex)
            {
                // A failed language is recorded and the loop continues with the remaining
                // languages.
                var errMsg = LocalizationService.Instance.Format("tessI.T003", lang, ex.Message);
                errors.Add(errMsg);

                // Clean up temp file on failure
                try
                {
                    var tempPath = filePath + ".tmp";
                    if (File.Exists(tempPath)) File.Delete(tempPath);
                }
                catch { }
            }
        }

        // Readiness is decided by the files on disk, not by whether the errors list is empty.
        if (IsTessdataComplete(_userTessdataPath))
        {
            _activeTessdataPath = _userTessdataPath;
            var successMsg = LocalizationService.Instance.Format("tessI.T004", downloadedCount);
            progress?.Report(successMsg);
            return new TessdataStatus { IsReady = true, Message = successMsg, Source = "downloaded" };
        }

        // The failure message names the languages still absent and both folders that were
        // searched.
        var stillMissing = GetMissingLanguages(_userTessdataPath);
        var failMsg = LocalizationService.Instance.Format("te2I.T001", string.Join(", ", stillMissing)) + LocalizationService.Instance["te2I.T002"] + LocalizationService.Instance.Format("tessI.T005", _bundledTessdataPath) + LocalizationService.Instance.Format("tessI.T006", _userTessdataPath);
        progress?.Report(failMsg);
        return new TessdataStatus { IsReady = false, Message = failMsg, MissingLanguages = stillMissing };
    }

    /// <summary>
    /// Copies only files the user folder lacks and never overwrites one; copy failures are ignored,
    /// leaving the caller's completeness check to decide the outcome.
    /// </summary>
    private void CopyAvailableFromBundled(IProgress<string>? progress)
    {
        if (!Directory.Exists(_bundledTessdataPath))
            return;

        Directory.CreateDirectory(_userTessdataPath);

        foreach (var lang in RequiredLanguages)
        {
            var src = Path.Combine(_bundledTessdataPath, lang + ".traineddata");
            var dst = Path.Combine(_userTessdataPath, lang + ".traineddata");

            if (File.Exists(src) && !File.Exists(dst))
            {
                try
                {
                    File.Copy(src, dst, overwrite: false);
                    progress?.Report(LocalizationService.Instance.Format("tessI.T007", lang));
                }
                catch (Exception)
                {
                    // Best effort: keep going
                }
            }
        }
    }

    /// <summary>
    /// Checks if all required language files exist in the bundled or user path.
    /// </summary>
    public bool IsTessdataReady() =>
        IsTessdataComplete(_bundledTessdataPath) || IsTessdataComplete(_userTessdataPath);

    /// <summary>
    /// Checks only that each file exists, not its size or content.
    /// </summary>
    private static bool IsTessdataComplete(string path) =>
        Directory.Exists(path) &&
        RequiredLanguages.All(lang => File.Exists(Path.Combine(path, lang + ".traineddata")));

    /// <summary>
    /// Skips the directory check, so for a folder that does not exist every required language
    /// counts as missing.
    /// </summary>
    private static List<string> GetMissingLanguages(string path) =>
        RequiredLanguages.Where(lang => !File.Exists(Path.Combine(path, lang + ".traineddata"))).ToList();
}

/// <summary>
/// Result of tessdata initialization check/setup.
/// </summary>
public class TessdataStatus
{
    public bool IsReady { get; set; }
    public string Message { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty; // "bundled", "user", "bundled-copy", "downloaded"
    /// <summary>
    /// Filled only when IsReady is false; on success it stays an empty list.
    /// </summary>
    public List<string> MissingLanguages { get; set; } = [];
}
