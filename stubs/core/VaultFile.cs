// Replaces the native core library (lorbelia_core): the vault model and its encrypted file.
//
// File: "LBV1" | int32 LE header length | header (UTF-8 JSON) | nonce (12) | tag (16) | ciphertext.
// header = {"v":1, "kdf":{"preset","memory_mib","iterations","parallelism","salt"}, "key_file":bool}.
// key = Argon2d(password UTF-8 [+ SHA-256 of the key file], salt, secret = the device key) -> 32 bytes;
// body = AES-256-GCM(key, JSON of the vault, associated data = the header bytes).
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Konscious.Security.Cryptography;

namespace LorbeLia.Core;

sealed class Group
{
    public string Id = "", Name = "", ParentId = "";
}

sealed class Field
{
    public string Name = "", Value = "";
    public bool Protected;
}

sealed class Attachment
{
    public string Name = "";
    public byte[] Data = [];
}

sealed class Entry
{
    public string Id = "", GroupId = "", PrevGroupId = "", Kind = "login", Title = "", Username = "",
        Password = "", Url = "", Notes = "", Totp = "";
    public List<string> Tags = new();
    public List<Field> Fields = new();
    public List<Attachment> Attachments = new();
    public long ExpiresAt, CreatedAt, ModifiedAt;
    public List<Entry> History = new();

    /// <summary>A copy of the content, without history (a version kept in history).</summary>
    public Entry Version() => FromJson(ToJson(false));

    public JsonObject ToJson(bool withHistory = true)
    {
        var o = new JsonObject
        {
            ["id"] = Id, ["group_id"] = GroupId, ["prev_group_id"] = PrevGroupId, ["kind"] = Kind,
            ["title"] = Title, ["username"] = Username, ["password"] = Password, ["url"] = Url,
            ["notes"] = Notes, ["totp"] = Totp, ["expires_at"] = ExpiresAt, ["created_at"] = CreatedAt,
            ["modified_at"] = ModifiedAt,
            ["tags"] = new JsonArray([.. Tags.Select(t => (JsonNode?)t)]),
            ["fields"] = new JsonArray([.. Fields.Select(f => (JsonNode?)new JsonObject
                { ["name"] = f.Name, ["value"] = f.Value, ["protected"] = f.Protected })]),
            ["attachments"] = new JsonArray([.. Attachments.Select(a => (JsonNode?)new JsonObject
                { ["name"] = a.Name, ["data"] = Convert.ToBase64String(a.Data) })]),
        };
        if (withHistory) o["history"] = new JsonArray([.. History.Select(h => (JsonNode?)h.ToJson(false))]);
        return o;
    }

    public static Entry FromJson(JsonObject o) => new()
    {
        Id = Core.Str(o, "id"), GroupId = Core.Str(o, "group_id"), PrevGroupId = Core.Str(o, "prev_group_id"),
        Kind = Core.Str(o, "kind", "login"), Title = Core.Str(o, "title"), Username = Core.Str(o, "username"),
        Password = Core.Str(o, "password"), Url = Core.Str(o, "url"), Notes = Core.Str(o, "notes"),
        Totp = Core.Str(o, "totp"), ExpiresAt = Core.Long(o, "expires_at"), CreatedAt = Core.Long(o, "created_at"),
        ModifiedAt = Core.Long(o, "modified_at"), Tags = Core.StrList(o, "tags"),
        Fields = [.. Core.Arr(o, "fields").OfType<JsonObject>().Select(f => new Field
            { Name = Core.Str(f, "name"), Value = Core.Str(f, "value"), Protected = Core.Bool(f, "protected") })],
        Attachments = [.. Core.Arr(o, "attachments").OfType<JsonObject>().Select(a => new Attachment
            { Name = Core.Str(a, "name"), Data = Convert.FromBase64String(Core.Str(a, "data")) })],
        History = [.. Core.Arr(o, "history").OfType<JsonObject>().Select(FromJson)],
    };
}

sealed class Vault
{
    public string RootId = "", TrashId = "";
    public List<Group> Groups = new();
    public List<Entry> Entries = new();

    public static Vault New()
    {
        var v = new Vault { RootId = Core.NewId(), TrashId = Core.NewId() };
        v.Groups.Add(new Group { Id = v.RootId, Name = "密码库" });
        v.Groups.Add(new Group { Id = v.TrashId, Name = "回收站", ParentId = v.RootId });
        return v;
    }

    public JsonObject ToJson() => new()
    {
        ["root_id"] = RootId, ["trash_id"] = TrashId,
        ["groups"] = new JsonArray([.. Groups.Select(g => (JsonNode?)new JsonObject
            { ["id"] = g.Id, ["name"] = g.Name, ["parent_id"] = g.ParentId })]),
        ["entries"] = new JsonArray([.. Entries.Select(e => (JsonNode?)e.ToJson())]),
    };

    public static Vault FromJson(JsonObject o) => new()
    {
        RootId = Core.Str(o, "root_id"), TrashId = Core.Str(o, "trash_id"),
        Groups = [.. Core.Arr(o, "groups").OfType<JsonObject>().Select(g => new Group
            { Id = Core.Str(g, "id"), Name = Core.Str(g, "name"), ParentId = Core.Str(g, "parent_id") })],
        Entries = [.. Core.Arr(o, "entries").OfType<JsonObject>().Select(LorbeLia.Core.Entry.FromJson)],
    };

    public bool InTrash(Entry e) => e.GroupId == TrashId;
    public Entry Entry(string id) => Entries.Find(e => e.Id == id) ?? throw Core.NotFound("entry");
    public Group Group(string id) => Groups.Find(g => g.Id == id) ?? throw Core.NotFound("group");
}

/// <summary>Credentials as they travel: password plus optional key-file bytes.</summary>
sealed record Creds(string Password, byte[]? KeyFile)
{
    public static Creds From(JsonObject p, string passwordKey = "password", string keyFileKey = "key_file_b64")
    {
        var kf = Core.Str(p, keyFileKey);
        try { return new Creds(Core.Str(p, passwordKey), kf.Length > 0 ? Convert.FromBase64String(kf) : null); }
        catch (FormatException) { throw Core.Bad(keyFileKey + " is not base64"); }
    }
}

/// <summary>KDF settings of one vault file.</summary>
sealed record Kdf(string Preset, int MemoryMiB, int Iterations, int Parallelism, byte[] Salt)
{
    static readonly Dictionary<string, (int Mem, int It)> Presets = new()
    {
        ["low"] = (16, 2), ["standard"] = (64, 3),
    };

    public static Kdf New(string preset)
    {
        if (preset.Length == 0) preset = "standard";
        if (!Presets.TryGetValue(preset, out var p)) throw Core.Bad("unknown kdf preset: " + preset);
        return new Kdf(preset, p.Mem, p.It, 2, RandomNumberGenerator.GetBytes(32));
    }

    public JsonObject ToJson() => new()
    {
        ["preset"] = Preset, ["memory_mib"] = MemoryMiB, ["iterations"] = Iterations,
        ["parallelism"] = Parallelism, ["salt"] = Convert.ToBase64String(Salt),
    };

    public static Kdf FromJson(JsonObject o) => new(Core.Str(o, "preset"), (int)Core.Long(o, "memory_mib"),
        (int)Core.Long(o, "iterations"), (int)Core.Long(o, "parallelism", 1), Convert.FromBase64String(Core.Str(o, "salt")));

    public byte[] Derive(Creds c, byte[] deviceKey)
    {
        var pw = Encoding.UTF8.GetBytes(c.Password);
        if (c.KeyFile is { Length: > 0 } kf) pw = [.. pw, .. SHA256.HashData(kf)];
        using var a = new Argon2d(pw)
        {
            Salt = Salt, Iterations = Iterations, MemorySize = MemoryMiB * 1024,
            DegreeOfParallelism = Parallelism, KnownSecret = deviceKey,
        };
        return a.GetBytes(32);
    }
}

/// <summary>An opened vault file: its KDF, whether it needs a key file, and the derived key.</summary>
sealed record VaultKey(Kdf Kdf, bool KeyFile, byte[] Key)
{
    static readonly byte[] Magic = "LBV1"u8.ToArray();

    public static VaultKey Make(Creds c, Kdf kdf, byte[] deviceKey)
        => new(kdf, c.KeyFile is { Length: > 0 }, kdf.Derive(c, deviceKey));

    /// <summary>Reads the header only (no key needed): KDF and key-file flag.</summary>
    public static (Kdf Kdf, bool KeyFile) Header(string path)
    {
        var (h, _, _) = Split(File.ReadAllBytes(path));
        return (Kdf.FromJson(h["kdf"] as JsonObject ?? throw new CoreError("VAULT_CORRUPT", "no kdf")), Core.Bool(h, "key_file"));
    }

    /// <summary>Opens a file with credentials; wrong ones (or another device's key) give VAULT_WRONG_CREDENTIALS.</summary>
    public static (Vault Vault, VaultKey Key) Open(string path, Creds c, byte[] deviceKey)
    {
        var (h, hb, rest) = Split(File.ReadAllBytes(path));
        var kdf = Kdf.FromJson(h["kdf"] as JsonObject ?? throw new CoreError("VAULT_CORRUPT", "no kdf"));
        var key = new VaultKey(kdf, Core.Bool(h, "key_file"), kdf.Derive(c, deviceKey));
        if (rest.Length < 28) throw new CoreError("VAULT_CORRUPT", "vault file is truncated");
        var plain = new byte[rest.Length - 28];
        try
        {
            using var gcm = new AesGcm(key.Key, 16);
            gcm.Decrypt(rest[..12], rest[28..], rest[12..28], plain, hb);
        }
        catch (AuthenticationTagMismatchException)
        {
            throw new CoreError("VAULT_WRONG_CREDENTIALS", "wrong master password or key file");
        }
        var doc = JsonNode.Parse(plain) as JsonObject ?? throw new CoreError("VAULT_CORRUPT", "vault body is not an object");
        return (Vault.FromJson(doc), key);
    }

    /// <summary>Encrypts the vault and replaces the file atomically.</summary>
    public void Write(string path, Vault v)
    {
        var hb = Encoding.UTF8.GetBytes(new JsonObject { ["v"] = 1, ["kdf"] = Kdf.ToJson(), ["key_file"] = KeyFile }.ToJsonString());
        var plain = Encoding.UTF8.GetBytes(v.ToJson().ToJsonString());
        var nonce = RandomNumberGenerator.GetBytes(12);
        var tag = new byte[16];
        var cipher = new byte[plain.Length];
        using (var gcm = new AesGcm(Key, 16)) gcm.Encrypt(nonce, plain, cipher, tag, hb);
        using var ms = new MemoryStream();
        ms.Write(Magic);
        ms.Write(BitConverter.GetBytes(hb.Length));
        ms.Write(hb);
        ms.Write(nonce);
        ms.Write(tag);
        ms.Write(cipher);
        var tmp = path + ".tmp";
        File.WriteAllBytes(tmp, ms.ToArray());
        File.Move(tmp, path, overwrite: true);
    }

    static (JsonObject Header, byte[] HeaderBytes, byte[] Body) Split(byte[] file)
    {
        if (file.Length < 8 || !file.AsSpan(0, 4).SequenceEqual(Magic)) throw new CoreError("VAULT_CORRUPT", "not a vault file");
        int n = BitConverter.ToInt32(file, 4);
        if (n <= 0 || 8 + n > file.Length) throw new CoreError("VAULT_CORRUPT", "bad vault header");
        var hb = file[8..(8 + n)];
        var h = JsonNode.Parse(hb) as JsonObject ?? throw new CoreError("VAULT_CORRUPT", "bad vault header");
        return (h, hb, file[(8 + n)..]);
    }
}
