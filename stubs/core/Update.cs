// Replaces the native core library (lorbelia_core): self-updates (CORE-PROTOCOL §1.1 update.*, §3).
// The start config's update_url names a JSON manifest:
//   {"version_code": 2, "version_name": "1.1.0", "notes": "...", "mandatory": false,
//    "url": "LorbeLia-1.1.0.zip" (absolute, or relative to the manifest), "sha256": "<64 hex digits>"}
// Updates are off (enabled:false) when version_code is 0 or update_url is not https (plain http only to
// loopback). update.check fetches the manifest (the caller waits; other calls go on meanwhile): a higher
// version_code is "available" and, with auto-download on, downloaded at once. update.download streams the
// package into <data_dir>/updates/ with update.progress events, checks its SHA-256 and ends "ready"
// (ready_path) or "error". The core also checks by itself after start and every 6 hours.
// Events: update.available, update.progress, update.ready, update.checked (nothing newer), update.error.
// Error codes: UPDATE_DISABLED, UPDATE_NETWORK, UPDATE_MANIFEST, UPDATE_NONE, UPDATE_CHECKSUM, IO.
// update.config {auto} is kept in <data_dir>/update.json (default on).
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LorbeLia.Core;

static partial class Core
{
    const long MaxPackageBytes = 1L << 30;
    static readonly TimeSpan RecheckEvery = TimeSpan.FromHours(6), Stall = TimeSpan.FromSeconds(30);
    static readonly HttpClient UpHttp = new() { Timeout = TimeSpan.FromSeconds(30), MaxResponseContentBufferSize = 1 << 20 };

    static string _upState = "idle", _upReady = "";
    static JsonObject? _upLatest;
    static CoreError? _upError;
    static long _upReceived, _upTotal;
    static bool? _upAuto; // null until the session's first update call
    static int _upGen;
    static Task<CoreError?>? _upCheck;
    static Timer? _upTimer;
    static CancellationTokenSource _upCts = new();

    static readonly bool UpdateArea = UpdateInit();

    static bool UpdateInit()
    {
        Stopping += () =>
        {
            _upGen++;
            _upCts.Cancel();
            _upTimer?.Dispose();
            (_upState, _upReady, _upLatest, _upError, _upAuto, _upCheck, _upTimer) = ("idle", "", null, null, null, null, null);
            _upReceived = _upTotal = 0;
        };
        Extend("diagnostics.get", o => o["update"] = new JsonObject
        {
            ["state"] = _upState, ["current_name"] = Str(Config, "version_name"),
            ["current_code"] = Long(Config, "version_code"), ["enabled"] = UpdateUri() is not null,
        });
        return Area(("update.status", UpdateStatus), ("update.check", UpdateCheck),
            ("update.download", UpdateDownload), ("update.config", UpdateConfig));
    }

    static bool Fetchable(Uri u) => u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp && u.IsLoopback;

    static Uri? UpdateUri() => Long(Config, "version_code") > 0
        && Uri.TryCreate(Str(Config, "update_url"), UriKind.Absolute, out var u) && Fetchable(u) ? u : null;

    static string UpdatesDir => Path.Combine(DataDir, "updates");
    static string UpdateConfigPath => Path.Combine(DataDir, "update.json");

    /// <summary>First update call of a session: reads the auto setting and starts the periodic check.</summary>
    static Uri? UpSession()
    {
        if (_upAuto is null)
        {
            _upAuto = true;
            try { if (JsonNode.Parse(File.ReadAllText(UpdateConfigPath)) is JsonObject o) _upAuto = Bool(o, "auto", true); }
            catch (Exception e) when (e is IOException or JsonException) { }
            _upCts = new CancellationTokenSource();
            var gen = _upGen;
            if (UpdateUri() is not null)
                _upTimer = new Timer(_ =>
                {
                    lock (Gate)
                        if (_started && gen == _upGen && _upState is not ("checking" or "downloading" or "ready"))
                            StartCheck();
                }, null, TimeSpan.Zero, RecheckEvery);
        }
        return UpdateUri();
    }

    static Uri Enabled() => UpSession() ?? throw new CoreError("UPDATE_DISABLED", "updates are off in this build");

    static JsonNode UpdateStatus(JsonObject _)
    {
        UpSession();
        long current = Long(Config, "version_code"), latest = _upLatest is null ? 0 : Long(_upLatest, "version_code");
        return new JsonObject
        {
            ["enabled"] = UpdateUri() is not null, ["auto"] = _upAuto == true, ["state"] = _upState,
            ["current_code"] = current, ["current_name"] = Str(Config, "version_name"),
            ["latest"] = _upLatest is null ? null : new JsonObject
            {
                ["version_code"] = latest, ["version_name"] = Str(_upLatest, "version_name"), ["notes"] = Str(_upLatest, "notes"),
            },
            ["mandatory"] = latest > current && Bool(_upLatest!, "mandatory"),
            ["received"] = Interlocked.Read(ref _upReceived), ["total"] = Interlocked.Read(ref _upTotal),
            ["ready_path"] = _upReady,
            ["error"] = _upError is null ? null : new JsonObject { ["code"] = _upError.Code, ["message"] = _upError.Message },
        };
    }

    static JsonNode UpdateCheck(JsonObject p)
    {
        Enabled();
        if (_upState == "downloading") return UpdateStatus(p);
        var (task, gen) = (StartCheck(), _upGen);
        while (!task.IsCompleted) Monitor.Wait(Gate, 200); // lets the core's other calls (and the check) in
        if (gen == _upGen && task.Result is { } e) throw e;
        return UpdateStatus(p);
    }

    static JsonNode UpdateDownload(JsonObject p)
    {
        Enabled();
        if (_upState is not ("downloading" or "ready"))
        {
            if (_upLatest is null || Long(_upLatest, "version_code") <= Long(Config, "version_code"))
                throw new CoreError("UPDATE_NONE", "no newer version to download; check for updates first");
            StartDownload();
        }
        return UpdateStatus(p);
    }

    static JsonNode UpdateConfig(JsonObject p)
    {
        UpSession();
        var auto = p["auto"] is JsonValue v && v.GetValueKind() is JsonValueKind.True or JsonValueKind.False
            ? v.GetValue<bool>() : throw Bad("missing auto");
        File.WriteAllText(UpdateConfigPath, new JsonObject { ["auto"] = auto }.ToJsonString());
        _upAuto = auto;
        if (auto && _upState == "available" && UpdateUri() is not null) StartDownload();
        return UpdateStatus(p);
    }

    /// <summary>Starts a check (or joins the running one); the task ends with the check's error, if any.</summary>
    static Task<CoreError?> StartCheck()
    {
        if (_upCheck is { IsCompleted: false } running) return running;
        var (uri, gen, ct) = (UpdateUri()!, _upGen, _upCts.Token);
        var (current, updates) = (Long(Config, "version_code"), UpdatesDir);
        (_upState, _upError, _upReady) = ("checking", null, "");
        return _upCheck = Task.Run(async () =>
        {
            JsonObject? m = null;
            string ready = "";
            CoreError? err = null;
            try
            {
                m = Manifest(uri, await UpHttp.GetStringAsync(uri, ct));
                var path = ReadyPath(updates, m);
                if (Long(m, "version_code") > current && File.Exists(path) && await Sha256Hex(path, ct) == Str(m, "sha256"))
                    ready = path; // downloaded before (an earlier session): no need to fetch it again
            }
            catch (Exception e) { err = UpErr(e); }
            lock (Gate)
            {
                Monitor.PulseAll(Gate);
                if (gen != _upGen) return err;
                if (err is not null) { UpFail(err); return err; }
                _upLatest = m!;
                if (Long(m!, "version_code") <= current)
                {
                    _upState = "up_to_date";
                    ClearUpdates();
                    Emit("update.checked", UpEvent(m!));
                }
                else if (ready.Length > 0)
                {
                    (_upState, _upReady) = ("ready", ready);
                    Emit("update.ready", UpEvent(m!));
                }
                else
                {
                    _upState = "available";
                    Emit("update.available", UpEvent(m!));
                    if (_upAuto == true) StartDownload();
                }
                return null;
            }
        });
    }

    /// <summary>Checks the manifest's keys; url is resolved against the manifest's own address.</summary>
    static JsonObject Manifest(Uri from, string text)
    {
        var m = JsonNode.Parse(text) as JsonObject ?? throw new CoreError("UPDATE_MANIFEST", "manifest is not a JSON object");
        if (Long(m, "version_code") <= 0 || Str(m, "version_name").Length == 0)
            throw new CoreError("UPDATE_MANIFEST", "manifest lacks version_code or version_name");
        if (!Uri.TryCreate(from, Str(m, "url"), out var pkg) || Str(m, "url").Length == 0 || !Fetchable(pkg))
            throw new CoreError("UPDATE_MANIFEST", "manifest lacks a usable package url");
        var sha = Str(m, "sha256").ToLowerInvariant();
        if (sha.Length != 64 || !sha.All(Uri.IsHexDigit))
            throw new CoreError("UPDATE_MANIFEST", "manifest lacks the package's sha256");
        m["url"] = pkg.AbsoluteUri;
        m["sha256"] = sha;
        return m;
    }

    static string ReadyPath(string updates, JsonObject m)
    {
        var ext = Path.GetExtension(new Uri(Str(m, "url")).AbsolutePath);
        return Path.Combine(updates, $"LorbeLia-{Long(m, "version_code")}"
            + (ext.Length is > 1 and <= 8 && ext.Skip(1).All(char.IsAsciiLetterOrDigit) ? ext : ".zip"));
    }

    static void StartDownload()
    {
        var (m, gen, ct) = (_upLatest!, _upGen, _upCts.Token);
        ClearUpdates();
        var path = ReadyPath(UpdatesDir, m);
        (_upState, _upError, _upReady) = ("downloading", null, "");
        Interlocked.Exchange(ref _upReceived, 0);
        Interlocked.Exchange(ref _upTotal, 0);
        Task.Run(async () =>
        {
            CoreError? err = null;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                await Fetch(new Uri(Str(m, "url")), path + ".part", m, ct);
                File.Move(path + ".part", path, overwrite: true);
            }
            catch (Exception e)
            {
                err = UpErr(e);
                try { File.Delete(path + ".part"); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
            lock (Gate)
            {
                if (gen != _upGen) return;
                if (err is not null) { UpFail(err); return; }
                (_upState, _upReady) = ("ready", path);
                Emit("update.ready", UpEvent(m));
            }
        });
    }

    /// <summary>Streams the package to a file, counting progress; a read that stalls for 30 s fails.</summary>
    static async Task Fetch(Uri url, string part, JsonObject m, CancellationToken ct)
    {
        using var resp = await UpHttp.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        resp.EnsureSuccessStatusCode();
        var total = resp.Content.Headers.ContentLength ?? 0;
        if (total > MaxPackageBytes) throw new CoreError("UPDATE_MANIFEST", "the package is larger than 1 GiB");
        Interlocked.Exchange(ref _upTotal, total);
        using var stall = CancellationTokenSource.CreateLinkedTokenSource(ct);
        await using var src = await resp.Content.ReadAsStreamAsync(ct);
        await using var dst = File.Create(part);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buf = new byte[1 << 16];
        long got = 0, lastEmit = 0;
        while (true)
        {
            stall.CancelAfter(Stall);
            int n;
            try { n = await src.ReadAsync(buf, stall.Token); }
            catch (IOException e) { throw new HttpRequestException(e.Message, e); }
            if (n == 0) break;
            if ((got += n) > MaxPackageBytes) throw new CoreError("UPDATE_MANIFEST", "the package is larger than 1 GiB");
            hash.AppendData(buf, 0, n);
            await dst.WriteAsync(buf.AsMemory(0, n), ct);
            Interlocked.Exchange(ref _upReceived, got);
            if (Environment.TickCount64 - lastEmit >= 100)
            {
                lastEmit = Environment.TickCount64;
                Emit("update.progress", new JsonObject { ["version_name"] = Str(m, "version_name"), ["received"] = got, ["total"] = total });
            }
        }
        if (total > 0 && got != total) throw new HttpRequestException($"the download ended after {got} of {total} bytes");
        Emit("update.progress", new JsonObject { ["version_name"] = Str(m, "version_name"), ["received"] = got, ["total"] = total });
        if (Convert.ToHexStringLower(hash.GetHashAndReset()) != Str(m, "sha256"))
            throw new CoreError("UPDATE_CHECKSUM", "the package does not match the manifest's sha256");
    }

    static async Task<string> Sha256Hex(string path, CancellationToken ct)
    {
        await using var f = File.OpenRead(path);
        return Convert.ToHexStringLower(await SHA256.HashDataAsync(f, ct));
    }

    /// <summary>Drops earlier downloads (best effort: a file in use stays until the next time).</summary>
    static void ClearUpdates()
    {
        try { Directory.Delete(UpdatesDir, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    static JsonObject UpEvent(JsonObject m) => new()
    {
        ["version_name"] = Str(m, "version_name"),
        ["mandatory"] = Long(m, "version_code") > Long(Config, "version_code") && Bool(m, "mandatory"),
    };

    static void UpFail(CoreError e)
    {
        (_upState, _upError) = ("error", e);
        var ev = _upLatest is null ? new JsonObject() : UpEvent(_upLatest);
        ev["code"] = e.Code;
        Emit("update.error", ev);
    }

    static CoreError UpErr(Exception e) => e switch
    {
        CoreError c => c,
        HttpRequestException or OperationCanceledException => new("UPDATE_NETWORK", e.Message),
        JsonException => new("UPDATE_MANIFEST", "manifest: " + e.Message),
        IOException or UnauthorizedAccessException => new("IO", e.Message),
        _ => new("INTERNAL", e.GetType().Name + ": " + e.Message),
    };
}
