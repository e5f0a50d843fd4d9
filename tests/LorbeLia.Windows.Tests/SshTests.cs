using System.Buffers.Binary;
using System.Diagnostics;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LorbeLia.Windows.Interop;
using LorbeLia.Windows.Logic;

namespace LorbeLia.Windows.Tests;

/// <summary>SSH keys and the agent through SshApi/VaultApi, CoreHost and the core replacement.</summary>
[Collection("core")]
public sealed class SshTests : IDisposable
{
    // Made with openssl (EC P-256, PEM encrypted with AES-256-CBC) and ssh-keygen (ed25519,
    // aes256-ctr + bcrypt), passphrase "fixture-pass".
    const string EcPem = """
        -----BEGIN EC PRIVATE KEY-----
        Proc-Type: 4,ENCRYPTED
        DEK-Info: AES-256-CBC,1E73F9EB85C6C25CF028FE63E515E966

        zTU1QHgPIv6iO35Oi0h8wiivJCNDN1RhKqlN9TBxbzsPluoQmoQ6HuhPRc0NopmM
        2UiRLPfSC1YHSPCNLC1Ah3fOrOP/CFTrSDZDCk1QFWB7IYWfyRNg8BtDKb8aDoRy
        OpQ0jqBDXGGqmWcU5/eKQ5SprSQwCprNdFqCKeEbpu8=
        -----END EC PRIVATE KEY-----
        """;
    const string EcFp = "SHA256:bWmIjf4oobycNsEUfx3P5QMtQK/1AVIRCNEzKGO5UQ8";
    const string EdOpenSsh = """
        -----BEGIN OPENSSH PRIVATE KEY-----
        b3BlbnNzaC1rZXktdjEAAAAACmFlczI1Ni1jdHIAAAAGYmNyeXB0AAAAGAAAABDSNMXVQf
        30KsG+kIF+qsTmAAAAEAAAAAEAAAAzAAAAC3NzaC1lZDI1NTE5AAAAIGSbLnTfVcrzh2vX
        Zjc2LOxawwyzlTiqgGxs4A96rNWLAAAAkH6mVrYpw+VkThIrMvZkRKL9rfLfC1zq0o6F8t
        n5tLmmlsK65E984vrkwOvEz0IkSqEsU+s+cHZs0FePVHcqWTc4SsSuLAjcettMI9bGDiH2
        FfL2jaY4GTZuH9eJbsSmVXYvXtBgQZaaX9SCOufotbRDHIlm17AC5DlNzWa35lXnzKfGbX
        RNlalmvoi6h9QfOA==
        -----END OPENSSH PRIVATE KEY-----
        """;
    const string EdFp = "SHA256:zWlF1Q3fAv9kGdNwFxf23LQrIO+qbWOlMA3fYnDz+I4";
    const string Pass = "fixture-pass";

    readonly CoreSession _s = new();
    readonly SshApi _ssh;
    readonly VaultApi _vault;
    readonly VaultCreds _master = new(CoreSession.Master);
    string Sock => Path.Combine(_s.Dir, "agent.sock");

    public SshTests()
    {
        _ssh = new SshApi(_s.Host);
        _vault = _s.Api;
    }

    public void Dispose() => _s.Dispose();

    CoreAgent StartAgent()
    {
        _s.Core.SettingsSet("ssh_agent_pipe", Sock);
        _s.Core.SettingsSet("ssh_agent", "on");
        Assert.Equal("listening", _ssh.Status().State);
        return new CoreAgent(Sock);
    }

    static CoreException Fails(Action a) => Assert.Throws<CoreException>(a);

    [Theory]
    [InlineData("ed25519", 0, "ssh-ed25519", 256)]
    [InlineData("rsa", 3072, "ssh-rsa", 3072)]
    [InlineData("rsa", 4096, "ssh-rsa", 4096)]
    [InlineData("ecdsa", 256, "ecdsa-sha2-nistp256", 256)]
    [InlineData("ecdsa", 384, "ecdsa-sha2-nistp384", 384)]
    [InlineData("ecdsa", 521, "ecdsa-sha2-nistp521", 521)]
    public void GenerateMakesAnSshEntry(string type, int bits, string algo, int expectBits)
    {
        var k = _ssh.Generate(type, bits, "key " + type, "me@test", "", agent: false);
        Assert.Equal((algo, expectBits), (k.Algo, k.Bits));
        Assert.StartsWith(algo + " ", k.PublicKey);
        Assert.EndsWith(" me@test", k.PublicKey);
        Assert.Equal(Fingerprint(k.PublicKey), k.Fingerprint);
        Assert.Equal(k.PublicKey, _ssh.PublicKey(k.Id));
        var info = Assert.Single(_ssh.Keys().Keys);
        Assert.Equal((k.Id, k.Fingerprint, false, ""), (info.EntryId, info.Fingerprint, info.Agent, info.Problem));
        Assert.Equal(k.Fingerprint, _vault.Get(k.Id).Ssh!.Fingerprint);
        Fails(() => _ssh.Generate(type, 1024, "bad", "", "", false));
    }

    [Fact]
    public void InspectAndImportOpenSshAndEncryptedPem()
    {
        var ed = SshSource.Pasted(EdOpenSsh);
        var locked = _ssh.Inspect(ed);
        Assert.True(locked is { Format: "openssh", Encrypted: true, Cipher: "aes256-ctr", Kdf: "bcrypt", NeedsPassphrase: true });
        Assert.Equal(EdFp, locked.Fingerprint); // the public half is readable without the passphrase
        Assert.True(_ssh.Inspect(ed, "wrong").WrongPassphrase);
        var open = _ssh.Inspect(ed, Pass);
        Assert.Equal(("ssh-ed25519", "fixture@test", false), (open.Algo, open.Comment, open.NeedsPassphrase));

        var pemFile = Path.Combine(_s.Dir, "id_ec.pem");
        File.WriteAllText(pemFile, EcPem);
        var pem = _ssh.Inspect(SshSource.File(pemFile));
        Assert.True(pem is { Format: "pem", Encrypted: true, Cipher: "aes-256-cbc", NeedsPassphrase: true, Fingerprint: "" });
        Assert.Equal(EcFp, _ssh.Inspect(SshSource.File(pemFile), Pass).Fingerprint);

        var e = Fails(() => _ssh.Import(SshSource.File(pemFile), "", "ec"));
        Assert.Equal("SSH_KEY_PASSPHRASE", e.Code);
        Assert.True(Fails(() => _ssh.Import(SshSource.File(pemFile), "nope", "ec")).Details.GetProperty("wrong").GetBoolean());
        var stored = _ssh.Import(SshSource.File(pemFile), Pass, "ec", attachmentName: "id_ec");
        Assert.Equal((EcFp, "ecdsa-sha2-nistp256", "id_ec"), (stored.Fingerprint, stored.Algo, stored.AttachmentName));
        _ssh.Import(ed, Pass, "ed");

        // Stored without the key's own passphrase, so the agent can use it.
        var keys = _ssh.Keys().Keys;
        Assert.All(keys, k => Assert.True(k is { Encrypted: false, Problem: "", SourceFormat: "openssh" }));
        Assert.Equal(stored.Id, Assert.Single(_ssh.Inspect(SshSource.File(pemFile), Pass).InVault).EntryId);
        Assert.Equal("SSH_KEY_INVALID", Fails(() => _ssh.Inspect(SshSource.Pasted("not a key"))).Code);
    }

    [Fact]
    public void DuplicateImportNamesTheEntryThatHoldsTheKey()
    {
        var first = _ssh.Import(SshSource.Pasted(EdOpenSsh), Pass, "ed");
        var e = Fails(() => _ssh.Import(SshSource.Pasted(EdOpenSsh), Pass, "again"));
        Assert.Equal("SSH_KEY_DUPLICATE", e.Code);
        Assert.Equal(first.Id, e.Details.GetProperty("entry_id").GetString());
        var second = _ssh.Import(SshSource.Pasted(EdOpenSsh), Pass, "again", allowDuplicate: true);
        Assert.NotEqual(first.Id, second.Id);
    }

    [Theory]
    [InlineData("ed25519", "openssh", "secret")]
    [InlineData("ed25519", "pkcs8", "secret")]
    [InlineData("rsa", "pem", "")]
    [InlineData("ecdsa", "pkcs8", "")]
    [InlineData("ecdsa", "openssh", "")]
    public void ExportRoundTrips(string type, string format, string passphrase)
    {
        var k = _ssh.Generate(type, 0, "k", "c", "", false);
        var file = Path.Combine(_s.Dir, "out");
        Assert.Equal("VAULT_WRONG_CREDENTIALS", Fails(() => _ssh.Export(k.Id, format, passphrase, file, new("bad"))).Code);
        Assert.False(File.Exists(file));
        _ssh.Export(k.Id, format, passphrase, file, _master);
        if (!OperatingSystem.IsWindows()) Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(file));
        var back = _ssh.Inspect(SshSource.File(file));
        Assert.Equal((format, passphrase.Length > 0), (back.Format, back.NeedsPassphrase));
        Assert.Equal(k.Fingerprint, _ssh.Inspect(SshSource.File(file), passphrase).Fingerprint);
        Assert.Equal("SSH_KEY_DUPLICATE", Fails(() => _ssh.Import(SshSource.File(file), passphrase, "again")).Code);
    }

    [Fact]
    public void NormalizeRemovesTheKeysOwnPassphrase()
    {
        var k = _ssh.Generate("ed25519", 0, "k", "", "", false);
        var file = Path.Combine(_s.Dir, "enc");
        _ssh.Export(k.Id, "openssh", "kp", file, _master);
        var id = k.Id;
        _vault.AttachRemove(id, k.AttachmentName);
        _vault.AttachAdd(id, k.AttachmentName, file);
        Assert.Equal("needs_passphrase", _vault.Get(id).Ssh!.Problem);
        Assert.Equal("SSH_KEY_PASSPHRASE", Fails(() => _ssh.Normalize(id, "wrong")).Code);
        Assert.Equal(k.Fingerprint, _ssh.Normalize(id, "kp"));
        Assert.True(_vault.Get(id).Ssh! is { Problem: "", Encrypted: false });
    }

    [Fact]
    public void ScanFindsKeysConfigReferencesAndHostTargets()
    {
        var k = _ssh.Generate("ed25519", 0, "k", "me@test", "", false);
        var dir = Directory.CreateDirectory(Path.Combine(_s.Dir, "dotssh")).FullName;
        var key = Path.Combine(dir, "id_test");
        _ssh.Export(k.Id, "openssh", "", key, _master);
        Assert.Equal("created", _ssh.WritePub(key + ".pub", k.Id));
        Assert.Equal("same", _ssh.WritePub(key + ".pub", k.Id));
        Assert.Equal("different", _ssh.WritePub(key + ".pub", _ssh.Generate("ed25519", 0, "other", "", "", false).Id));
        File.WriteAllText(Path.Combine(dir, "notes.txt"), "no key here");
        File.WriteAllText(Path.Combine(dir, "known_hosts"), "[srv.test]:2222 " + k.PublicKey + "\n");
        File.WriteAllText(Path.Combine(dir, "config"),
            $"Host srv\n  HostName srv.test\n  Port 2222\n  IdentityFile {key}\n  UserKnownHostsFile {dir}/known_hosts\nHost * !bad\n  User me\n");

        var scan = _ssh.Scan(dir);
        var item = Assert.Single(scan.Items);
        Assert.True(item is { Format: "openssh", Encrypted: false, PubState: "ok", Problem: "" } && item.Fingerprint == k.Fingerprint);
        Assert.Equal(["srv"], item.ConfigHosts);
        Assert.Equal(4, Assert.Single(item.ReferencedBy).Line);
        Assert.Equal(k.Id, Assert.Single(item.InVault).EntryId);
        Assert.True(scan.Skipped >= 2); // notes.txt, known_hosts, config
        var host = Assert.Single(scan.ConfigHosts);
        Assert.Equal(["srv"], host.Aliases);
        Assert.Equal(("srv.test", "2222"), (host.HostName, host.Port));

        var target = Assert.Single(_ssh.ConfigTargets(Path.Combine(dir, "config")).Targets);
        Assert.Equal(("srv", "srv.test", 2222, "known_hosts:[srv.test]:2222"), (target.Alias, target.HostName, target.Port, target.Binding));
    }

    [Fact]
    public void AgentListsAndSignsOverTheSocket()
    {
        var rsa = _ssh.Generate("rsa", 3072, "rsa key", "", "", agent: true);
        var off = _ssh.Generate("ecdsa", 256, "not offered", "", "", agent: false);
        using var agent = StartAgent();
        Assert.Equal([rsa.Fingerprint], agent.List());
        _ssh.SetAgent(off.Id, true);
        Assert.Equal(2, agent.List().Count);
        Assert.True(_ssh.SelfTest() is { Ok: true, Listed: 2 });

        // rsa-sha2-512 (flag 4), checked with the platform's RSA.
        var data = Encoding.UTF8.GetBytes("data to sign");
        var sig = new Wire(agent.Sign(Blob(rsa.PublicKey), data, 4)!);
        Assert.Equal("rsa-sha2-512", sig.Text());
        var pub = new Wire(Blob(rsa.PublicKey));
        pub.Text();
        using var check = RSA.Create(new RSAParameters { Exponent = pub.Mpint(), Modulus = pub.Mpint() });
        Assert.True(check.VerifyData(data, sig.Str(), HashAlgorithmName.SHA512, RSASignaturePadding.Pkcs1));

        var use = _ssh.Recent(5)[0];
        Assert.True(use is { Result: "signed", Kind: "other", Title: "rsa key" } && use.Fingerprint == rsa.Fingerprint);
        Assert.Contains(use.Client, p => p.Pid == Environment.ProcessId);
        Assert.True(_s.SawEvent("ssh.used"));
        Assert.True(_ssh.Keys().Keys.Single(k => k.EntryId == rsa.Id).LastUsedAt > 0);
    }

    [Fact]
    public void OpenSshToolsUseTheAgent()
    {
        if (!File.Exists("/usr/bin/ssh-keygen") || OperatingSystem.IsWindows()) return;
        var k = _ssh.Generate("ed25519", 0, "git", "git@test", "", agent: true);
        using var agent = StartAgent();
        Assert.Contains(k.Fingerprint, Run("ssh-add", "-l"));
        var pub = Path.Combine(_s.Dir, "k.pub");
        File.WriteAllText(pub, k.PublicKey + "\n");
        var msg = Path.Combine(_s.Dir, "msg");
        File.WriteAllText(msg, "hello");
        Run("ssh-keygen", "-Y", "sign", "-n", "file", "-f", pub, msg);
        Assert.Contains("Good", Run("ssh-keygen", "-Y", "check-novalidate", "-n", "file", "-s", msg + ".sig", "<" + msg));
        Assert.Equal("file", _ssh.Recent(1)[0].Namespace);
    }

    string Run(string tool, params string[] args)
    {
        var psi = new ProcessStartInfo("/bin/sh", ["-c", tool + " " + string.Join(" ", args.Select(a => a.StartsWith('<') ? "<'" + a[1..] + "'" : "'" + a + "'"))])
            { RedirectStandardOutput = true, RedirectStandardError = true };
        psi.Environment["SSH_AUTH_SOCK"] = Sock;
        using var p = Process.Start(psi)!;
        var output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, output);
        return output;
    }

    [Fact]
    public void HostRulesRefuseOtherHostsAndForwarding()
    {
        var k = _ssh.Generate("ed25519", 0, "limited", "", "", agent: true);
        using var good = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var goodFp = Fingerprint("x " + Convert.ToBase64String(HostBlob(good)));
        Assert.Equal([goodFp], _ssh.SetHosts(k.Id, [goodFp]));
        Assert.Equal("INVALID_ARGUMENT", Fails(() => _ssh.SetHosts(k.Id, ["bad host!"])).Code);
        Assert.Equal([goodFp], _ssh.Keys().Keys[0].Hosts);
        var blob = Blob(k.PublicKey);

        using var agent = StartAgent();
        Assert.Single(agent.List()); // local use without a session bind still lists the key
        Assert.Null(agent.Sign(blob, UserAuth(blob), 0)); // but user authentication needs a bound host
        Assert.Equal(("refused", "no_host"), (_ssh.Recent(1)[0].Result, _ssh.Recent(1)[0].Reason));

        using var wrong = new CoreAgent(Sock);
        Assert.True(wrong.Bind(other, false));
        Assert.Empty(wrong.List());
        Assert.Null(wrong.Sign(blob, UserAuth(blob), 0));
        Assert.Equal("host_not_allowed", _ssh.Recent(1)[0].Reason);
        Assert.True(_s.SawEvent("ssh.refused"));

        using var right = new CoreAgent(Sock);
        Assert.True(right.Bind(good, false));
        Assert.NotNull(right.Sign(blob, UserAuth(blob), 0));
        var use = _ssh.Recent(1)[0];
        Assert.Equal(("signed", "userauth", "git", goodFp), (use.Result, use.Kind, use.User, use.HostKeyFp));

        using var forwarded = new CoreAgent(Sock);
        Assert.True(forwarded.Bind(good, true));
        Assert.Null(forwarded.Sign(blob, UserAuth(blob), 0));
        Assert.Equal("forwarding", _ssh.Recent(1)[0].Reason);
        _s.Core.SettingsSet("ssh_allow_forwarding", "on");
        Assert.NotNull(forwarded.Sign(blob, UserAuth(blob), 0));
    }

    [Fact]
    public void KeysStayForTheTtlAfterAnIdleLockOnly()
    {
        _ssh.Generate("ed25519", 0, "k", "", "", agent: true);
        using var agent = StartAgent();
        _s.Core.SettingsSet("ssh_key_ttl_s", "2");
        _vault.Lock("idle");
        var s = _ssh.Status();
        Assert.True(s is { KeysState: "grace", KeysLoaded: 1, VaultUnlocked: false, TtlSeconds: 2 } && s.ExpiresAt > 0);
        Assert.Single(agent.List());
        Assert.True(SpinWait.SpinUntil(() => _ssh.Status().KeysState == "empty", 5000));
        Assert.Empty(agent.List());
        Assert.True(_s.SawEvent("ssh.keys_needed"));

        _vault.Unlock(_master);
        Assert.Single(agent.List());
        _vault.Lock("user");
        Assert.Equal("empty", _ssh.Status().KeysState);
        Assert.Empty(agent.List());
    }

    // ---- helpers: SSH wire format and a minimal agent client ----

    static byte[] Blob(string publicLine) => Convert.FromBase64String(publicLine.Split(' ')[1]);
    static string Fingerprint(string publicLine) => "SHA256:" + Convert.ToBase64String(SHA256.HashData(Blob(publicLine))).TrimEnd('=');

    static byte[] Str(params byte[][] parts)
    {
        var all = parts.SelectMany(p => p).ToArray();
        var o = new byte[4 + all.Length];
        BinaryPrimitives.WriteInt32BigEndian(o, all.Length);
        all.CopyTo(o, 4);
        return o;
    }
    static byte[] Str(string s) => Str(Encoding.UTF8.GetBytes(s));
    static byte[] Mpint(byte[] unsigned)
    {
        var v = unsigned.SkipWhile(b => b == 0).ToArray();
        return Str(v.Length > 0 && v[0] >= 0x80 ? [0, .. v] : v);
    }

    static byte[] HostBlob(ECDsa k)
    {
        var q = k.ExportParameters(false).Q;
        return [.. Str("ecdsa-sha2-nistp256"), .. Str("nistp256"), .. Str([4, .. q.X!, .. q.Y!])];
    }

    static byte[] UserAuth(byte[] blob) =>
        [.. Str(RandomNumberGenerator.GetBytes(32)), 50, .. Str("git"), .. Str("ssh-connection"), .. Str("publickey"), 1, .. Str("ssh-ed25519"), .. Str(blob)];

    sealed class Wire(byte[] d)
    {
        int _p;
        public byte Byte() => d[_p++];
        public uint U32() { var v = BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(_p)); _p += 4; return v; }
        public byte[] Str() { var n = (int)U32(); var v = d[_p..(_p + n)]; _p += n; return v; }
        public string Text() => Encoding.UTF8.GetString(Str());
        public byte[] Mpint() => Str().SkipWhile(b => b == 0).ToArray();
    }

    /// <summary>One agent connection (Unix domain socket).</summary>
    sealed class CoreAgent : IDisposable
    {
        readonly Socket _s = new(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified) { ReceiveTimeout = 5000 };
        public CoreAgent(string path) => _s.Connect(new UnixDomainSocketEndPoint(path));
        public void Dispose() => _s.Dispose();

        Wire Ask(byte[] msg)
        {
            _s.Send(Str(msg));
            var head = new byte[4];
            Read(head);
            var body = new byte[BinaryPrimitives.ReadInt32BigEndian(head)];
            Read(body);
            return new Wire(body);
        }
        void Read(byte[] b) { for (int n = 0; n < b.Length;) n += _s.Receive(b, n, b.Length - n, SocketFlags.None) is > 0 and var r ? r : throw new EndOfStreamException(); }

        public List<string> List()
        {
            var w = Ask([11]);
            Assert.Equal(12, w.Byte());
            var n = w.U32();
            var fps = new List<string>();
            for (uint i = 0; i < n; i++) { fps.Add(Fingerprint("x " + Convert.ToBase64String(w.Str()))); w.Str(); }
            return fps;
        }

        public byte[]? Sign(byte[] blob, byte[] data, uint flags)
        {
            var f = new byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(f, flags);
            var w = Ask([13, .. Str(blob), .. Str(data), .. f]);
            return w.Byte() == 14 ? w.Str() : null;
        }

        /// <summary>session-bind@openssh.com: the host key signs the session id, as ssh does after key exchange.</summary>
        public bool Bind(ECDsa hostKey, bool forwarding)
        {
            var session = RandomNumberGenerator.GetBytes(32);
            var rs = hostKey.SignData(session, HashAlgorithmName.SHA256);
            var sig = Str([.. Str("ecdsa-sha2-nistp256"), .. Str([.. Mpint(rs[..32]), .. Mpint(rs[32..])])]);
            var w = Ask([27, .. Str("session-bind@openssh.com"), .. Str(HostBlob(hostKey)), .. Str(session), .. sig, (byte)(forwarding ? 1 : 0)]);
            return w.Byte() == 6;
        }
    }
}
