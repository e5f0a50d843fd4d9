/*
 * Maps a JSON status object into an immutable SshStatus record with a preset Unknown value and two
 * derived flags; SshProc separately records a process id, name and path.
 */
using System.Text.Json;

namespace LorbeLia.Windows.Logic;

public sealed record SshStatus(
    bool Supported, bool Enabled, string State, string Pipe, string Error,
    int KeysLoaded, string KeysState, long ExpiresAt,
    bool VaultUnlocked, int TtlSeconds,
    bool AllowForwarding,
    int Connections)
{
    /// <summary>
    /// TTL is 4 * 60 * 60 = 14400 seconds, and these values match the extra arguments FromJson
    /// passes for supported, state, keys_state and ttl_s.
    /// </summary>
    public static readonly SshStatus Unknown = new(true, false, "stopped", "", "", 0, "empty", 0, false, 4 * 60 * 60, false, 0);

    public bool Listening => State == "listening";
    public bool InGrace => KeysState == "grace";

    /// <summary>
    /// Long values are cast to int unchecked, so out-of-range numbers wrap.
    /// </summary>
    public static SshStatus FromJson(JsonElement r) => new(
        JsonRead.Bool(r, "supported", true),
        JsonRead.Bool(r, "enabled"),
        JsonRead.Str(r, "state", "stopped"),
        JsonRead.Str(r, "pipe"),
        JsonRead.Str(r, "error"),
        (int)JsonRead.Long(r, "keys_loaded"),
        JsonRead.Str(r, "keys_state", "empty"),
        JsonRead.Long(r, "expires_at"),
        JsonRead.Bool(r, "vault_unlocked"),
        (int)JsonRead.Long(r, "ttl_s", 4 * 60 * 60),
        JsonRead.Bool(r, "allow_forwarding"),
        (int)JsonRead.Long(r, "connections"));
}

public sealed record SshProc(uint Pid, string Name, string Path);
