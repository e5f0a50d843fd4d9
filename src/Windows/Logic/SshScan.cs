/*
 * Turns a JSON scan report about SSH key files into immutable records. SshScan.FromJson reads the
 * top-level object and passes each "items" element to SshScanItem.FromJson and each "config_hosts"
 * element to SshConfigHost.FromJson. SshConfigTargets parses a separate "targets" list the same
 * way. Every field is read through JsonRead, and a few computed display properties sit on top of
 * the parsed values.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace LorbeLia.Windows.Logic;

public sealed record SshScanItem(
    string Path, string Format, bool Encrypted, string Algo, int Bits,
    string Fingerprint, string Comment, string PubPath, string PubState,
    IReadOnlyList<string> ConfigHosts, IReadOnlyList<SshRef> ReferencedBy,
    string Problem, IReadOnlyList<(string EntryId, string Title)> InVault)
{
    /// <summary>
    /// Takes the last path segment, so "keys/id_ed25519" gives "id_ed25519".
    /// </summary>
    public string Name => System.IO.Path.GetFileName(Path);
    /// <summary>
    /// True once at least one vault entry has been matched to this key.
    /// </summary>
    public bool InVaultAlready => InVault.Count > 0;

    /// <summary>
    /// Missing string fields fall back to "", numbers to 0 and flags to false. Each "referenced_by"
    /// element becomes an SshRef of file and line, and each "in_vault" element becomes an (entry
    /// id, title) pair.
    /// </summary>
    public static SshScanItem FromJson(JsonElement e) => new(
        JsonRead.Str(e, "path", ""), JsonRead.Str(e, "format", ""),
        JsonRead.Bool(e, "encrypted", false), JsonRead.Str(e, "algo", ""),
        (int)JsonRead.Long(e, "bits", 0), JsonRead.Str(e, "fingerprint", ""),
        JsonRead.Str(e, "comment", ""), JsonRead.Str(e, "pub_path", ""),
        JsonRead.Str(e, "pub_state", ""), JsonRead.StrArr(e, "config_hosts"),
        JsonRead.Arr(e, "referenced_by")
            .Select(r => new SshRef(JsonRead.Str(r, "file", ""),
                                     (int)JsonRead.Long(r, "line", 0))).ToList(),
        JsonRead.Str(e, "problem", ""),
        JsonRead.Arr(e, "in_vault")
            .Select(v => (JsonRead.Str(v, "entry_id", ""),
                          JsonRead.Str(v, "title", ""))).ToList());

    public string TypeText => SshText.Algo(Algo, Bits);
}

public sealed record SshConfigHost(
    IReadOnlyList<string> Aliases, string HostName, string User, string Port,
    IReadOnlyList<string> IdentityFiles)
{
    public static SshConfigHost FromJson(JsonElement e) => new(
        JsonRead.StrArr(e, "aliases"), JsonRead.Str(e, "host_name", ""),
        JsonRead.Str(e, "user", ""), JsonRead.Str(e, "port", ""),
        JsonRead.StrArr(e, "identity_files"));
}

public sealed record SshConfigTarget(
    string Alias, string HostName, int Port, string KnownHost)
{
    /// <summary>
    /// Empty when no known_hosts entry was found; otherwise KnownHost "example.org" yields
    /// "known_hosts:example.org".
    /// </summary>
    public string Binding => KnownHost.Length == 0 ? "" : "known_hosts:" + KnownHost;

    public static SshConfigTarget FromJson(JsonElement e) => new(
        JsonRead.Str(e, "alias", ""), JsonRead.Str(e, "host_name", ""),
        (int)JsonRead.Long(e, "port", 0), JsonRead.Str(e, "known_host", ""));
}

public sealed record SshConfigTargets(IReadOnlyList<SshConfigTarget> Targets, bool Partial)
{
    public static SshConfigTargets FromJson(JsonElement r) => new(
        JsonRead.Arr(r, "targets").Select(SshConfigTarget.FromJson).ToList(),
        JsonRead.Bool(r, "partial", false));
}

/// <summary>Directory scan result.</summary>
public sealed record SshScan(
    string Dir, IReadOnlyList<SshScanItem> Items, int Skipped, bool VaultUnlocked)
{
    public IReadOnlyList<SshConfigHost> ConfigHosts { get; init; } = [];
    public bool ConfigPartial { get; init; }

    /// <summary>
    /// The config host list and its partial flag are filled through init setters after the
    /// positional constructor runs.
    /// </summary>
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
