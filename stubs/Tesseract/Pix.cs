// Stand-in for the Tesseract .NET wrapper's Pix: a Leptonica image (liblept.so.5).
namespace Tesseract;

public sealed class Pix : IDisposable
{
    private IntPtr _handle;

    private Pix(IntPtr handle) => _handle = handle;

    internal IntPtr Handle => _handle;

    public int Width => Native.pixGetWidth(_handle);
    public int Height => Native.pixGetHeight(_handle);

    public static Pix LoadFromFile(string filename)
    {
        var handle = Native.pixRead(filename);
        if (handle == IntPtr.Zero)
            throw new IOException($"Failed to load image '{filename}'.");
        return new Pix(handle);
    }

    public static Pix LoadFromMemory(byte[] bytes)
    {
        var handle = Native.pixReadMem(bytes, (UIntPtr)bytes.Length);
        if (handle == IntPtr.Zero)
            throw new IOException("Failed to load image from memory.");
        return new Pix(handle);
    }

    public void Dispose()
    {
        if (_handle != IntPtr.Zero)
            Native.pixDestroy(ref _handle);
    }
}
