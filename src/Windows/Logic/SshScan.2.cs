using System.Text.Json;

namespace LorbeLia.Windows.Logic;

public sealed record SshScanItem(string Path, string Kind, string Alg, string Comment, string Fingerprint, string State, string Reason)
{
    /// <summary>
    /// An item whose report has no "state" field is treated as importable.
    /// </summary>
    public static SshScanItem FromJson(JsonElement r) => new(
        JsonRead.Str(r, "path"), JsonRead.Str(r, "kind"), JsonRead.Str(r, "alg"),
        JsonRead.Str(r, "comment"), JsonRead.Str(r, "fingerprint"),
        JsonRead.Str(r, "state", "importable"), JsonRead.Str(r, "reason"));
}

/// <summary>Directory scan result.</summary>
public sealed record SshScan(
    string Dir, IReadOnlyList<SshScanItem> Items, int Skipped, bool VaultUnlocked)
{
    /// <summary>
    /// Init-only rather than positional, so a scan built with the constructor alone has an empty
    /// host list and ConfigPartial false.
    /// </summary>
    public IReadOnlyList<SshConfigHost> ConfigHosts { get; init; } = [];
    public bool ConfigPartial { get; init; }

    public static SshScan FromJson(JsonElement r) => new(
        JsonRead.Str(r, "dir"),
        JsonRead.Arr(r, "items").Select(SshScanItem.FromJson).ToList(),
        (int)JsonRead.Long(r, "skipped"),
        JsonRead.Bool(r, "vault_unlocked"))
    {
        ConfigHosts = JsonRead.Arr(r, "config_hosts").Select(SshConfigHost.FromJson).ToList(),
        ConfigPartial = JsonRead.Bool(r, "config_partial"),
    };
}
