// Replaces the native core library (lorbelia_core): the vault model and its encrypted file.
//
// File: a KeePass KDBX 4 file (Kdbx.cs), opened with the master password and key file alone; the
// vault maps to it as an export does (ImportExport.cs: ids are UUIDs, the trash is the recycle bin,
// kinds and trash memos in entry CustomData). KDF Argon2d with the preset's cost; its salt and the
// transformed key are kept while unlocked, so a save needs no password. The header's public custom
// data says whether a key file is needed.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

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

    /// <summary>The KDBX 4 KDF parameters: Argon2d with this cost and salt.</summary>
    public Dictionary<string, object> Params() => Kdbx.Argon2dParams(Salt, (ulong)MemoryMiB << 20, (ulong)Iterations, (uint)Parallelism);

    /// <summary>A file's KDF parameters; the preset is the one of the same cost, else "".</summary>
    public static Kdf FromParams(Dictionary<string, object> p)
    {
        int mem = (int)(Convert.ToUInt64(p.GetValueOrDefault("M", 0UL)) >> 20), it = (int)Convert.ToUInt64(p.GetValueOrDefault("I", 0UL));
        return new(Presets.FirstOrDefault(x => x.Value == (mem, it)).Key ?? "", mem, it,
            (int)Convert.ToUInt32(p.GetValueOrDefault("P", 1u)), p.GetValueOrDefault("S") as byte[] ?? []);
    }
}

/// <summary>An opened vault file: its KDF parameters, whether it needs a key file, and the transformed key.</summary>
sealed record VaultKey(Dictionary<string, object> Params, bool KeyFile, byte[] Key)
{
    const string KeyFileFlag = "LorbeLia.KeyFile";

    public Kdf Kdf => Kdf.FromParams(Params);

    public static VaultKey Make(Creds c, Kdf kdf)
        => new(kdf.Params(), c.KeyFile is { Length: > 0 }, Kdbx.TransformKey(c.Password, c.KeyFile, kdf.Params()));

    /// <summary>Reads the header only (no key needed): KDF and key-file flag.</summary>
    public static (Kdf Kdf, bool KeyFile) Header(string path)
    {
        var h = Kdbx.Read(File.ReadAllBytes(path), null);
        return (Kdf.FromParams(h.Kdf), h.Public.GetValueOrDefault(KeyFileFlag) is true);
    }

    /// <summary>Opens a file with credentials; wrong ones give VAULT_WRONG_CREDENTIALS.</summary>
    public static (Vault Vault, VaultKey Key) Open(string path, Creds c)
    {
        byte[] key = [];
        var db = Kdbx.Read(File.ReadAllBytes(path), kdf => key = Kdbx.TransformKey(c.Password, c.KeyFile, kdf));
        return (Core.FromKdbx(db), new VaultKey(db.Kdf, c.KeyFile is { Length: > 0 }, key));
    }

    /// <summary>Writes the vault as KDBX 4 and replaces the file atomically.</summary>
    public void Write(string path, Vault v)
    {
        var db = Core.ToKdbx(v);
        db.Public[KeyFileFlag] = KeyFile;
        var tmp = path + ".tmp";
        File.WriteAllBytes(tmp, Kdbx.Write(db, Params, Key));
        File.Move(tmp, path, overwrite: true);
    }
}
