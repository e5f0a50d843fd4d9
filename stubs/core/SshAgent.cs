// Replaces the native core library (lorbelia_core): the SSH agent — the OpenSSH agent protocol served on a
// Unix domain socket (or a Windows named pipe), with per-key host rules and forwarding control.
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace LorbeLia.Core;

/// <summary>A key the agent offers, with the entry it came from.</summary>
sealed record AgentKey(SshKey Key, string EntryId, string Title, IReadOnlyList<string> Hosts);

/// <summary>Serves the agent protocol; the keys come from <see cref="Keys"/>, uses go to the callbacks.</summary>
sealed class SshAgent(Func<IReadOnlyList<AgentKey>?> keys, Func<bool> allowForwarding,
    Action<JsonObject, bool> used, Action<JsonArray> keysNeeded, string knownHosts)
{
    const byte Failure = 5, Success = 6, RequestIdentities = 11, IdentitiesAnswer = 12, SignRequest = 13,
        SignResponse = 14, Extension = 27;
    public const string SelfTestExtension = "selftest@lorbelia";

    public string Path { get; private set; } = "";
    public string State { get; private set; } = "stopped";
    public string Error { get; private set; } = "";
    int _connections;
    public int Connections => _connections;
    Socket? _listener;
    CancellationTokenSource? _cts;
    readonly Func<IReadOnlyList<AgentKey>?> _keys = keys;

    /// <summary>Starts listening; the state tells listening, conflict (someone else serves the path) or error.</summary>
    public void Start(string path)
    {
        Stop();
        Path = path;
        Error = "";
        _cts = new CancellationTokenSource();
        try
        {
            if (OperatingSystem.IsWindows()) { StartPipe(path, _cts.Token); }
            else
            {
                if (File.Exists(path))
                {
                    using var probe = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
                    try
                    {
                        probe.Connect(new UnixDomainSocketEndPoint(path));
                        State = "conflict";
                        Error = "another agent serves " + path;
                        return;
                    }
                    catch (SocketException) { File.Delete(path); }
                }
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path))!);
                var s = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
                s.Bind(new UnixDomainSocketEndPoint(path));
                File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                s.Listen(16);
                _listener = s;
                var token = _cts.Token;
                new Thread(() => AcceptLoop(s, token)) { IsBackground = true, Name = "ssh agent" }.Start();
            }
            State = "listening";
        }
        catch (Exception e) when (e is IOException or SocketException or UnauthorizedAccessException or ArgumentException)
        {
            // On Windows a pipe that exists already fails the first-instance flag.
            State = OperatingSystem.IsWindows() && e is IOException or UnauthorizedAccessException ? "conflict" : "error";
            Error = e.Message;
        }
    }

    public void Stop()
    {
        _cts?.Cancel();
        _cts = null;
        if (_listener is { } l)
        {
            l.Dispose();
            _listener = null;
            try { File.Delete(Path); } catch (IOException) { }
        }
        State = "stopped";
    }

    void AcceptLoop(Socket listener, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            Socket c;
            try { c = listener.Accept(); }
            catch (Exception e) when (e is SocketException or ObjectDisposedException) { return; }
            new Thread(() =>
            {
                using var stream = new NetworkStream(c, ownsSocket: true);
                Serve(stream, UnixClient(c), token);
            }) { IsBackground = true }.Start();
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    void StartPipe(string path, CancellationToken token)
    {
        var name = path.StartsWith(@"\\.\pipe\", StringComparison.OrdinalIgnoreCase) ? path[9..] : path;
        // The first instance fails when another program already owns the pipe name.
        var first = new NamedPipeServerStream(name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.FirstPipeInstance);
        new Thread(() =>
        {
            var server = first;
            while (!token.IsCancellationRequested)
            {
                try
                {
                    server.WaitForConnectionAsync(token).GetAwaiter().GetResult();
                    var conn = server;
                    new Thread(() => { using (conn) Serve(conn, PipeClient(conn), token); }) { IsBackground = true }.Start();
                    server = new NamedPipeServerStream(name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                        PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                }
                catch (Exception e) when (e is OperationCanceledException or IOException or ObjectDisposedException) { break; }
            }
            server.Dispose();
        }) { IsBackground = true, Name = "ssh agent" }.Start();
    }

    /// <summary>Per-connection state: the session binds the client reported (host key, forwarding).</summary>
    sealed class Conn(JsonArray client)
    {
        public JsonArray Client = client;
        public byte[]? HostKey;
        public bool Forwarded, SelfTest;
    }

    void Serve(Stream s, JsonArray client, CancellationToken token)
    {
        Interlocked.Increment(ref _connections);
        var conn = new Conn(client);
        var head = new byte[4];
        try
        {
            while (!token.IsCancellationRequested)
            {
                s.ReadExactly(head);
                var len = BinaryPrimitives.ReadUInt32BigEndian(head);
                if (len == 0 || len > 256 * 1024) return;
                var msg = new byte[len];
                s.ReadExactly(msg);
                byte[] reply;
                try { reply = Handle(msg, conn); }
                catch (Exception e) when (e is FormatException or SshKeyException or OverflowException or ArgumentException) { reply = [Failure]; }
                var frame = new byte[4 + reply.Length];
                BinaryPrimitives.WriteUInt32BigEndian(frame, (uint)reply.Length);
                reply.CopyTo(frame, 4);
                s.Write(frame);
            }
        }
        // Whatever goes wrong with one client ends only that connection, never the host process.
        catch (Exception) { }
        finally { Interlocked.Decrement(ref _connections); }
    }

    byte[] Handle(byte[] msg, Conn conn)
    {
        var r = new SshReader(msg);
        switch (r.Byte())
        {
            case RequestIdentities:
            {
                var list = _keys();
                if (list is null) { if (!conn.SelfTest) keysNeeded(conn.Client); list = []; }
                var offered = list.Where(k => Permitted(k, conn, false) is null).ToList();
                var w = new SshWriter().Byte(IdentitiesAnswer).U32((uint)offered.Count);
                foreach (var k in offered) w.Str(k.Key.Blob).Str(k.Key.Comment.Length > 0 ? k.Key.Comment : k.Title);
                return w.ToArray();
            }
            case SignRequest:
            {
                byte[] blob = r.Str(), data = r.Str();
                uint flags = r.U32();
                var list = _keys();
                if (list is null) { keysNeeded(conn.Client); return [Failure]; }
                var key = list.FirstOrDefault(k => k.Key.Blob.AsSpan().SequenceEqual(blob));
                if (key is null) return [Failure];
                var use = Describe(data, conn);
                use["fingerprint"] = key.Key.Fingerprint;
                use["title"] = key.Title;
                use["entry_id"] = key.EntryId;
                var refusal = Permitted(key, conn, (string?)use["kind"] == "userauth");
                if (refusal is not null)
                {
                    use["result"] = "refused";
                    use["reason"] = refusal;
                    used(use, false);
                    return [Failure];
                }
                var sig = key.Key.Sign(data, flags);
                use["result"] = "signed";
                use["reason"] = "";
                used(use, true);
                return new SshWriter().Byte(SignResponse).Str(sig).ToArray();
            }
            case Extension:
            {
                var name = r.Text();
                // The core's own self-test marks its connection, so that it raises no keys_needed.
                if (name == SelfTestExtension) { conn.SelfTest = true; return [Success]; }
                if (name != "session-bind@openssh.com") return [Failure];
                byte[] hostKey = r.Str(), session = r.Str(), sig = r.Str();
                bool forwarding = r.Byte() != 0;
                if (!SshKey.Verify(hostKey, session, sig)) return [Failure];
                conn.HostKey = hostKey;
                conn.Forwarded |= forwarding;
                return [Success];
            }
            default:
                return [Failure];
        }
    }

    /// <summary>
    /// Null when the key may be used on this connection, else the refusal reason. As in OpenSSH, a
    /// connection without a session bind is local use, except that user authentication needs one.
    /// </summary>
    string? Permitted(AgentKey key, Conn conn, bool userauth)
    {
        if (conn.Forwarded && !allowForwarding()) return "forwarding";
        if (key.Hosts.Count == 0) return null;
        if (conn.HostKey is null) return userauth ? "no_host" : null;
        var fp = SshKey.Fp(conn.HostKey);
        var names = KnownHosts.Names(knownHosts, conn.HostKey);
        foreach (var h in key.Hosts)
        {
            if (h.StartsWith("SHA256:", StringComparison.Ordinal) ? h == fp
                : h.StartsWith("known_hosts:", StringComparison.Ordinal) ? KnownHosts.Has(knownHosts, h[12..], conn.HostKey)
                : names.Any(n => KnownHosts.Glob(h, n)))
                return null;
        }
        return "host_not_allowed";
    }

    /// <summary>The use-log fields that the signed data and the connection tell.</summary>
    JsonObject Describe(byte[] data, Conn conn)
    {
        var use = new JsonObject
        {
            ["at"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            ["client"] = conn.Client.DeepClone(),
            ["host"] = "", ["host_key_fp"] = "", ["user"] = "", ["kind"] = "other", ["namespace"] = "",
            ["forwarded"] = conn.Forwarded,
        };
        if (conn.HostKey is not null)
        {
            use["host_key_fp"] = SshKey.Fp(conn.HostKey);
            use["host"] = KnownHosts.Names(knownHosts, conn.HostKey).FirstOrDefault() ?? "";
        }
        try
        {
            if (data.AsSpan().StartsWith("SSHSIG"u8))
            {
                var r = new SshReader(data, 6);
                use["kind"] = "sshsig";
                use["namespace"] = r.Text();
            }
            else
            {
                var r = new SshReader(data);
                r.Str();
                if (r.Byte() == 50)
                {
                    var user = r.Text();
                    if (r.Text() == "ssh-connection" && r.Text() is "publickey" or "publickey-hostbound-v00@openssh.com")
                    {
                        use["kind"] = "userauth";
                        use["user"] = user;
                    }
                }
            }
        }
        catch (FormatException) { }
        return use;
    }

    // ---- the process chain of a client ----

    static JsonArray UnixClient(Socket c)
    {
        var chain = new JsonArray();
        if (!OperatingSystem.IsLinux()) return chain;
        try
        {
            Span<byte> cred = stackalloc byte[12];
            c.GetRawSocketOption(1 /* SOL_SOCKET */, 17 /* SO_PEERCRED */, cred);
            int pid = BinaryPrimitives.ReadInt32LittleEndian(cred);
            for (int depth = 0; pid > 1 && depth < 8; depth++)
            {
                var status = File.ReadAllLines($"/proc/{pid}/status");
                string Field(string n) => status.FirstOrDefault(l => l.StartsWith(n + ":"))?[(n.Length + 1)..].Trim() ?? "";
                string path = "";
                try { path = new FileInfo($"/proc/{pid}/exe").LinkTarget ?? ""; } catch (IOException) { } catch (UnauthorizedAccessException) { }
                chain.Add((JsonNode)new JsonObject { ["pid"] = pid, ["name"] = Field("Name"), ["path"] = path });
                pid = int.TryParse(Field("PPid"), out var pp) ? pp : 0;
            }
        }
        catch (Exception e) when (e is IOException or SocketException or UnauthorizedAccessException) { }
        return chain;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetNamedPipeClientProcessId(IntPtr pipe, out uint pid);

    static JsonArray PipeClient(NamedPipeServerStream pipe)
    {
        var chain = new JsonArray();
        try
        {
            if (!GetNamedPipeClientProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out var pid)) return chain;
            using var p = System.Diagnostics.Process.GetProcessById((int)pid);
            string path = "";
            try { path = p.MainModule?.FileName ?? ""; } catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception) { }
            chain.Add((JsonNode)new JsonObject { ["pid"] = pid, ["name"] = p.ProcessName + ".exe", ["path"] = path });
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException) { }
        return chain;
    }
}

/// <summary>Reads an OpenSSH known_hosts file: host names of a key, exact host lookups (hashed too), globs.</summary>
static class KnownHosts
{
    static IEnumerable<(string[] Hosts, byte[] Blob)> Lines(string path)
    {
        string[] lines;
        try { lines = File.Exists(path) ? File.ReadAllLines(path) : []; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { yield break; }
        foreach (var raw in lines)
        {
            var f = raw.Trim().Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
            if (f.Length < 3 || f[0].StartsWith('#')) continue;
            if (f[0].StartsWith('@')) f = f[1..];
            if (f.Length < 3) continue;
            byte[] blob;
            try { blob = Convert.FromBase64String(f[2]); } catch (FormatException) { continue; }
            yield return (f[0].Split(','), blob);
        }
    }

    /// <summary>Plain (unhashed, non-negated) host names listed for this host key.</summary>
    public static List<string> Names(string path, byte[] hostKey) =>
        Lines(path).Where(l => l.Blob.AsSpan().SequenceEqual(hostKey))
            .SelectMany(l => l.Hosts).Where(h => !h.StartsWith('|') && !h.StartsWith('!') && !h.Contains('*') && !h.Contains('?'))
            .Distinct().ToList();

    /// <summary>Whether known_hosts lists this exact host (as written: "h" or "[h]:port") with this key.</summary>
    public static bool Has(string path, string host, byte[]? hostKey) =>
        Lines(path).Any(l => (hostKey is null || l.Blob.AsSpan().SequenceEqual(hostKey)) && l.Hosts.Any(h => Matches(h, host)));

    static bool Matches(string entry, string host)
    {
        if (!entry.StartsWith("|1|", StringComparison.Ordinal)) return string.Equals(entry, host, StringComparison.OrdinalIgnoreCase) || (!entry.StartsWith('!') && Glob(entry, host));
        var parts = entry.Split('|');
        if (parts.Length != 4) return false;
        try
        {
            var mac = HMACSHA1.HashData(Convert.FromBase64String(parts[2]), System.Text.Encoding.UTF8.GetBytes(host.ToLowerInvariant()));
            return Convert.ToBase64String(mac) == parts[3];
        }
        catch (FormatException) { return false; }
    }

    /// <summary>OpenSSH pattern match: '*' and '?', case-insensitive.</summary>
    public static bool Glob(string pattern, string s)
    {
        int p = 0, i = 0, star = -1, mark = 0;
        while (i < s.Length)
        {
            if (p < pattern.Length && (pattern[p] == '?' || char.ToLowerInvariant(pattern[p]) == char.ToLowerInvariant(s[i]))) { p++; i++; }
            else if (p < pattern.Length && pattern[p] == '*') { star = p++; mark = i; }
            else if (star >= 0) { p = star + 1; i = ++mark; }
            else return false;
        }
        while (p < pattern.Length && pattern[p] == '*') p++;
        return p == pattern.Length;
    }
}
