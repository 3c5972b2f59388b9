using System.Runtime.InteropServices;

namespace RenreLin.Application.Services;

/// <summary>
/// Phân loại lỗi phổ biến của dòng máy scan văn thư (Fujitsu, Kodak,
/// Epson, Canon…) từ một exception. Phục vụ việc hướng dẫn người dùng
/// theo hướng dẫn của từng model thay vì chỉ hiện hộp thoại chung chung.
///
/// Nguồn lỗi đến từ hai nguồn ổn định:
///  - WIA (Windows Image Acquisition) COM trả <c>HRESULT</c> cụ thể —
///    đây là lớp chuẩn Windows giao tiếp với máy scan, gồm các mã rõ
///    ràng như <c>WIA_ERROR_PAPER_JAM</c>, <c>WIA_ERROR_PAPER_EMPTY</c>,
///    <c>WIA_ERROR_OFFLINE</c>… Hầu hết dòng văn thư của Fujitsu (fi-71xx,
///    fi-74xx, fi-76xx…), Kodak Alaris (i3000/i4000/i5000 series) và
///    Epson DS-2 (ES-500W/ES-770W…) chạy WIA nên đa số lỗi phần cứng đều
///    lộ qua dải mã này.
///  - TWAIN driver trả về trạng thái <c>MSG_ENDOFFILE</c> = "Scan Source
///    not ready"/paper status — ghi nhận kế bên qua chuỗi lỗi của driver.
///
/// Lớp phân loại thuần túy (không phụ thuộc WPF/UI): dễ kiểm thử, và có
/// thể tái sử dụng ở cả ScanViewModel lẫn màn admin.
/// </summary>
public static class ScannerErrorClassifier
{
    // Mã HRESULT WIA (Wia.h). Khai báo lại thành uint để so sánh trực tiếp
    // với COMException.ErrorCode mà không cần import lớp Wia — giữ cho
    // project chỉ tham chiếu framework + RenreLin.Scanner.Abstractions.
    public const uint WiaGeneral             = 0x80210001;
    public const uint WiaPaperJam            = 0x80210002;
    public const uint WiaPaperEmpty          = 0x80210003;
    public const uint WiaPaperProblem        = 0x80210004;
    public const uint WiaOffline             = 0x80210005;
    public const uint WiaBusy                = 0x80210006;
    public const uint WiaWarmingUp           = 0x80210007;
    public const uint WiaUserIntervention    = 0x80210008;
    public const uint WiaCommunication       = 0x8021000A;
    public const uint WiaDeviceLocked        = 0x8021000D;
    public const uint WiaDriverException     = 0x8021000E;
    public const uint WiaCoverOpen           = 0x80210016;

    /// <summary>
    /// Phân loại một exception WIA (hoặc bất kỳ) thành loại lỗi thân
    /// thiện với người dùng. Luôn trả <see cref="ScannerErrorKind.Unknown"/>
    /// thay vì ném lại lỗi — phần lớn gọi trong khối catch.
    /// </summary>
    public static ScannerErrorKind Classify(Exception ex)
    {
        // Walks from the outermost exception inward and returns the first recognised kind.
        // Wrappers such as TargetInvocationException therefore still reach the COM error inside
        // them.
        for (var cur = ex; cur != null; cur = cur.InnerException)
        {
            if (cur is COMException com)
            {
                // HResult is a signed int, but the WIA constants above are uint values with the
                // top bit set. The unchecked cast reinterprets the bits without an overflow check:
                // -2145320958 becomes 0x80210002, which is PaperJam.
                var viaCom = FromHResult(unchecked((uint)com.HResult));
                // Any code FromHResult doesn't recognise maps to Unknown. The check falls through
                // to the message test only when that result equals the enum's zero value.
                if (viaCom != default) return viaCom;
            }

            // This runs even for a COMException whose code was unrecognised, because drivers may
            // reuse a generic HRESULT and put the real cause only in the text.
            var viaMsg = FromMessage(cur.Message);
            if (viaMsg != default) return viaMsg;
        }
        // Also reached when ex is null, since the loop body never runs.
        return ScannerErrorKind.Unknown;
    }

    /// <summary>
    /// Phân loại theo HRESULT thuần túy (không cần exception bao quanh).
    /// </summary>
    public static ScannerErrorKind FromHResult(uint hresult) => hresult switch
    {
        WiaGeneral         => ScannerErrorKind.DriverError,
        WiaPaperJam        => ScannerErrorKind.PaperJam,
        WiaPaperEmpty      => ScannerErrorKind.OutOfPaper,
        WiaPaperProblem    => ScannerErrorKind.PaperJam,
        WiaOffline         => ScannerErrorKind.Offline,
        WiaBusy            => ScannerErrorKind.Busy,
        WiaWarmingUp       => ScannerErrorKind.WarmingUp,
        WiaUserIntervention => ScannerErrorKind.DoubleFeed,
        WiaCommunication    => ScannerErrorKind.Communication,
        WiaDeviceLocked     => ScannerErrorKind.Communication,
        WiaDriverException  => ScannerErrorKind.DriverError,
        WiaCoverOpen        => ScannerErrorKind.CoverOpen,
        _                  => ScannerErrorKind.Unknown,
    };

    /// <summary>
    /// Phân loại theo message khi không có HRESULT rõ ràng (driver TWAIN
    /// của Kodak/Epson đôi khi chỉ ném FileNotFoundException hoặc
    /// InvalidOperationException với chuỗi mô tả lỗi tiếng Anh/Việt).
    /// </summary>
    public static ScannerErrorKind FromMessage(string? message)
    {
        if (string.IsNullOrWhiteSpace(message)) return ScannerErrorKind.Unknown;
        // Lower-casing makes the English keywords case-insensitive. The Vietnamese keywords are
        // already written in lower case so they can match after this step.
        var m = message.ToLowerInvariant();

        // The checks run in a fixed order and the first hit wins. A message containing both "jam"
        // and "cover" classifies as PaperJam. Reordering these blocks changes the results for
        // messages like that.
        if (m.Contains("jam") || m.Contains("kẹt") || m.Contains("ket giay") || m.Contains("paper problem"))
            return ScannerErrorKind.PaperJam;
        if (m.Contains("cover") || m.Contains("nắp") || m.Contains("nap may"))
            return ScannerErrorKind.CoverOpen;
        // "paper problem" is caught by the jam check above, mirroring WiaPaperProblem mapping to
        // PaperJam.
        if (m.Contains("out of paper") || m.Contains("paper empty") || m.Contains("không có giấy") || m.Contains("hết giấy"))
            return ScannerErrorKind.OutOfPaper;
        if (m.Contains("double feed") || m.Contains("double-feed") || m.Contains("nạp đôi") || m.Contains("feed error"))
            return ScannerErrorKind.DoubleFeed;
        if (m.Contains("offline") || m.Contains("not connected") || m.Contains("không kết nối") || m.Contains("no device"))
            return ScannerErrorKind.Offline;
        if (m.Contains("busy") || m.Contains("đang bận") || m.Contains("in use"))
            return ScannerErrorKind.Busy;
        if (m.Contains("warming") || m.Contains("khởi động") || m.Contains("warming up"))
            return ScannerErrorKind.WarmingUp;
        // "i/o" matches any message mentioning I/O, so this stays last among the specific kinds.
        if (m.Contains("communication") || m.Contains("giao tiếp") || m.Contains("broken pipe") || m.Contains("i/o"))
            return ScannerErrorKind.Communication;

        return ScannerErrorKind.Unknown;
    }

    /// <summary>
    /// Một số lỗi cần người dùng thao tác trên chính máy scan trước khi
    /// thử lại (gỡ giấy kẹt, đóng nắp, nạp giấy) — ScanViewModel dùng cờ
    /// này để hiện thêm khối hướng dẫn theo từng bước.
    /// </summary>
    public static bool RequiresDeviceAttention(ScannerErrorKind kind)
        => kind is ScannerErrorKind.PaperJam
            or ScannerErrorKind.CoverOpen
            or ScannerErrorKind.OutOfPaper
            or ScannerErrorKind.DoubleFeed
            or ScannerErrorKind.Offline
            or ScannerErrorKind.Busy
            or ScannerErrorKind.WarmingUp
            or ScannerErrorKind.Communication;

    /// <summary>
    /// Khóa i18n (dot-path) của thông điệp hướng dẫn cho từng loại lỗi —
    /// bản dịch nằm trong Resources/Strings/I18n.xx.json.
    /// </summary>
    public static string GetAdviceKey(ScannerErrorKind kind) => kind switch
    {
        ScannerErrorKind.PaperJam      => "Scanner.Error.PaperJam",
        ScannerErrorKind.CoverOpen     => "Scanner.Error.CoverOpen",
        ScannerErrorKind.OutOfPaper    => "Scanner.Error.OutOfPaper",
        ScannerErrorKind.DoubleFeed    => "Scanner.Error.DoubleFeed",
        ScannerErrorKind.Offline       => "Scanner.Error.Offline",
        ScannerErrorKind.Busy          => "Scanner.Error.Busy",
        ScannerErrorKind.WarmingUp     => "Scanner.Error.WarmingUp",
        ScannerErrorKind.Communication => "Scanner.Error.Communication",
        ScannerErrorKind.DriverError   => "Scanner.Error.Driver",
        _                              => "Scanner.Error.Unknown",
    };
}
