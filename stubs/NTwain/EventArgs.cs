// Stand-in for NTwain's transfer event arguments.
namespace NTwain;

public class TransferReadyEventArgs : EventArgs
{
    public bool CancelAll { get; set; }
    public bool CancelCurrent { get; set; }
}

public class DataTransferredEventArgs : EventArgs
{
    private readonly byte[]? _imageData;

    public DataTransferredEventArgs(IntPtr nativeData, byte[]? imageData)
    {
        NativeData = nativeData;
        _imageData = imageData;
    }

    public IntPtr NativeData { get; }

    /// <summary>
    /// Wraps the bytes passed to the constructor and never reads NativeData, whereas NTwain reads
    /// the image from that native handle.
    /// </summary>
    public Stream? GetNativeImageStream() => _imageData is null ? null : new MemoryStream(_imageData, writable: false);
}

public class TransferCanceledEventArgs : EventArgs
{
}

public class TransferErrorEventArgs : EventArgs
{
    public TransferErrorEventArgs(Exception? exception)
    {
        Exception = exception;
    }

    public Exception? Exception { get; }
}
