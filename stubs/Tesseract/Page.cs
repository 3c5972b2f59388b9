// Stand-in for the Tesseract .NET wrapper's Page: the recognised result held by the engine's TessBaseAPI.
namespace Tesseract;

public sealed class Page : IDisposable
{
    private readonly IntPtr _api;
    private bool _disposed;

    internal Page(IntPtr api) => _api = api;

    public string GetText() => Native.TakeText(Native.TessBaseAPIGetUTF8Text(_api)) ?? string.Empty;

    public float GetMeanConfidence() => Native.TessBaseAPIMeanTextConf(_api) / 100f;

    public string GetHOCRText(int pageNum) => Native.TakeText(Native.TessBaseAPIGetHOCRText(_api, pageNum)) ?? string.Empty;

    public ResultIterator GetIterator() => new(Native.TessBaseAPIGetIterator(_api));

    public void Dispose()
    {
        if (_disposed)
            return;

        Native.TessBaseAPIClear(_api);
        _disposed = true;
    }
}
