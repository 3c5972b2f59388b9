// Stand-in for the Tesseract .NET wrapper's ResultIterator (and the page iterator under it).
// An empty page has no iterator: then every call does nothing.
namespace Tesseract;

public sealed class ResultIterator : IDisposable
{
    private IntPtr _handle;
    private readonly IntPtr _page;

    internal ResultIterator(IntPtr handle)
    {
        _handle = handle;
        _page = handle == IntPtr.Zero ? IntPtr.Zero : Native.TessResultIteratorGetPageIterator(handle);
    }

    public void Begin()
    {
        if (_page != IntPtr.Zero)
            Native.TessPageIteratorBegin(_page);
    }

    public bool Next(PageIteratorLevel level) =>
        _page != IntPtr.Zero && Native.TessPageIteratorNext(_page, (int)level) != 0;

    public bool IsAtBeginningOf(PageIteratorLevel level) =>
        _page != IntPtr.Zero && Native.TessPageIteratorIsAtBeginningOf(_page, (int)level) != 0;

    public bool TryGetBoundingBox(PageIteratorLevel level, out Rect bounds)
    {
        if (_page != IntPtr.Zero
            && Native.TessPageIteratorBoundingBox(_page, (int)level, out var left, out var top, out var right, out var bottom) != 0)
        {
            bounds = new Rect(left, top, right - left, bottom - top);
            return true;
        }

        bounds = default;
        return false;
    }

    public string? GetText(PageIteratorLevel level) =>
        _handle == IntPtr.Zero ? null : Native.TakeText(Native.TessResultIteratorGetUTF8Text(_handle, (int)level));

    public float GetConfidence(PageIteratorLevel level) =>
        _handle == IntPtr.Zero ? 0f : Native.TessResultIteratorConfidence(_handle, (int)level);

    public void Dispose()
    {
        if (_handle == IntPtr.Zero)
            return;

        Native.TessResultIteratorDelete(_handle);
        _handle = IntPtr.Zero;
    }
}
