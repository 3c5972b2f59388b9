/*
 * OCR output as a three-level hierarchy: a block holds lines and each line holds words. Every
 * level carries an integer pixel box (X, Y, Width, Height). Lines and words add text and
 * confidence, and words also carry a NeedsReview flag. The Lines and Words lists start empty.
 */
namespace RenreLin.Ocr.Abstractions;

public class OcrBlock
{
    public int Index { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public List<OcrLine> Lines { get; set; } = new();
}

public class OcrLine
{
    public int Index { get; set; }
    public string Text { get; set; } = string.Empty;
    public double Confidence { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public List<OcrWord> Words { get; set; } = new();
}

public class OcrWord
{
    public string Text { get; set; } = string.Empty;
    public double Confidence { get; set; }
    public bool NeedsReview { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
}
