using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace LorbeLia.Windows.Interop;

// The core's C ABI (native library "lorbelia_core"; one core per process; every string is
// NUL-terminated UTF-8 JSON, and every non-null string the core returns is released with
// lorbelia_free):
//
//   char* lorbelia_start(const char* config)            NULL = started; else {"code","message"}
//   char* lorbelia_call(const char* method, const char* params /* NULL = no params */)
//                                                       never NULL: {"result": <value>} or
//                                                       {"error": {"code", "message", "retry_after_s", "details"}}
//   char* lorbelia_next_event(int timeout_ms)           blocks up to timeout_ms; NULL = none (or stopped),
//                                                       else one event object {"type", ...}
//   void  lorbelia_free(char* s)
//   void  lorbelia_stop(void)                           locks the vault, wakes next_event, ends the session;
//                                                       a later start begins a new one
//
// Calls may come from any thread; the core serializes them. Events raised before the pump first
// polls (core.started) wait in the core's bounded queue.

/// <summary>Hosts the native core: start with a config object, call methods, pump events.</summary>
public sealed class CoreHost : ICoreCaller, IDisposable
{
    private const string Lib = "lorbelia_core";

    [DllImport(Lib, EntryPoint = "lorbelia_start")] private static extern IntPtr NativeStart(byte[] config);
    [DllImport(Lib, EntryPoint = "lorbelia_call")] private static extern IntPtr NativeCall(byte[] method, byte[]? parameters);
    [DllImport(Lib, EntryPoint = "lorbelia_next_event")] private static extern IntPtr NativeNextEvent(int timeoutMs);
    [DllImport(Lib, EntryPoint = "lorbelia_free")] private static extern void NativeFree(IntPtr s);
    [DllImport(Lib, EntryPoint = "lorbelia_stop")] private static extern void NativeStop();

    private Thread? _pump;
    private volatile bool _stopping;

    /// <summary>Raised on the pump thread, one event object at a time.</summary>
    public event Action<JsonElement>? EventReceived;

    /// <summary>Starts the core. A missing library surfaces as DllNotFoundException.</summary>
    public void Start(object config)
    {
        if (_pump is not null) throw new InvalidOperationException("core already started");
        var err = Take(NativeStart(Utf8(JsonSerializer.Serialize(config, config.GetType()))));
        if (err is not null)
        {
            using var doc = JsonDocument.Parse(err);
            throw Error(doc.RootElement);
        }
        _stopping = false;
        _pump = new Thread(Pump) { IsBackground = true, Name = "core events" };
        _pump.Start();
    }

    /// <summary>Calls a core method; parameters are null, an anonymous object, a dictionary or a JsonElement.</summary>
    public JsonElement Call(string method, object? parameters)
    {
        byte[]? p = parameters is null ? null : Utf8(JsonSerializer.Serialize(parameters, parameters.GetType()));
        var reply = Take(NativeCall(Utf8(method), p)) ?? throw new JsonException("empty core reply");
        using var doc = JsonDocument.Parse(reply);
        var root = doc.RootElement;
        if (root.TryGetProperty("error", out var e)) throw Error(e);
        return root.TryGetProperty("result", out var r) ? r.Clone() : throw new JsonException("core reply without result");
    }

    public void Dispose()
    {
        if (_pump is null || _stopping) return;
        _stopping = true;
        NativeStop();
        _pump.Join();
    }

    private void Pump()
    {
        while (!_stopping)
        {
            var text = Take(NativeNextEvent(250));
            if (text is null) continue;
            JsonElement ev;
            try
            {
                using var doc = JsonDocument.Parse(text);
                ev = doc.RootElement.Clone();
            }
            catch (JsonException) { continue; }
            try { EventReceived?.Invoke(ev); }
            catch (Exception) { /* a subscriber's fault must not stop the event pump */ }
        }
    }

    private static CoreException Error(JsonElement e)
    {
        string Str(string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
        int retry = e.TryGetProperty("retry_after_s", out var r) && r.TryGetInt32(out var n) ? n : 0;
        var details = e.TryGetProperty("details", out var d) ? d.Clone() : default;
        var code = Str("code");
        return new CoreException(code.Length > 0 ? code : "INTERNAL", Str("message"), retry, details);
    }

    private static byte[] Utf8(string s)
    {
        var b = new byte[Encoding.UTF8.GetByteCount(s) + 1];
        Encoding.UTF8.GetBytes(s, 0, s.Length, b, 0);
        return b;
    }

    private static string? Take(IntPtr p)
    {
        if (p == IntPtr.Zero) return null;
        try { return Marshal.PtrToStringUTF8(p); }
        finally { NativeFree(p); }
    }
}
