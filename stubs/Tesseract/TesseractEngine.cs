// Stand-in for the Tesseract .NET wrapper's TesseractEngine: a TessBaseAPI of libtesseract.so.5.
namespace Tesseract;

public sealed class TesseractEngine : IDisposable
{
    private IntPtr _handle;

    public TesseractEngine(string datapath, string language, EngineMode engineMode)
    {
        _handle = Native.TessBaseAPICreate();
        if (Native.TessBaseAPIInit2(_handle, datapath, language, (int)engineMode) != 0)
        {
            Dispose();
            throw new InvalidOperationException($"Failed to initialise tesseract engine ('{language}' in '{datapath}').");
        }
    }

    public bool SetVariable(string name, string value) => Native.TessBaseAPISetVariable(_handle, name, value) != 0;

    /// <summary>
    /// The wrapper throws while an earlier Page is still undisposed, but this stub starts a new
    /// recognition on the shared handle at once.
    /// </summary>
    public Page Process(Pix image, PageSegMode? pageSegMode = null)
    {
        Native.TessBaseAPISetPageSegMode(_handle, (int)(pageSegMode ?? PageSegMode.Auto));
        Native.TessBaseAPISetImage2(_handle, image.Handle);
        if (Native.TessBaseAPIRecognize(_handle, IntPtr.Zero) != 0)
        {
            Native.TessBaseAPIClear(_handle);
            throw new InvalidOperationException("Failed to recognise image.");
        }
        return new Page(_handle);
    }

    public void Dispose()
    {
        if (_handle == IntPtr.Zero)
            return;

        Native.TessBaseAPIEnd(_handle);
        Native.TessBaseAPIDelete(_handle);
        _handle = IntPtr.Zero;
    }
}
