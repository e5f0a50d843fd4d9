// Replaces the native core library (lorbelia_core): import (KeePass KDBX 4 merged into the vault,
// CSV of browsers / Bitwarden / 1Password / LastPass, unencrypted Bitwarden JSON) and export (KDBX 4
// under its own password and key file, plaintext CSV), both exports after the master password is
// confirmed. KDBX entry UUIDs are the vault's entry ids (32 hex digits), so a re-import merges.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LorbeLia.Core;

/// <summary>One entry read from a CSV or Bitwarden export, before it enters the vault.</summary>
sealed class ImportItem
{
    public string Kind = "login", Title = "", Username = "", Password = "", Url = "", Notes = "", Totp = "", Group = "";
    public List<Field> Fields = new();
    public List<string> Tags = new();
}

static partial class Core
{
    /// <summary>CustomData key of a KDBX entry that keeps the entry kind (absent = login).</summary>
    const string KindKey = "LorbeLia.Kind";
    /// <summary>CustomData flag: the "otp" link only wraps the entry's bare Base32 secret.</summary>
    const string BareTotpKey = "LorbeLia.BareTotp";
    /// <summary>CustomData of a KDBX entry: the group a trashed entry came from, and a history version's group.</summary>
    const string PrevGroupKey = "LorbeLia.PrevGroup", GroupKey = "LorbeLia.Group";
    static readonly string[] KdbxStandard = ["Title", "UserName", "Password", "URL", "Notes", "otp"];

    static readonly bool ImportExportArea = Area(
        ("import.kdbx", ImportKdbx), ("import.csv", ImportCsv), ("import.bitwarden", ImportBitwarden),
        ("export.kdbx", ExportKdbx), ("export.csv", ExportCsv));

    // ---- KDBX <-> vault ----

    static string IdOf(byte[] uuid) => Convert.ToHexString(uuid).ToLowerInvariant();

    static byte[] UuidOf(string id) => id.Length == 32 && id.All(Uri.IsHexDigit)
        ? Convert.FromHexString(id) : SHA256.HashData(Encoding.UTF8.GetBytes(id))[..16];

    internal static Vault FromKdbx(KdbxDb db)
    {
        var o = new Vault { RootId = IdOf(db.Root.Uuid), TrashId = db.RecycleBin is { } rb ? IdOf(rb) : NewId() };
        void Walk(KdbxGroup g, string parent, bool inBin)
        {
            var id = IdOf(g.Uuid);
            inBin |= id == o.TrashId;
            if (!inBin || id == o.TrashId) o.Groups.Add(new Group { Id = id, Name = g.Name, ParentId = parent });
            foreach (var e in g.Entries) o.Entries.Add(FromKdbx(e, inBin ? o.TrashId : id));
            foreach (var c in g.Groups) Walk(c, id, inBin);
        }
        Walk(db.Root, "", false);
        return o;
    }

    static Entry FromKdbx(KdbxEntry k, string groupId)
    {
        var e = new Entry
        {
            Id = IdOf(k.Uuid), GroupId = k.CustomData.GetValueOrDefault(GroupKey) ?? groupId,
            PrevGroupId = k.CustomData.GetValueOrDefault(PrevGroupKey) ?? "", Title = k.Get("Title"), Username = k.Get("UserName"),
            Password = k.Get("Password"), Url = k.Get("URL"), Notes = k.Get("Notes"),
            CreatedAt = k.Created, ModifiedAt = k.Modified, ExpiresAt = k.Expires ? k.Expiry : 0,
            Tags = [.. k.Tags.Split([';', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Distinct().Take(MaxTags - 1)],
            Attachments = [.. k.Binaries.Select(b => new Attachment { Name = b.Name, Data = b.Data })],
            History = [.. k.History.Select(h => FromKdbx(h, groupId))],
        };
        var kind = k.CustomData.GetValueOrDefault(KindKey);
        e.Kind = kind != null && Kinds.Contains(kind) ? kind
            : e.Username.Length + e.Password.Length + e.Url.Length == 0 && e.Notes.Length > 0 ? "note" : "login";
        var otp = k.Get("otp");
        if (otp.Length == 0 && k.Get("TimeOtp-Secret-Base32") is { Length: > 0 } secret)
        {
            string Or(string key, string fallback) => k.Get(key) is { Length: > 0 } x ? x : fallback;
            otp = $"otpauth://totp/?secret={secret}&period={Or("TimeOtp-Period", "30")}&digits={Or("TimeOtp-Length", "6")}"
                + "&algorithm=" + Or("TimeOtp-Algorithm", "SHA1").Replace("HMAC-", "").Replace("-", "");
        }
        if (k.CustomData.ContainsKey(BareTotpKey) && Uri.TryCreate(otp, UriKind.Absolute, out var link))
            otp = OtpQuery(link.Query).GetValueOrDefault("secret") ?? otp;
        foreach (var (key, value, prot) in k.Strings)
            if (!KdbxStandard.Contains(key) && !key.StartsWith("TimeOtp-", StringComparison.Ordinal)) AddField(e, key, value, prot);
        SetTotp(e, otp);
        return e;
    }

    internal static KdbxDb ToKdbx(Vault v)
    {
        var seen = new HashSet<string>();
        KdbxGroup Build(Group g)
        {
            seen.Add(g.Id);
            var k = new KdbxGroup { Uuid = UuidOf(g.Id), Name = g.Name };
            k.Entries.AddRange(v.Entries.Where(e => e.GroupId == g.Id).Select(e => ToKdbx(e, true)));
            foreach (var c in v.Groups.Where(c => c.ParentId == g.Id && !seen.Contains(c.Id)).ToList()) k.Groups.Add(Build(c));
            return k;
        }
        var root = v.Group(v.RootId);
        var db = new KdbxDb { Name = root.Name, Root = Build(root), RecycleBin = UuidOf(v.TrashId) };
        // entries whose group is gone land in the root
        db.Root.Entries.AddRange(v.Entries.Where(e => !seen.Contains(e.GroupId)).Select(e => ToKdbx(e, true)));
        return db;
    }

    static KdbxEntry ToKdbx(Entry e, bool withHistory)
    {
        var k = new KdbxEntry
        {
            Uuid = UuidOf(e.Id), Created = e.CreatedAt, Modified = e.ModifiedAt, Expires = e.ExpiresAt > 0,
            Expiry = e.ExpiresAt, Tags = string.Join(";", e.Tags),
            Strings = [("Title", e.Title, false), ("UserName", e.Username, false), ("Password", e.Password, true),
                ("URL", e.Url, false), ("Notes", e.Notes, false)],
            Binaries = [.. e.Attachments.Select(a => (a.Name, a.Data))],
        };
        k.Strings.AddRange(e.Fields.Where(f => !KdbxStandard.Contains(f.Name)).Select(f => (f.Name, f.Value, f.Protected)));
        bool bare = e.Totp.Length > 0 && !e.Totp.StartsWith("otpauth://", StringComparison.OrdinalIgnoreCase);
        if (e.Totp.Length > 0)
            k.Strings.Add(("otp", bare ? "otpauth://totp/" + Uri.EscapeDataString(e.Title) + "?secret=" + Uri.EscapeDataString(e.Totp) : e.Totp, true));
        if (bare) k.CustomData[BareTotpKey] = "1";
        k.CustomData[KindKey] = e.Kind;
        if (e.PrevGroupId.Length > 0) k.CustomData[PrevGroupKey] = e.PrevGroupId;
        if (!withHistory) k.CustomData[GroupKey] = e.GroupId;
        if (withHistory) k.History = [.. e.History.Select(h => ToKdbx(h, false))];
        return k;
    }

    /// <summary>A custom field with a unique, non-empty name.</summary>
    static void AddField(Entry e, string name, string value, bool prot)
    {
        name = name.Trim();
        if (name.Length == 0) name = "field";
        var unique = name;
        for (int i = 2; e.Fields.Any(f => f.Name == unique); i++) unique = $"{name} ({i})";
        e.Fields.Add(new Field { Name = unique, Value = value, Protected = prot });
    }

    /// <summary>Keeps a usable TOTP secret or link; anything else is kept as a protected field "otp".</summary>
    static void SetTotp(Entry e, string totp)
    {
        totp = totp.Trim();
        if (totp.Length == 0) return;
        try { ParseTotp(totp); e.Totp = totp; }
        catch (CoreError) { AddField(e, "otp", totp, true); }
    }

    static JsonNode ImportKdbx(JsonObject p)
    {
        var v = V();
        var c = Creds.From(p);
        var db = Kdbx.Read(File.ReadAllBytes(Req(p, "path")), c.Password, c.KeyFile);
        var s = new MergeCount();
        MergeInto(v, FromKdbx(db), s);
        Save("import");
        return s.ToJson();
    }

    static JsonNode? ExportKdbx(JsonObject p)
    {
        var v = V();
        var path = Req(p, "path");
        CheckMaster(Creds.From(p));
        var file = Creds.From(p, "file_password", "file_key_file_b64");
        if (file.Password.Length == 0 && file.KeyFile is null) throw Bad("the export needs a password or a key file");
        var kdf = _key!.Kdf;
        // note "chacha20" picks ChaCha20 for the file cipher; anything else AES-256.
        var bytes = Kdbx.Write(ToKdbx(v), file.Password, file.KeyFile, (ulong)kdf.MemoryMiB << 20,
            (ulong)kdf.Iterations, (uint)kdf.Parallelism, Str(p, "note") == "chacha20");
        WriteFileAtomic(path, bytes);
        return null;
    }

    static void WriteFileAtomic(string path, byte[] bytes)
    {
        var tmp = path + ".tmp";
        File.WriteAllBytes(tmp, bytes);
        File.Move(tmp, path, overwrite: true);
    }

    // ---- CSV and Bitwarden JSON ----

    /// <summary>The group at a "/"-separated path under the root, created as needed ("" = root).</summary>
    static string GroupAt(Vault v, string path)
    {
        var id = v.RootId;
        foreach (var name in path.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var g = v.Groups.Find(g => g.ParentId == id && g.Id != v.TrashId && g.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (g is null) v.Groups.Add(g = new Group { Id = NewId(), Name = name, ParentId = id });
            id = g.Id;
        }
        return id;
    }

    static string PathOf(Vault v, string groupId)
    {
        var names = new List<string>();
        for (var g = v.Groups.Find(g => g.Id == groupId); g != null && g.Id != v.RootId && names.Count < 64;
             g = v.Groups.Find(x => x.Id == g.ParentId))
            names.Insert(0, g.Name);
        return string.Join("/", names);
    }

    static Entry NewEntry(Vault v, ImportItem it)
    {
        var now = Now();
        var e = new Entry
        {
            Id = NewId(), GroupId = GroupAt(v, it.Group), Kind = it.Kind, Title = it.Title, Username = it.Username,
            Password = it.Password, Url = it.Url, Notes = it.Notes, CreatedAt = now, ModifiedAt = now,
            Tags = [.. it.Tags.Distinct(StringComparer.OrdinalIgnoreCase).Take(MaxTags - 1)],
        };
        foreach (var f in it.Fields) AddField(e, f.Name, f.Value, f.Protected);
        SetTotp(e, it.Totp);
        v.Entries.Add(e);
        return e;
    }

    static readonly Dictionary<string, string> CsvColumns = new(StringComparer.OrdinalIgnoreCase)
    {
        ["name"] = "title", ["title"] = "title",
        ["username"] = "username", ["login_username"] = "username", ["login name"] = "username",
        ["password"] = "password", ["login_password"] = "password",
        ["url"] = "url", ["login_uri"] = "url", ["website"] = "url", ["uri"] = "url",
        ["note"] = "notes", ["notes"] = "notes", ["extra"] = "notes", ["comment"] = "notes",
        ["totp"] = "totp", ["login_totp"] = "totp", ["otpauth"] = "totp",
        ["folder"] = "group", ["grouping"] = "group", ["group"] = "group",
        ["type"] = "type", ["tags"] = "tags",
    };

    /// <summary>RFC 4180 rows (quotes, doubled quotes, line breaks inside quotes; BOM dropped).</summary>
    static List<string[]> CsvRows(string text)
    {
        var rows = new List<string[]>();
        var row = new List<string>();
        var cell = new StringBuilder();
        bool quoted = false, any = false;
        void EndRow()
        {
            if (any) { row.Add(cell.ToString()); rows.Add([.. row]); }
            row.Clear(); cell.Clear(); any = false;
        }
        text = text.TrimStart('\uFEFF');
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (quoted)
            {
                if (c != '"') cell.Append(c);
                else if (i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; }
                else quoted = false;
            }
            else if (c == '"') quoted = any = true;
            else if (c == ',') { row.Add(cell.ToString()); cell.Clear(); any = true; }
            else if (c == '\n') EndRow();
            else if (c != '\r') { cell.Append(c); any = true; }
        }
        EndRow();
        return rows;
    }

    static string CsvLine(IEnumerable<string> cells) => string.Join(",", cells.Select(c =>
        c.IndexOfAny([',', '"', '\r', '\n']) >= 0 ? "\"" + c.Replace("\"", "\"\"") + "\"" : c)) + "\r\n";

    static JsonNode ImportCsv(JsonObject p)
    {
        var v = V();
        var rows = CsvRows(File.ReadAllText(Req(p, "path")));
        var map = new Dictionary<string, int>();
        if (rows.Count > 0)
            for (int i = 0; i < rows[0].Length; i++)
                if (CsvColumns.TryGetValue(rows[0][i].Trim(), out var k)) map.TryAdd(k, i);
        if (!map.ContainsKey("password") && !map.ContainsKey("url") && !map.ContainsKey("username"))
            throw new CoreError("INVALID_FORMAT", "the CSV header names no username, password or URL column");
        int logins = 0, notes = 0;
        foreach (var r in rows.Skip(1))
        {
            string Get(string k) => map.TryGetValue(k, out var i) && i < r.Length ? r[i] : "";
            var it = new ImportItem
            {
                Title = Get("title").Trim(), Username = Get("username"), Password = Get("password"), Url = Get("url").Trim(),
                Notes = Get("notes"), Totp = Get("totp"), Group = Get("group"),
                Tags = [.. Get("tags").Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)],
            };
            var type = Get("type").Trim().ToLowerInvariant();
            bool textOnly = it.Username.Length + it.Password.Length + it.Url.Length == 0 && it.Notes.Length > 0;
            // Bitwarden "note", LastPass secure notes (URL http://sn), our own kinds, or a row of text only.
            if (type == "note" || it.Url == "http://sn" || (type.Length == 0 && textOnly)) it.Kind = "note";
            else if (Kinds.Contains(type)) it.Kind = type;
            if (it.Url == "http://sn") it.Url = "";
            if (it.Title.Length == 0) it.Title = Uri.TryCreate(it.Url, UriKind.Absolute, out var u) ? u.Host : it.Username;
            if (it.Title.Length + it.Username.Length + it.Password.Length + it.Url.Length + it.Notes.Length == 0) continue;
            NewEntry(v, it);
            if (it.Kind == "note") notes++; else logins++;
        }
        if (logins + notes > 0) Save("import");
        return new JsonObject { ["logins"] = logins, ["notes"] = notes };
    }

    static JsonNode? ExportCsv(JsonObject p)
    {
        var v = V();
        var path = Req(p, "path");
        CheckMaster(Creds.From(p));
        var sb = new StringBuilder(CsvLine(["title", "username", "password", "url", "notes", "totp", "group", "type", "tags"]));
        foreach (var e in v.Entries.Where(e => !v.InTrash(e)))
            sb.Append(CsvLine([e.Title, e.Username, e.Password, e.Url, e.Notes, e.Totp, PathOf(v, e.GroupId), e.Kind, string.Join(",", e.Tags)]));
        WriteFileAtomic(path, Encoding.UTF8.GetBytes(sb.ToString()));
        return null;
    }

    static string JStr(JsonElement e, string name) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v)
        ? v.ValueKind switch
        {
            JsonValueKind.String => v.GetString() ?? "", JsonValueKind.True => "true", JsonValueKind.False => "false",
            JsonValueKind.Number => v.GetRawText(), _ => "",
        }
        : "";

    /// <summary>
    /// Logins (type 1) and secure notes (type 2) are taken; an item equal to an entry of the same
    /// title, username and URL is skipped, a different one updates it (the old version goes to
    /// history); other types (cards, identities, ...) are skipped.
    /// </summary>
    static JsonNode ImportBitwarden(JsonObject p)
    {
        var v = V();
        using var doc = JsonDocument.Parse(File.ReadAllBytes(Req(p, "path")));
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array)
            throw new CoreError("INVALID_FORMAT", "not a Bitwarden JSON export");
        if (root.TryGetProperty("encrypted", out var enc) && enc.ValueKind == JsonValueKind.True)
            throw new CoreError("INVALID_FORMAT", "an encrypted Bitwarden export cannot be read; export it unencrypted");
        var folders = new Dictionary<string, string>();
        if (root.TryGetProperty("folders", out var fs) && fs.ValueKind == JsonValueKind.Array)
            foreach (var f in fs.EnumerateArray()) folders[JStr(f, "id")] = JStr(f, "name");
        int imported = 0, updated = 0, skipped = 0;
        foreach (var i in items.EnumerateArray())
        {
            var type = JStr(i, "type");
            if (type is not ("1" or "2")) { skipped++; continue; }
            var it = new ImportItem
            {
                Kind = type == "2" ? "note" : "login", Title = JStr(i, "name").Trim(), Notes = JStr(i, "notes"),
                Group = folders.GetValueOrDefault(JStr(i, "folderId")) ?? "",
            };
            if (i.TryGetProperty("login", out var login) && login.ValueKind == JsonValueKind.Object)
            {
                (it.Username, it.Password, it.Totp) = (JStr(login, "username"), JStr(login, "password"), JStr(login, "totp"));
                if (login.TryGetProperty("uris", out var uris) && uris.ValueKind == JsonValueKind.Array)
                {
                    var all = uris.EnumerateArray().Select(u => JStr(u, "uri").Trim()).Where(u => u.Length > 0).ToList();
                    it.Url = all.FirstOrDefault() ?? "";
                    for (int k = 1; k < all.Count; k++) it.Fields.Add(new Field { Name = "URL " + (k + 1), Value = all[k] });
                }
            }
            if (i.TryGetProperty("fields", out var fields) && fields.ValueKind == JsonValueKind.Array)
                foreach (var f in fields.EnumerateArray())
                    if (JStr(f, "type") != "3") // a linked field has no value of its own
                        it.Fields.Add(new Field { Name = JStr(f, "name"), Value = JStr(f, "value"), Protected = JStr(f, "type") == "1" });
            var c = v.Entries.Find(e => !v.InTrash(e) && e.Title.Equals(it.Title, StringComparison.OrdinalIgnoreCase)
                && e.Username == it.Username && e.Url.Equals(it.Url, StringComparison.OrdinalIgnoreCase));
            if (c is null) { NewEntry(v, it); imported++; continue; }
            var next = new Entry { Title = c.Title, Username = c.Username, Url = c.Url, Kind = it.Kind, Password = it.Password, Notes = it.Notes };
            foreach (var f in it.Fields) AddField(next, f.Name, f.Value, f.Protected);
            SetTotp(next, it.Totp);
            if (next.Kind == c.Kind && next.Password == c.Password && next.Notes == c.Notes && next.Totp == c.Totp
                && next.Fields.Select(f => (f.Name, f.Value)).SequenceEqual(c.Fields.Select(f => (f.Name, f.Value)))) { skipped++; continue; }
            KeepVersion(c);
            (c.Kind, c.Password, c.Notes, c.Totp, c.Fields, c.ModifiedAt) = (next.Kind, next.Password, next.Notes, next.Totp, next.Fields, Now());
            updated++;
        }
        if (imported + updated > 0) Save("import");
        return new JsonObject { ["imported"] = imported, ["updated"] = updated, ["skipped"] = skipped };
    }
}
