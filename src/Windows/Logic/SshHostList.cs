/*
 * Turns SSH directive text and JSON key listings into records. SshEffectiveHost.Split cuts text
 * into ordered, case-insensitively looked-up name/value pairs, and ToForm maps selected directives
 * to an SshHostForm. SshKeyList.FromJson reads the vault flag and hands each element of the "keys"
 * array to SshKeyInfo.FromJson.
 */
using System.Text.Json;

namespace LorbeLia.Windows.Logic;

/// <summary>Effective SSH directives of one host, one name/value pair per line.</summary>
public sealed class SshEffectiveHost
{
    readonly List<(string Name, string Value)> _items = new();

    /// <summary>
    /// Each trimmed line is cut at its first space or tab, so "Port 2222" becomes ("Port", "2222");
    /// lines with no separator, and lines starting with '#', are skipped. Duplicate names are all
    /// kept in order.
    /// </summary>
    public static SshEffectiveHost Split(string text)
    {
        var host = new SshEffectiveHost();
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            int split = line.IndexOfAny(new[] { ' ', '\t' });
            if (split <= 0 || line.StartsWith('#')) continue;
            string name = line[..split];
            string value = line[(split + 1)..].Trim();
            // Length > 1 keeps a lone quote character from passing both checks; a quoted value
            // loses its outer quotes and has doubled backslashes collapsed to one.
            if (value.StartsWith('"') && value.EndsWith('"') && value.Length > 1)
                value = value[1..^1].Replace("\\\\", "\\");
            host._items.Add((name, value));
        }
        return host;
    }

    /// <summary>
    /// Returns the first matching value, or "" when the directive is absent.
    /// </summary>
    public string First(string directive) => Values(directive).FirstOrDefault() ?? "";

    public IEnumerable<string> Values(string directive) =>
        _items.Where(p => p.Name.Equals(directive, StringComparison.OrdinalIgnoreCase))
              .Select(p => p.Value);

    public SshHostForm ToForm(string alias) => new(
        Alias: alias,
        Host: First("hostname"),
        User: First("user"),
        Port: int.TryParse(First("port"), out int port) ? port : 22,
        Jump: Optional("proxyjump"),
        HostKeyAlias: Optional("hostkeyalias")
    );

    /// <summary>
    /// Treats the literal value "none" (any case) like an absent directive, returning "".
    /// </summary>
    public string Optional(string directive)
    {
        string value = First(directive);
        return value.Equals("none", StringComparison.OrdinalIgnoreCase) ? "" : value;
    }
}

public sealed record SshKeyInfo(
    string EntryId,
    string Title,
    string GroupPath,
    string KeyAttachment,
    string Algo,
    int Bits,
    string Fingerprint,
    string Comment,
    string PublicKey,
    bool Agent,
    bool Loaded,
    string SourceFormat,
    bool Encrypted,
    string Problem,
    string Reason,
    long LastUsedAt,
    long ExpiresAt
)
{
    public IReadOnlyList<string> Hosts { get; init; } = Array.Empty<string>();
    /// <summary>
    /// A key with only the "missing_settings" problem still counts as usable.
    /// </summary>
    public bool Usable => Problem.Length == 0 || Problem == "missing_settings";

    public static SshKeyInfo FromJson(JsonElement element) => new(
        EntryId: JsonRead.Str(element, "entry_id"),
        Title: JsonRead.Str(element, "title"),
        GroupPath: JsonRead.Str(element, "group_path"),
        KeyAttachment: JsonRead.Str(element, "key_attachment"),
        Algo: JsonRead.Str(element, "algo"),
        Bits: (int)JsonRead.Long(element, "bits"),
        Fingerprint: JsonRead.Str(element, "fingerprint"),
        Comment: JsonRead.Str(element, "comment"),
        PublicKey: JsonRead.Str(element, "public_key"),
        Agent: JsonRead.Bool(element, "agent"),
        Loaded: JsonRead.Bool(element, "loaded"),
        SourceFormat: JsonRead.Str(element, "source_format"),
        Encrypted: JsonRead.Bool(element, "encrypted"),
        Problem: JsonRead.Str(element, "problem"),
        Reason: JsonRead.Str(element, "reason"),
        LastUsedAt: JsonRead.Long(element, "last_used_at"),
        ExpiresAt: JsonRead.Long(element, "expires_at")
    ) { Hosts = JsonRead.StrArr(element, "hosts") };

    public string TypeText => SshText.Algo(Algo, Bits);
}

public sealed record SshKeyList(bool VaultUnlocked, IReadOnlyList<SshKeyInfo> Keys)
{
    public static SshKeyList FromJson(JsonElement root) => new(
        VaultUnlocked: JsonRead.Bool(root, "vault_unlocked"),
        Keys: JsonRead.Arr(root, "keys").Select(SshKeyInfo.FromJson).ToList()
    );
}
