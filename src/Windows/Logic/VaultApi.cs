using System.Text.Json;
using LorbeLia.Windows.Interop;

namespace LorbeLia.Windows.Logic;

// Vault wire methods: the names are chosen here once and the core follows them (only the four
// entry.get/reveal/create/update names come from the first commit). Creds = password + optional
// key_file_b64 (VaultCreds.AddTo); "new_"/"file_" prefixed creds use the same encoding.
//
//   method                 params                                               reply
//   vault.status           -                                                    {exists, unlocked, autolock_s, clip_clear_s, retry_after_s,
//                                                                                entries, backups, last_manual_backup_at, kdf{memory_mib, iterations}, key_file}
//   vault.unlock           creds                                                {ms}   wrong: VAULT_WRONG_CREDENTIALS; too many: VAULT_RATE_LIMITED + retry_after_s
//   vault.create           creds, kdf ("low"|"standard")                        {ms}
//   vault.lock             reason ("user"|"session"|"suspend"; the core adds "idle")  {}   then event vault.locked{reason}
//   vault.change_master    creds, new_password, new_key_file_b64?, note ("")    {}   keeps the KDF preset
//   vault.groups           -                                                    {groups:[{id, name, parent_id, is_trash, entries}]}
//   group.add              parent_id ("" = root), name                          {id}
//   group.rename           id, name                                             {}
//   group.delete           id                                                   {}   (empty groups only)
//   entry.list             search, group_id, kind, tag, deleted, show_generated {entries:[EntrySummary]}
//   entry.get              id                                                   EntryDetail keys
//   entry.reveal           id, field ("password"|"totp_secret"|"field:<n>"|"username"|"url"|"notes")  {value}
//   entry.copy             id, field (as reveal, but "totp" = current code)     {value, clear_after_s}
//   entry.totp             id, at? (Unix s; default now)                        {code, seconds_left, period}
//   entry.create           EntryDraft.ToParams(true)                            {id}
//   entry.update           id + EntryDraft.ToParams(false)                      {}
//   entry.move             id, group_id                                         {}
//   entry.delete           id                                                   {purged}  (true = was in trash, now gone)
//   entry.restore          id                                                   {}
//   trash.empty            -                                                    {count}
//   entry.history          id                                                   {versions:[{index, modified_at, title, username}]} newest first
//   entry.history_restore  id, index                                            {}
//   attachment.add         id, name, path (file read by the core)               {}
//   attachment.save        id, name, path (file written by the core)            {}
//   attachment.remove      id, name                                             {}
//   password.strength      password                                             {bits, label}
//   password.generate      GeneratorOptions.ToParams()                          {value, strength{bits, label}}
//   vault.health           -                                                    HealthReport keys
//   backup.list            -                                                    {backups:[{name, time, reason, size}]}
//   backup.now             -                                                    {name}
//   backup.verify          name, creds                                          {entries, groups, in_trash, modified_at}
//   backup.preview         name, creds? (absent = current master)               RestorePreview keys
//   backup.restore         name, mode, ids?, creds?                             {stats{...}} (MergeStats)
//   import.kdbx            path, creds (of the file)                            {stats{...}}
//   import.csv             path                                                 {logins, notes}
//   import.bitwarden       path                                                 {imported, updated, skipped}
//   import.otp             links[], group_id                                    {imported, duplicate, unsupported}
//   export.kdbx            path, creds (master), file_password, file_key_file_b64?, note   {}
//   export.csv             path, creds (master)                                 {}
//   export.otp             creds (master), id? (absent = all)                   {items:[{title, username, link}], unsupported}
//
// Every call that needs the open vault resets the core's autolock clock (vault.status does not);
// a locked vault answers VAULT_LOCKED. Other codes: VAULT_EXISTS, VAULT_MISSING, VAULT_CORRUPT,
// INVALID_ARGUMENT, NOT_FOUND, GROUP_NOT_EMPTY, TOO_LARGE, IO, INTERNAL.

/// <summary>Typed vault boundary over the core, the sibling of CoreApi/SshApi. Throws CoreException.</summary>
public sealed class VaultApi(ICoreCaller core)
{
    private JsonElement Call(string method, object? p = null) => core.Call(method, p);

    private static Dictionary<string, object?> WithCreds(VaultCreds? creds, Dictionary<string, object?>? p = null)
    {
        p ??= new();
        creds?.AddTo(p);
        return p;
    }

    private static int Int(JsonElement r, string name) => (int)JsonRead.Long(r, name);

    // status / lifecycle
    public VaultStatus Status() => VaultStatus.FromJson(Call("vault.status"));

    /// <summary>Returns the unlock duration in ms ("&gt; 3000 = slow machine" hint).</summary>
    public long Unlock(VaultCreds creds) => JsonRead.Long(Call("vault.unlock", WithCreds(creds)), "ms");

    public long Create(VaultCreds creds, string kdf)
        => JsonRead.Long(Call("vault.create", WithCreds(creds, new() { ["kdf"] = kdf })), "ms");

    public void Lock(string reason) => Call("vault.lock", new { reason });

    public void ChangeMaster(VaultCreds current, VaultCreds next, string note)
    {
        var p = WithCreds(current, new() { ["note"] = note });
        next.AddTo(p, "new_password", "new_key_file_b64");
        Call("vault.change_master", p);
    }

    public PasswordStrength Strength(string password)
        => PasswordStrength.FromJson(Call("password.strength", new { password }));

    public GeneratedSecret Generate(GeneratorOptions options)
    {
        var r = Call("password.generate", options.ToParams());
        return new GeneratedSecret(JsonRead.Str(r, "value"), PasswordStrength.FromJson(JsonRead.Obj(r, "strength")));
    }

    // entries
    public IReadOnlyList<EntrySummary> List(VaultQuery query) => EntrySummary.ListFromJson(Call("entry.list", new
    {
        search = query.Search,
        group_id = query.GroupId,
        kind = query.Kind,
        tag = query.Tag,
        deleted = query.Deleted,
        show_generated = query.ShowGenerated,
    }));

    public EntryDetail Get(string id) => EntryDetail.FromJson(Call("entry.get", new { id }));

    public string Reveal(string id, string field) => JsonRead.Str(Call("entry.reveal", new { id, field }), "value");

    public CopyResult Copy(string id, string field)
    {
        var r = Call("entry.copy", new { id, field });
        return new CopyResult(JsonRead.Str(r, "value"), Int(r, "clear_after_s"));
    }

    public TotpCode Totp(string id)
    {
        var r = Call("entry.totp", new { id });
        return new TotpCode(JsonRead.Str(r, "code"), Int(r, "seconds_left"));
    }

    /// <summary>Returns the new entry id.</summary>
    public string Add(EntryDraft draft) => JsonRead.Str(Call("entry.create", draft.ToParams(includeGroup: true)), "id");

    public void Update(string id, EntryDraft draft)
    {
        var p = draft.ToParams(includeGroup: false);
        p["id"] = id;
        Call("entry.update", p);
    }

    public void Move(string id, string groupId) => Call("entry.move", new { id, group_id = groupId });

    /// <summary>True when the entry was purged (deleted from the trash), false when moved to the trash.</summary>
    public bool Delete(string id) => JsonRead.Bool(Call("entry.delete", new { id }), "purged");

    public void RestoreEntry(string id) => Call("entry.restore", new { id });

    /// <summary>Returns the number of entries purged.</summary>
    public int EmptyTrash() => Int(Call("trash.empty"), "count");

    public IReadOnlyList<VersionInfo> History(string id) =>
        [.. JsonRead.Arr(Call("entry.history", new { id }), "versions").Select(v => new VersionInfo(
            Int(v, "index"), JsonRead.Long(v, "modified_at"), JsonRead.Str(v, "title"), JsonRead.Str(v, "username")))];

    public void HistoryRestore(string id, int index) => Call("entry.history_restore", new { id, index });

    // attachments
    public void AttachAdd(string id, string name, string path) => Call("attachment.add", new { id, name, path });
    public void AttachSave(string id, string name, string path) => Call("attachment.save", new { id, name, path });
    public void AttachRemove(string id, string name) => Call("attachment.remove", new { id, name });

    // groups
    public IReadOnlyList<GroupInfo> Groups() =>
        [.. JsonRead.Arr(Call("vault.groups"), "groups").Select(g => new GroupInfo(
            JsonRead.Str(g, "id"), JsonRead.Str(g, "name"), JsonRead.Str(g, "parent_id"),
            JsonRead.Bool(g, "is_trash"), Int(g, "entries")))];

    /// <summary>Returns the new group id.</summary>
    public string GroupAdd(string parentId, string name)
        => JsonRead.Str(Call("group.add", new { parent_id = parentId, name }), "id");

    public void GroupRename(string id, string name) => Call("group.rename", new { id, name });
    public void GroupDelete(string id) => Call("group.delete", new { id });

    // health / backups / restore
    public HealthReport Health() => HealthReport.FromJson(Call("vault.health"));

    public IReadOnlyList<BackupInfo> BackupList() =>
        [.. JsonRead.Arr(Call("backup.list"), "backups").Select(b => new BackupInfo(
            JsonRead.Str(b, "name"), JsonRead.Long(b, "time"), JsonRead.Str(b, "reason"), JsonRead.Long(b, "size")))];

    public void BackupNow() => Call("backup.now");

    public BackupVerifyResult BackupVerify(string name, VaultCreds creds)
    {
        var r = Call("backup.verify", WithCreds(creds, new() { ["name"] = name }));
        return new BackupVerifyResult(Int(r, "entries"), Int(r, "groups"), Int(r, "in_trash"), JsonRead.Long(r, "modified_at"));
    }

    public RestorePreview PreviewRestore(string name, VaultCreds? creds)
        => RestorePreview.FromJson(Call("backup.preview", WithCreds(creds, new() { ["name"] = name })));

    public MergeStats Restore(string name, string mode, IReadOnlyList<string>? ids, VaultCreds? creds)
    {
        var p = WithCreds(creds, new() { ["name"] = name, ["mode"] = mode });
        if (ids is not null) p["ids"] = ids;
        return MergeStats.FromJson(Call("backup.restore", p));
    }

    // import / export
    public MergeStats ImportFile(string path, VaultCreds creds)
        => MergeStats.FromJson(Call("import.kdbx", WithCreds(creds, new() { ["path"] = path })));

    public (int LoginEntries, int NoteEntries) ImportCsv(string path)
    {
        var r = Call("import.csv", new { path });
        return (Int(r, "logins"), Int(r, "notes"));
    }

    public (int Imported, int Updated, int Skipped) ImportBitwardenJson(string path)
    {
        var r = Call("import.bitwarden", new { path });
        return (Int(r, "imported"), Int(r, "updated"), Int(r, "skipped"));
    }

    public void ExportFile(string path, VaultCreds master, VaultCreds file, string note = "")
    {
        var p = WithCreds(master, new() { ["path"] = path, ["note"] = note });
        file.AddTo(p, "file_password", "file_key_file_b64");
        Call("export.kdbx", p);
    }

    public void ExportCsv(string path, VaultCreds master) => Call("export.csv", WithCreds(master, new() { ["path"] = path }));

    public (int Imported, int Duplicate, int Unsupported) ImportOtp(IReadOnlyList<string> links, string groupId)
    {
        var r = Call("import.otp", new { links, group_id = groupId });
        return (Int(r, "imported"), Int(r, "duplicate"), Int(r, "unsupported"));
    }

    public (OtpExportItem[] Items, int Unsupported) ExportOtp(VaultCreds creds, string? id)
    {
        var p = WithCreds(creds);
        if (id is not null) p["id"] = id;
        var r = Call("export.otp", p);
        return ([.. JsonRead.Arr(r, "items").Select(i => new OtpExportItem(
            JsonRead.Str(i, "title"), JsonRead.Str(i, "username"), JsonRead.Str(i, "link")))], Int(r, "unsupported"));
    }
}
