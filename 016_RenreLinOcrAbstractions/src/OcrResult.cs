/*
 * Outcome of one recognition: the text, its blocks, optional hOCR output, mean confidence and
 * duration, with Success and ErrorMessage reporting failure.
 */
namespace RenreLin.Ocr.Abstractions;

public class OcrResult
{
    /// <summary>
    /// Strings and Blocks start empty, not null; only HocrOutput and ErrorMessage can be null.
    /// </summary>
    public string ImagePath { get; set; } = string.Empty;
    public string Languages { get; set; } = string.Empty;
    public string FullText { get; set; } = string.Empty;
    public List<OcrBlock> Blocks { get; set; } = new();
    public string? HocrOutput { get; set; }
    public double MeanConfidence { get; set; }
    public TimeSpan Duration { get; set; }
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}
