using System.Runtime.InteropServices;

namespace LorbeLia.Mac.Platform;

/// <summary>Messages to AppKit objects through the Objective-C runtime: /usr/lib/libobjc.dylib on
/// macOS; on other systems the stand-in libobjc.so the build makes from stubs/mac-host/objc.c and
/// puts beside the program (found first, as the program's own library).</summary>
static class ObjC
{
    private const string Lib = "objc";

    [DllImport(Lib)] private static extern nint objc_getClass(string name);
    [DllImport(Lib)] private static extern nint sel_registerName(string name);
    [DllImport(Lib)] public static extern nint objc_autoreleasePoolPush();
    [DllImport(Lib)] public static extern void objc_autoreleasePoolPop(nint pool);
    [DllImport(Lib, EntryPoint = "objc_msgSend")] private static extern nint Send(nint self, nint sel);
    [DllImport(Lib, EntryPoint = "objc_msgSend")] private static extern nint Send(nint self, nint sel, nint a);
    [DllImport(Lib, EntryPoint = "objc_msgSend")] private static extern byte SendBool(nint self, nint sel, nint a, nint b);

    public static nint Class(string name) => objc_getClass(name);
    public static nint Send(nint self, string selector) => Send(self, sel_registerName(selector));
    public static nint Send(nint self, string selector, nint arg) => Send(self, sel_registerName(selector), arg);
    public static bool SendBool(nint self, string selector, nint a, nint b) => SendBool(self, sel_registerName(selector), a, b) != 0;

    /// <summary>An autoreleased NSString copied from NUL-terminated UTF-8; call inside a pool.</summary>
    public static unsafe nint String(ReadOnlySpan<byte> utf8z)
    {
        fixed (byte* p = utf8z) return Send(Class("NSString"), "stringWithUTF8String:", (nint)p);
    }
}
