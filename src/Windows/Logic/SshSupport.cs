using System.Text.Json;

namespace LorbeLia.Windows.Logic;

/// <summary>
/// One signing event, already rendered by the engine. The fingerprint is the
/// link back to the key the user saved.
/// </summary>
public sealed record SshUse(
    long At,
    string Fingerprint,
    string Title,
    string EntryId,
    IReadOnlyList<SshProc> Client,
    string Host,
    string HostKeyFp,
    string User,
    string Kind,
    string Namespace,
    bool Forwarded,
    string Result,
    string Reason)
{
    /// <summary>
    /// Only the exact string "signed" counts; any other result is treated as a refusal.
    /// </summary>
    public bool Signed => Result == "signed";

    public static SshUse FromJson(JsonElement e) => new(
        At: JsonRead.Long(e, "at"),
        Fingerprint: JsonRead.Str(e, "fingerprint"),
        Title: JsonRead.Str(e, "title"),
        EntryId: JsonRead.Str(e, "entry_id"),
        Client: SshText.Procs(e),
        Host: JsonRead.Str(e, "host"),
        HostKeyFp: JsonRead.Str(e, "host_key_fp"),
        User: JsonRead.Str(e, "user"),
        Kind: JsonRead.Str(e, "kind"),
        Namespace: JsonRead.Str(e, "namespace"),
        Forwarded: JsonRead.Bool(e, "forwarded"),
        Result: JsonRead.Str(e, "result"),
        Reason: JsonRead.Str(e, "reason"));

    public string ProgramName => SshText.Program(Client);
}

public sealed record SshSelfTest(bool Ok, int Listed, IReadOnlyList<string> Fingerprints, string Error)
{
    public static SshSelfTest FromJson(JsonElement r) => new(
        JsonRead.Bool(r, "ok"),
        (int)JsonRead.Long(r, "listed"),
        JsonRead.StrArr(r, "fingerprints"),
        JsonRead.Str(r, "error"));
}

/// <summary>
/// SSH's own words, shared by the key editor and the use log.
/// </summary>
public static class SshText
{
    /// <summary>
    /// How a key is named in OpenSSH's own vocabulary. RSA's size is right
    /// beside it because a 1024-bit RSA key is the case worth warning about.
    /// </summary>
    public static string Algo(string algo, int bits) => algo switch
    {
        "ssh-ed25519" => "Ed25519",
        "ssh-rsa" => bits > 0 ? $"RSA {bits}" : "RSA",
        "ecdsa-sha2-nistp256" => "ECDSA P-256",
        "ecdsa-sha2-nistp384" => "ECDSA P-384",
        "ecdsa-sha2-nistp521" => "ECDSA P-521",
        "" => "",
        _ => algo,
    };

    /// <summary>A long fingerprint shortened to its start and end.</summary>
    public static string ShortFingerprint(string fp) =>
        fp.Length <= 22 ? fp : $"{fp[..15]}…{fp[^6..]}";

    /// <summary>
    /// The chain from here up to the process that asked, shared by the log
    /// and the prompt.
    /// </summary>
    internal static IReadOnlyList<SshProc> Procs(JsonElement e) =>
        JsonRead.Arr(e, "client")
            .Select(p => new SshProc(
                (uint)JsonRead.Long(p, "pid"),
                JsonRead.Str(p, "name"),
                JsonRead.Str(p, "path")))
            .ToList();

    /// <summary>
    /// Who ran the command: the nearest ancestor that is neither an SSH
    /// client nor a shell.
    /// </summary>
    public static string Program(IReadOnlyList<SshProc> chain)
    {
        foreach (var p in chain)
        {
            // Entries with no name are skipped.
            if (p.Name.Length > 0 && !SshClients.Contains(p.Name) && !Shells.Contains(p.Name))
                return Strip(p.Name);
        }
        // If every named entry is an SSH client or shell, the nearest one is named; an empty chain
        // gives "".
        return chain.Count > 0 && chain[0].Name.Length > 0 ? Strip(chain[0].Name) : "";
    }

    private static string Strip(string name) =>
        name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name[..^4] : name;

    private static readonly HashSet<string> SshClients = new(StringComparer.OrdinalIgnoreCase)
    {
        "ssh.exe", "ssh", "ssh-add.exe", "ssh-keygen.exe", "scp.exe", "sftp.exe",
    };

    private static readonly HashSet<string> Shells = new(StringComparer.OrdinalIgnoreCase)
    {
        "cmd.exe", "powershell.exe", "pwsh.exe", "bash.exe", "sh.exe",
        "conhost.exe", "WindowsTerminal.exe", "OpenConsole.exe", "wsl.exe",
    };

    /// <summary>
    /// An empty code and "missing_settings" show nothing; any unknown code reads as corrupted key
    /// data.
    /// </summary>
    public static string Problem(string problem, string reason) => problem switch
    {
        "" or "missing_settings" => "",
        "needs_passphrase" => "密钥本身还加了口令，代理用不了。点“去掉口令”输入一次即可。",
        "external_file" => "这个条目指向磁盘上的密钥文件（KeePassXC 的“外部文件”），LorbeLia 只用存在密码库里的密钥。",
        "missing_key" => "条目里找不到密钥附件。",
        "too_large" => "密钥附件过大，不像是 SSH 私钥。",
        "unsupported" => Strings.SshUnsupported(reason),
        _ => "密钥数据已损坏，无法读取。",
    };
}

/// <summary>
/// The host patterns a key entry carries: parsing, checking and display.
/// </summary>
public static class SshHosts
{
    /// <summary>The most host patterns one key may carry.</summary>
    public const int Max = 32;

    /// <summary>
    /// Marks a pattern as one exact host; wildcards are not allowed after it.
    /// </summary>
    public const string ExactHostPrefix = "known_hosts:";

    /// <summary>One host pattern per line, comma or space separated.</summary>
    public static IReadOnlyList<string> Parse(string? text)
    {
        var seen = new List<string>();
        // The full-width comma and the enumeration comma let text typed with a Chinese input
        // method split too.
        foreach (var raw in (text ?? "")
            .Split(['\n', '\r', ',', ' ', '\t', '，', '、'], StringSplitOptions.RemoveEmptyEntries))
        {
            var p = raw.Trim();
            // Duplicates are dropped by exact, case-sensitive match, keeping the first
            // occurrence's order.
            if (p.Length > 0 && !seen.Contains(p, StringComparer.Ordinal))
                seen.Add(p);
        }
        return seen;
    }

    /// <summary>
    /// Whether a pattern is well formed: a SHA256 host key fingerprint, or a
    /// host name made of letters, digits and the usual pattern characters.
    /// </summary>
    public static bool Valid(string p)
    {
        if (p.Length == 0 || p.Length > 255)
            return false;
        if (p.StartsWith("SHA256:", StringComparison.Ordinal))
        {
            var b64 = p["SHA256:".Length..];
            // The length check runs before decoding, so a padded 44-character form or a truncated
            // one is rejected without attempting a decode.
            if (b64.Length != 43)
                return false;
            try
            {
                // 43 unpadded base64 characters carry 258 bits, so adding one "=" makes a valid
                // 44-character string that decodes to 32 bytes, the length of a SHA-256 digest.
                return Convert.FromBase64String(b64 + "=").Length == 32;
            }
            catch (FormatException)
            {
                return false;
            }
        }
        if (p.StartsWith(ExactHostPrefix, StringComparison.Ordinal))
        {
            p = p[ExactHostPrefix.Length..];
            // After the marker the remainder must be non-empty and free of wildcards; it still has
            // to pass the character check below.
            if (p.Length == 0 || p.Contains('*') || p.Contains('?'))
                return false;
        }
        foreach (var c in p)
        {
            if (!char.IsAsciiLetterOrDigit(c) && ".-_*?:[]".IndexOf(c) < 0)
                return false;
        }
        return true;
    }

    /// <summary>The first pattern that would be rejected, for a sentence naming it.</summary>
    public static string? FirstInvalid(IEnumerable<string> patterns) =>
        patterns.FirstOrDefault(p => !Valid(p));

    /// <summary>
    /// Hosts this very key has actually been used to reach, for a menu of
    /// quick picks. Only signed uses count: a refused offer is evidence the
    /// host was asked, not that this was the right key.
    /// </summary>
    public static IReadOnlyList<string> Suggestions(IEnumerable<SshUse> recent, string fingerprint)
    {
        var seen = new List<string>();
        foreach (var u in recent)
        {
            // Only signed "userauth" uses by this fingerprint count.
            if (u.Fingerprint != fingerprint || !u.Signed || u.Kind != "userauth")
                continue;
            // The host key fingerprint stands in when no host name was recorded.
            var host = u.Host.Length > 0 ? u.Host : u.HostKeyFp;
            // Unlike Parse, duplicates here are matched ignoring case.
            if (host.Length > 0 && !seen.Contains(host, StringComparer.OrdinalIgnoreCase))
                seen.Add(host);
        }
        return seen;
    }

    /// <summary>The part of a pattern a list should show rather than the marker.</summary>
    public static string Display(string p)
    {
        if (p.StartsWith(ExactHostPrefix, StringComparison.Ordinal))
            return p[ExactHostPrefix.Length..];
        // A SHA256 pattern is 50 characters, so it shows as its first 15, "…", then its last 6.
        return p.StartsWith("SHA256:", StringComparison.Ordinal) ? SshText.ShortFingerprint(p) : p;
    }
}

/// <summary>
/// Decides whether observing a signature is worth interrupting the user for.
/// </summary>
public sealed class SshNotifier
{
    /// <summary>Same key, same program, inside this span counts as one.</summary>
    public static readonly TimeSpan QuietPeriod = TimeSpan.FromMinutes(30);

    /// <summary>How often a refused signature may surface.</summary>
    public static readonly TimeSpan RefusalEvery = TimeSpan.FromMinutes(1);

    /// <summary>How often "agent is locked" may surface.</summary>
    public static readonly TimeSpan KeysNeededEvery = TimeSpan.FromMinutes(5);

    /// <summary>off, first (once per key and program), all.</summary>
    public string Mode { get; set; } = "first";

    private readonly Dictionary<string, DateTimeOffset> _lastUse = new();
    /// <summary>
    /// MinValue lets the first refusal or locked notice always surface.
    /// </summary>
    private DateTimeOffset _lastRefusal = DateTimeOffset.MinValue;
    private DateTimeOffset _lastNeeded = DateTimeOffset.MinValue;

    /// <summary>What should surface, if anything — pure, for testing.</summary>
    public (string Title, string Body)? OnUse(SshUse u, DateTimeOffset now)
    {
        if (Mode == "off") return null;

        if (!u.Signed)
        {
            // Refusals share one timer across all keys and programs, so a refusal within a minute
            // of any earlier one is dropped.
            if (now - _lastRefusal < RefusalEvery) return null;
            _lastRefusal = now;
            return ("已拒绝 SSH 签名请求", Strings.SshRefusedText(u));
        }

        // The lowercased program name makes "Git" and "git" one pair.
        var key = u.Fingerprint + "|" + u.ProgramName.ToLowerInvariant();
        var quiet = _lastUse.TryGetValue(key, out var last) && now - last < QuietPeriod;
        // The time is refreshed even when quiet, so steady use keeps one key and program silent
        // indefinitely.
        _lastUse[key] = now;
        // Trim drops only entries past the quiet period, so the count can stay above 512 and
        // trimming then repeats on each later use.
        if (_lastUse.Count > 512) Trim(now);

        // Any mode other than "off" or "first" behaves like "all" and surfaces every signature.
        return Mode == "first" && quiet ? null : (Strings.SshUsedTitle(u), Strings.SshUsedText(u));
    }

    /// <summary>
    /// A request arrived while the keys are not available, naming the program
    /// that asked; rate limited like a refusal.
    /// </summary>
    public (string Title, string Body)? OnKeysNeeded(IReadOnlyList<SshProc> client, DateTimeOffset now)
    {
        if (Mode == "off" || now - _lastNeeded < KeysNeededEvery) return null;
        _lastNeeded = now;
        return ("SSH 需要解锁密码库", Strings.SshKeysNeededText(SshText.Program(client)));
    }

    private void Trim(DateTimeOffset now)
    {
        // Keys are copied to a list first because removing while enumerating the dictionary
        // throws.
        foreach (var k in _lastUse.Where(p => now - p.Value >= QuietPeriod).Select(p => p.Key).ToList())
            _lastUse.Remove(k);
    }
}
