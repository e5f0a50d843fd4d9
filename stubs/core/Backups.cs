// Replaces the native core library (lorbelia_core): automatic encrypted backups (snapshots) of the
// vault file and restore from them. A snapshot is a byte copy of the vault file taken just before
// it is rewritten (the Saving hook: save, delete, import, restore, rekey, ...), so each stays
// encrypted under the master password of its time. Files: <data_dir>/backups/<utc time>_<reason>.kdbx.
// Kept: the 20 newest, plus the newest of each of the last 7 days and of each of the last 8 weeks
// that have snapshots.
using System.Globalization;
using System.Text.Json.Nodes;

namespace LorbeLia.Core;

/// <summary>The counters of a merge, import or restore (MergeStats on the wire, nested under "stats").</summary>
sealed class MergeCount
{
    public int Added, Updated, Removed, Moved, GroupsAdded, GroupsRemoved;

    public JsonObject ToJson() => new()
    {
        ["stats"] = new JsonObject
        {
            ["entries_added"] = Added, ["entries_updated"] = Updated, ["entries_removed"] = Removed,
            ["entries_moved"] = Moved, ["groups_added"] = GroupsAdded, ["groups_removed"] = GroupsRemoved,
        },
    };
}

static partial class Core
{
    const int KeepLatest = 20, KeepDays = 7, KeepWeeks = 8;
    const string TimeFormat = "yyyyMMdd-HHmmss-fff";

    static readonly bool BackupsArea = Area(
        ("backup.list", BackupList), ("backup.now", BackupNow), ("backup.verify", BackupVerify),
        ("backup.preview", BackupPreview), ("backup.restore", BackupRestore)) && HookBackups();

    static bool HookBackups()
    {
        Saving += reason => { if (File.Exists(VaultPath)) TakeBackup(reason); };
        Extend("vault.status", o =>
        {
            var all = BackupFiles();
            o["backups"] = all.Count;
            o["last_manual_backup_at"] = all.Where(b => b.Reason == "manual").Select(b => b.Time).DefaultIfEmpty(0).Max();
        });
        return true;
    }

    static string BackupDir => Path.Combine(DataDir, "backups");

    /// <summary>All snapshots, newest first.</summary>
    static List<(string Name, long Time, string Reason, long Size, DateTime At)> BackupFiles()
    {
        if (!Directory.Exists(BackupDir)) return [];
        var list = new List<(string, long, string, long, DateTime)>();
        foreach (var f in new DirectoryInfo(BackupDir).GetFiles("*.kdbx"))
        {
            var stem = Path.GetFileNameWithoutExtension(f.Name);
            int us = stem.IndexOf('_');
            if (us < 0 || !DateTime.TryParseExact(stem[..us], TimeFormat, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var at)) continue;
            list.Add((f.Name, new DateTimeOffset(at).ToUnixTimeSeconds(), stem[(us + 1)..], f.Length, at));
        }
        return [.. list.OrderByDescending(b => b.Item5).ThenByDescending(b => b.Item1, StringComparer.Ordinal)];
    }

    /// <summary>Copies the vault file as it is now into a new snapshot, then prunes. Returns its name.</summary>
    static string TakeBackup(string reason)
    {
        Directory.CreateDirectory(BackupDir);
        var at = DateTime.UnixEpoch.AddMilliseconds(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        var all = BackupFiles();
        // names stay unique and in order even for several snapshots within one millisecond
        if (all.Count > 0 && all[0].At >= at) at = all[0].At.AddMilliseconds(1);
        var name = $"{at.ToString(TimeFormat, CultureInfo.InvariantCulture)}_{reason}.kdbx";
        File.Copy(VaultPath, Path.Combine(BackupDir, name));
        all = BackupFiles();
        var keep = new HashSet<string>(all.Take(KeepLatest).Select(b => b.Name));
        keep.UnionWith(all.GroupBy(b => b.At.Date).Take(KeepDays).Select(g => g.First().Name));
        keep.UnionWith(all.GroupBy(b => (b.At - DateTime.UnixEpoch).Days / 7).Take(KeepWeeks).Select(g => g.First().Name));
        foreach (var b in all.Where(b => !keep.Contains(b.Name))) File.Delete(Path.Combine(BackupDir, b.Name));
        return name;
    }

    static JsonNode BackupList(JsonObject _)
    {
        V();
        return new JsonObject
        {
            ["backups"] = new JsonArray([.. BackupFiles().Select(b => (JsonNode?)new JsonObject
                { ["name"] = b.Name, ["time"] = b.Time, ["reason"] = b.Reason, ["size"] = b.Size })]),
        };
    }

    static JsonNode BackupNow(JsonObject _)
    {
        V();
        return new JsonObject { ["name"] = TakeBackup("manual") };
    }

    /// <summary>
    /// Opens a snapshot with the given credentials, or without them with the open vault's key
    /// (which fits only snapshots taken since the last change of master password).
    /// </summary>
    static Vault OpenBackup(JsonObject p)
    {
        V();
        var name = Req(p, "name");
        if (Path.GetFileName(name) != name || !BackupFiles().Any(b => b.Name == name)) throw NotFound("backup");
        var path = Path.Combine(BackupDir, name);
        if (p.ContainsKey("password")) return VaultKey.Open(path, Creds.From(p)).Vault;
        return FromKdbx(Kdbx.Read(File.ReadAllBytes(path), kdf => Kdf.FromParams(kdf).Salt.AsSpan().SequenceEqual(_key!.Kdf.Salt)
            ? _key.Key : throw new CoreError("VAULT_WRONG_CREDENTIALS", "the backup was taken under another master password")));
    }

    static JsonNode BackupVerify(JsonObject p)
    {
        var b = OpenBackup(p);
        return new JsonObject
        {
            ["entries"] = b.Entries.Count(e => !b.InTrash(e)),
            ["groups"] = b.Groups.Count(g => g.Id != b.RootId && g.Id != b.TrashId),
            ["in_trash"] = b.Entries.Count(b.InTrash),
            ["modified_at"] = b.Entries.Select(e => e.ModifiedAt).DefaultIfEmpty(0).Max(),
        };
    }

    /// <summary>An entry's content for comparison: everything but id, times of change and the trash memo.</summary>
    static string EntryContent(Entry e)
    {
        var o = e.ToJson(false);
        o.Remove("modified_at");
        o.Remove("prev_group_id");
        return o.ToJsonString();
    }

    static JsonObject DiffJson(Entry e) => new() { ["id"] = e.Id, ["title"] = e.Title, ["modified_at"] = e.ModifiedAt };

    static JsonNode BackupPreview(JsonObject p)
    {
        var b = OpenBackup(p);
        var v = V();
        var onlyBackup = new JsonArray();
        var changed = new JsonArray();
        int same = 0;
        foreach (var e in b.Entries.Where(e => !b.InTrash(e)))
        {
            var c = v.Entries.Find(x => x.Id == e.Id);
            if (c is null || v.InTrash(c)) onlyBackup.Add((JsonNode)DiffJson(e));
            else if (EntryContent(c) != EntryContent(e)) changed.Add((JsonNode)DiffJson(e));
            else same++;
        }
        var onlyCurrent = new JsonArray([.. v.Entries.Where(e => !v.InTrash(e) && !b.Entries.Any(x => x.Id == e.Id && !b.InTrash(x)))
            .Select(e => (JsonNode?)DiffJson(e))]);
        return new JsonObject
        {
            ["only_in_backup"] = onlyBackup, ["only_in_current"] = onlyCurrent, ["changed"] = changed, ["same"] = same,
        };
    }

    /// <summary>
    /// entries: the chosen ids take the backup's version (the current one goes to history; missing
    /// or trashed ones come back). merge: the newer side wins, nothing is deleted. replace: the
    /// whole vault becomes the backup (still under the current master password).
    /// </summary>
    static JsonNode BackupRestore(JsonObject p)
    {
        var b = OpenBackup(p);
        var v = V();
        var s = new MergeCount();
        switch (Req(p, "mode"))
        {
            case "entries":
                var ids = StrList(p, "ids");
                if (ids.Count == 0) throw Bad("no entries chosen");
                foreach (var id in ids)
                    if (b.Entries.Find(e => e.Id == id && !b.InTrash(e)) is { } e) TakeVersion(v, b, e, s);
                break;
            case "merge":
                MergeInto(v, b, s);
                break;
            case "replace":
                s.Added = b.Entries.Count(e => !v.Entries.Any(c => c.Id == e.Id));
                s.Removed = v.Entries.Count(e => !b.Entries.Any(c => c.Id == e.Id));
                s.Updated = b.Entries.Count(e => v.Entries.Find(c => c.Id == e.Id) is { } c && EntryContent(c) != EntryContent(e));
                s.GroupsAdded = b.Groups.Count(g => !v.Groups.Any(c => c.Id == g.Id));
                s.GroupsRemoved = v.Groups.Count(g => !b.Groups.Any(c => c.Id == g.Id));
                _vault = b;
                break;
            default:
                throw Bad("mode must be entries, merge or replace");
        }
        Save("restore");
        return s.ToJson();
    }

    // ---- merging another copy (a backup, an imported file) into the open vault ----

    /// <summary>The group in v for a group id of the other copy, created (with its parents) if missing.</summary>
    static string EnsureGroup(Vault v, Vault other, string id, MergeCount s, int depth = 0)
    {
        if (id == other.RootId || id.Length == 0 || depth > 64) return v.RootId;
        if (id == other.TrashId) return v.TrashId;
        if (v.Groups.Any(g => g.Id == id)) return id;
        var src = other.Groups.Find(g => g.Id == id);
        if (src is null) return v.RootId;
        var parent = EnsureGroup(v, other, src.ParentId, s, depth + 1);
        if (parent == v.TrashId) return v.TrashId;
        v.Groups.Add(new Group { Id = id, Name = src.Name, ParentId = parent });
        s.GroupsAdded++;
        return id;
    }

    /// <summary>Overwrites c's content with a copy of e's (history, id and group stay).</summary>
    static void CopyContent(Entry e, Entry c)
    {
        var x = e.Version();
        (c.Kind, c.Title, c.Username, c.Password, c.Url, c.Notes, c.Totp) = (x.Kind, x.Title, x.Username, x.Password, x.Url, x.Notes, x.Totp);
        (c.Tags, c.Fields, c.Attachments, c.ExpiresAt, c.CreatedAt, c.ModifiedAt) = (x.Tags, x.Fields, x.Attachments, x.ExpiresAt, x.CreatedAt, x.ModifiedAt);
    }

    /// <summary>Adds e (of the other copy) as a new entry of v.</summary>
    static void AddCopy(Vault v, Vault other, Entry e, MergeCount s)
    {
        var c = Entry.FromJson(e.ToJson());
        c.GroupId = EnsureGroup(v, other, e.GroupId, s);
        v.Entries.Add(c);
        s.Added++;
    }

    /// <summary>The entry takes e's version; the current one goes to history, and a trashed one comes back.</summary>
    static void TakeVersion(Vault v, Vault other, Entry e, MergeCount s)
    {
        var c = v.Entries.Find(x => x.Id == e.Id);
        if (c is null) { AddCopy(v, other, e, s); return; }
        bool trashed = v.InTrash(c);
        if (!trashed && EntryContent(c) == EntryContent(e)) return;
        var g = EnsureGroup(v, other, e.GroupId, s);
        if (!trashed && c.GroupId != g) s.Moved++;
        KeepVersion(c);
        CopyContent(e, c);
        c.GroupId = g;
        s.Updated++;
    }

    /// <summary>Newer side wins (the other version is kept in history); nothing is deleted. Trashed entries of other are left out.</summary>
    static void MergeInto(Vault v, Vault other, MergeCount s)
    {
        foreach (var g in other.Groups) EnsureGroup(v, other, g.Id, s);
        foreach (var e in other.Entries.Where(e => !other.InTrash(e)))
        {
            var c = v.Entries.Find(x => x.Id == e.Id);
            if (c is null) { AddCopy(v, other, e, s); continue; }
            if (EntryContent(c) == EntryContent(e)) continue;
            if (e.ModifiedAt > c.ModifiedAt)
            {
                KeepVersion(c);
                CopyContent(e, c);
                var g = EnsureGroup(v, other, e.GroupId, s);
                if (!v.InTrash(c) && c.GroupId != g) { c.GroupId = g; s.Moved++; }
                s.Updated++;
            }
            else if (!c.History.Any(h => EntryContent(h) == EntryContent(e)))
            {
                c.History = [.. c.History.Append(e.Version()).OrderBy(h => h.ModifiedAt)];
                if (c.History.Count > MaxHistory) c.History.RemoveRange(0, c.History.Count - MaxHistory);
            }
        }
    }
}
