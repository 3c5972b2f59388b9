// Stand-in for the Tesseract .NET wrapper (not served here): P/Invoke bindings to the
// Tesseract C API (libtesseract.so.5) and Leptonica (liblept.so.5) as Debian installs them.
using System.Reflection;
using System.Runtime.InteropServices;

namespace Tesseract;

internal static class Native
{
    private const string Tess = "tesseract";
    private const string Lept = "leptonica";

    private static readonly Dictionary<string, string[]> Candidates = new()
    {
        [Tess] = ["libtesseract.so.5", "libtesseract.so", "tesseract50", "libtesseract.5.dylib"],
        [Lept] = ["liblept.so.5", "libleptonica.so.6", "liblept.so", "leptonica-1.82.0", "libleptonica.6.dylib"],
    };

    static Native() => NativeLibrary.SetDllImportResolver(typeof(Native).Assembly, Resolve);

    private static IntPtr Resolve(string libraryName, Assembly assembly, DllImportSearchPath? searchPath)
    {
        if (!Candidates.TryGetValue(libraryName, out var names))
            return IntPtr.Zero;

        foreach (var name in names)
        {
            if (NativeLibrary.TryLoad(name, assembly, searchPath, out var handle))
                return handle;
        }

        return IntPtr.Zero;
    }

    internal static string? TakeText(IntPtr text)
    {
        if (text == IntPtr.Zero)
            return null;

        try { return Marshal.PtrToStringUTF8(text); }
        finally { TessDeleteText(text); }
    }

    [DllImport(Tess)] internal static extern IntPtr TessBaseAPICreate();
    [DllImport(Tess)] internal static extern void TessBaseAPIDelete(IntPtr handle);
    [DllImport(Tess)] internal static extern void TessBaseAPIEnd(IntPtr handle);
    [DllImport(Tess)] internal static extern int TessBaseAPIInit2(IntPtr handle, [MarshalAs(UnmanagedType.LPUTF8Str)] string datapath, [MarshalAs(UnmanagedType.LPUTF8Str)] string language, int oem);
    [DllImport(Tess)] internal static extern int TessBaseAPISetVariable(IntPtr handle, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, [MarshalAs(UnmanagedType.LPUTF8Str)] string value);
    [DllImport(Tess)] internal static extern void TessBaseAPISetPageSegMode(IntPtr handle, int mode);
    [DllImport(Tess)] internal static extern void TessBaseAPISetImage2(IntPtr handle, IntPtr pix);
    [DllImport(Tess)] internal static extern int TessBaseAPIRecognize(IntPtr handle, IntPtr monitor);
    [DllImport(Tess)] internal static extern IntPtr TessBaseAPIGetUTF8Text(IntPtr handle);
    [DllImport(Tess)] internal static extern IntPtr TessBaseAPIGetHOCRText(IntPtr handle, int pageNumber);
    [DllImport(Tess)] internal static extern int TessBaseAPIMeanTextConf(IntPtr handle);
    [DllImport(Tess)] internal static extern IntPtr TessBaseAPIGetIterator(IntPtr handle);
    [DllImport(Tess)] internal static extern void TessBaseAPIClear(IntPtr handle);
    [DllImport(Tess)] internal static extern void TessDeleteText(IntPtr text);

    [DllImport(Tess)] internal static extern void TessResultIteratorDelete(IntPtr handle);
    [DllImport(Tess)] internal static extern IntPtr TessResultIteratorGetPageIterator(IntPtr handle);
    [DllImport(Tess)] internal static extern IntPtr TessResultIteratorGetUTF8Text(IntPtr handle, int level);
    [DllImport(Tess)] internal static extern float TessResultIteratorConfidence(IntPtr handle, int level);
    [DllImport(Tess)] internal static extern void TessPageIteratorBegin(IntPtr handle);
    [DllImport(Tess)] internal static extern int TessPageIteratorNext(IntPtr handle, int level);
    [DllImport(Tess)] internal static extern int TessPageIteratorIsAtBeginningOf(IntPtr handle, int level);
    [DllImport(Tess)] internal static extern int TessPageIteratorBoundingBox(IntPtr handle, int level, out int left, out int top, out int right, out int bottom);

    [DllImport(Lept)] internal static extern IntPtr pixRead([MarshalAs(UnmanagedType.LPUTF8Str)] string filename);
    [DllImport(Lept)] internal static extern IntPtr pixReadMem(byte[] data, UIntPtr size);
    [DllImport(Lept)] internal static extern int pixGetWidth(IntPtr pix);
    [DllImport(Lept)] internal static extern int pixGetHeight(IntPtr pix);
    [DllImport(Lept)] internal static extern void pixDestroy(ref IntPtr pix);
}
