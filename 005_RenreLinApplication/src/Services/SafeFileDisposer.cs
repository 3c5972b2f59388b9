/*
 * Removes a file by first trying to send it to the Windows Recycle Bin through the shell32
 * SHFileOperationW call, and otherwise moving it into a dated quarantine subfolder beside the
 * file. Dispose is the entry point: it checks the path, tries the Recycle Bin only on Windows for
 * a path on a local fixed drive, and then falls back to TryQuarantine. The helpers catch their own
 * exceptions and return a bool, so callers only ever see a DisposalOutcome value.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace RenreLin.Application.Services;

/// <summary>
/// Xoá một tệp an toàn trên Windows: đẩy vào Recycle Bin, nếu không được thì chuyển sang thư mục cách ly.
/// </summary>
public static class SafeFileDisposer
{
    private const uint FoDelete = 3;
    private const ushort FofSilent = 0x0004;
    private const ushort FofNoConfirmation = 0x0010;
    private const ushort FofAllowUndo = 0x0040;
    private const ushort FofNoErrorUi = 0x0400;
    private const ushort FofWantNukeWarning = 0x4000;

    public const string DefaultQuarantineFolderName = "_da_xoa";

    public enum DisposalOutcome
    {
        /// <summary>Đã đẩy vào Recycle Bin (Windows). Có thể khôi phục thủ công.</summary>
        Recycled,
        /// <summary>Đã di chuyển sang thư mục cách ly.</summary>
        Quarantined,
        /// <summary>Tệp không tồn tại.</summary>
        NotFound,
        /// <summary>Thất bại — caller nên log lỗi và giữ tệp.</summary>
        Failed,
    }

    /// <summary>
    /// A return value of zero means the shell operation succeeded, and any other value is treated
    /// as failure.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int SHFileOperationW(ref ShFileOpStructW lpFileOp);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ShFileOpStructW
    {
        public nint hwnd;
        public uint wFunc;
        public nint pFrom;
        public nint pTo;
        public ushort fFlags;
        /// <summary>
        /// The shell structure stores this flag as a 4-byte Win32 BOOL, so it must not be
        /// marshalled as a 1-byte value.
        /// </summary>
        [MarshalAs(UnmanagedType.Bool)]
        public bool fAnyOperationsAborted;
        public nint hNameMappings;
        public nint lpszProgressTitle;
    }

    public static DisposalOutcome Dispose(string filePath, string quarantineFolderName)
    {
        if (string.IsNullOrWhiteSpace(filePath)) return DisposalOutcome.Failed;
        // A file that is missing is reported as NotFound rather than Failed, so the caller can
        // tell it apart from a file that could not be removed.
        if (!File.Exists(filePath)) return DisposalOutcome.NotFound;

        if (OperatingSystem.IsWindows() &&
            IsLocalFixedPath(filePath) &&
            TrySendToRecycleBin(filePath))
        {
            return DisposalOutcome.Recycled;
        }

        if (!TryQuarantine(filePath, quarantineFolderName))
            return DisposalOutcome.Failed;

        return DisposalOutcome.Quarantined;
    }

    private static bool IsLocalFixedPath(string path)
    {
        try
        {
            // UNC paths that start with two backslashes are network shares and skip the Recycle
            // Bin.
            if (path.StartsWith(@"\\", StringComparison.Ordinal)) return false;
            var root = Path.GetPathRoot(Path.GetFullPath(path));
            if (string.IsNullOrEmpty(root)) return false;
            var drive = new DriveInfo(root);
            return drive.DriveType == DriveType.Fixed;
        }
        catch { return false; }
    }

    /// <summary>
    /// Dùng SHFileOperation với FOF_ALLOWUNDO để đẩy tệp vào Recycle Bin.
    /// </summary>
    private static bool TrySendToRecycleBin(string filePath)
    {
        nint pPath = nint.Zero;
        try
        {
            var op = new ShFileOpStructW
            {
                wFunc = FoDelete,
                fFlags = FofAllowUndo | FofNoConfirmation | FofNoErrorUi | FofSilent | FofWantNukeWarning,
            };

            // SZ list kết thúc bằng 2 ký tự NUL.
            pPath = Marshal.StringToHGlobalUni(filePath + "\0\0");
            op.pFrom = pPath;

            var rc = SHFileOperationW(ref op);
            // A zero return code alone is not enough, because the shell can still report that the
            // user or the system aborted part of the operation.
            return rc == 0 && !op.fAnyOperationsAborted;
        }
        catch { return false; }
        finally
        {
            if (pPath != nint.Zero)
                Marshal.FreeHGlobal(pPath);
        }
    }

    private static bool TryQuarantine(string filePath, string quarantineFolderName)
    {
        try
        {
            var dir = Path.GetDirectoryName(Path.GetFullPath(filePath));
            if (string.IsNullOrEmpty(dir)) return false;

            var folderName = string.IsNullOrWhiteSpace(quarantineFolderName)
                ? DefaultQuarantineFolderName
                : quarantineFolderName;

            // Quarantined files are grouped under one subfolder per local day, for example
            // _da_xoa/yyyy-MM-dd next to the source file.
            var quarantineDir = Path.Combine(dir, folderName, DateTime.Now.ToString("yyyy-MM-dd"));
            Directory.CreateDirectory(quarantineDir);

            var name = Path.GetFileName(filePath);
            var dest = Path.Combine(quarantineDir, name);

            // Trùng tên → thêm timestamp.
            if (File.Exists(dest))
            {
                var noExt = Path.GetFileNameWithoutExtension(name);
                var ext = Path.GetExtension(name);
                // If report.pdf already exists in that folder, the new name becomes
                // report_143005123.pdf, built from the current time as HHmmssfff.
                dest = Path.Combine(quarantineDir, $"{noExt}_{DateTime.Now:HHmmssfff}{ext}");
            }

            // File.Move does not overwrite here, so a second name clash within the same
            // millisecond throws, and the method returns false.
            File.Move(filePath, dest);
            return true;
        }
        catch { return false; }
    }
}
