// Replaces the native core library (lorbelia_core): TOTP (RFC 6238) from an otpauth:// URI or a
// bare Base32 secret; SHA1/SHA256/SHA512, 6-8 digits, any period.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace LorbeLia.Core;

sealed record TotpSpec(byte[] Secret, string Algorithm, int Digits, int Period);

static partial class Core
{
    static readonly bool TotpArea = Area(("entry.totp", p =>
    {
        var e = V().Entry(Req(p, "id"));
        var (code, left, period) = TotpNow(e, Long(p, "at", Now()));
        return new JsonObject { ["code"] = code, ["seconds_left"] = left, ["period"] = period };
    }));

    internal static (string Code, int SecondsLeft, int Period) TotpNow(Entry e, long at)
    {
        if (e.Totp.Length == 0) throw NotFound("TOTP secret");
        var t = ParseTotp(e.Totp);
        return (TotpCode(t, at), t.Period - (int)(at % t.Period), t.Period);
    }

    internal static string TotpCode(TotpSpec t, long at)
    {
        var counter = BitConverter.GetBytes(at / t.Period);
        if (BitConverter.IsLittleEndian) Array.Reverse(counter);
        var h = t.Algorithm switch
        {
            "SHA256" => HMACSHA256.HashData(t.Secret, counter),
            "SHA512" => HMACSHA512.HashData(t.Secret, counter),
            _ => HMACSHA1.HashData(t.Secret, counter),
        };
        int o = h[^1] & 0x0f;
        long bin = ((h[o] & 0x7f) << 24) | (h[o + 1] << 16) | (h[o + 2] << 8) | h[o + 3];
        return (bin % (long)Math.Pow(10, t.Digits)).ToString().PadLeft(t.Digits, '0');
    }

    /// <summary>Parses an otpauth://totp/ URI or a Base32 secret; anything unusable is INVALID_ARGUMENT.</summary>
    internal static TotpSpec ParseTotp(string text)
    {
        text = text.Trim();
        if (!text.StartsWith("otpauth://", StringComparison.OrdinalIgnoreCase))
            return new TotpSpec(Base32(text), "SHA1", 6, 30);
        var u = Uri.TryCreate(text, UriKind.Absolute, out var uri) ? uri : throw Bad("bad otpauth URI");
        if (!u.Host.Equals("totp", StringComparison.OrdinalIgnoreCase)) throw Bad("only TOTP links are supported");
        var q = u.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(kv => kv.Split('=', 2)).GroupBy(kv => kv[0].ToLowerInvariant())
            .ToDictionary(g => g.Key, g => Uri.UnescapeDataString(g.First().ElementAtOrDefault(1) ?? ""));
        var alg = (q.GetValueOrDefault("algorithm") ?? "SHA1").ToUpperInvariant();
        if (alg is not ("SHA1" or "SHA256" or "SHA512")) throw Bad("unsupported TOTP algorithm: " + alg);
        int digits = int.TryParse(q.GetValueOrDefault("digits") ?? "6", out var d) ? d : 0;
        int period = int.TryParse(q.GetValueOrDefault("period") ?? "30", out var s) ? s : 0;
        if (digits is < 6 or > 8) throw Bad("TOTP digits must be 6..8");
        if (period is < 1 or > 3600) throw Bad("bad TOTP period");
        return new TotpSpec(Base32(q.GetValueOrDefault("secret") ?? ""), alg, digits, period);
    }

    internal static byte[] Base32(string s)
    {
        const string abc = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        var clean = s.Replace(" ", "").Replace("-", "").TrimEnd('=').ToUpperInvariant();
        if (clean.Length == 0) throw Bad("empty TOTP secret");
        var bytes = new List<byte>();
        int buf = 0, bits = 0;
        foreach (var c in clean)
        {
            int v = abc.IndexOf(c);
            if (v < 0) throw Bad("TOTP secret is not Base32");
            buf = ((buf << 5) | v) & 0x1FFF;
            bits += 5;
            if (bits >= 8) { bytes.Add((byte)(buf >> (bits - 8))); bits -= 8; }
        }
        return bytes.Count > 0 ? [.. bytes] : throw Bad("TOTP secret too short");
    }
}
