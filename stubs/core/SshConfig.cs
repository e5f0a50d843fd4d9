// Replaces the native core library (lorbelia_core): reading OpenSSH client configuration (~/.ssh/config
// with Include) for the key scan and the host targets.
namespace LorbeLia.Core;

/// <summary>The Host blocks of an OpenSSH config file and the files it includes.</summary>
sealed class SshConfig
{
    public sealed record Option(string Key, string Value, string File, int Line);
    public sealed record Block(IReadOnlyList<string> Patterns, List<Option> Options);

    public readonly List<Block> Blocks = [];
    public bool Partial;
    readonly string _home;

    public SshConfig(string path, string home)
    {
        _home = home;
        Blocks.Add(new([], []));
        Read(path, 0);
    }

    void Read(string path, int depth)
    {
        string[] lines;
        try
        {
            if (!File.Exists(path)) return;
            if (new FileInfo(path).Length > 1024 * 1024 || depth > 8) { Partial = true; return; }
            lines = File.ReadAllLines(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Partial = true; return; }
        for (int n = 0; n < lines.Length; n++)
        {
            var line = lines[n].Trim();
            if (line.Length == 0 || line[0] == '#') continue;
            int split = line.IndexOfAny([' ', '\t', '=']);
            if (split <= 0) continue;
            var key = line[..split].ToLowerInvariant();
            var value = line[(split + 1)..].Trim().TrimStart('=').Trim();
            switch (key)
            {
                case "host":
                    Blocks.Add(new(Words(value), []));
                    break;
                case "match":
                    // Match criteria are not evaluated; what follows is left out.
                    Partial = true;
                    Blocks.Add(new(["!*"], []));
                    break;
                case "include":
                    foreach (var pattern in Words(value))
                    {
                        var full = Expand(pattern, Path.Combine(_home, ".ssh"));
                        var dir = Path.GetDirectoryName(full)!;
                        var name = Path.GetFileName(full);
                        IEnumerable<string> files = [];
                        try { if (Directory.Exists(dir)) files = Directory.GetFiles(dir, name).Order(); }
                        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Partial = true; }
                        foreach (var f in files) Read(f, depth + 1);
                    }
                    break;
                default:
                    Blocks[^1].Options.Add(new(key, value.Trim('"'), path, n + 1));
                    break;
            }
        }
    }

    static List<string> Words(string s) => [.. s.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries).Select(w => w.Trim('"'))];

    /// <summary>A path as OpenSSH reads it: "~" and "%d" are the home folder, relative paths start at baseDir.</summary>
    public string Expand(string p, string? baseDir = null)
    {
        p = p.Replace("%d", _home);
        if (p == "~" || p.StartsWith("~/") || p.StartsWith("~\\")) p = _home + p[1..];
        return Path.GetFullPath(Path.IsPathRooted(p) ? p : Path.Combine(baseDir ?? _home, p));
    }

    /// <summary>Whether a Host line's patterns match a name (with "!" negation).</summary>
    public static bool Matches(IReadOnlyList<string> patterns, string name)
    {
        bool hit = false;
        foreach (var p in patterns)
        {
            if (p.StartsWith('!')) { if (KnownHosts.Glob(p[1..], name)) return false; }
            else if (KnownHosts.Glob(p, name)) hit = true;
        }
        return hit;
    }

    /// <summary>Aliases written out in Host lines (no wildcards, no negation), in file order.</summary>
    public IEnumerable<string> Aliases => Blocks.SelectMany(b => b.Patterns)
        .Where(p => !p.StartsWith('!') && !p.Contains('*') && !p.Contains('?')).Distinct();

    /// <summary>The first value of an option for a host name, as ssh would take it.</summary>
    public string Effective(string alias, string key) =>
        Blocks.Where(b => b.Patterns.Count == 0 || Matches(b.Patterns, alias))
            .SelectMany(b => b.Options).FirstOrDefault(o => o.Key == key)?.Value ?? "";
}
