using System.Text;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;

namespace RenreLin.Pdf;

/// <summary>
/// Trích xuất văn bản từ PDF text-only bằng ContentReader.
/// Hỗ trợ: Tj, ', ", TJ, T*, ET operators.
/// </summary>
public static class PdfTextExtractor
{
    /// <summary>
    /// Trích xuất toàn bộ text từ file PDF.
    /// </summary>
    public static string ExtractText(string pdfPath)
    {
        // A missing file and a failed read both return an empty string, so callers cannot tell
        // them apart.
        if (!File.Exists(pdfPath))
            return string.Empty;

        try
        {
            using var document = PdfReader.Open(pdfPath, PdfDocumentOpenMode.Import);
            var sb = new StringBuilder();

            for (int i = 0; i < document.PageCount; i++)
            {
                var page = document.Pages[i];
                var text = ExtractTextFromPage(page);
                // Pages with only whitespace are skipped, and a blank line separates the text of
                // consecutive pages.
                if (!string.IsNullOrWhiteSpace(text))
                {
                    if (sb.Length > 0) sb.AppendLine();
                    sb.AppendLine(text);
                }
            }

            return sb.ToString();
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Trả về danh sách text từng trang.
    /// </summary>
    public static List<string> ExtractPages(string pdfPath)
    {
        var result = new List<string>();
        if (!File.Exists(pdfPath)) return result;

        try
        {
            using var document = PdfReader.Open(pdfPath, PdfDocumentOpenMode.Import);
            for (int i = 0; i < document.PageCount; i++)
            {
                var text = ExtractTextFromPage(document.Pages[i]);
                // An empty string is added even for pages without text, so list index i stays page
                // i+1.
                result.Add(text);
            }
        }
        catch (Exception)
        {
            // Trả về các trang đã đọc được nếu lỗi
        }

        return result;
    }

    /// <summary>
    /// Trích xuất text từ một trang PDF bằng ContentReader.
    /// </summary>
    public static string ExtractTextFromPage(PdfPage page)
    {
        try
        {
            var content = ContentReader.ReadContent(page);
            var sb = new StringBuilder();
            ExtractFromSequence(content, sb);
            // Trim removes the trailing space or newline that every text operator leaves behind.
            return sb.ToString().Trim();
        }
        catch
        {
            return string.Empty;
        }
    }

    private static void ExtractFromSequence(CSequence sequence, StringBuilder sb)
    {
        foreach (var item in sequence)
        {
            if (item is COperator op)
            {
                var opName = op.OpCode.Name;

                // Tj: hiển thị text string
                if (opName == "Tj" || opName == "'" || opName == "\"")
                {
                    foreach (var operand in op.Operands)
                    {
                        if (operand is CString cs)
                        {
                            // Each string operand is followed by a space. For ' and " the line
                            // also ends, because both operators move to the next line before
                            // drawing.
                            sb.Append(cs.Value).Append(' ');
                        }
                    }
                    if (opName == "'" || opName == "\"")
                        sb.AppendLine();
                }
                // TJ: hiển thị text với array (adjustments)
                else if (opName == "TJ")
                {
                    foreach (var operand in op.Operands)
                    {
                        if (operand is CSequence array)
                        {
                            // Numeric kerning entries in the array are ignored, so the pieces of
                            // one word are joined without spaces. A single space follows the whole
                            // array.
                            ExtractFromSequence(array, sb);
                        }
                        else if (operand is CString cs)
                        {
                            sb.Append(cs.Value);
                        }
                    }
                    sb.Append(' ');
                }
                // ET: kết thúc text object
                else if (opName == "ET" || opName == "T*")
                {
                    sb.AppendLine();
                }
                // Td, TD, Tm, TL: layout operators — không cần xử lý gì thêm
            }
            else if (item is CString cs)
            {
                // Bare strings, such as the elements of a TJ array, are appended with no
                // separator.
                sb.Append(cs.Value);
            }
        }
    }
}
