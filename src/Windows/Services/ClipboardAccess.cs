using System.Runtime.InteropServices;
using System.Text;

namespace LorbeLia.Windows.Services;

/// <summary>
/// The Win32 clipboard: Unicode text, optionally marked so that clipboard managers, Windows
/// clipboard history and the cloud clipboard leave it alone. Call on the UI thread (the owner
/// window's thread).
/// </summary>
internal sealed class ClipboardAccess
{
    private const uint CF_UNICODETEXT = 13;
    private const uint GMEM_MOVEABLE = 2;
    private static readonly byte[] DwordZero = new byte[4];
    private static readonly uint ExcludeFromMonitors = RegisterClipboardFormatW("ExcludeClipboardContentFromMonitorProcessing");
    private static readonly uint CanIncludeInHistory = RegisterClipboardFormatW("CanIncludeInClipboardHistory");
    private static readonly uint CanUploadToCloud = RegisterClipboardFormatW("CanUploadToCloudClipboard");

    /// <summary>Changes whenever anything (any program) changes the clipboard.</summary>
    public static uint SequenceNumber() => GetClipboardSequenceNumber();

    /// <summary>
    /// Replaces the clipboard with <paramref name="text"/>. With <paramref name="sensitive"/> the
    /// exclusion formats go with it; if they can't, the clipboard is emptied and false returned,
    /// so a secret is never left there unmarked.
    /// </summary>
    public bool WriteText(nint owner, string text, bool sensitive)
    {
        if (!Open(owner)) return false;
        try
        {
            if (!EmptyClipboard() || !Put(CF_UNICODETEXT, Encoding.Unicode.GetBytes(text + "\0"))) return false;
            // The first format only has to be present; a DWORD 0 in the other two means "no".
            if (sensitive && !(Put(ExcludeFromMonitors, DwordZero) & Put(CanIncludeInHistory, DwordZero)
                               & Put(CanUploadToCloud, DwordZero)))
            {
                EmptyClipboard();
                return false;
            }
            return true;
        }
        finally { CloseClipboard(); }
    }

    public bool Clear(nint owner)
    {
        if (!Open(owner)) return false;
        try { return EmptyClipboard(); }
        finally { CloseClipboard(); }
    }

    public ClipReadResult Read(nint owner)
    {
        if (!Open(owner)) return new(ClipReadStatus.Busy, null);
        try
        {
            nint handle = GetClipboardData(CF_UNICODETEXT);
            nint data = handle == nint.Zero ? nint.Zero : GlobalLock(handle);
            if (data == nint.Zero) return new(ClipReadStatus.Empty, null);
            try { return new(ClipReadStatus.Ok, Marshal.PtrToStringUni(data)); }
            finally { GlobalUnlock(handle); }
        }
        finally { CloseClipboard(); }
    }

    // Another program may hold the clipboard open for a moment: a few short tries.
    private static bool Open(nint owner)
    {
        for (int i = 0; i < 5; i++)
        {
            if (OpenClipboard(owner)) return true;
            Thread.Sleep(20);
        }
        return false;
    }

    private static bool Put(uint format, byte[] bytes)
    {
        nint handle = GlobalAlloc(GMEM_MOVEABLE, (nuint)bytes.Length);
        if (handle == nint.Zero) return false;
        nint data = GlobalLock(handle);
        if (data != nint.Zero)
        {
            Marshal.Copy(bytes, 0, data, bytes.Length);
            GlobalUnlock(handle);
            // On success the clipboard owns the memory.
            if (SetClipboardData(format, handle) != nint.Zero) return true;
        }
        GlobalFree(handle);
        return false;
    }

    [DllImport("user32.dll", ExactSpelling = true)] private static extern bool OpenClipboard(nint owner);
    [DllImport("user32.dll", ExactSpelling = true)] private static extern bool CloseClipboard();
    [DllImport("user32.dll", ExactSpelling = true)] private static extern bool EmptyClipboard();
    [DllImport("user32.dll", ExactSpelling = true)] private static extern nint SetClipboardData(uint format, nint data);
    [DllImport("user32.dll", ExactSpelling = true)] private static extern nint GetClipboardData(uint format);
    [DllImport("user32.dll", ExactSpelling = true)] private static extern uint GetClipboardSequenceNumber();
    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)] private static extern uint RegisterClipboardFormatW(string name);
    [DllImport("kernel32.dll", ExactSpelling = true)] private static extern nint GlobalAlloc(uint flags, nuint bytes);
    [DllImport("kernel32.dll", ExactSpelling = true)] private static extern nint GlobalLock(nint handle);
    [DllImport("kernel32.dll", ExactSpelling = true)] private static extern bool GlobalUnlock(nint handle);
    [DllImport("kernel32.dll", ExactSpelling = true)] private static extern nint GlobalFree(nint handle);
}
