using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace RenreLin.Scanner.Abstractions
{
    /// <summary>
    /// Represents a scanner driver interface (TWAIN, WIA, ISIS, SANE)
    /// </summary>
    public interface IScannerProvider
    {
        /// <summary>
        /// Interface name (e.g., "TWAIN", "WIA", "ISIS", "SANE")
        /// </summary>
        string InterfaceName { get; }

        /// <summary>
        /// Indicates if this provider is available on the current platform
        /// </summary>
        bool IsAvailable { get; }

        /// <summary>
        /// Retrieves available scanners that support this interface
        /// </summary>
        /// <param name="ct">Cancellation token</param>
        /// <returns>List of available scanners</returns>
        Task<IReadOnlyList<ScannerInfo>> GetAvailableScannersAsync(CancellationToken ct = default);

        /// <summary>
        /// Opens a connection to a specific scanner
        /// </summary>
        /// <param name="scanner">Scanner information</param>
        /// <param name="ct">Cancellation token</param>
        /// <returns>Connected scanner device</returns>
        Task<IScannerDevice> OpenAsync(ScannerInfo scanner, CancellationToken ct = default);

        /// <summary>
        /// True when the provider simulates scanning instead of using physical hardware.
        /// </summary>
        bool IsSimulation => false;

        /// <summary>
        /// The most recent diagnostic reason GetAvailableScannersAsync returned empty (for UI
        /// logging). Null when no reason is known.
        /// </summary>
        string? LastFailureReason => null;
    }

    /// <summary>
    /// Represents a connected scanner device
    /// </summary>
    public interface IScannerDevice : System.IDisposable
    {
        /// <summary>
        /// Scanner device information
        /// </summary>
        ScannerInfo Info { get; }

        /// <summary>
        /// Scanner capabilities
        /// </summary>
        ScannerCapabilities Capabilities { get; }

        /// <summary>
        /// Indicates if the device is still connected
        /// </summary>
        bool IsConnected { get; }

        /// <summary>
        /// Applies scan profile settings to the device
        /// </summary>
        /// <param name="profile">Scan profile configuration</param>
        /// <param name="ct">Cancellation token</param>
        Task ApplyProfileAsync(Domain.Entities.ScanProfile profile, CancellationToken ct = default);

        /// <summary>
        /// Initiates scanning and yields pages as they are acquired
        /// </summary>
        /// <param name="ct">Cancellation token</param>
        /// <returns>Async enumerable of scanned pages</returns>
        System.Collections.Generic.IAsyncEnumerable<ScannedPage> ScanAsync(CancellationToken ct = default);

        /// <summary>
        /// Event raised when scan progress is updated
        /// </summary>
        event System.EventHandler<ScanProgressEventArgs>? Progress;

        /// <summary>
        /// Event raised when a scan error occurs
        /// </summary>
        event System.EventHandler<ScanErrorEventArgs>? Error;

        /// <summary>
        /// True when source is ADF/feeder and paper is detected, false when empty,
        /// null when unknown (flatbed, driver does not expose status).
        /// </summary>
        Task<bool?> HasPaperInFeederAsync(CancellationToken ct = default) => Task.FromResult<bool?>(null);
    }
}
