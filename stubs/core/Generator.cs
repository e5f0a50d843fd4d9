// Replaces the native core library (lorbelia_core): password / passphrase generator and the
// strength estimate (bits + label: very_weak, weak, fair, strong, very_strong).
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace LorbeLia.Core;

static partial class Core
{
    const string Lower = "abcdefghijklmnopqrstuvwxyz", Upper = "ABCDEFGHIJKLMNOPQRSTUVWXYZ", Digits = "0123456789",
        Symbols = "!\"#$%&'()*+,-./:;<=>?@[\\]^_`{|}~", Ambiguous = "Il1O0o|`'\"";
    static readonly string[] Common =
    [
        "password", "qwerty", "qwertyuiop", "letmein", "welcome", "admin", "iloveyou", "monkey", "dragon", "master",
        "abc", "football", "baseball", "sunshine", "princess", "trustno", "login", "secret", "zaqwsx", "asdfgh",
    ];
    static string[]? _words;

    static readonly bool GeneratorArea = Area(
        ("password.strength", p => StrengthJson(Estimate(Str(p, "password")))),
        ("password.generate", Generate));

    static string[] Words => _words ??= ReadWords();

    static string[] ReadWords()
    {
        using var s = typeof(Core).Assembly.GetManifestResourceStream("words.txt")!;
        using var r = new StreamReader(s);
        return r.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    internal static string Label(double bits) => bits switch
    {
        < 28 => "very_weak",
        < 36 => "weak",
        < 60 => "fair",
        < 80 => "strong",
        _ => "very_strong",
    };

    internal static bool IsWeak(string label) => label is "very_weak" or "weak";

    internal static JsonObject StrengthJson(double bits)
        => new() { ["bits"] = Math.Round(bits, 1), ["label"] = Label(bits) };

    /// <summary>Estimated bits of a password: per-character pool entropy, repeats and runs count one bit,
    /// and a common password (under simple substitutions, with digits or symbols added) counts little.</summary>
    internal static double Estimate(string pw)
    {
        if (pw.Length == 0) return 0;
        int pool = (pw.Any(char.IsAsciiLetterLower) ? 26 : 0) + (pw.Any(char.IsAsciiLetterUpper) ? 26 : 0)
            + (pw.Any(char.IsAsciiDigit) ? 10 : 0) + (pw.Any(c => Symbols.Contains(c) || c == ' ') ? 33 : 0)
            + (pw.Any(c => c > 127) ? 100 : 0);
        double per = Math.Log2(Math.Max(pool, 2)), bits = 0;
        for (int i = 0; i < pw.Length; i++)
            bits += i > 0 && char.IsLetterOrDigit(pw[i]) && Math.Abs(pw[i] - pw[i - 1]) <= 1 ? 1 : per;
        var trimmed = pw.ToLowerInvariant().Trim(Digits.ToCharArray()).Trim(Symbols.ToCharArray());
        var core = new string(trimmed.Select(c => c switch
            { '0' => 'o', '1' => 'i', '3' => 'e', '4' => 'a', '5' => 's', '@' => 'a', '$' => 's', _ => c }).ToArray());
        var extra = pw.Length - trimmed.Length;
        if (Common.Contains(core) || core.Length < 3) bits = Math.Min(bits, 8 + extra * 3.3);
        return bits;
    }

    static JsonNode Generate(JsonObject p)
    {
        string value;
        double bits;
        if (Str(p, "type") == "passphrase")
        {
            int n = (int)Math.Clamp(Long(p, "words", 6), 3, 20);
            var sep = Str(p, "separator", "-");
            if (sep.Length == 0) sep = "-";
            if (sep.Length > 8) sep = sep[..8];
            var words = Enumerable.Range(0, n).Select(_ => Words[RandomNumberGenerator.GetInt32(Words.Length)]).ToArray();
            if (Bool(p, "capitalize", true)) words = [.. words.Select(w => char.ToUpperInvariant(w[0]) + w[1..])];
            bits = n * Math.Log2(Words.Length);
            if (Bool(p, "number"))
            {
                words[RandomNumberGenerator.GetInt32(n)] += Digits[RandomNumberGenerator.GetInt32(10)];
                bits += Math.Log2(10.0 * n);
            }
            value = string.Join(sep, words);
        }
        else
        {
            int len = (int)Math.Clamp(Long(p, "length", 20), 8, 64);
            bool noAmb = Bool(p, "exclude_ambiguous");
            var classes = new[] { ("lower", Lower), ("upper", Upper), ("digits", Digits), ("symbols", Symbols) }
                .Where(c => Bool(p, c.Item1, true))
                .Select(c => noAmb ? new string(c.Item2.Where(ch => !Ambiguous.Contains(ch)).ToArray()) : c.Item2).ToList();
            if (classes.Count == 0) classes.Add(Lower);
            var all = string.Concat(classes);
            // one of every class first, the rest from all of them, then shuffled
            var chars = classes.Select(Pick).Concat(Enumerable.Range(0, len - classes.Count).Select(_ => Pick(all))).ToArray();
            RandomNumberGenerator.Shuffle(chars.AsSpan());
            value = new string(chars);
            bits = len * Math.Log2(all.Length);
        }
        return new JsonObject { ["value"] = value, ["strength"] = StrengthJson(bits) };
    }

    static char Pick(string set) => set[RandomNumberGenerator.GetInt32(set.Length)];
}
