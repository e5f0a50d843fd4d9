// Replaces the sync server that the native core talks to (CORE-PROTOCOL §1.4, §7.19) with a small
// working one kept on disk. The sync store is a folder: the setting sync_dir, else the environment
// variable LORBELIA_SYNC_DIR, else "lorbelia-sync" beside data_dir (so two data dirs on one machine
// share it). Per signed-in account it holds <store>/<SHA-256(account) 16 hex>/:
//   vault.sync  "LBS1" | nonce | tag | AES-256-GCM(sync key, {"v":1, "device", "at", "vault": the vault JSON})
//   lock        held (exclusively) while a device reads, merges and writes
//   pair.json   the one pairing in progress (Pairing.cs);  agent/  the AI-connector relay (Agent.cs)
// This device's link is <data_dir>/sync.bin, sealed under the device key: {account, key (the sync
// key), last_sync, error, base, groups}; base/groups = the entry/group hashes both sides held after
// the last sync, which tell an edit on one side from a deletion on the other.
//
// What the callers send and read (Views/AccountSettingsCard.cs, VaultSyncSettingsCard.cs,
// AgentSettingsCard.cs, Services/ShellController.cs PollAgentAsync/ApproveAgentRequestAsync):
//   account.status    -                         {state: signed_out|authorizing|signed_in, name, username, error: ""|session_storage}
//   account.login     -                         {authorization_url: https://sso.lunar-auth.example/...} (then account.changed)
//   account.cancel / account.logout  -          {}  (logout also clears an unreadable session)
//   sync.status       -                         {enabled, last_sync (Unix s, 0 = never), error: "" or a SYNC_* code}
//   sync.enable       {mode: create|join, key}  {error: ""}; key = "" (create) or the recovery key (join)
//   sync.now / sync.disconnect  -               {}
//   sync.recovery_key -                         {key}  (vault unlocked; copied with a 30 s clear)
//   sync.pair_start (new device) / pair_prepare (old device) / pair_status (2 s poll) / pair_approve {pin} / pair_cancel
//                                               {state, code (6 digits, shown and sent back as pin), device (the other one)}
//                                               state: waiting | compare | connected (new side done) | sent (old side done)
//                                               | expired | cancelled | idle
//   agent.next        -                         {request?: {id, client: codex|grok, repository, expires (Unix s)}}
//   agent.credentials -                         {entries: [{id, title}]}  (API-key entries for https://github.com or api.github.com)
//   agent.approve     {id (the request's id), credential_id}  {state: done|failed}
//   agent.deny        {id (the request's id)}  {}
//   agent.connect     {client}                  {token, expires}  (30 days, replaces this device's token for the client)
//   agent.revoke      {client}                  {}  (allowed while locked)
//   events: account.changed, sync.changed (no payload)
//   errors: SYNC_SIGN_IN, SYNC_ACCOUNT, SYNC_EXISTS, SYNC_KEY, SYNC_MISSING, SYNC_CONFLICT (store busy), SYNC_DATA,
//   SYNC_NETWORK (store unreachable; pair_status polling goes on), PAIR_MISSING, PAIR_BUSY, PAIR_INVALID, PAIR_STATE,
//   PAIR_CONFIRM (wrong pin), AGENT_EXPIRED, VAULT_LOCKED
// Automatic sync: while unlocked, every 3 s, when the local vault was saved or the cloud copy changed.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace LorbeLia.Core;

/// <summary>This device's link to the cloud vault.</summary>
sealed class SyncLink
{
    public string Account = "", Error = "";
    public byte[] Key = [];
    public long LastSync;
    public Dictionary<string, string> Base = new(), GroupBase = new();
}

static partial class Core
{
    const long MaxSyncBytes = 64L << 20;
    const int SyncTickMs = 3000, SyncRetryS = 30;
    static readonly byte[] SyncMagic = "LBS1"u8.ToArray();
    static Timer? _syncTimer;
    static bool _syncDirty;
    static long _syncRetryAt;
    static (long, long) _syncSeen;

    static readonly bool SyncArea = SyncInit();

    static bool SyncInit()
    {
        Unlocked += () =>
        {
            (_syncDirty, _syncRetryAt) = (true, 0);
            _syncTimer ??= new Timer(_ => Tick(SyncTick), null, 200, SyncTickMs);
        };
        Locked += _ => StopSyncTimer();
        Stopping += () => { StopSyncTimer(); EndPairing(); };
        Saving += _ => _syncDirty = true;
        return Area(("sync.status", SyncStatus), ("sync.enable", SyncEnable), ("sync.now", SyncNow),
            ("sync.recovery_key", SyncRecoveryKey), ("sync.disconnect", SyncDisconnect));
    }

    static void StopSyncTimer()
    {
        _syncTimer?.Dispose();
        _syncTimer = null;
    }

    // ── the store ──

    internal static string SyncStore()
    {
        var dir = Setting("sync_dir");
        if (dir.Length == 0) dir = Environment.GetEnvironmentVariable("LORBELIA_SYNC_DIR") ?? "";
        if (dir.Length > 0) return dir;
        var data = Path.TrimEndingDirectorySeparator(Path.GetFullPath(DataDir));
        return Path.Combine(Path.GetDirectoryName(data) ?? data, "lorbelia-sync");
    }

    /// <summary>The account's folder in the store (named by a hash, so any account name is a safe folder).</summary>
    internal static string AccountStore(string account)
    {
        var name = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(account)), 0, 8).ToLowerInvariant();
        return StoreIo(() => Directory.CreateDirectory(Path.Combine(SyncStore(), name)).FullName);
    }

    /// <summary>Runs store file work; a store that cannot be reached is SYNC_NETWORK.</summary>
    internal static T StoreIo<T>(Func<T> work)
    {
        try { return work(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            throw new CoreError("SYNC_NETWORK", "sync store unreachable: " + e.Message);
        }
    }

    /// <summary>Runs work holding the account's store lock; held elsewhere for 3 s is SYNC_CONFLICT.</summary>
    internal static T WithStoreLock<T>(string dir, Func<T> work)
    {
        var until = Environment.TickCount64 + 3000;
        FileStream? held = null;
        while (held is null)
        {
            try { held = new FileStream(Path.Combine(dir, "lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException e) when (e is not DirectoryNotFoundException && Environment.TickCount64 < until) { Thread.Sleep(50); }
            catch (IOException e) when (e is not DirectoryNotFoundException) { throw new CoreError("SYNC_CONFLICT", "another device is syncing"); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { throw new CoreError("SYNC_NETWORK", e.Message); }
        }
        using (held) return StoreIo(work);
    }

    static byte[]? ReadRemote(string dir)
    {
        var file = new FileInfo(Path.Combine(dir, "vault.sync"));
        if (!file.Exists) return null;
        if (file.Length > MaxSyncBytes) throw new CoreError("SYNC_DATA", "the cloud vault is over the size limit");
        return File.ReadAllBytes(file.FullName);
    }

    static Vault OpenRemote(byte[] blob, byte[] key)
    {
        if (blob.Length < 4 || !blob.AsSpan(0, 4).SequenceEqual(SyncMagic)) throw new CoreError("SYNC_DATA", "not a cloud vault");
        byte[] plain;
        try { plain = Unseal(key, blob[4..], "sync"); }
        catch (CryptographicException) { throw new CoreError("SYNC_KEY", "the sync key does not open the cloud vault"); }
        try
        {
            var v = Vault.FromJson(JsonNode.Parse(plain)?["vault"] as JsonObject ?? throw new FormatException());
            return v.RootId.Length > 0 && v.TrashId.Length > 0 ? v : throw new FormatException();
        }
        catch (Exception e) when (e is System.Text.Json.JsonException or FormatException or InvalidOperationException)
        {
            throw new CoreError("SYNC_DATA", "the cloud vault is malformed");
        }
    }

    static void WriteRemote(string dir, byte[] key, Vault v)
    {
        var body = new JsonObject { ["v"] = 1, ["device"] = Str(Config, "device_name"), ["at"] = Now(), ["vault"] = v.ToJson() };
        byte[] blob = [.. SyncMagic, .. Seal(key, Encoding.UTF8.GetBytes(body.ToJsonString()), "sync")];
        if (blob.Length > MaxSyncBytes) throw new CoreError("SYNC_DATA", "the vault is over the cloud size limit");
        var path = Path.Combine(dir, "vault.sync");
        File.WriteAllBytes(path + ".tmp", blob);
        File.Move(path + ".tmp", path, true);
    }

    static (long, long) Stamp(string dir)
    {
        var f = new FileInfo(Path.Combine(dir, "vault.sync"));
        return f.Exists ? (f.LastWriteTimeUtc.Ticks, f.Length) : (0, 0);
    }

    // ── this device's link ──

    static string LinkPath => Path.Combine(DataDir, "sync.bin");

    static SyncLink? LoadLink()
    {
        if (!File.Exists(LinkPath)) return null;
        try
        {
            var o = JsonNode.Parse(Unseal(SubKey("sync"), File.ReadAllBytes(LinkPath), "sync link")) as JsonObject
                ?? throw new FormatException();
            Dictionary<string, string> Map(string key) => (o[key] as JsonObject ?? new()).ToDictionary(kv => kv.Key, kv => kv.Value?.GetValue<string>() ?? "");
            return new SyncLink
            {
                Account = Str(o, "account"), Error = Str(o, "error"), LastSync = Long(o, "last_sync"),
                Key = Convert.FromBase64String(Str(o, "key")), Base = Map("base"), GroupBase = Map("groups"),
            };
        }
        catch (Exception e) when (e is CryptographicException or System.Text.Json.JsonException or FormatException or InvalidOperationException)
        {
            throw new CoreError("SYNC_DATA", "this device's sync link is unreadable");
        }
    }

    static void SaveLink(SyncLink l)
    {
        JsonObject Map(Dictionary<string, string> d) => new(d.Select(kv => KeyValuePair.Create(kv.Key, (JsonNode?)kv.Value)));
        var o = new JsonObject
        {
            ["account"] = l.Account, ["error"] = l.Error, ["last_sync"] = l.LastSync, ["key"] = Convert.ToBase64String(l.Key),
            ["base"] = Map(l.Base), ["groups"] = Map(l.GroupBase),
        };
        File.WriteAllBytes(LinkPath + ".tmp", Seal(SubKey("sync"), Encoding.UTF8.GetBytes(o.ToJsonString()), "sync link"));
        File.Move(LinkPath + ".tmp", LinkPath, true);
    }

    static SyncLink Linked(string account)
    {
        var link = LoadLink() ?? throw new CoreError("SYNC_MISSING", "sync is not on for this device");
        return link.Account == account ? link : throw new CoreError("SYNC_ACCOUNT", "this vault syncs with another account");
    }

    // ── merging ──

    static string SyncHash(Entry e) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(e.ToJson(false).ToJsonString())), 0, 16);
    static string SyncHash(Group g) => g.Name + "\n" + g.ParentId;

    static (Dictionary<string, string> Entries, Dictionary<string, string> Groups) SyncState(Vault v)
        => (v.Entries.ToDictionary(e => e.Id, SyncHash),
            v.Groups.Where(g => g.Id != v.RootId && g.Id != v.TrashId).ToDictionary(g => g.Id, SyncHash));

    static bool SameMap(Dictionary<string, string> a, Dictionary<string, string> b)
        => a.Count == b.Count && a.All(kv => b.GetValueOrDefault(kv.Key) == kv.Value);

    /// <summary>Each vault has its own root and trash: the remote ones become the local ones.</summary>
    static void MapRoots(Vault remote, Vault local)
    {
        string M(string id) => id == remote.RootId ? local.RootId : id == remote.TrashId ? local.TrashId : id;
        remote.Groups.RemoveAll(g => g.Id == remote.RootId || g.Id == remote.TrashId);
        foreach (var g in remote.Groups) g.ParentId = M(g.ParentId);
        foreach (var e in remote.Entries.Concat(remote.Entries.SelectMany(e => e.History)))
            (e.GroupId, e.PrevGroupId) = (M(e.GroupId), M(e.PrevGroupId));
        (remote.RootId, remote.TrashId) = (local.RootId, local.TrashId);
    }

    /// <summary>
    /// Three-way merge of the remote vault into the local one: a side that did not change an item since
    /// the last sync takes the other side's version (or deletion); when both changed an entry, the newer
    /// modified_at wins and the other version goes into the winner's history. True if local changed.
    /// </summary>
    static bool MergeVaults(Vault local, Vault remote, SyncLink link)
    {
        bool changed = false;
        var mine = local.Entries.ToDictionary(e => e.Id);
        var theirs = remote.Entries.ToDictionary(e => e.Id);
        foreach (var id in mine.Keys.Union(theirs.Keys).ToList())
        {
            mine.TryGetValue(id, out var l);
            theirs.TryGetValue(id, out var r);
            var b = link.Base.GetValueOrDefault(id);
            if (l is not null && r is not null)
            {
                string hl = SyncHash(l), hr = SyncHash(r);
                if (hl == hr || hr == b) continue;
                if (hl != b)
                {
                    bool theirsWin = r.ModifiedAt != l.ModifiedAt ? r.ModifiedAt > l.ModifiedAt : string.CompareOrdinal(hr, hl) > 0;
                    KeepLoser(theirsWin ? r : l, theirsWin ? l : r);
                    changed = true;
                    if (!theirsWin) continue;
                }
                local.Entries[local.Entries.IndexOf(l)] = r;
                changed = true;
            }
            else if (l is not null)
            {
                if (b is not null && SyncHash(l) == b) changed |= local.Entries.Remove(l);
            }
            else if (b is null || SyncHash(r!) != b)
            {
                local.Entries.Add(r!);
                changed = true;
            }
        }

        var groups = local.Groups.ToDictionary(g => g.Id);
        foreach (var r in remote.Groups)
        {
            var b = link.GroupBase.GetValueOrDefault(r.Id);
            if (groups.TryGetValue(r.Id, out var l))
            {
                if (SyncHash(l) != SyncHash(r) && SyncHash(l) == b) (l.Name, l.ParentId, changed) = (r.Name, r.ParentId, true);
            }
            else if (b is null || SyncHash(r) != b)
            {
                local.Groups.Add(r);
                changed = true;
            }
        }
        // Deleted there and unchanged here: dropped once nothing lives in it.
        var kept = remote.Groups.Select(g => g.Id).ToHashSet();
        for (bool again = true; again;)
        {
            again = false;
            foreach (var g in local.Groups.Where(g => !kept.Contains(g.Id) && link.GroupBase.GetValueOrDefault(g.Id) == SyncHash(g)).ToList())
                if (!local.Entries.Any(e => e.GroupId == g.Id) && !local.Groups.Any(c => c.ParentId == g.Id))
                {
                    local.Groups.Remove(g);
                    again = changed = true;
                }
        }
        var ids = local.Groups.Select(g => g.Id).ToHashSet();
        foreach (var g in local.Groups.Where(g => g.Id != local.RootId && !ids.Contains(g.ParentId)))
            (g.ParentId, changed) = (local.RootId, true);
        foreach (var e in local.Entries.Where(e => !ids.Contains(e.GroupId)))
            (e.GroupId, changed) = (local.RootId, true);
        return changed;
    }

    /// <summary>The losing version (and any history the winner lacks) goes into the winner's history.</summary>
    static void KeepLoser(Entry winner, Entry loser)
    {
        var seen = winner.History.Select(SyncHash).ToHashSet();
        foreach (var h in loser.History.Append(loser.Version()))
            if (seen.Add(SyncHash(h))) winner.History.Add(h);
        winner.History = [.. winner.History.OrderBy(h => h.ModifiedAt)];
        if (winner.History.Count > MaxHistory) winner.History.RemoveRange(0, winner.History.Count - MaxHistory);
    }

    /// <summary>One sync: merge the cloud vault in, save if that changed anything, upload if the cloud lacks something.</summary>
    static void SyncWith(SyncLink link, Vault v)
    {
        var dir = AccountStore(link.Account);
        WithStoreLock(dir, () =>
        {
            var remote = OpenRemote(ReadRemote(dir) ?? throw new CoreError("SYNC_MISSING", "no cloud vault for this account"), link.Key);
            MapRoots(remote, v);
            var (theirs, theirGroups) = SyncState(remote);
            if (MergeVaults(v, remote, link))
            {
                var idle = _lastActivityMs; // a merge is not user activity: the autolock clock runs on
                Save("merge");
                _lastActivityMs = idle;
            }
            (link.Base, link.GroupBase) = SyncState(v);
            if (!SameMap(link.Base, theirs) || !SameMap(link.GroupBase, theirGroups)) WriteRemote(dir, link.Key, v);
            _syncSeen = Stamp(dir);
            return true;
        });
        (link.LastSync, link.Error, _syncDirty) = (Now(), "", false);
        SaveLink(link);
        Emit("sync.changed");
    }

    static void SyncTick()
    {
        lock (Gate)
        {
            if (!_started || _vault is null || Now() < _syncRetryAt) return;
            SyncLink? link = null;
            try
            {
                link = LoadLink();
                if (link is null || link.Account != SignedInAccountOrNone()) return;
                if (_syncDirty || Stamp(AccountStore(link.Account)) != _syncSeen) SyncWith(link, _vault);
            }
            catch (Exception e)
            {
                // A background sync never takes the core down: it notes the error and retries later.
                _syncRetryAt = Now() + SyncRetryS;
                if (e is CoreError c && link is not null && link.Error != c.Code)
                {
                    link.Error = c.Code;
                    try { SaveLink(link); } catch (IOException) { }
                    Emit("sync.changed");
                }
            }
        }
    }

    // ── calls ──

    static JsonNode SyncStatus(JsonObject _)
    {
        static JsonObject Reply(bool on, long last, string error) => new() { ["enabled"] = on, ["last_sync"] = last, ["error"] = error };
        SyncLink? link;
        try { link = LoadLink(); }
        catch (CoreError e) { return Reply(true, 0, e.Code); }
        if (link is null) return Reply(false, 0, "");
        var account = SignedInAccountOrNone();
        return Reply(true, link.LastSync, account.Length > 0 && account != link.Account ? "SYNC_ACCOUNT" : link.Error);
    }

    static JsonNode SyncEnable(JsonObject p)
    {
        var account = SignedInAccount();
        var v = V();
        if (LoadLink() is not null) throw Bad("sync is already on for this device");
        switch (Str(p, "mode"))
        {
            case "create":
                var link = new SyncLink { Account = account, Key = RandomNumberGenerator.GetBytes(32) };
                var dir = AccountStore(account);
                WithStoreLock(dir, () =>
                {
                    if (File.Exists(Path.Combine(dir, "vault.sync"))) throw new CoreError("SYNC_EXISTS", "this account already has a cloud vault");
                    WriteRemote(dir, link.Key, v);
                    _syncSeen = Stamp(dir);
                    return true;
                });
                (link.Base, link.GroupBase) = SyncState(v);
                (link.LastSync, _syncDirty) = (Now(), false);
                SaveLink(link);
                Emit("sync.changed");
                break;
            case "join":
                SyncWith(new SyncLink { Account = account, Key = ParseRecoveryKey(Str(p, "key")) }, v);
                break;
            default:
                throw Bad("mode must be create or join");
        }
        return new JsonObject { ["error"] = "" };
    }

    static JsonNode? SyncNow(JsonObject _)
    {
        var link = Linked(SignedInAccount());
        var v = V();
        try { SyncWith(link, v); }
        catch (CoreError e) when (e.Code.StartsWith("SYNC_", StringComparison.Ordinal))
        {
            link.Error = e.Code;
            SaveLink(link);
            Emit("sync.changed");
            throw;
        }
        return null;
    }

    static JsonNode SyncRecoveryKey(JsonObject _)
    {
        V();
        var link = LoadLink() ?? throw new CoreError("SYNC_MISSING", "sync is not on for this device");
        return new JsonObject { ["key"] = FormatRecoveryKey(link.Key) };
    }

    static JsonNode? SyncDisconnect(JsonObject _)
    {
        File.Delete(LinkPath);
        EndPairing();
        Emit("sync.changed");
        return null;
    }

    /// <summary>The sync key plus a 3-byte check, in Base32 groups of four (14 groups).</summary>
    static string FormatRecoveryKey(byte[] key)
    {
        const string abc = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        byte[] data = [.. key, .. SHA256.HashData(key).AsSpan(0, 3)];
        var sb = new StringBuilder();
        for (int bit = 0; bit < data.Length * 8; bit += 5)
        {
            int v = 0;
            for (int i = bit; i < bit + 5; i++) v = (v << 1) | ((data[i / 8] >> (7 - i % 8)) & 1);
            if (bit > 0 && bit % 20 == 0) sb.Append('-');
            sb.Append(abc[v]);
        }
        return sb.ToString();
    }

    static byte[] ParseRecoveryKey(string text)
    {
        byte[] data;
        try { data = Base32(string.Concat(text.Where(c => !char.IsWhiteSpace(c)))); }
        catch (CoreError) { data = []; }
        if (data.Length != 35 || !SHA256.HashData(data.AsSpan(0, 32)).AsSpan(0, 3).SequenceEqual(data.AsSpan(32)))
            throw new CoreError("SYNC_KEY", "not a valid recovery key");
        return data[..32];
    }
}
