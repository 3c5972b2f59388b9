using System;
using System.Collections.Generic;

namespace RenreLin.Scanner.Abstractions
{
    /// <summary>
    /// Represents the capabilities of a scanner device
    /// </summary>
    public class ScannerCapabilities
    {
        /// <summary>
        /// Supports flatbed scanning
        /// </summary>
        public bool SupportsFlatbed { get; set; }

        /// <summary>
        /// Supports automatic document feeder (ADF)
        /// </summary>
        public bool SupportsAdf { get; set; }

        /// <summary>
        /// Supports duplex scanning (double-sided)
        /// </summary>
        public bool SupportsDuplex { get; set; }

        /// <summary>
        /// Supports double-feed detection
        /// </summary>
        public bool SupportsDoubleFeedDetection { get; set; }

        /// <summary>
        /// Supports barcode reading
        /// </summary>
        public bool SupportsBarcode { get; set; }

        /// <summary>
        /// Supports patch code reading
        /// </summary>
        public bool SupportsPatchCode { get; set; }

        /// <summary>
        /// Supports long paper scanning
        /// </summary>
        public bool SupportsLongPaper { get; set; }

        /// <summary>
        /// Supports simultaneous multi-stream scanning
        /// </summary>
        public bool SupportsMultiStream { get; set; }

        /// <summary>
        /// Supported resolutions in DPI
        /// </summary>
        public IReadOnlyList<int> SupportedResolutions { get; set; } = Array.Empty<int>();

        /// <summary>
        /// Supported paper sizes (e.g., "A4", "Letter", "Legal")
        /// </summary>
        public IReadOnlyList<string> SupportedPaperSizes { get; set; } = Array.Empty<string>();

        /// <summary>
        /// Supported color modes (e.g., "Color", "Grayscale", "BlackAndWhite")
        /// </summary>
        public IReadOnlyList<string> SupportedColorModes { get; set; } = Array.Empty<string>();

        /// <summary>
        /// Supported brightness range (min, max)
        /// </summary>
        public int MinBrightness { get; set; } = -100;
        /// <summary>
        /// Upper bound paired with MinBrightness. When a driver reports nothing, the defaults give
        /// a symmetric range of -100..100, which is 201 steps with 0 at the midpoint.
        /// </summary>
        public int MaxBrightness { get; set; } = 100;

        /// <summary>
        /// Supported contrast range (min, max)
        /// </summary>
        public int MinContrast { get; set; } = -100;
        /// <summary>
        /// Upper bound paired with MinContrast. It uses the same -100..100 default span as
        /// brightness, so 0 is the neutral midpoint for both when a driver gives no range.
        /// </summary>
        public int MaxContrast { get; set; } = 100;
    }
}
