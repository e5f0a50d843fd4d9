/*
 * Drives the core through its JSON methods from two devices to check sign-in state, sync create,
 * join and merge, PIN pairing, and approval of agent requests. Device A is a fresh CoreSession for
 * each test. Device B is a second copy of the native library, loaded once for the class and
 * started by each test that needs it against its own temp directory. Both devices point "sync_dir"
 * at one temp store, so changes pass between them. Each test signs in through Prepare before any
 * sync call. Dispose stops B only if this test started it, then deletes the store and B's
 * directory.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LorbeLia.Windows.Interop;
using LorbeLia.Windows.Logic;

namespace LorbeLia.Windows.Tests;

/// <summary>
/// Sign-in, sync, pairing and AI-connector calls as the settings cards and ShellController make them
/// (SessionCallAsync is ICoreCaller.Call on a worker). Device A is the program's CoreHost. The core is
/// one per library, so device B, a second device with its own data_dir on this machine, is a copy of
/// the core library loaded into this process and called over CoreHost's C ABI. Both share one sync store.
/// </summary>
[Collection("core")]
public sealed class SyncTests : IDisposable
{
    /// <summary>
    /// Lazy, so the library copy is loaded only when a test first needs device B. It then lives for
    /// the rest of the process, which is why each test starts and stops it.
    /// </summary>
    private static readonly Lazy<SecondCore> SecondLib = new(() => new SecondCore());
    /// <summary>
    /// A unique name per test instance keeps each test's store and B data apart.
    /// </summary>
    private readonly string _store = Path.Combine(Path.GetTempPath(), "lorbelia-store-" + Guid.NewGuid().ToString("N"));
    private readonly string _bDir = Path.Combine(Path.GetTempPath(), "lorbelia-test-b-" + Guid.NewGuid().ToString("N"));
    private readonly CoreSession _a = new();
    /// <summary>
    /// Set by StartB, so Dispose skips Stop for tests that never started B.
    /// </summary>
    private bool _bStarted;

    private ICoreCaller A => _a.Host;

    public void Dispose()
    {
        _a.Dispose();
        // B is stopped before its directory is deleted below.
        if (_bStarted) SecondLib.Value.Stop();
        foreach (var dir in new[] { _store, _bDir })
            try { Directory.Delete(dir, true); } catch (IOException) { }
    }

    private static string Str(ICoreCaller c, string method, string key, object? p = null) => JsonRead.Str(c.Call(method, p), key);
    private static string Code(Action a) => CoreSession.Code(a);

    /// <summary>
    /// Points the device at the shared store, starts sign-in, then polls account.status every 50 ms
    /// until it reads signed_in. It fails the test after 5 seconds.
    /// </summary>
    private void Prepare(ICoreCaller c)
    {
        c.Call("settings.set", new { key = "sync_dir", value = _store });
        c.Call("account.login", null);
        // TickCount64 is monotonic, so wall-clock changes cannot move the deadline.
        var until = Environment.TickCount64 + 5000;
        while (Str(c, "account.status", "state") != "signed_in")
        {
            Assert.True(Environment.TickCount64 < until, "sign-in did not complete");
            Thread.Sleep(50);
        }
    }

    /// <summary>Device B: a fresh data dir and vault (another master password), signed in.</summary>
    private ICoreCaller StartB()
    {
        var b = SecondLib.Value;
        // Gives B a random 32-byte base64 device key. "test-box-2" is the name A later sees for
        // its pairing peer.
        b.Start(new { data_dir = _bDir, device_key = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)), device_name = "test-box-2", platform = "windows" });
        _bStarted = true;
        // B's vault gets its own master password, distinct from A's.
        new VaultApi(b).Create(new VaultCreds("other master 9"), "low");
        Prepare(b);
        return b;
    }

    /// <summary>
    /// Returns the id that VaultApi.Add gives back. The defaults make a login entry with password
    /// "pw".
    /// </summary>
    private static string Add(ICoreCaller c, string title, string password = "pw", string kind = "login", string url = "")
        => new VaultApi(c).Add(new EntryDraft { Title = title, Password = password, Kind = kind, Url = url });

    /// <summary>
    /// Lists every entry with empty filters and sorts the titles ordinally, so assertions compare
    /// fixed arrays.
    /// </summary>
    private static string[] Titles(ICoreCaller c)
        => [.. new VaultApi(c).List(new VaultQuery("", "", "", "")).Select(e => e.Title).Order(StringComparer.Ordinal)];

    [Fact]
    public void SignInCancelSignOutAndClearAnUnreadableSession()
    {
        // Before sign-in, enabling sync fails with SYNC_SIGN_IN.
        Assert.Equal("SYNC_SIGN_IN", Code(() => A.Call("sync.enable", new { mode = "create", key = "" })));
        var url = new Uri(Str(A, "account.login", "authorization_url"));
        // The authorization URL must use https on the default port with no user info, and must
        // have the expected host.
        Assert.Equal(("https", "sso.lunar-auth.example", true, ""), (url.Scheme, url.IdnHost, url.IsDefaultPort, url.UserInfo));
        Assert.Equal("authorizing", Str(A, "account.status", "state"));
        A.Call("account.cancel", null);
        Assert.Equal("signed_out", Str(A, "account.status", "state"));

        Prepare(A);
        Assert.Equal(Environment.UserName, Str(A, "account.status", "username"));
        Assert.True(_a.SawEvent("account.changed"));
        var session = Path.Combine(_a.Dir, "account.bin");
        var bytes = File.ReadAllBytes(session);
        // Flips the lowest bit of the session file's last byte (0x41 becomes 0x40). Status then
        // reads signed_out with error session_storage instead of throwing.
        bytes[^1] ^= 1;
        File.WriteAllBytes(session, bytes);
        var broken = A.Call("account.status", null);
        Assert.Equal(("signed_out", "session_storage"), (JsonRead.Str(broken, "state"), JsonRead.Str(broken, "error")));
        // Logging out clears the stored error.
        A.Call("account.logout", null);
        Assert.Equal("", Str(A, "account.status", "error"));
    }

    [Fact]
    public void CreateJoinWithRecoveryKeyThenMergeNewerWinsAndDeletionsCarry()
    {
        Prepare(A);
        var shared = Add(A, "shared");
        var gone = Add(A, "gone");
        // An empty error means create succeeded, and last_sync > 0 shows a first sync ran at once.
        Assert.Equal("", Str(A, "sync.enable", "error", new { mode = "create", key = "" }));
        Assert.True(JsonRead.Long(A.Call("sync.status", null), "last_sync") > 0);
        var key = Str(A, "sync.recovery_key", "key");

        var b = StartB();
        Add(b, "only-b");
        // The store already holds a sync space, so B cannot create another one (SYNC_EXISTS).
        Assert.Equal("SYNC_EXISTS", Code(() => b.Call("sync.enable", new { mode = "create", key = "" })));
        // Changes only the key's last character: 'A' becomes 'B', anything else becomes 'A'. A
        // one-character difference must fail with SYNC_KEY.
        Assert.Equal("SYNC_KEY", Code(() => b.Call("sync.enable", new { mode = "join", key = key[..^1] + (key[^1] == 'A' ? 'B' : 'A') })));
        // The lower-cased key is accepted, so the key is matched regardless of case. After
        // joining, B holds A's two entries plus its own.
        b.Call("sync.enable", new { mode = "join", key = key.ToLowerInvariant() });
        Assert.Equal(["gone", "only-b", "shared"], Titles(b));

        // Both change "shared"; B's change is the newer. B purges "gone" (to the trash, then out of it).
        new VaultApi(A).Update(shared, new EntryDraft { Title = "shared by A", Password = "pw" });
        // Sleeping 1.1 s makes B's edit strictly later than A's, even if times are kept to the
        // second.
        Thread.Sleep(1100);
        new VaultApi(b).Update(shared, new EntryDraft { Title = "shared by B", Password = "pw" });
        // The first Delete moves the entry to the trash and returns false. The second purges it
        // and returns true.
        Assert.False(new VaultApi(b).Delete(gone));
        Assert.True(new VaultApi(b).Delete(gone));
        // The order A, B, A matters. A pushes its edit, B merges and pushes its newer edit and the
        // purge, then A pulls the result.
        A.Call("sync.now", null);
        b.Call("sync.now", null);
        A.Call("sync.now", null);
        Assert.Equal(["only-b", "shared by B"], Titles(A));
        Assert.Equal(Titles(A), Titles(b));
        // A's losing edit is kept in the entry's history.
        Assert.Contains(new VaultApi(A).History(shared), v => v.Title == "shared by A");
        Assert.True(_a.SawEvent("sync.changed"));

        // While unlocked, a change reaches the other device by itself.
        Add(A, "automatic");
        // Polls B for up to 15 s, every 200 ms, with no sync.now call.
        var until = Environment.TickCount64 + 15000;
        while (!Titles(b).Contains("automatic"))
        {
            Assert.True(Environment.TickCount64 < until, "no automatic sync");
            Thread.Sleep(200);
        }

        // Disconnect keeps both copies.
        b.Call("sync.disconnect", null);
        // After disconnecting, B reports sync disabled but keeps its entries.
        Assert.False(JsonRead.Bool(b.Call("sync.status", null), "enabled"));
        Assert.Equal(Titles(A), Titles(b));
        A.Call("sync.now", null);
    }

    [Fact]
    public void PairingHandsOverTheSyncKeyOnlyForTheRightPin()
    {
        Prepare(A);
        Add(A, "from A");
        A.Call("sync.enable", new { mode = "create", key = "" });
        var b = StartB();
        // A has nothing to prepare until B has started pairing (PAIR_MISSING).
        Assert.Equal("PAIR_MISSING", Code(() => A.Call("sync.pair_prepare", null)));
        // Once B waits, A's prepare returns a six-digit code in state compare with B's name, and B
        // shows the same code with A's name.
        Assert.Equal("waiting", Str(b, "sync.pair_start", "state"));
        var offer = A.Call("sync.pair_prepare", null);
        var code = JsonRead.Str(offer, "code");
        Assert.Matches("^[0-9]{6}$", code);
        Assert.Equal(("compare", "test-box-2"), (JsonRead.Str(offer, "state"), JsonRead.Str(offer, "device")));
        var shown = b.Call("sync.pair_status", null);
        Assert.Equal(("compare", code, "test-box"), (JsonRead.Str(shown, "state"), JsonRead.Str(shown, "code"), JsonRead.Str(shown, "device")));

        // The wrong pin is code + 1 modulo one million, padded to six digits (999999 becomes
        // 000000). Approving it fails with PAIR_CONFIRM, cancels B's side, and leaves B's sync
        // off.
        var wrong = ((int.Parse(code) + 1) % 1_000_000).ToString("D6");
        Assert.Equal("PAIR_CONFIRM", Code(() => A.Call("sync.pair_approve", new { pin = wrong })));
        Assert.Equal("cancelled", Str(b, "sync.pair_status", "state"));
        Assert.False(JsonRead.Bool(b.Call("sync.status", null), "enabled"));

        // A new pairing round must start from B.
        b.Call("sync.pair_start", null);
        code = Str(A, "sync.pair_prepare", "code");
        // With the right pin, A reports sent and B reports connected with sync on. B also gets A's
        // entries and the same recovery key, and afterwards its pairing state returns to idle.
        Assert.Equal("sent", Str(A, "sync.pair_approve", "state", new { pin = code }));
        Assert.Equal("connected", Str(b, "sync.pair_status", "state"));
        Assert.True(JsonRead.Bool(b.Call("sync.status", null), "enabled"));
        Assert.Contains("from A", Titles(b));
        Assert.Equal(Str(A, "sync.recovery_key", "key"), Str(b, "sync.recovery_key", "key"));
        Assert.Equal("idle", Str(b, "sync.pair_status", "state"));
    }

    [Fact]
    public void AgentRequestsWaitForApprovalAndOnlyThenUseTheKey()
    {
        // agent.next requires sign-in.
        Assert.Equal("SYNC_SIGN_IN", Code(() => A.Call("agent.next", null)));
        Prepare(A);
        // Binds port 0 to learn a free port, then releases it so the HttpListener can serve the
        // API the agent calls.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var github = new HttpListener();
        github.Prefixes.Add($"http://127.0.0.1:{port}/");
        github.Start();
        A.Call("settings.set", new { key = "agent_github_api", value = $"http://127.0.0.1:{port}" });
        // One apikey entry carries the API URL and one login entry does not. Only the apikey entry
        // is offered by agent.credentials below.
        var keyId = Add(A, "GitHub token", "ghp_secret", "apikey", "https://api.github.com");
        Add(A, "GitHub login", "pw", "login", "https://github.com");
        // Connecting client "codex" returns the token that its requests must carry.
        var token = Str(A, "agent.connect", "token", new { client = "codex" });
        // The relay folder is "agent" inside the single directory the store holds. Requests are
        // written as JSON under requests, and answers are read from responses.
        var relay = Path.Combine(Directory.GetDirectories(_store).Single(), "agent");
        void Ask(string id, string t) => File.WriteAllText(Path.Combine(relay, "requests", id + ".json"),
            JsonSerializer.Serialize(new { client = "codex", token = t, repository = "octo/demo" }));
        JsonElement Answer(string id) => JsonDocument.Parse(File.ReadAllText(Path.Combine(relay, "responses", id + ".json"))).RootElement;

        // A request with an unknown token is never offered, and its file remains (checked at the
        // end).
        Ask("stranger", "lla_another-device");
        Ask("r1", token);
        var pending = JsonRead.Obj(A.Call("agent.next", null), "request");
        Assert.Equal(("r1", "codex", "octo/demo"), (JsonRead.Str(pending, "id"), JsonRead.Str(pending, "client"), JsonRead.Str(pending, "repository")));
        // Expiry falls 60 to 121 seconds from now.
        Assert.InRange(JsonRead.Long(pending, "expires") - DateTimeOffset.UtcNow.ToUnixTimeSeconds(), 60, 121);
        Assert.Equal([keyId], JsonRead.Arr(A.Call("agent.credentials", null), "entries").Select(e => JsonRead.Str(e, "id")));

        // Serves exactly one request on a worker thread and records its path and Authorization
        // header. The reply includes an owner field that must not reach the answer.
        var served = Task.Run(() =>
        {
            var ctx = github.GetContext();
            var seen = (ctx.Request.Url!.AbsolutePath, ctx.Request.Headers["Authorization"]);
            var body = Encoding.UTF8.GetBytes("""{"full_name":"octo/demo","stargazers_count":7,"owner":{"login":"octo"}}""");
            ctx.Response.OutputStream.Write(body);
            ctx.Response.Close();
            return seen;
        });
        Assert.Equal("done", Str(A, "agent.approve", "state", new { id = JsonRead.Str(pending, "id"), credential_id = keyId }));
        // The approved call hits /repos/octo/demo with the stored key as a bearer token. The
        // answer then says done and carries the summary without owner.
        Assert.Equal(("/repos/octo/demo", "Bearer ghp_secret"), served.Result);
        var answer = Answer("r1");
        Assert.Equal(("done", "octo/demo"), (JsonRead.Str(answer, "state"), JsonRead.Str(JsonRead.Obj(answer, "summary"), "full_name")));
        Assert.False(JsonRead.Obj(answer, "summary").TryGetProperty("owner", out _));

        Ask("r2", token);
        pending = JsonRead.Obj(A.Call("agent.next", null), "request");
        // Denying writes a denied answer. A later approve of the same id fails with AGENT_EXPIRED,
        // and no request remains queued.
        A.Call("agent.deny", new { id = JsonRead.Str(pending, "id") });
        Assert.Equal("denied", JsonRead.Str(Answer("r2"), "state"));
        Assert.Equal("AGENT_EXPIRED", Code(() => A.Call("agent.approve", new { id = JsonRead.Str(pending, "id"), credential_id = keyId })));
        Assert.Equal(JsonValueKind.Undefined, JsonRead.Obj(A.Call("agent.next", null), "request").ValueKind);

        // Revoking is allowed while locked and answers the token's pending requests.
        Ask("r3", token);
        // Locking makes agent.next fail with VAULT_LOCKED, yet revoke still works and answers the
        // pending r3 with revoked.
        _a.Api.Lock("user");
        Assert.Equal("VAULT_LOCKED", Code(() => A.Call("agent.next", null)));
        A.Call("agent.revoke", new { client = "codex" });
        Assert.Equal("revoked", JsonRead.Str(Answer("r3"), "state"));
        Assert.True(File.Exists(Path.Combine(relay, "requests", "stranger.json")));
    }

    /// <summary>A copy of the core library under another file name (a second core), over CoreHost's C ABI.</summary>
    private sealed class SecondCore : ICoreCaller
    {
        /// <summary>
        /// These match the four exports. Strings returned by start and call belong to the library
        /// and go back through lorbelia_free.
        /// </summary>
        private delegate IntPtr StartFn(IntPtr config);
        private delegate IntPtr CallFn(IntPtr method, IntPtr parameters);
        private delegate void FreeFn(IntPtr s);
        private delegate void StopFn();

        private readonly StartFn _start;
        private readonly CallFn _call;
        private readonly FreeFn _free;
        private readonly StopFn _stop;

        public SecondCore()
        {
            // Finds the core library beside the test assembly by its platform extension.
            var original = Directory.GetFiles(AppContext.BaseDirectory, "lorbelia_core.*")
                .First(f => Path.GetExtension(f) is ".so" or ".dll" or ".dylib");
            // Loading a copy under a fresh file name gives a separate module with its own state.
            // Loading the same path again would return the module already loaded.
            var copy = Path.Combine(Path.GetTempPath(), "lorbelia_core_b_" + Guid.NewGuid().ToString("N") + Path.GetExtension(original));
            File.Copy(original, copy);
            var lib = NativeLibrary.Load(copy);
            // Deleting a loaded library can fail, notably on Windows. The error is ignored and the
            // copy stays in temp.
            try { File.Delete(copy); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            T Fn<T>(string name) => Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(lib, name));
            (_start, _call, _free, _stop) = (Fn<StartFn>("lorbelia_start"), Fn<CallFn>("lorbelia_call"), Fn<FreeFn>("lorbelia_free"), Fn<StopFn>("lorbelia_stop"));
        }

        /// <summary>
        /// Copies a library-owned UTF-8 string into managed memory and frees it even if decoding
        /// throws. A null pointer returns null with nothing freed.
        /// </summary>
        private string? Take(IntPtr p)
        {
            if (p == IntPtr.Zero) return null;
            try { return Marshal.PtrToStringUTF8(p); }
            finally { _free(p); }
        }

        /// <summary>
        /// Serializes by runtime type so anonymous objects keep their properties. Null becomes a
        /// null pointer.
        /// </summary>
        private static IntPtr Json(object? o) => o is null ? IntPtr.Zero : Marshal.StringToCoTaskMemUTF8(JsonSerializer.Serialize(o, o.GetType()));

        public void Start(object config)
        {
            var c = Json(config);
            // lorbelia_start returns null on success, so any returned string fails the assertion.
            try { Assert.Null(Take(_start(c))); }
            finally { Marshal.FreeCoTaskMem(c); }
        }

        public JsonElement Call(string method, object? parameters)
        {
            var (m, p) = (Marshal.StringToCoTaskMemUTF8(method), Json(parameters));
            try
            {
                // The reply has either "error" with code and message, thrown as CoreException, or
                // "result". The result is cloned so it outlives the disposed document.
                using var doc = JsonDocument.Parse(Take(_call(m, p))!);
                if (doc.RootElement.TryGetProperty("error", out var e))
                    throw new CoreException(JsonRead.Str(e, "code"), JsonRead.Str(e, "message"));
                return doc.RootElement.GetProperty("result").Clone();
            }
            finally
            {
                Marshal.FreeCoTaskMem(m);
                // p may be IntPtr.Zero, which FreeCoTaskMem ignores.
                Marshal.FreeCoTaskMem(p);
            }
        }

        public void Stop() => _stop();
    }
}
