using System;

namespace RenreLin.Scanner.Abstractions
{
    /// <summary>
    /// Event arguments for scan progress updates
    /// </summary>
    public class ScanProgressEventArgs : EventArgs
    {
        /// <summary>
        /// Current page number being scanned (1-based)
        /// </summary>
        public int CurrentPage { get; set; }

        /// <summary>
        /// Total pages to scan (null if unknown)
        /// </summary>
        public int? TotalPages { get; set; }

        /// <summary>
        /// Progress message
        /// </summary>
        public string? Message { get; set; }
    }

    /// <summary>
    /// Event arguments for scan errors
    /// </summary>
    public class ScanErrorEventArgs : EventArgs
    {
        /// <summary>
        /// Exception that occurred during scanning
        /// </summary>
        public Exception? Exception { get; set; }

        /// <summary>
        /// Human-readable error message
        /// </summary>
        public string ErrorMessage { get; set; } = string.Empty;

        /// <summary>
        /// Whether the error is fatal (scan must be aborted)
        /// </summary>
        public bool IsFatal { get; set; }
    }
}
