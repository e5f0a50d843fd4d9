// Replaces the native core library (lorbelia_core): the dispatcher, errors, parameters and events.
//
// Areas: each file of `partial class Core` registers its own methods with ONE line,
//     static readonly bool XArea = Area(("x.do", XDo), ("x.other", XOther));
// where a handler is `JsonNode? Handler(JsonObject p)` (null = `{}`) that throws CoreError for an
// error reply. An area may add keys to another method's reply object with Extend("status", o => ...),
// and may subscribe to the hooks below (Locked, Unlocked, Saving, Stopping) in the same line's method.
// Every call runs under one lock (Gate), so handlers need no locking of their own.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LorbeLia.Core;

delegate JsonNode? Handler(JsonObject p);

/// <summary>An error reply: code, message, retry-after seconds and details.</summary>
sealed class CoreError(string code, string message, int retryAfterS = 0, JsonObject? details = null) : Exception(message)
{
    public string Code { get; } = code;
    public int RetryAfterS { get; } = retryAfterS;
    public JsonObject? Details { get; } = details;
}

static partial class Core
{
    static Dictionary<string, Handler>? _handlers;
    static Dictionary<string, List<Action<JsonObject>>>? _extras;
    static readonly object Gate = new();

    /// <summary>The vault was locked (reason). Runs under Gate.</summary>
    internal static event Action<string>? Locked;
    /// <summary>The vault was unlocked or created. Runs under Gate.</summary>
    internal static event Action? Unlocked;
    /// <summary>The vault file is about to be rewritten (reason: create, save, delete, rekey, ...).</summary>
    internal static event Action<string>? Saving;
    /// <summary>The host stops the core.</summary>
    internal static event Action? Stopping;

    /// <summary>
    /// Runs a repeating timer's tick under Gate, or skips it while a call holds Gate: ticks waiting
    /// for Gate would fill the thread pool and starve the tasks that call waits for (Argon2's lanes).
    /// </summary>
    static void Tick(Action tick)
    {
        if (!Monitor.TryEnter(Gate)) return;
        try { tick(); }
        finally { Monitor.Exit(Gate); }
    }

    static bool Area(params (string Method, Handler Run)[] handlers)
    {
        _handlers ??= new();
        foreach (var (m, h) in handlers) _handlers.Add(m, h);
        return true;
    }

    static void Extend(string method, Action<JsonObject> add)
    {
        _extras ??= new();
        if (!_extras.TryGetValue(method, out var list)) _extras[method] = list = new();
        list.Add(add);
    }

    internal static string Call(string method, string? paramsJson)
    {
        lock (Gate)
        {
            JsonObject reply;
            try
            {
                if (!_started) throw new CoreError("NOT_STARTED", "core not started");
                if (_handlers is null || !_handlers.TryGetValue(method, out var h))
                    throw new CoreError("UNKNOWN_METHOD", "unknown method: " + method);
                var p = paramsJson is null ? new JsonObject()
                    : JsonNode.Parse(paramsJson) as JsonObject ?? throw Bad("params must be an object");
                var r = h(p) ?? new JsonObject();
                if (r is JsonObject o && _extras is not null && _extras.TryGetValue(method, out var adds))
                    foreach (var add in adds) add(o);
                reply = new JsonObject { ["result"] = r };
            }
            catch (Exception e)
            {
                var err = e switch
                {
                    CoreError c => c,
                    JsonException => Bad("malformed JSON: " + e.Message),
                    IOException or UnauthorizedAccessException => new CoreError("IO", e.Message),
                    _ => new CoreError("INTERNAL", e.GetType().Name + ": " + e.Message),
                };
                reply = new JsonObject
                {
                    ["error"] = new JsonObject
                    {
                        ["code"] = err.Code, ["message"] = err.Message,
                        ["retry_after_s"] = err.RetryAfterS, ["details"] = err.Details ?? new JsonObject(),
                    },
                };
            }
            return reply.ToJsonString();
        }
    }

    internal static CoreError Bad(string message) => new("INVALID_ARGUMENT", message);
    internal static CoreError NotFound(string what) => new("NOT_FOUND", what + " not found");

    // parameters: lenient readers and required ones
    internal static string Str(JsonObject p, string key, string fallback = "")
        => p[key] is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : fallback;
    internal static string Req(JsonObject p, string key)
    {
        var s = Str(p, key);
        return s.Length > 0 ? s : throw Bad("missing " + key);
    }
    internal static bool Bool(JsonObject p, string key, bool fallback = false)
        => p[key] is JsonValue v && v.GetValueKind() is JsonValueKind.True or JsonValueKind.False ? v.GetValue<bool>() : fallback;
    internal static long Long(JsonObject p, string key, long fallback = 0)
        => p[key] is JsonValue v && v.GetValueKind() == JsonValueKind.Number && v.TryGetValue(out long n) ? n
         : p[key] is JsonValue d && d.GetValueKind() == JsonValueKind.Number ? (long)d.GetValue<double>() : fallback;
    internal static IEnumerable<JsonNode> Arr(JsonObject p, string key)
        => p[key] is JsonArray a ? a.OfType<JsonNode>() : [];
    internal static List<string> StrList(JsonObject p, string key)
        => [.. Arr(p, key).OfType<JsonValue>().Where(v => v.GetValueKind() == JsonValueKind.String).Select(v => v.GetValue<string>())];

    internal static long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    // events: a bounded queue that lorbelia_next_event drains
    const int MaxEvents = 256;
    static readonly Queue<string> Events = new();
    static long _dropped;

    internal static void Emit(string type, JsonObject? payload = null)
    {
        payload ??= new JsonObject();
        payload["type"] = type;
        var text = payload.ToJsonString();
        lock (Events)
        {
            if (Events.Count >= MaxEvents) { Events.Dequeue(); _dropped++; }
            Events.Enqueue(text);
            Monitor.PulseAll(Events);
        }
    }

    internal static string? NextEvent(int timeoutMs)
    {
        lock (Events)
        {
            var until = Environment.TickCount64 + Math.Max(0, timeoutMs);
            while (Events.Count == 0)
            {
                var left = until - Environment.TickCount64;
                if (!_started || left <= 0) return null;
                Monitor.Wait(Events, (int)left);
            }
            return Events.Dequeue();
        }
    }

    static void RaiseLocked(string reason) => Locked?.Invoke(reason);
    static void RaiseUnlocked() => Unlocked?.Invoke();
    static void RaiseSaving(string reason) => Saving?.Invoke(reason);
    static void RaiseStopping() => Stopping?.Invoke();
}
