// Replaces the native core library (lorbelia_core): its C ABI, exactly as written at the top of
// src/Windows/Interop/CoreHost.cs. Strings are NUL-terminated UTF-8, allocated here and released
// by lorbelia_free.
using System.Runtime.InteropServices;
using System.Text;

namespace LorbeLia.Core;

static unsafe class Exports
{
    [UnmanagedCallersOnly(EntryPoint = "lorbelia_start")]
    static byte* Start(byte* config) => Out(Core.Start(In(config) ?? ""));

    [UnmanagedCallersOnly(EntryPoint = "lorbelia_call")]
    static byte* Call(byte* method, byte* parameters) => Out(Core.Call(In(method) ?? "", In(parameters)));

    [UnmanagedCallersOnly(EntryPoint = "lorbelia_next_event")]
    static byte* NextEvent(int timeoutMs) => Out(Core.NextEvent(timeoutMs));

    [UnmanagedCallersOnly(EntryPoint = "lorbelia_free")]
    static void Free(byte* s) => NativeMemory.Free(s);

    [UnmanagedCallersOnly(EntryPoint = "lorbelia_stop")]
    static void Stop() => Core.Stop();

    static string? In(byte* s) => s == null ? null : Marshal.PtrToStringUTF8((IntPtr)s);

    static byte* Out(string? s)
    {
        if (s is null) return null;
        int n = Encoding.UTF8.GetByteCount(s);
        var p = (byte*)NativeMemory.Alloc((nuint)n + 1);
        Encoding.UTF8.GetBytes(s, new Span<byte>(p, n));
        p[n] = 0;
        return p;
    }
}
