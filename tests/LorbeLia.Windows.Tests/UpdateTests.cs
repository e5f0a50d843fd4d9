/*
 * Tests the update flow in two parts. A Core helper starts CoreHost with a version code and update
 * URL, calls go through CoreApi, and state is read back as UpdateInfo while events are queued. A
 * minimal TCP server answers GET requests for manifests and zip packages from an in-memory map
 * keyed by path. The Apply tests call UpdateApplier directly on temp folders to check waiting,
 * swapping, timeout and rollback. Each test gets its own temp root and server, and Dispose removes
 * both.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LorbeLia.Windows.Interop;
using LorbeLia.Windows.Logic;
using LorbeLia.Windows.Update;

namespace LorbeLia.Windows.Tests;

/// <summary>Updates: CoreApi → CoreHost → the core against an update server on 127.0.0.1; UpdateApplier's swap.</summary>
[Collection("core")]
public sealed class UpdateTests : IDisposable
{
    private readonly string _tmp = Path.Combine(Path.GetTempPath(), "lorbelia-upd-" + Guid.NewGuid().ToString("N"));
    private readonly Server _server = new();

    public UpdateTests() => Directory.CreateDirectory(_tmp);

    public void Dispose()
    {
        _server.Dispose();
        try { Directory.Delete(_tmp, true); } catch (IOException) { }
    }

    [Fact]
    public void CheckDownloadAndKeepTheReadyPackage()
    {
        // Builds a package whose exe reads "new". Its manifest is version 2, with the package's
        // real SHA-256, a relative URL, and the mandatory flag.
        var zip = Package("new");
        _server.Files["pkg/LorbeLia-2.zip"] = zip;
        _server.Files["pkg/manifest.json"] = Manifest(2, "2.0.0", "LorbeLia-2.zip", Sha(zip), mandatory: true);
        var data = Path.Combine(_tmp, "data");
        // The running version is 1, so version 2 is offered. Auto is turned off, so the check only
        // reports and does not download.
        using (var core = new Core(data, 1, _server.Url("pkg/manifest.json")))
        {
            core.Api.UpdateConfigAuto(false);
            core.Api.UpdateCheck();
            var u = core.Info;
            Assert.Equal(("available", 2L, "2.0.0", "修复", true, false), (u.State, u.LatestCode, u.LatestName, u.Notes, u.Mandatory, u.Auto));
            Assert.Equal(UpdateInfo.Action.Download, u.ButtonAction);
            Assert.True(core.Saw("update.available", e => JsonRead.Bool(e, "mandatory")));

            core.Api.UpdateDownload();
            // Waits up to 10 s for ready. Received and Total both equal the zip size, and the file
            // under data/updates matches the served bytes.
            u = core.WaitFor(i => i.State == "ready");
            Assert.Equal(((long)zip.Length, (long)zip.Length), (u.Received, u.Total));
            Assert.StartsWith(Path.Combine(data, "updates"), u.ReadyPath);
            Assert.Equal(zip, File.ReadAllBytes(u.ReadyPath));
            Assert.True(core.Saw("update.progress") && core.Saw("update.ready"));
            // Staging extracts the ready package, and the exe inside holds "new".
            var staged = UpdateApplier.Stage(u.ReadyPath, Path.Combine(_tmp, "staging"));
            Assert.Equal("new", File.ReadAllText(Path.Combine(staged, UpdateApplier.ExeName)));
        }
        // The next session finds the package it downloaded already: ready without fetching it again.
        _server.Files.TryRemove("pkg/LorbeLia-2.zip", out _);
        using (var core = new Core(data, 1, _server.Url("pkg/manifest.json")))
        {
            core.Api.UpdateCheck();
            Assert.Equal("ready", core.WaitFor(i => i.State == "ready").State);
        }
    }

    [Fact]
    public void AutoDownloadWithAWrongChecksumEndsInAnError()
    {
        _server.Files["LorbeLia-2.zip"] = Package("new");
        // The manifest uses an absolute URL and a checksum that does not match the package.
        _server.Files["m.json"] = Manifest(2, "2.0.0", _server.Url("LorbeLia-2.zip"), new string('0', 64));
        using var core = new Core(Path.Combine(_tmp, "data"), 1, _server.Url("m.json"));
        // With auto on, the check starts the download itself. The mismatch ends in UPDATE_CHECKSUM
        // with no ready path and no file left in updates.
        core.Api.UpdateConfigAuto(true);
        core.Api.UpdateCheck();
        var u = core.WaitFor(i => i.State == "error");
        Assert.Equal(("UPDATE_CHECKSUM", ""), (u.ErrorCode, u.ReadyPath));
        Assert.Equal("更新失败：更新包校验失败，请重新下载。", UpdateView.Text(u));
        Assert.True(core.Saw("update.error", e => JsonRead.Str(e, "code") == "UPDATE_CHECKSUM"));
        Assert.Empty(Directory.GetFiles(Path.Combine(_tmp, "data", "updates")));
    }

    [Fact]
    public void OffUpToDateAndFailedChecks()
    {
        var url = _server.Url("m.json");
        using (var core = new Core(Path.Combine(_tmp, "a"), 0, url))
        {
            // Version code 0 turns updates off, and checking throws UPDATE_DISABLED.
            Assert.Equal((false, 0L), (core.Info.Enabled, core.Info.CurrentCode));
            Assert.Equal("开发版本：自动更新已关闭", UpdateView.Text(core.Info));
            Assert.Equal("UPDATE_DISABLED", Assert.Throws<CoreException>(core.Api.UpdateCheck).Code);
        }
        // An empty URL and a host under .invalid both show the "not configured" text.
        foreach (var bad in new[] { "", "http://updates.invalid/m.json" })
            using (var core = new Core(Path.Combine(_tmp, "b"), 3, bad))
                Assert.Equal("尚未配置更新地址", UpdateView.Text(core.Info));

        using (var core = new Core(Path.Combine(_tmp, "c"), 2, url))
        {
            // m.json is not stored yet, so the server answers 404. The check throws
            // UPDATE_NETWORK, and the same error stays in status.
            Assert.Equal("UPDATE_NETWORK", Assert.Throws<CoreException>(core.Api.UpdateCheck).Code); // 404
            Assert.Equal(("error", "UPDATE_NETWORK"), (core.Info.State, core.Info.ErrorCode));
            // A manifest with only version_code gives UPDATE_MANIFEST.
            _server.Files["m.json"] = "{\"version_code\": 3}"u8.ToArray();
            Assert.Equal("UPDATE_MANIFEST", Assert.Throws<CoreException>(core.Api.UpdateCheck).Code);
            // Version code 2 equals the running code 2, so the state is up_to_date and download is
            // refused with UPDATE_NONE.
            _server.Files["m.json"] = Manifest(2, "1.0.2", "p.zip", new string('a', 64));
            core.Api.UpdateCheck();
            Assert.Equal(("up_to_date", false), (core.Info.State, core.Info.Mandatory));
            Assert.Equal("UPDATE_NONE", Assert.Throws<CoreException>(core.Api.UpdateDownload).Code);
        }
    }

    [Fact]
    public void ApplyWaitsForTheOldProcessThenSwaps()
    {
        // staged holds the exe and sub/b.txt. target gets an old exe plus keep.txt, which is
        // absent from the package.
        var (staged, target) = Dirs(("LorbeLia.exe", "new"), ("sub/b.txt", "new"));
        File.WriteAllText(Path.Combine(target, "LorbeLia.exe"), "old");
        File.WriteAllText(Path.Combine(target, "keep.txt"), "mine");
        // A real "sleep 1" process plays the old app, so Apply has to wait for it to exit before
        // copying.
        using var old = Process.Start("sleep", "1")!;
        UpdateApplier.Apply(staged, target, old.Id, TimeSpan.FromSeconds(20));
        Assert.True(old.HasExited);
        Assert.Equal(("new", "new", "mine"), (Read(target, "LorbeLia.exe"), Read(target, "sub/b.txt"), Read(target, "keep.txt")));
        // Files outside the package survive, and no .old backups are left behind.
        Assert.Empty(Directory.GetFiles(target, "*.old", SearchOption.AllDirectories));

        using var stuck = Process.Start("sleep", "30")!;
        // A process that outlives the 200 ms limit causes TimeoutException, and the t2 target is
        // never created.
        Assert.Throws<TimeoutException>(() => UpdateApplier.Apply(staged, Path.Combine(_tmp, "t2"), stuck.Id, TimeSpan.FromMilliseconds(200)));
        Assert.False(Directory.Exists(Path.Combine(_tmp, "t2")));
        stuck.Kill();
    }

    [Fact]
    public void ApplyRollsBackWhenACopyFails()
    {
        var (staged, target) = Dirs(("LorbeLia.exe", "new"), ("added.txt", "new"), ("sub/b.txt", "new"));
        File.WriteAllText(Path.Combine(target, "LorbeLia.exe"), "old");
        // A folder where a file must go makes the copy fail partway through.
        Directory.CreateDirectory(Path.Combine(target, "sub", "b.txt")); // a folder where a file must go
        Assert.ThrowsAny<IOException>(() => UpdateApplier.Apply(staged, target, int.MaxValue, TimeSpan.FromSeconds(1)));
        // After the failure the old exe is back, the added file is gone, and no .old backups
        // remain.
        Assert.Equal("old", Read(target, "LorbeLia.exe"));
        Assert.False(File.Exists(Path.Combine(target, "added.txt")));
        Assert.Empty(Directory.GetFiles(target, "*.old", SearchOption.AllDirectories));
    }

    /// <summary>
    /// Writes each file under staged, creating subfolders as needed, and creates an empty target.
    /// Both paths are fixed under _tmp, so each test calls this once.
    /// </summary>
    private (string Staged, string Target) Dirs(params (string Path, string Text)[] files)
    {
        var (staged, target) = (Path.Combine(_tmp, "staged"), Path.Combine(_tmp, "target"));
        foreach (var (rel, text) in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(staged, rel))!);
            File.WriteAllText(Path.Combine(staged, rel), text);
        }
        Directory.CreateDirectory(target);
        return (staged, target);
    }

    private static string Read(string dir, string rel) => File.ReadAllText(Path.Combine(dir, rel));

    /// <summary>
    /// Zips a folder holding only the exe, with the given text, and returns the zip's bytes.
    /// </summary>
    private byte[] Package(string exe)
    {
        var dir = Path.Combine(_tmp, "build-" + exe);
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, UpdateApplier.ExeName), exe);
        var zip = Path.Combine(_tmp, exe + ".zip");
        ZipFile.CreateFromDirectory(dir, zip);
        return File.ReadAllBytes(zip);
    }

    /// <summary>
    /// Lowercase hex SHA-256, the form put into manifests here.
    /// </summary>
    private static string Sha(byte[] b) => Convert.ToHexStringLower(SHA256.HashData(b));

    private static byte[] Manifest(long code, string name, string url, string sha, bool mandatory = false)
        => JsonSerializer.SerializeToUtf8Bytes(new { version_code = code, version_name = name, notes = "修复", mandatory, url, sha256 = sha });

    /// <summary>A core session started with a version stamp and an update address.</summary>
    private sealed class Core : IDisposable
    {
        private readonly CoreHost _host = new();
        private readonly ConcurrentQueue<JsonElement> _events = new();

        public Core(string dir, long code, string url)
        {
            // Events arrive on whatever thread raises them, so they go into a ConcurrentQueue.
            _host.EventReceived += _events.Enqueue;
            _host.Start(new
            {
                data_dir = dir, device_key = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)), device_name = "t",
                platform = "windows", version_code = code, version_name = "1.0." + code, update_url = url,
            });
        }

        public CoreApi Api => new(_host);
        /// <summary>
        /// Each read issues a fresh update status call, so it always reflects the current state.
        /// </summary>
        public UpdateInfo Info => UpdateInfo.FromJson(Api.UpdateStatus());

        public UpdateInfo WaitFor(Func<UpdateInfo, bool> done)
        {
            // Polls every 20 ms for up to 10 s. On timeout it returns the latest status, so the
            // caller's assertion shows the state actually reached.
            for (var until = Environment.TickCount64 + 10_000; Environment.TickCount64 < until; Thread.Sleep(20))
                if (Info is var u && done(u)) return u;
            return Info;
        }

        /// <summary>
        /// True if any queued event has this type and, when given, satisfies the predicate.
        /// </summary>
        public bool Saw(string type, Func<JsonElement, bool>? match = null)
            => _events.Any(e => JsonRead.Str(e, "type") == type && (match is null || match(e)));

        public void Dispose() => _host.Dispose();
    }

    /// <summary>A bare HTTP/1.1 server on 127.0.0.1 (any free port): GET of a stored path, else 404.</summary>
    private sealed class Server : IDisposable
    {
        /// <summary>
        /// Port 0 lets the OS pick a free port, and Url reads it back.
        /// </summary>
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        public readonly ConcurrentDictionary<string, byte[]> Files = new();

        public Server()
        {
            _listener.Start();
            // Accepts connections until Stop makes AcceptTcpClientAsync throw. Each connection is
            // served on its own task.
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient client;
                    try { client = await _listener.AcceptTcpClientAsync(); }
                    catch (Exception e) when (e is SocketException or ObjectDisposedException) { return; }
                    _ = Task.Run(() => Serve(client));
                }
            });
        }

        public string Url(string path) => $"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}/{path}";

        private void Serve(TcpClient client)
        {
            using var _ = client;
            try
            {
                var stream = client.GetStream();
                using var reader = new StreamReader(stream, Encoding.ASCII, false, 1024, leaveOpen: true);
                // Takes the request line's second token without its leading slash, so "GET
                // /pkg/m.json HTTP/1.1" becomes "pkg/m.json", a Files key. A malformed line yields
                // "".
                var path = (reader.ReadLine() ?? "").Split(' ') is [_, var p, ..] ? p.TrimStart('/') : "";
                // Reads and discards headers up to the blank line. Any request body is ignored.
                while (!string.IsNullOrEmpty(reader.ReadLine())) { }
                var found = Files.TryGetValue(path, out var body);
                // An unknown path gets a 404 with Content-Length 0. "Connection: close" limits
                // each connection to one request.
                body ??= [];
                stream.Write(Encoding.ASCII.GetBytes(
                    $"HTTP/1.1 {(found ? "200 OK" : "404 Not Found")}\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n"));
                stream.Write(body);
            }
            catch (IOException) { }
        }

        public void Dispose() => _listener.Stop();
    }
}
