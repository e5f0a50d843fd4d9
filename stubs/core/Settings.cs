// Replaces the native core library (lorbelia_core): settings (CORE-PROTOCOL §6), kept in
// <data_dir>/settings.json as string values.
using System.Text.Json.Nodes;

namespace LorbeLia.Core;

static partial class Core
{
    /// <summary>Known keys with their defaults; a value must pass the key's check.</summary>
    static readonly Dictionary<string, (string Default, Func<string, bool> Valid)> SettingKeys = new()
    {
        ["vault_autolock_s"] = ("300", Seconds),
        ["vault_clip_clear_s"] = ("20", Seconds),
        ["ssh_agent"] = ("off", OnOff),
        ["ssh_allow_forwarding"] = ("off", OnOff),
        ["ssh_key_ttl_s"] = ("14400", Seconds),
        ["ssh_agent_pipe"] = ("", _ => true),
        ["sync_dir"] = ("", v => v.Length == 0 || Path.IsPathFullyQualified(v)), // Sync.cs: the sync store folder
        ["agent_github_api"] = ("https://api.github.com", v => Uri.TryCreate(v, UriKind.Absolute, out var u)
            && (u.Scheme == Uri.UriSchemeHttps || u.IsLoopback && u.Scheme == Uri.UriSchemeHttp)), // Agent.cs
    };
    static JsonObject _settings = new();

    static readonly bool SettingsArea = Area(("settings.get", SettingsGet), ("settings.set", SettingsSet));

    static bool Seconds(string v) => int.TryParse(v, System.Globalization.NumberStyles.None, null, out _);
    static bool OnOff(string v) => v is "on" or "off";

    static string SettingsPath => Path.Combine(DataDir, "settings.json");

    static void LoadSettings()
    {
        _settings = File.Exists(SettingsPath) && JsonNode.Parse(File.ReadAllText(SettingsPath)) is JsonObject o ? o : new();
    }

    internal static string Setting(string key)
    {
        var v = Str(_settings, key, SettingKeys[key].Default);
        return SettingKeys[key].Valid(v) ? v : SettingKeys[key].Default;
    }

    internal static int SettingInt(string key) => int.Parse(Setting(key));

    static JsonNode SettingsGet(JsonObject _)
    {
        var o = new JsonObject();
        foreach (var k in SettingKeys.Keys) o[k] = Setting(k);
        return o;
    }

    static JsonNode? SettingsSet(JsonObject p)
    {
        var key = Req(p, "key");
        var value = Str(p, "value");
        if (!SettingKeys.TryGetValue(key, out var spec)) throw Bad("unknown setting: " + key);
        if (!spec.Valid(value)) throw Bad($"bad value for {key}: {value}");
        _settings[key] = value;
        File.WriteAllText(SettingsPath, _settings.ToJsonString());
        if (key == "vault_autolock_s") _lastActivityMs = Environment.TickCount64; // a new autolock time counts from now
        return null;
    }
}
