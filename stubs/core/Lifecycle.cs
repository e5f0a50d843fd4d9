// Replaces the native core library (lorbelia_core): start/stop, status, diagnostics and the vault
// lifecycle (create, unlock, lock, change master, autolock, unlock rate limit).
using System.Diagnostics;
using System.Text.Json.Nodes;

namespace LorbeLia.Core;

static partial class Core
{
    const string CoreVersion = "0.1.0-replacement";
    const int FreeAttempts = 5, MaxLockoutS = 900;

    static volatile bool _started;
    static Timer? _timer;
    /// <summary>The start configuration as the host sent it (other areas read their keys here).</summary>
    internal static JsonObject Config = new();
    internal static string DataDir = "";
    internal static byte[] DeviceKey = [];

    static Vault? _vault;
    static VaultKey? _key;
    static long _lastActivityMs;
    static int _failures;
    static long _lockoutUntil;

    internal static string VaultPath => Path.Combine(DataDir, "vault.kdbx");
    internal static bool IsUnlocked => _vault is not null;

    static readonly bool LifecycleArea = Area(
        ("status", _ => new JsonObject
        {
            ["device_name"] = Str(Config, "device_name"), ["platform"] = Str(Config, "platform"),
            ["version_name"] = Str(Config, "version_name"), ["version_code"] = Long(Config, "version_code"),
        }),
        ("diagnostics.get", _ => new JsonObject
        {
            ["core"] = CoreVersion, ["platform"] = Str(Config, "platform"),
            ["events_dropped"] = Interlocked.Read(ref _dropped),
        }),
        ("vault.status", VaultStatus), ("vault.create", VaultCreate), ("vault.unlock", VaultUnlock),
        ("vault.lock", p => { LockVault(Str(p, "reason", "user")); return null; }),
        ("vault.change_master", ChangeMaster));

    internal static string? Start(string configJson)
    {
        lock (Gate)
        {
            try
            {
                if (_started) throw new CoreError("ALREADY_STARTED", "core already started");
                var c = JsonNode.Parse(configJson) as JsonObject ?? throw Bad("config must be an object");
                var dir = Req(c, "data_dir");
                byte[] key;
                try
                {
                    key = Str(c, "device_key") is { Length: > 0 } b64 ? Convert.FromBase64String(b64)
                        : Str(c, "sync_key_hex") is { Length: > 0 } hex ? Convert.FromHexString(hex) : [];
                }
                catch (FormatException) { throw new CoreError("CONFIG", "device key is malformed"); }
                if (key.Length < 16) throw new CoreError("CONFIG", "device_key (or sync_key_hex) is missing or too short");
                Directory.CreateDirectory(dir);
                (Config, DataDir, DeviceKey) = (c, dir, key);
                LoadSettings();
                (_vault, _key, _failures, _lockoutUntil) = (null, null, 0, 0);
                lock (Events) { Events.Clear(); _dropped = 0; }
                _started = true;
                _timer = new Timer(_ => Tick(AutolockTick), null, 500, 500);
                Emit("core.started");
                return null;
            }
            catch (Exception e)
            {
                var code = e is CoreError ce ? ce.Code : e is IOException or UnauthorizedAccessException ? "IO" : "CONFIG";
                return new JsonObject { ["code"] = code, ["message"] = e.Message }.ToJsonString();
            }
        }
    }

    internal static void Stop()
    {
        lock (Gate)
        {
            if (!_started) return;
            RaiseStopping();
            _timer?.Dispose();
            (_vault, _key, _timer) = (null, null, null);
            _started = false;
        }
        lock (Events) Monitor.PulseAll(Events);
    }

    /// <summary>The open vault; every call through here resets the autolock clock.</summary>
    internal static Vault V()
    {
        var v = _vault ?? throw new CoreError("VAULT_LOCKED", "the vault is locked");
        _lastActivityMs = Environment.TickCount64;
        return v;
    }

    /// <summary>Writes the open vault (after the Saving hook) and tells the UI it changed.</summary>
    internal static void Save(string reason)
    {
        var v = V();
        RaiseSaving(reason);
        _key!.Write(VaultPath, v);
        Emit("vault.changed", new JsonObject { ["reason"] = reason });
    }

    /// <summary>
    /// Checks credentials against the vault file, under the unlock rate limit (for unlock and for
    /// every master re-authentication). Wrong: VAULT_WRONG_CREDENTIALS, or VAULT_RATE_LIMITED once
    /// the free attempts are used up.
    /// </summary>
    internal static (Vault Vault, VaultKey Key) CheckMaster(Creds c)
    {
        if (!File.Exists(VaultPath)) throw new CoreError("VAULT_MISSING", "no vault yet");
        var left = RetryAfter();
        if (left > 0) throw new CoreError("VAULT_RATE_LIMITED", "too many wrong attempts", left);
        try
        {
            var opened = VaultKey.Open(VaultPath, c);
            _failures = 0;
            return opened;
        }
        catch (CoreError e) when (e.Code == "VAULT_WRONG_CREDENTIALS")
        {
            if (++_failures < FreeAttempts)
                throw new CoreError(e.Code, e.Message, 0, new JsonObject { ["attempts_left"] = FreeAttempts - _failures });
            var wait = (int)Math.Min(MaxLockoutS, 30L << Math.Min(_failures - FreeAttempts, 10));
            _lockoutUntil = Now() + wait;
            throw new CoreError("VAULT_RATE_LIMITED", "too many wrong attempts", wait);
        }
    }

    static int RetryAfter() => (int)Math.Max(0, _lockoutUntil - Now());

    internal static void LockVault(string reason)
    {
        if (_vault is null) return;
        if (_key is not null) Array.Clear(_key.Key);
        (_vault, _key) = (null, null);
        RaiseLocked(reason);
        Emit("vault.locked", new JsonObject { ["reason"] = reason });
    }

    static void AutolockTick()
    {
        lock (Gate)
        {
            var limit = SettingInt("vault_autolock_s");
            if (_started && _vault is not null && limit > 0 && Environment.TickCount64 - _lastActivityMs >= limit * 1000L)
                LockVault("idle");
        }
    }

    static JsonNode VaultStatus(JsonObject _)
    {
        bool exists = File.Exists(VaultPath);
        var o = new JsonObject
        {
            ["exists"] = exists, ["unlocked"] = _vault is not null,
            ["autolock_s"] = SettingInt("vault_autolock_s"), ["clip_clear_s"] = SettingInt("vault_clip_clear_s"),
            ["retry_after_s"] = RetryAfter(),
            ["entries"] = _vault?.Entries.Count(e => !_vault.InTrash(e)) ?? 0,
            ["backups"] = 0, ["last_manual_backup_at"] = 0, ["key_file"] = false,
        };
        if (exists)
        {
            var (kdf, keyFile) = _key is { } k ? (k.Kdf, k.KeyFile) : VaultKey.Header(VaultPath);
            o["kdf"] = new JsonObject { ["preset"] = kdf.Preset, ["memory_mib"] = kdf.MemoryMiB, ["iterations"] = kdf.Iterations };
            o["key_file"] = keyFile;
        }
        return o;
    }

    static JsonNode VaultCreate(JsonObject p)
    {
        if (File.Exists(VaultPath)) throw new CoreError("VAULT_EXISTS", "a vault already exists");
        var c = Creds.From(p);
        if (c.Password.Length == 0) throw Bad("empty master password");
        var sw = Stopwatch.StartNew();
        var key = VaultKey.Make(c, Kdf.New(Str(p, "kdf")));
        var ms = sw.ElapsedMilliseconds;
        (_vault, _key, _failures) = (Vault.New(), key, 0);
        Save("create");
        RaiseUnlocked();
        return new JsonObject { ["ms"] = ms };
    }

    static JsonNode VaultUnlock(JsonObject p)
    {
        var sw = Stopwatch.StartNew();
        var (v, key) = CheckMaster(Creds.From(p));
        var ms = sw.ElapsedMilliseconds;
        bool was = _vault is not null;
        (_vault, _key) = (v, key);
        V();
        if (!was) RaiseUnlocked();
        return new JsonObject { ["ms"] = ms };
    }

    static JsonNode? ChangeMaster(JsonObject p)
    {
        V();
        CheckMaster(Creds.From(p));
        var next = Creds.From(p, "new_password", "new_key_file_b64");
        if (next.Password.Length == 0) throw Bad("empty new master password");
        RaiseSaving("rekey");
        _key = VaultKey.Make(next, Kdf.New(_key!.Kdf.Preset));
        _key.Write(VaultPath, _vault!);
        Emit("vault.changed", new JsonObject { ["reason"] = "rekey" });
        return null;
    }
}
