using System.Text.Json;
using LorbeLia.Windows.Logic;

namespace LorbeLia.Windows.Tests;

public sealed class SshLogicTests : IDisposable
{
    const string Id = "0123456789abcdef0123456789abcdef", Pipe = @"\\.\pipe\lorbelia-agent";
    readonly string _dir = Directory.CreateTempSubdirectory("ssh-logic").FullName;
    string Config => Path.Combine(_dir, "config");
    static string Read(string path) => System.Text.Encoding.UTF8.GetString(File.ReadAllBytes(path));
    public void Dispose() => Directory.Delete(_dir, true);
    static JsonElement J(string json) => JsonDocument.Parse(json).RootElement;

    [Fact]
    public void HostListAndSourceRules()
    {
        var h = SshEffectiveHost.Split("# c\r\nHostName a\r\nbare\nhostname b\nIdentityAgent \"\\\\\\\\.\\\\pipe\\\\x\"\nUser \"\nport x\nproxyjump none\nhostkeyalias k");
        Assert.Equal(["a", "b"], h.Values("HOSTNAME"));
        Assert.Equal(@"\\.\pipe\x", h.First("identityagent"));
        Assert.Equal(new SshHostForm("w", "a", "\"", 22, "", "k"), h.ToForm("w"));
        Assert.Equal([true, true, false], new[] { "", "missing_settings", "x" }.Select(p => SshKeyInfo.FromJson(J($$"""{"problem":"{{p}}"}""")).Usable));
        Assert.Equal(["path"], new SshSource("p", "ignored").ToParams("").Keys);
        Assert.Equal(["data_b64=6ZKl", "passphrase=pw"], SshSource.Pasted("钥").ToParams("pw").Select(p => $"{p.Key}={p.Value}"));
    }

    [Theory]
    [InlineData("web", "::1", "u", 1, "u@j:2222,[::1]:22,jump", null)]
    [InlineData("-web", "h", "u", 22, "", "别名")]
    [InlineData("web", "fe80::1%eth0", "u", 22, "", "IP")]
    [InlineData("web", "h", ".u", 22, "", "用户名")]
    [InlineData("web", "h", "u", 22, "u@h:123456", "跳板机")]
    public void HostFormCheck(string alias, string host, string user, int port, string jump, string? error)
    {
        var e = Record.Exception(() => SshHostForm.Check(new(alias, host, user, port, jump)));
        Assert.Equal(error is null, e is null);
        if (error is not null) Assert.Contains(error, Assert.IsType<ArgumentException>(e).Message);
    }

    [Fact]
    public void HostFileCommitAndRollback()
    {
        const string before = "\uFEFFHost old\n  User x\n";
        File.WriteAllText(Config, before);
        var (files, form) = (new SshHostFiles(_dir), new SshHostForm("Web", "h", "u", 2222));
        using (var c = files.Begin()) c.Set(form, new(Id, Pipe), "ssh-ed25519 AAAA");
        Assert.Equal(before, Read(Config));
        Assert.Empty(files.ManagedAliases());
        for (int i = 0; i < 2; i++)
            using (var c = files.Begin()) { c.Set(form, new(Id, Pipe), "ssh-ed25519 AAAA"); c.Commit(); }
        Assert.Equal("\uFEFF" + files.Include + "\nHost old\n  User x\n", Read(Config));
        Assert.Equal(["web"], files.ManagedAliases());
        Assert.Equal(new SshManagedIdentity(Id, Pipe), files.Identity("WEB"));
        using var d = files.Begin();
        Assert.Throws<IOException>(() => d.WritePublicKey(Id, "ssh-ed25519 BBBB other"));
        File.WriteAllText(Path.Combine(_dir, "lorbelia", "hosts", "host-db.conf"), "Host db\n");
        Assert.Throws<IOException>(() => d.Set(form with { Alias = "db" }, null));
    }

    [Fact]
    public void AgentSocketOffWindows()
    {
        if (OperatingSystem.IsWindows()) return;
        var (files, sock) = (new SshHostFiles(_dir), Path.Combine(_dir, "ssh-agent.sock"));
        using (var c = files.Begin()) { c.Set(new("web", "h", "u", 22), new(Id, sock), "ssh-ed25519 AAAA"); c.Commit(); }
        Assert.Contains($"  IdentityAgent \"{sock}\"\n", Read(Path.Combine(_dir, "lorbelia", "hosts", "host-web.conf")));
        Assert.Equal(new SshManagedIdentity(Id, sock), files.Identity("web"));
        Assert.False(SshHostFiles.ValidPipe("ssh-agent.sock"));
    }

    [Fact]
    public void TakeoverRules()
    {
        File.WriteAllText(Config, "IdentityFile ~/.ssh/all\nHost web db\n  HostName h\n  IdentityFile ~/.ssh/w\n");
        var files = new SshHostFiles(_dir);
        var plan = files.PlanTakeover("web", [new(Config, 2)]);
        using (var c = files.Begin()) { c.ApplyTakeover(plan); c.Commit(); }
        Assert.Equal("# LorbeLia: keep this identity for other aliases\nMatch originalhost *,!web\nIdentityFile ~/.ssh/all\nMatch all\n" +
            "Host web\n  HostName h\n\nHost web db !web\n  HostName h\n  IdentityFile ~/.ssh/w\n", File.ReadAllText(Config));
        var next = files.PlanTakeover("db", [new(Config, 8)]);
        Assert.Contains("Match originalhost *,!web,!db\n", next.Edits[0].After);
        File.AppendAllText(Config, "# edited\n");
        using (var stale = files.Begin()) Assert.Throws<IOException>(() => stale.ApplyTakeover(next));
        // A wildcard header, or a file outside ~/.ssh, is not enough.
        File.WriteAllText(Config, "Host *\n  IdentityFile x\n");
        string outside = Path.GetTempFileName();
        File.WriteAllText(outside, "Host web\n  IdentityFile y\n");
        Assert.Throws<IOException>(() => files.PlanTakeover("web", [new(Config, 1), new(outside, 1)]));
        Assert.Throws<ArgumentException>(() => files.PlanTakeover("a b", []));
        File.Delete(outside);
    }

    static SshScanItem Item(string fp = "A", string pub = "ok", string problem = "", string refs = "[]", string inVault = "[]") =>
        SshScanItem.FromJson(J($$"""{"fingerprint":"{{fp}}","pub_state":"{{pub}}","problem":"{{problem}}","config_hosts":["web","db"],"referenced_by":{{refs}},"in_vault":{{inVault}}}"""));

    [Fact]
    public void ImportAndPreselect()
    {
        var inVault = Item(inVault: """[{"entry_id":"e"}]""");
        Assert.True(SshMigration.SelectByDefault(Item()) && SshMigration.CanImport(inVault));
        Assert.False(SshMigration.SelectByDefault(inVault) || SshMigration.CanImport(Item(problem: "corrupt")));
    }

    [Theory]
    [InlineData("A", "A", "ok", "A", "[]", 0)]
    [InlineData("", "A", "created", "A", "[]", 0)]
    [InlineData("A", "", "same", "", "[]", 1)]
    [InlineData("A", "B", "mismatch", "A", "[]", 3)]
    [InlineData("A", "A", "ok", "A", """[{"file":"/s/config","line":3},{"file":"/s/config","line":9}]""", 1)]
    public void RecycleBlockers(string fileFp, string imported, string pub, string agent, string refs, int blockers)
    {
        var d = SshMigration.CanRecycle(Item(fileFp, refs: refs), imported, pub, agent.Length > 0 ? [agent] : []);
        Assert.Equal(blockers, d.Blockers.Count);
        Assert.Equal(blockers == 0, d.Allowed);
        if (refs != "[]") Assert.EndsWith("：config", d.Blockers[0]);
    }

    [Fact]
    public void MigrationNotes()
    {
        Assert.Equal(["ssh 配置里这些主机在用：web、db", "config 第 4 行引用了它", "旁边的 .pub 不是这把钥匙的公钥", "暂不支持这种密钥（rsa1）。"],
            SshMigration.Notes(Item(pub: "mismatch", problem: "rsa1", refs: """[{"file":"/s/config","line":4}]""")));
        Assert.Equal("密钥数据已损坏，无法读取。", SshMigration.Notes(Item(problem: "corrupt"))[1]);
    }

    [Fact]
    public void EnvIssues()
    {
        // "?": a reminder only; "!": has a fix.
        string Ids(SshEnvFacts f, string state = "listening") => string.Join(",", SshEnv.Check(f, SshStatus.Unknown with { State = state, Pipe = @"\\.\pipe\a" })
            .Select(i => i.Id + (i.IsWarning ? "" : "?") + (i.Fix is null ? "" : "!")));
        var u = SshEnvFacts.Unknown;
        Assert.Equal([true, true, true, false, false], new[] { " \"C:\\WINDOWS\\System32\\OpenSSH\\SSH.EXE\" ", "c:/windows/system32/openssh/ssh",
            "D:/Win/System32/OpenSSH/ssh.exe", "D:/Win/System32/OpenSSH/ssh", "\"C:/Windows/System32/OpenSSH/ssh.exe\" -v" }.Select(SshEnv.IsWindowsSsh));
        Assert.Equal("", Ids(u with { AgentService = "running" }));
        Assert.Equal("no_openssh", Ids(u with { WindowsSshFound = false }));
        Assert.Equal("service", Ids(u with { AgentService = "running" }, "conflict"));
        Assert.Equal("pipe_taken", Ids(u, "conflict"));
        Assert.Equal("git_ssh!", Ids(u with { GitFound = true, GitSshCommand = " " }));
        Assert.Equal("", Ids(u with { GitFound = true, GitSshCommand = SshEnv.WindowsSshCommand }));
        Assert.Equal("git_ssh_other?", Ids(u with { GitFound = true, GitSshCommand = "plink" }));
        Assert.Equal("", Ids(u with { SshAuthSockProcess = @"\\.\PIPE\A", SshAuthSockUser = "other" }));
        Assert.Equal("auth_sock", Ids(u with { SshAuthSockUser = "other" }));
    }

    static SshUse Use(string fp = "F", string result = "signed", string kind = "userauth", string host = "h", string[]? chain = null) =>
        new(0, fp, "", "", [.. (chain ?? []).Select(n => new SshProc(1, n, ""))], host, "SHA256:k", "", kind, "", false, result, "");

    [Fact]
    public void HostPatterns()
    {
        Assert.Equal(["a.com", "B.com", "b.com", "*.x"], SshHosts.Parse("a.com，B.com、b.com\n*.x a.com"));
        var fp = "SHA256:" + Convert.ToBase64String(new byte[32]).TrimEnd('=');
        Assert.Null(SshHosts.FirstInvalid([fp, "a?b", "known_hosts:[h]:2222", "10.0.0.*"]));
        Assert.Equal("known_hosts:*.x", SshHosts.FirstInvalid(["ok", "known_hosts:*.x", "a b"]));
        Assert.False(SshHosts.Valid(fp + "=") || SshHosts.Valid("known_hosts:") || SshHosts.Valid(new string('a', 256)));
        Assert.Equal(["h", "SHA256:k"], SshHosts.Suggestions(
            [Use(), Use(host: "H"), Use(host: ""), Use(result: "refused", host: "r"), Use(kind: "sign", host: "s"), Use("G", host: "g")], "F"));
        Assert.Equal("h", SshHosts.Display("known_hosts:h"));
        Assert.Equal("SHA256:AAAAAAAA…AAAAAA", SshHosts.Display(fp));
    }

    [Fact]
    public void NotifierLimits()
    {
        var t = DateTimeOffset.UnixEpoch;
        var n = new SshNotifier();
        Assert.NotNull(n.OnUse(Use(chain: ["Git.exe"]), t));
        Assert.Null(n.OnUse(Use(chain: ["ssh.exe", "", "bash.exe", "git.exe", "code.exe"]), t.AddMinutes(29)));
        Assert.Null(n.OnUse(Use(chain: ["git"]), t.AddMinutes(58)));
        Assert.NotNull(n.OnUse(Use(chain: ["code"]), t.AddMinutes(58)));
        Assert.NotNull(n.OnUse(Use(result: "refused"), t));
        Assert.Null(n.OnUse(Use("other", result: "refused"), t.AddSeconds(59)));
        Assert.NotNull(n.OnKeysNeeded([], t));
        Assert.Null(n.OnKeysNeeded([], t.AddMinutes(4)));
        n.Mode = "all";
        Assert.NotNull(n.OnUse(Use(chain: ["git"]), t.AddMinutes(59)));
        n.Mode = "off";
        Assert.Null(n.OnUse(Use(result: "refused"), t.AddHours(1)) ?? n.OnKeysNeeded([], t.AddHours(1)));
    }
}
