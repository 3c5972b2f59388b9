using System.Threading;
using System.Threading.Tasks;

namespace RenreLin.Pdf;

/// <summary>
/// Abstraction for PDF-to-DOCX conversion engines.
/// Each implementation wraps an external tool or library.
/// </summary>
public interface IPdfToWordConverter
{
    /// <summary>Human-readable name for logging and UI.</summary>
    string EngineName { get; }

    /// <summary>Returns true if the engine's external dependency is available.</summary>
    bool IsExternalEngineAvailable();

    /// <summary>
    /// Converts a PDF file to DOCX asynchronously.
    /// </summary>
    /// <param name="inputPdfPath">Full path to the source PDF.</param>
    /// <param name="outputDocxPath">Full path for the output DOCX.</param>
    /// <param name="removeImages">If true, strips images after conversion.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The path to the converted DOCX file.</returns>
    Task<string> ConvertPdfToDocxAsync(
        string inputPdfPath,
        string outputDocxPath,
        bool removeImages = true,
        CancellationToken ct = default);
}
