using System;

namespace RenreLin.Scanner.Abstractions
{
    /// <summary>
    /// Represents a scanned image page
    /// </summary>
    public class ScannedPage
    {
        /// <summary>
        /// File path to the saved scan image
        /// </summary>
        public string? FilePath { get; set; }

        /// <summary>
        /// Raw image data
        /// </summary>
        public byte[] ImageData { get; set; } = Array.Empty<byte>();

        /// <summary>
        /// Image width in pixels
        /// </summary>
        public int Width { get; set; }

        /// <summary>
        /// Image height in pixels
        /// </summary>
        public int Height { get; set; }

        /// <summary>
        /// Image resolution in DPI
        /// </summary>
        public int Dpi { get; set; }

        /// <summary>
        /// Page index in the scan session (0-based)
        /// </summary>
        public int PageIndex { get; set; }

        /// <summary>
        /// Which physical side of the sheet this page is (defaults to "Front").
        /// </summary>
        public string Side { get; set; } = "Front";
    }
}
