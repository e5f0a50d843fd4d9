/*
 * Wraps each core command as a typed method that sends a fixed command name, plus an optional
 * anonymous-object argument, to the injected caller. Query methods return the caller's JSON
 * result, and action methods discard it.
 */
namespace LorbeLia.Windows.Logic;

using System.Text.Json;
using LorbeLia.Windows.Interop;

/// <summary>
/// 核心命令的强类型包装（UI 不直接碰协议）。
/// </summary>
public sealed class CoreApi
{
    private readonly ICoreCaller _core;

    public CoreApi(ICoreCaller core) => _core = core;

    public JsonElement Status() => _core.Call("status", null);
    public JsonElement Diagnostics() => _core.Call("diagnostics.get", null);

    public JsonElement SettingsGet() => _core.Call("settings.get", null);

    /// <summary>
    /// The anonymous object carries the two parameters as properties named key and value.
    /// </summary>
    public void SettingsSet(string key, string value) =>
        _core.Call("settings.set", new { key, value });

    public JsonElement UpdateStatus() => _core.Call("update.status", null);
    public void UpdateCheck() => _core.Call("update.check", null);
    public void UpdateDownload() => _core.Call("update.download", null);
    public void UpdateConfigAuto(bool auto) =>
        _core.Call("update.config", new { auto });
}
