using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text;

namespace RenreLin.Shared;

// Thuộc tính của tiến trình mà người dùng/người hỗ trợ không nhìn thấy được nhưng lại
// quyết định ứng dụng có ghi được dữ liệu hay không: session đã bị hạn chế, mức
// integrity thấp... Hai thứ này tạo ra đúng triệu chứng "thư mục %LOCALAPPDATA% hiện
// rỗng, dữ liệu biến mất" mà không hề có lỗi rõ ràng nào.
[SupportedOSPlatform("windows")]
public static class ProcessDiagnostics
{
    /// <summary>
    /// Values of the Win32 TOKEN_INFORMATION_CLASS enumeration and the TOKEN_QUERY access right.
    /// </summary>
    private const int TokenRestrictedSids = 11;
    private const int TokenIntegrityLevel = 25;
    private const uint TokenQuery = 0x0008;

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(
        IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(
        IntPtr tokenHandle, int tokenInformationClass, IntPtr tokenInformation,
        int tokenInformationLength, out int returnLength);

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetCurrentProcess();

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);

    /// <summary>
    /// Each section is optional: a lookup that fails leaves its line out instead of throwing, so
    /// the report is always returned.
    /// </summary>
    public static string DescribeCurrentToken()
    {
        var report = new StringBuilder();

        try
        {
            using WindowsIdentity? identity = WindowsIdentity.GetCurrent();
            report.AppendLine($"Tiến trình: {identity?.Name}");
        }
        catch
        {
        }

        report.AppendLine($"Độ rộng bit: {(Environment.Is64BitProcess ? "64-bit" : "32-bit")}");

        int? integrityRid = GetIntegrityLevelRid();
        if (integrityRid is not null)
        {
            report.AppendLine($"Integrity level: {FormatIntegrity(integrityRid.Value)}");
        }

        int? launchDirRid = GetLaunchDirectoryIntegrityRid();
        // Null covers both "the folder has no label of its own" and "the label could not be read";
        // both are shown as the default Medium.
        report.AppendLine(launchDirRid is null
            ? "Nhãn integrity thư mục chứa .exe: không có nhãn riêng (mức mặc định Medium)"
            : $"Nhãn integrity thư mục chứa .exe: {FormatIntegrity(launchDirRid.Value)}");

        List<string>? restricted = GetRestrictedSids();
        if (restricted is not null)
        {
            // An empty list means the token was read and has no restricted SIDs. Null means it
            // could not be read, so the line is left out.
            if (restricted.Count == 0)
            {
                report.AppendLine("Token hạn chế (sandbox): không");
            }
            else
            {
                report.AppendLine($"Token hạn chế (sandbox): CÓ — {restricted.Count} SID hạn chế: {string.Join(", ", restricted)}");
                report.AppendLine("Windows yêu cầu ACE phải cho phép CẢ SID người dùng VÀ các SID hạn chế này, nên thư mục chỉ cấp quyền cho người dùng vẫn bị từ chối ghi.");
            }
        }

        string? advice = BuildAdvice(integrityRid, restricted, launchDirRid);
        if (advice is not null)
        {
            report.AppendLine();
            report.AppendLine($"→ Gợi ý: {advice}");
        }

        return report.ToString();
    }

    private static string? BuildAdvice(int? integrityRid, List<string>? restrictedSids, int? launchDirRid)
    {
        // Restricted SIDs are checked first, so sandbox advice takes priority over integrity
        // advice when both apply.
        if (restrictedSids is not null && restrictedSids.Count > 0)
        {
            return "Tiến trình đang chạy trong môi trường sandbox. Hãy chạy ứng dụng ngoài môi trường đó (chạy trực tiếp file .exe), chọn thư mục dữ liệu bên trong vùng được cấp quyền, hoặc nhờ quản trị viên cấp quyền ghi cho SID hạn chế ở trên.";
        }

        // 0 and 0x1000 are Untrusted and Low in FormatIntegrity; both are treated as a low level.
        if (integrityRid is 0 or 0x1000)
        {
            if (launchDirRid is 0 or 0x1000)
            {
                return "Thư mục chứa file .exe đang mang nhãn integrity Low, nên tiến trình LUÔN chạy ở mức Low dù khởi chạy bằng cách nào (Visual Studio, Explorer...). Tiến trình Low không ghi được vào thư mục mức Medium (mức mặc định) — ví dụ %LOCALAPPDATA%\\VHDoc.\nCách xử lý: COPY thư mục ứng dụng ra ngoài thư mục đó rồi chạy, ví dụ:\n  %LOCALAPPDATA%\\Programs\\VHDoc\\\n(copy sẽ đặt lại nhãn theo thư mục đích; di chuyển thì giữ nguyên nhãn Low).";
            }
            return "Tiến trình đang ở integrity level thấp nên không ghi được vào thư mục mức Medium (mặc định). Hãy chạy ứng dụng bằng một cách khởi chạy khác (trực tiếp file .exe), hoặc chọn thư mục dữ liệu nằm trong vùng mà tiến trình được phép ghi.";
        }

        return null;
    }

    private static int? GetIntegrityLevelRid()
    {
        IntPtr info = ReadTokenInfo(TokenIntegrityLevel);
        if (info == IntPtr.Zero) return null;

        try
        {
            // TOKEN_MANDATORY_LABEL starts with a SID_AND_ATTRIBUTES, so the first pointer-sized
            // field is the label SID.
            IntPtr sidPtr = Marshal.ReadIntPtr(info);
            if (sidPtr == IntPtr.Zero) return null;

            string sidString = new SecurityIdentifier(sidPtr).Value;
            // The RID is the last sub-authority of the SID string, e.g. "S-1-16-8192" gives 8192 =
            // 0x2000, Medium.
            int lastDash = sidString.LastIndexOf('-');
            return lastDash < 0 ? null : int.TryParse(sidString[(lastDash + 1)..], out int rid) ? rid : null;
        }
        catch
        {
            return null;
        }
        finally
        {
            // sidPtr points into this buffer, so it must not be used after this free.
            Marshal.FreeHGlobal(info);
        }
    }

    private static string FormatIntegrity(int rid) => rid switch
    {
        0 => "Untrusted (0x0000)",
        0x1000 => "Low (0x1000)",
        0x2000 => "Medium (0x2000)",
        0x3000 => "High (0x3000)",
        0x4000 => "System (0x4000)",
        0x5000 => "Protected (0x5000)",
        _ => $"Unknown (0x{rid:X4})",
    };

    // Mảng SID_AND_ATTRIBUTES có kích thước phụ thuộc kiến trúc tiến trình, nên phép
    // tính offset phải thay đổi theo: header TOKEN_GROUPS là DWORD(4) + pad(4) = 8 byte
    // trên x64, DWORD(4) = 4 byte trên x86; mỗi phần tử dài 16 byte trên x64 và 8 byte
    // trên x86.
    private static List<string>? GetRestrictedSids()
    {
        IntPtr info = ReadTokenInfo(TokenRestrictedSids);
        if (info == IntPtr.Zero) return null;

        try
        {
            // The first DWORD of TOKEN_GROUPS is GroupCount.
            int count = Marshal.ReadInt32(info);
            var sids = new List<string>(count);
            int sidAndAttributesSize = IntPtr.Size == 8 ? 16 : 8;
            int sidAndAttributesOffset = IntPtr.Size == 8 ? 8 : 4;

            for (int i = 0; i < count; i++)
            {
                // On x64, element i = 2 is read at offset 8 + 2 * 16 = 40.
                IntPtr sidPtr = Marshal.ReadIntPtr(info, sidAndAttributesOffset + i * sidAndAttributesSize);
                // Null or unparseable SIDs are skipped, so the list can be shorter than count.
                if (sidPtr == IntPtr.Zero) continue;
                try
                {
                    sids.Add(new SecurityIdentifier(sidPtr).Value);
                }
                catch
                {
                }
            }

            return sids;
        }
        catch
        {
            return null;
        }
        finally
        {
            Marshal.FreeHGlobal(info);
        }
    }

    // Nhãn integrity gắn với CHÍNH thư mục chứa file thực thi đang chạy. Windows tính
    // mức integrity của tiến trình = MIN(token.il, nhãn integrity của ảnh đang chạy),
    // nên thư mục mang nhãn "Low" sẽ khiến MỌI tiến trình khởi chạy từ đó — bất kể chạy
    // bằng Visual Studio/Explorer/lệnh nào — đều chạy ở mức Low.
    public static int? GetLaunchDirectoryIntegrityRid()
    {
        try
        {
            return GetPathIntegrityRid(AppContext.BaseDirectory);
        }
        catch
        {
            return null;
        }
    }

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern uint GetNamedSecurityInfoW(
        string objectName, int objectType, int securityInfo,
        out IntPtr owner, out IntPtr group, out IntPtr dacl, out IntPtr sacl, out IntPtr securityDescriptor);

    [DllImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetSecurityDescriptorSacl(
        IntPtr securityDescriptor,
        [MarshalAs(UnmanagedType.Bool)] out bool saclPresent,
        out IntPtr sacl,
        [MarshalAs(UnmanagedType.Bool)] out bool saclDefaulted);

    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr handle);

    private const int SeFileObject = 1;

    // LABEL_SECURITY_INFORMATION: chỉ đọc nhãn integrity, không cần quyền
    // SE_SECURITY_NAME như khi đọc toàn bộ SACL.
    private const int LabelSecurityInformation = 0x00000010;

    // SYSTEM_MANDATORY_LABEL_ACE_TYPE == 0x11.
    private const byte SystemMandatoryLabelAceType = 0x11;

    public static int? GetPathIntegrityRid(string path)
    {
        IntPtr sd = IntPtr.Zero;
        try
        {
            uint rc = GetNamedSecurityInfoW(path, SeFileObject, LabelSecurityInformation,
                out _, out _, out _, out IntPtr sacl, out sd);
            // A nonzero rc is a Win32 error code; any failure here is reported as null (unknown),
            // never as an exception.
            if (rc != 0 || sd == IntPtr.Zero) return null;  // không đọc được: coi như không biết

            if (!GetSecurityDescriptorSacl(sd, out bool present, out IntPtr saclPtr, out _))
                return null;
            if (!present || saclPtr == IntPtr.Zero) return null;  // không có nhãn riêng

            // ACL_HEADER: AclRevision(1) Sbz1(1) AclSize(2) AceCount(2) Sbz2(2), rồi tới các ACE.
            short aceCount = Marshal.ReadInt16(saclPtr, 4);
            // 8 is the size of ACL_HEADER, where the first ACE begins.
            int offset = 8;
            for (int i = 0; i < aceCount; i++)
            {
                byte aceType = Marshal.ReadByte(saclPtr, offset);
                short aceSize = Marshal.ReadInt16(saclPtr, offset + 2);
                // A zero or negative AceSize would keep offset unchanged and re-read the same ACE,
                // so the walk stops.
                if (aceSize <= 0) break;

                if (aceType == SystemMandatoryLabelAceType)
                {
                    // ACE_HEADER (4) + Mask (4) rồi SID. RID luôn là sub-authority cuối.
                    string sidStr = new SecurityIdentifier(
                        IntPtr.Add(saclPtr, offset + 8)).Value;
                    int dash = sidStr.LastIndexOf('-');
                    if (dash >= 0 && int.TryParse(sidStr[(dash + 1)..], out int rid))
                    {
                        return rid;
                    }
                }

                // Advancing by AceSize skips ACEs of any other type regardless of their layout.
                offset += aceSize;
            }

            return null;
        }
        catch
        {
            return null;
        }
        finally
        {
            // sacl and saclPtr point inside sd, so freeing sd alone is enough.
            if (sd != IntPtr.Zero) LocalFree(sd);
        }
    }

    private static IntPtr ReadTokenInfo(int infoClass)
    {
        // The handle from GetCurrentProcess is a pseudo-handle and is not closed.
        if (!OpenProcessToken(GetCurrentProcess(), TokenQuery, out IntPtr token))
        {
            return IntPtr.Zero;
        }

        try
        {
            // The first call has no buffer and is made only to get the required length, so its
            // failure return is expected and ignored.
            GetTokenInformation(token, infoClass, IntPtr.Zero, 0, out int length);
            if (length <= 0) return IntPtr.Zero;

            // On success the caller owns this buffer and must release it with Marshal.FreeHGlobal.
            IntPtr buffer = Marshal.AllocHGlobal(length);
            if (GetTokenInformation(token, infoClass, buffer, length, out _))
            {
                return buffer;
            }

            Marshal.FreeHGlobal(buffer);
            return IntPtr.Zero;
        }
        catch
        {
            return IntPtr.Zero;
        }
        finally
        {
            // Runs on every path once the token is open, including the early return of the buffer.
            CloseHandle(token);
        }
    }
}
