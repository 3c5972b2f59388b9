/*
 * Mutable settings passed to each RecognizeAsync call; every property except CharacterWhitelist
 * has a default, so a new OcrProfile() can be used as is.
 */
namespace RenreLin.Ocr.Abstractions;

public class OcrProfile
{
    public string Name { get; set; } = "Default";
    public string Languages { get; set; } = "vie+eng";
    public bool EnablePreprocessing { get; set; } = true;
    public bool EnableOrientationDetection { get; set; } = true;
    public int ConfidenceThreshold { get; set; } = 80;
    public int PageSegmentationMode { get; set; } = 3;
    public int OcrEngineMode { get; set; } = 3;
    public bool OutputHocr { get; set; } = true;
    /// <summary>
    /// Null by default, meaning no whitelist is set.
    /// </summary>
    public string? CharacterWhitelist { get; set; }
}
