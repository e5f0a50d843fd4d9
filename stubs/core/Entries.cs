// Replaces the native core library (lorbelia_core): entries (list, detail, reveal, copy, create,
// update, move, trash, history) and their attachments.
using System.Text.Json.Nodes;

namespace LorbeLia.Core;

static partial class Core
{
    static readonly string[] Kinds = ["login", "apikey", "secret", "note", "ssh"];
    const int MaxHistory = 30, MaxTags = 32, MaxAttachment = 16 << 20;

    static readonly bool EntriesArea = Area(
        ("entry.list", EntryList), ("entry.get", EntryGet), ("entry.reveal", EntryReveal), ("entry.copy", EntryCopy),
        ("entry.create", EntryCreate), ("entry.update", EntryUpdate), ("entry.move", EntryMove),
        ("entry.delete", EntryDelete), ("entry.restore", EntryRestore), ("trash.empty", TrashEmpty),
        ("entry.history", EntryHistory), ("entry.history_restore", EntryHistoryRestore),
        ("attachment.add", AttachAdd), ("attachment.save", AttachSave), ("attachment.remove", AttachRemove));

    internal static JsonObject Summary(Vault v, Entry e) => new()
    {
        ["id"] = e.Id, ["group_id"] = e.GroupId, ["kind"] = e.Kind, ["title"] = e.Title,
        ["username"] = e.Username, ["url"] = e.Url, ["tags"] = new JsonArray([.. e.Tags.Select(t => (JsonNode?)t)]),
        ["has_totp"] = e.Totp.Length > 0, ["has_attachments"] = e.Attachments.Count > 0,
        ["modified_at"] = e.ModifiedAt, ["expires_at"] = e.ExpiresAt, ["in_trash"] = v.InTrash(e),
    };

    static JsonNode EntryList(JsonObject p)
    {
        var v = V();
        var search = Str(p, "search").Trim();
        var (kind, group, tag, deleted) = (Str(p, "kind"), Str(p, "group_id"), Str(p, "tag"), Bool(p, "deleted"));
        bool Has(string s) => s.Contains(search, StringComparison.OrdinalIgnoreCase);
        var hits = v.Entries.Where(e => v.InTrash(e) == deleted
                && (kind.Length == 0 || e.Kind == kind)
                && (group.Length == 0 || e.GroupId == group)
                && (tag.Length == 0 || e.Tags.Contains(tag, StringComparer.OrdinalIgnoreCase))
                && (search.Length == 0 || Has(e.Title) || Has(e.Username) || Has(e.Url) || Has(e.Notes)))
            .OrderBy(e => e.Title, StringComparer.OrdinalIgnoreCase).ThenBy(e => e.Id, StringComparer.Ordinal);
        return new JsonObject { ["entries"] = new JsonArray([.. hits.Select(e => (JsonNode?)Summary(v, e))]) };
    }

    static JsonNode EntryGet(JsonObject p)
    {
        var v = V();
        var e = v.Entry(Req(p, "id"));
        var o = Summary(v, e);
        o["notes"] = e.Notes;
        o["fields"] = new JsonArray([.. e.Fields.Select(f =>
        {
            var fo = new JsonObject { ["name"] = f.Name, ["protected"] = f.Protected, ["has_value"] = f.Value.Length > 0 };
            if (!f.Protected) fo["value"] = f.Value;
            return (JsonNode?)fo;
        })]);
        o["has_password"] = e.Password.Length > 0;
        o["attachments"] = new JsonArray([.. e.Attachments.Select(a => (JsonNode?)new JsonObject
            { ["name"] = a.Name, ["size"] = a.Data.LongLength })]);
        o["history"] = e.History.Count;
        o["created_at"] = e.CreatedAt;
        if (e.Password.Length > 0) o["password_strength"] = StrengthJson(Estimate(e.Password));
        return o;
    }

    static string FieldValue(Entry e, string field) => field switch
    {
        "password" => e.Password,
        "totp_secret" => e.Totp,
        "username" => e.Username,
        "url" => e.Url,
        "notes" => e.Notes,
        "title" => e.Title,
        _ when field.StartsWith("field:", StringComparison.Ordinal) =>
            e.Fields.Find(f => f.Name == field[6..])?.Value ?? throw NotFound("field"),
        _ => throw Bad("unknown field: " + field),
    };

    static JsonNode EntryReveal(JsonObject p)
        => new JsonObject { ["value"] = FieldValue(V().Entry(Req(p, "id")), Req(p, "field")) };

    static JsonNode EntryCopy(JsonObject p)
    {
        var e = V().Entry(Req(p, "id"));
        var field = Req(p, "field");
        var value = field == "totp" ? TotpNow(e, Now()).Code : FieldValue(e, field);
        return new JsonObject { ["value"] = value, ["clear_after_s"] = SettingInt("vault_clip_clear_s") };
    }

    /// <summary>Reads the EntryDraft parameters into an entry (everything but id, group and times).</summary>
    static void ApplyDraft(Entry e, JsonObject p)
    {
        var kind = Str(p, "kind", "login");
        if (kind.Length == 0) kind = "login";
        if (!Kinds.Contains(kind)) throw Bad("unknown kind: " + kind);
        var tags = StrList(p, "tags").Select(t => t.Trim()).Where(t => t.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (tags.Count >= MaxTags) throw Bad($"at most {MaxTags - 1} tags");
        var fields = Arr(p, "fields").OfType<JsonObject>().Select(f => new Field
            { Name = Str(f, "name").Trim(), Value = Str(f, "value"), Protected = Bool(f, "protected") }).ToList();
        if (fields.Any(f => f.Name.Length == 0)) throw Bad("a custom field needs a name");
        if (fields.GroupBy(f => f.Name).Any(g => g.Count() > 1)) throw Bad("custom field names must be unique");
        var totp = Str(p, "totp").Trim();
        if (totp.Length > 0) ParseTotp(totp);
        var expires = Long(p, "expires_at");
        if (expires < 0) throw Bad("expires_at must not be negative");
        (e.Kind, e.Title, e.Username, e.Password, e.Url, e.Notes) =
            (kind, Str(p, "title").Trim(), Str(p, "username"), Str(p, "password"), Str(p, "url").Trim(), Str(p, "notes"));
        (e.Tags, e.Fields, e.Totp, e.ExpiresAt) = (tags, fields, totp, expires);
    }

    /// <summary>A group that can hold entries: an existing group other than the trash.</summary>
    static string TargetGroup(Vault v, string id)
    {
        if (id.Length == 0) return v.RootId;
        if (v.Group(id).Id == v.TrashId) throw Bad("use entry.delete to move an entry to the trash");
        return id;
    }

    static JsonNode EntryCreate(JsonObject p)
    {
        var v = V();
        var e = new Entry { Id = NewId(), GroupId = TargetGroup(v, Str(p, "group_id")), CreatedAt = Now() };
        ApplyDraft(e, p);
        e.ModifiedAt = e.CreatedAt;
        v.Entries.Add(e);
        Save("save");
        return new JsonObject { ["id"] = e.Id };
    }

    /// <summary>Keeps the entry's current content as its newest history version.</summary>
    static void KeepVersion(Entry e)
    {
        e.History.Add(e.Version());
        if (e.History.Count > MaxHistory) e.History.RemoveRange(0, e.History.Count - MaxHistory);
    }

    static JsonNode? EntryUpdate(JsonObject p)
    {
        var e = V().Entry(Req(p, "id"));
        var next = new Entry();
        ApplyDraft(next, p);
        KeepVersion(e);
        ApplyDraft(e, p);
        e.ModifiedAt = Now();
        Save("save");
        return null;
    }

    static JsonNode? EntryMove(JsonObject p)
    {
        var v = V();
        var e = v.Entry(Req(p, "id"));
        e.GroupId = TargetGroup(v, Req(p, "group_id"));
        Save("save");
        return null;
    }

    static JsonNode EntryDelete(JsonObject p)
    {
        var v = V();
        var e = v.Entry(Req(p, "id"));
        bool purge = v.InTrash(e);
        if (purge) v.Entries.Remove(e);
        else (e.PrevGroupId, e.GroupId) = (e.GroupId, v.TrashId);
        Save("delete");
        return new JsonObject { ["purged"] = purge };
    }

    static JsonNode? EntryRestore(JsonObject p)
    {
        var v = V();
        var e = v.Entry(Req(p, "id"));
        if (!v.InTrash(e)) throw Bad("the entry is not in the trash");
        e.GroupId = v.Groups.Any(g => g.Id == e.PrevGroupId && g.Id != v.TrashId) ? e.PrevGroupId : v.RootId;
        Save("save");
        return null;
    }

    static JsonNode TrashEmpty(JsonObject _)
    {
        var v = V();
        int n = v.Entries.RemoveAll(v.InTrash);
        if (n > 0) Save("delete");
        return new JsonObject { ["count"] = n };
    }

    static JsonNode EntryHistory(JsonObject p)
    {
        var e = V().Entry(Req(p, "id"));
        return new JsonObject
        {
            ["versions"] = new JsonArray([.. e.History.Select((h, i) => (JsonNode?)new JsonObject
                { ["index"] = i, ["modified_at"] = h.ModifiedAt, ["title"] = h.Title, ["username"] = h.Username })
                .Reverse()]),
        };
    }

    static JsonNode? EntryHistoryRestore(JsonObject p)
    {
        var e = V().Entry(Req(p, "id"));
        var i = Long(p, "index", -1);
        if (i < 0 || i >= e.History.Count) throw NotFound("version");
        var old = e.History[(int)i];
        KeepVersion(e);
        (e.Kind, e.Title, e.Username, e.Password, e.Url, e.Notes, e.Totp) =
            (old.Kind, old.Title, old.Username, old.Password, old.Url, old.Notes, old.Totp);
        (e.Tags, e.Fields, e.Attachments, e.ExpiresAt) = (old.Tags, old.Fields, old.Attachments, old.ExpiresAt);
        e.ModifiedAt = Now();
        Save("save");
        return null;
    }

    static string AttachName(JsonObject p)
    {
        var name = Str(p, "name").Trim();
        return name.Length > 0 && name.IndexOfAny(['/', '\\']) < 0 ? name : throw Bad("bad attachment name");
    }

    static JsonNode? AttachAdd(JsonObject p)
    {
        var e = V().Entry(Req(p, "id"));
        var name = AttachName(p);
        var path = Req(p, "path");
        if (new FileInfo(path) is { Exists: true, Length: > MaxAttachment }) throw new CoreError("TOO_LARGE", "attachment over 16 MiB");
        var data = File.ReadAllBytes(path);
        e.Attachments.RemoveAll(a => a.Name == name);
        e.Attachments.Add(new Attachment { Name = name, Data = data });
        e.ModifiedAt = Now();
        Save("save");
        return null;
    }

    static JsonNode? AttachSave(JsonObject p)
    {
        var e = V().Entry(Req(p, "id"));
        var name = AttachName(p);
        var a = e.Attachments.Find(a => a.Name == name) ?? throw NotFound("attachment");
        File.WriteAllBytes(Req(p, "path"), a.Data);
        return null;
    }

    static JsonNode? AttachRemove(JsonObject p)
    {
        var e = V().Entry(Req(p, "id"));
        var name = AttachName(p);
        if (e.Attachments.RemoveAll(a => a.Name == name) == 0) throw NotFound("attachment");
        e.ModifiedAt = Now();
        Save("save");
        return null;
    }
}
