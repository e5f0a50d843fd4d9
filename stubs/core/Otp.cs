// Replaces the native core library (lorbelia_core): OTP transfer. Import otpauth://totp links and
// Google Authenticator otpauth-migration://offline?data=<base64 protobuf MigrationPayload> links
// into a group; export the TOTP entries (all, or one) as otpauth:// links after the master
// password is confirmed.
using System.Text;
using System.Text.Json.Nodes;

namespace LorbeLia.Core;

/// <summary>A TOTP account as an otpauth://totp link carries it.</summary>
sealed record OtpAccount(string Issuer, string Account, byte[] Secret, string Algorithm, int Digits, int Period)
{
    public string Link()
    {
        const string abc = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        var b32 = new StringBuilder();
        int buf = 0, bits = 0;
        foreach (var b in Secret)
        {
            (buf, bits) = ((buf << 8 | b) & 0xFFFF, bits + 8);
            for (; bits >= 5; bits -= 5) b32.Append(abc[(buf >> (bits - 5)) & 31]);
        }
        if (bits > 0) b32.Append(abc[(buf << (5 - bits)) & 31]);
        var label = (Issuer.Length > 0 ? Uri.EscapeDataString(Issuer) + ":" : "") + Uri.EscapeDataString(Account);
        var q = "secret=" + b32 + (Issuer.Length > 0 ? "&issuer=" + Uri.EscapeDataString(Issuer) : "");
        if (Algorithm != "SHA1") q += "&algorithm=" + Algorithm;
        if (Digits != 6) q += "&digits=" + Digits;
        if (Period != 30) q += "&period=" + Period;
        return "otpauth://totp/" + label + "?" + q;
    }
}

static partial class Core
{
    static readonly bool OtpArea = Area(("import.otp", ImportOtp), ("export.otp", ExportOtp));

    internal static Dictionary<string, string> OtpQuery(string query)
    {
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var part in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var kv = part.Split('=', 2);
            d.TryAdd(Uri.UnescapeDataString(kv[0]), Uri.UnescapeDataString(kv.ElementAtOrDefault(1)?.Replace('+', ' ') ?? ""));
        }
        return d;
    }

    /// <summary>An otpauth://totp link or bare Base32 secret as an account; null when it is not a usable TOTP.</summary>
    static OtpAccount? OtpFrom(string text, string title = "", string username = "")
    {
        TotpSpec t;
        try { t = ParseTotp(text); }
        catch (CoreError) { return null; }
        string issuer = "", account = "";
        if (text.Trim().StartsWith("otpauth://", StringComparison.OrdinalIgnoreCase) && Uri.TryCreate(text.Trim(), UriKind.Absolute, out var u))
        {
            var label = Uri.UnescapeDataString(u.AbsolutePath.TrimStart('/'));
            int colon = label.IndexOf(':');
            issuer = OtpQuery(u.Query).GetValueOrDefault("issuer") ?? (colon >= 0 ? label[..colon] : "");
            account = colon >= 0 ? label[(colon + 1)..] : label;
        }
        issuer = issuer.Trim().Length > 0 ? issuer.Trim() : title;
        account = account.Trim().Length > 0 ? account.Trim() : username.Length > 0 ? username : title;
        return new OtpAccount(issuer, account, t.Secret, t.Algorithm, t.Digits, t.Period);
    }

    /// <summary>
    /// The accounts of an otpauth-migration link; each parameter set that is not a usable TOTP
    /// (HOTP, MD5, odd digits) counts as unsupported. Null when the link cannot be read.
    /// </summary>
    static (List<OtpAccount> Accounts, int Unsupported)? OtpMigration(string link)
    {
        if (!Uri.TryCreate(link, UriKind.Absolute, out var u)) return null;
        var data = OtpQuery(u.Query).GetValueOrDefault("data");
        if (string.IsNullOrEmpty(data)) return null;
        var list = new List<OtpAccount>();
        int unsupported = 0;
        try
        {
            var b64 = data.Replace(' ', '+').Replace('-', '+').Replace('_', '/').TrimEnd('=');
            var payload = Convert.FromBase64String(b64.PadRight((b64.Length + 3) / 4 * 4, '='));
            foreach (var (field, value) in ProtoFields(payload))
            {
                if (field != 1 || value is not byte[] otp) continue;
                byte[] secret = [];
                string name = "", issuer = "";
                long alg = 0, digits = 0, type = 0;
                foreach (var (f, x) in ProtoFields(otp))
                    switch (f)
                    {
                        case 1: secret = (byte[])x; break;
                        case 2: name = Encoding.UTF8.GetString((byte[])x); break;
                        case 3: issuer = Encoding.UTF8.GetString((byte[])x); break;
                        case 4: alg = (long)x; break;
                        case 5: digits = (long)x; break;
                        case 6: type = (long)x; break;
                    }
                string? a = alg switch { 0 or 1 => "SHA1", 2 => "SHA256", 3 => "SHA512", _ => null };
                int d = digits switch { 0 or 1 => 6, 2 => 8, _ => 0 };
                if (type != 2 || a is null || d == 0 || secret.Length == 0) { unsupported++; continue; }
                int colon = name.IndexOf(':');
                if (colon >= 0 && issuer.Length == 0) issuer = name[..colon];
                list.Add(new OtpAccount(issuer.Trim(), (colon >= 0 ? name[(colon + 1)..] : name).Trim(), secret, a, d, 30));
            }
        }
        catch (Exception e) when (e is FormatException or ArgumentException or InvalidCastException or IndexOutOfRangeException)
        {
            return null;
        }
        return (list, unsupported);
    }

    /// <summary>Protobuf fields: varints as long, length-delimited as byte[]; fixed-size ones are skipped.</summary>
    static List<(int Field, object Value)> ProtoFields(byte[] b)
    {
        var list = new List<(int, object)>();
        int i = 0;
        long Varint()
        {
            long v = 0;
            for (int shift = 0; shift < 64; shift += 7)
            {
                byte x = b[i++];
                v |= (long)(x & 0x7F) << shift;
                if (x < 0x80) break;
            }
            return v;
        }
        while (i < b.Length)
        {
            long tag = Varint();
            switch (tag & 7)
            {
                case 0: list.Add(((int)(tag >> 3), Varint())); break;
                case 1: i += 8; break;
                case 5: i += 4; break;
                case 2:
                    long len = Varint();
                    if (len < 0 || i + len > b.Length) throw new ArgumentException("truncated protobuf");
                    list.Add(((int)(tag >> 3), b[i..(i + (int)len)]));
                    i += (int)len;
                    break;
                default: throw new ArgumentException("bad protobuf wire type");
            }
        }
        return list;
    }

    static JsonNode ImportOtp(JsonObject p)
    {
        var v = V();
        var group = TargetGroup(v, Str(p, "group_id"));
        var known = new HashSet<string>(v.Entries.Where(e => !v.InTrash(e) && e.Totp.Length > 0)
            .Select(e => OtpFrom(e.Totp)).OfType<OtpAccount>().Select(a => Convert.ToBase64String(a.Secret)));
        int imported = 0, duplicate = 0, unsupported = 0;
        foreach (var raw in StrList(p, "links"))
        {
            var line = raw.Trim();
            var accounts = new List<OtpAccount>();
            if (line.StartsWith("otpauth-migration://", StringComparison.OrdinalIgnoreCase))
            {
                if (OtpMigration(line) is not { } m) { unsupported++; continue; }
                accounts = m.Accounts;
                unsupported += m.Unsupported;
            }
            else if (line.StartsWith("otpauth://", StringComparison.OrdinalIgnoreCase) && OtpFrom(line) is { } a) accounts.Add(a);
            else { unsupported++; continue; }
            foreach (var a in accounts)
            {
                if (!known.Add(Convert.ToBase64String(a.Secret))) { duplicate++; continue; }
                var now = Now();
                v.Entries.Add(new Entry
                {
                    Id = NewId(), GroupId = group, Title = a.Issuer.Length > 0 ? a.Issuer : a.Account, Username = a.Account,
                    Totp = a.Link(), CreatedAt = now, ModifiedAt = now,
                });
                imported++;
            }
        }
        if (imported > 0) Save("import");
        return new JsonObject { ["imported"] = imported, ["duplicate"] = duplicate, ["unsupported"] = unsupported };
    }

    static JsonNode ExportOtp(JsonObject p)
    {
        var v = V();
        CheckMaster(Creds.From(p));
        var id = Str(p, "id");
        List<Entry> entries = id.Length > 0 ? [v.Entry(id)]
            : v.Entries.Where(e => !v.InTrash(e) && e.Totp.Length > 0).OrderBy(e => e.Title, StringComparer.OrdinalIgnoreCase).ToList();
        var items = new JsonArray();
        int unsupported = 0;
        foreach (var e in entries)
        {
            if (OtpFrom(e.Totp, e.Title, e.Username) is not { } a) { unsupported++; continue; }
            items.Add((JsonNode)new JsonObject { ["title"] = e.Title, ["username"] = e.Username, ["link"] = a.Link() });
        }
        return new JsonObject { ["items"] = items, ["unsupported"] = unsupported };
    }
}
