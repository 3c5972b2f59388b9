using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace RenreLin.Application.Tests;

internal static class NativePreload
{
    // OpenCvSharpExtern exports its own built-in libpng and also links Debian's libpng16: when it loads first,
    // libpng16 binds its own png_* calls to OpenCV's copy and Leptonica's PNG reading (Tesseract) crashes.
    // Loading libpng16 on its own first keeps its calls inside itself.
    [ModuleInitializer]
    internal static void LoadLibpng()
    {
        // TryLoad means a missing libpng16 does not stop the tests from starting; on other systems
        // nothing is loaded.
        if (OperatingSystem.IsLinux())
            NativeLibrary.TryLoad("libpng16.so.16", out _);
    }
}
