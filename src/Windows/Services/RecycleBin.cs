using System.Runtime.InteropServices;

namespace LorbeLia.Windows.Services;

internal static class RecycleBin
{
    private const uint FO_DELETE = 3;
    private const ushort FOF_SILENT = 0x4, FOF_NOCONFIRMATION = 0x10, FOF_ALLOWUNDO = 0x40, FOF_WANTNUKEWARNING = 0x4000;

    /// <summary>
    /// Moves a file or folder to the Recycle Bin; false when it could not. Where a drive has no
    /// Recycle Bin, Windows asks before deleting for good (FOF_WANTNUKEWARNING).
    /// </summary>
    public static bool Move(string path)
    {
        string full = Path.GetFullPath(path);
        if (!File.Exists(full) && !Directory.Exists(full)) return false;
        var op = new SHFILEOPSTRUCTW
        {
            wFunc = FO_DELETE,
            // The list ends with two NULs: this one and the marshaller's.
            pFrom = full + "\0",
            fFlags = FOF_ALLOWUNDO | FOF_NOCONFIRMATION | FOF_SILENT | FOF_WANTNUKEWARNING,
        };
        return SHFileOperationW(ref op) == 0 && op.fAnyOperationsAborted == 0
            && !File.Exists(full) && !Directory.Exists(full);
    }

    // The 64-bit layout (natural alignment); 32-bit Windows packs this struct to 1.
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEOPSTRUCTW
    {
        public nint hwnd;
        public uint wFunc;
        public string pFrom;
        public string? pTo;
        public ushort fFlags;
        public int fAnyOperationsAborted;
        public nint hNameMappings;
        public string? lpszProgressTitle;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int SHFileOperationW(ref SHFILEOPSTRUCTW op);
}
