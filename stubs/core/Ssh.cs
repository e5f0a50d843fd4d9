// Replaces the native core library (lorbelia_core): the ssh.* methods (CORE-PROTOCOL §1.2), SSH keys kept
// as vault entries of kind "ssh" (the private key as an attachment, agent use and host rules in a
// KeeAgent.settings attachment), the agent's life (settings ssh_*, grace after an idle lock) and the
// use log (<data_dir>/ssh-log.jsonl).
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Xml;
using System.Xml.Linq;

namespace LorbeLia.Core;

static partial class Core
{
    const string SshSettingsName = "KeeAgent.settings";
    const int SshLogMax = 500;

    static SshAgent? _sshAgent;
    /// <summary>The keys the agent offers; null while none are available (vault locked, no grace).</summary>
    static volatile IReadOnlyList<AgentKey>? _sshKeys;
    static string _sshKeysState = "empty";
    static long _sshGraceUntil;
    static Timer? _sshGraceTimer;
    static readonly Dictionary<string, SshKey.Parsed> SshParsed = new();
    static List<JsonObject>? _sshLog;

    static readonly bool SshArea = SshInit();

    static bool SshInit()
    {
        Unlocked += () => { SshAgentSync(); SshLoad("unlocked"); };
        Saving += _ => SshLoad("changed");
        Locked += SshOnLocked;
        Stopping += () =>
        {
            _sshAgent?.Stop();
            (_sshAgent, _sshKeys, _sshKeysState, _sshGraceUntil, _sshLog) = (null, null, "empty", 0, null);
            _sshGraceTimer?.Dispose();
            SshParsed.Clear();
        };
        // No start hook: the agent follows the settings from the first status call on (both
        // programs make one while starting) and after every settings.set.
        Extend("status", _ => SshAgentSync());
        Extend("settings.set", _ => SshAgentSync());
        Extend("vault.status", _ => SshAgentSync());
        Extend("entry.get", o =>
        {
            if (Str(o, "id") is { Length: > 0 } id && _vault?.Entries.Find(e => e.Id == id) is { Kind: "ssh" } e)
                o["ssh"] = SshInfo(e);
        });
        Extend("diagnostics.get", o => o["ssh"] = SshStatus(new()));
        return Area(
            ("ssh.status", SshStatus), ("ssh.keys", SshKeys), ("ssh.recent", SshRecent), ("ssh.selftest", SshSelfTest),
            ("ssh.inspect", SshInspect), ("ssh.import", SshImport), ("ssh.generate", SshGenerate),
            ("ssh.public_key", p => new JsonObject { ["public_key"] = SshPublicLine(SshOf(SshEntry(p))) }),
            ("ssh.set_agent", SshSetAgent), ("ssh.set_hosts", SshSetHosts), ("ssh.normalize", SshNormalize),
            ("ssh.export", SshExport), ("ssh.scan", SshScan), ("ssh.config_targets", SshConfigTargets),
            ("ssh.write_pub", SshWritePub),
            // The agent runs inside this process, so an update cannot keep it alive.
            ("ssh.prepare_update", _ => new JsonObject { ["preserving"] = false }));
    }

    // ---- the agent's life ----

    static string SshHome => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    static string SshKnownHosts => Path.Combine(SshHome, ".ssh", "known_hosts");

    /// <summary>
    /// Where the agent listens: the ssh_agent_pipe setting, else the OpenSSH agent pipe on Windows
    /// and a socket in data_dir elsewhere (a Windows pipe name given there becomes a socket in data_dir).
    /// </summary>
    static string SshPipe
    {
        get
        {
            var p = Setting("ssh_agent_pipe");
            if (OperatingSystem.IsWindows()) return p.Length > 0 ? p : @"\\.\pipe\openssh-ssh-agent";
            if (p.StartsWith(@"\\.\pipe\", StringComparison.OrdinalIgnoreCase)) p = Path.Combine(DataDir, p[9..] + ".sock");
            return p.Length > 0 ? p : Path.Combine(DataDir, "ssh-agent.sock");
        }
    }

    /// <summary>Starts, stops or moves the agent to match the settings.</summary>
    static void SshAgentSync()
    {
        bool on = Setting("ssh_agent") == "on";
        var a = _sshAgent;
        if (on && a is not null && a.Path == SshPipe && a.State == "listening") return;
        if (!on && a is null) return;
        a?.Stop();
        _sshAgent = null;
        if (on)
        {
            a = new SshAgent(() => _sshKeys, () => Setting("ssh_allow_forwarding") == "on", SshUsed, SshKeysNeeded, SshKnownHosts);
            a.Start(SshPipe);
            _sshAgent = a;
        }
        Emit("ssh.agent", new JsonObject { ["state"] = a?.State ?? "stopped", ["pipe"] = a?.Path ?? SshPipe, ["error"] = a?.Error ?? "" });
    }

    static void SshUsed(JsonObject use, bool signed)
    {
        lock (SshParsed)
        {
            var log = SshLogLoad();
            log.Add((JsonObject)use.DeepClone());
            if (log.Count > SshLogMax) log.RemoveRange(0, log.Count - SshLogMax);
            try { File.WriteAllLines(Path.Combine(DataDir, "ssh-log.jsonl"), log.Select(u => u.ToJsonString())); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        use["suppressed"] = 0;
        Emit(signed ? "ssh.used" : "ssh.refused", use);
    }

    static void SshKeysNeeded(JsonArray client)
    {
        Emit("ssh.keys_needed", new JsonObject { ["client"] = client.DeepClone() });
    }

    static List<JsonObject> SshLogLoad()
    {
        if (_sshLog is { } l) return l;
        var path = Path.Combine(DataDir, "ssh-log.jsonl");
        l = [];
        try
        {
            if (File.Exists(path))
                foreach (var line in File.ReadLines(path))
                    try { if (JsonNode.Parse(line) is JsonObject o) l.Add(o); } catch (System.Text.Json.JsonException) { }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        return _sshLog = l;
    }

    /// <summary>Reloads the agent's keys from the open vault.</summary>
    static void SshLoad(string reason)
    {
        if (_vault is not { } v) return;
        var keys = new List<AgentKey>();
        foreach (var e in v.Entries.Where(e => e.Kind == "ssh" && !v.InTrash(e)))
        {
            var k = SshOf(e);
            if (k.Agent && k.Parsed?.Key is { } key) keys.Add(new(key, e.Id, e.Title, k.Hosts));
        }
        _sshGraceTimer?.Dispose();
        var was = (_sshKeys?.Count ?? -1, _sshKeysState);
        (_sshKeys, _sshKeysState, _sshGraceUntil) = (keys, keys.Count > 0 ? "loaded" : "empty", 0);
        if (was != (keys.Count, _sshKeysState)) SshKeysEvent(reason);
    }

    static void SshOnLocked(string reason)
    {
        SshParsed.Clear();
        var ttl = SettingInt("ssh_key_ttl_s");
        if (reason == "idle" && ttl > 0 && _sshKeys is { Count: > 0 })
        {
            (_sshKeysState, _sshGraceUntil) = ("grace", Now() + ttl);
            _sshGraceTimer = new Timer(_ =>
            {
                lock (Gate)
                    if (_sshKeysState == "grace" && Now() >= _sshGraceUntil) SshClear("expired");
            }, null, ttl * 1000L, Timeout.Infinite);
            SshKeysEvent(reason);
        }
        else SshClear(reason);
    }

    static void SshClear(string reason)
    {
        _sshGraceTimer?.Dispose();
        (_sshKeys, _sshKeysState, _sshGraceUntil) = (null, "empty", 0);
        SshKeysEvent(reason);
    }

    static void SshKeysEvent(string reason) => Emit("ssh.keys", new JsonObject
    {
        ["state"] = _sshAgent?.State ?? "stopped", ["count"] = _sshKeys?.Count ?? 0,
        ["keys_state"] = _sshKeysState, ["reason"] = reason, ["expires_at"] = _sshGraceUntil,
    });

    // ---- keys in entries ----

    /// <summary>What an ssh entry holds: its key attachment, agent flag, host rules, and any problem.</summary>
    sealed class SshEntryKey
    {
        public required Entry Entry;
        public string Attachment = "", Problem = "", Reason = "";
        public bool Agent;
        public List<string> Hosts = [];
        public SshKey.Parsed? Parsed;
        public XDocument? Settings;
    }

    static SshEntryKey SshOf(Entry e)
    {
        var k = new SshEntryKey { Entry = e };
        if (e.Attachments.Find(a => a.Name == SshSettingsName) is { } s)
            try { k.Settings = XDocument.Load(new MemoryStream(s.Data)); } catch (XmlException) { }
        string El(string name) => k.Settings?.Root?.Descendants().FirstOrDefault(x => x.Name.LocalName == name)?.Value.Trim() ?? "";
        if (k.Settings is null) k.Problem = "missing_settings";
        k.Agent = El("AllowUseOfSshKey") == "true" && El("AddAtDatabaseOpen") != "false";
        k.Hosts = k.Settings?.Root?.Element("Hosts")?.Elements("Host").Select(h => h.Value.Trim()).Where(h => h.Length > 0).ToList() ?? [];
        if (El("SelectedType") == "file") { k.Problem = "external_file"; return k; }
        var name = El("AttachmentName");
        var att = name.Length > 0 ? e.Attachments.Find(a => a.Name == name)
            : e.Attachments.Find(a => a.Name != SshSettingsName && a.Data.Length <= 64 * 1024
                && Encoding.UTF8.GetString(a.Data).Contains("PRIVATE KEY-----"));
        if (att is null) { k.Problem = "missing_key"; return k; }
        k.Attachment = att.Name;
        try
        {
            k.Parsed = SshParse(att.Data, e.Password);
            if (k.Parsed.Key is null) k.Problem = "needs_passphrase";
        }
        catch (SshKeyException x)
        {
            (k.Problem, k.Reason) = x.Reason == "too_large" ? ("too_large", "")
                : x.Code == "SSH_KEY_UNSUPPORTED" ? ("unsupported", x.Reason) : ("corrupt", x.Reason);
        }
        return k;
    }

    /// <summary>Parses with a cache: an encrypted key costs a key derivation per try.</summary>
    static SshKey.Parsed SshParse(byte[] data, string passphrase)
    {
        var id = Convert.ToHexString(SHA256.HashData([.. data, 0, .. Encoding.UTF8.GetBytes(passphrase)]));
        lock (SshParsed)
            if (SshParsed.TryGetValue(id, out var hit)) return hit;
        var p = SshKey.Read(data, passphrase);
        lock (SshParsed) SshParsed[id] = p;
        return p;
    }

    static string SshPublicLine(SshEntryKey k) => k.Parsed?.Key is { } key ? key.PublicLine
        : k.Parsed?.Blob is { } blob ? SshKey.Describe(blob).Algo + " " + Convert.ToBase64String(blob)
        : throw new CoreError("SSH_KEY_INVALID", "the entry holds no readable key", 0, new JsonObject { ["reason"] = k.Problem });

    static JsonObject SshInfo(Entry e)
    {
        var k = SshOf(e);
        var blob = k.Parsed?.Blob;
        var (algo, bits) = blob is null ? ("", 0) : SshKey.Describe(blob);
        var fp = blob is null ? "" : SshKey.Fp(blob);
        var loaded = _sshKeys?.Any(a => a.EntryId == e.Id) == true;
        long lastUsed;
        lock (SshParsed) lastUsed = SshLogLoad().Where(u => Str(u, "entry_id") == e.Id && Str(u, "result") == "signed").Select(u => Long(u, "at")).DefaultIfEmpty().Max();
        return new JsonObject
        {
            ["entry_id"] = e.Id, ["title"] = e.Title, ["group_path"] = SshGroupPath(e.GroupId),
            ["key_attachment"] = k.Attachment, ["algo"] = algo, ["bits"] = bits, ["fingerprint"] = fp,
            ["comment"] = k.Parsed?.Key?.Comment ?? k.Parsed?.Comment ?? "",
            ["public_key"] = blob is null ? "" : SshPublicLine(k), ["agent"] = k.Agent, ["loaded"] = loaded,
            ["source_format"] = k.Parsed?.Format ?? "", ["encrypted"] = k.Parsed?.Encrypted ?? false,
            ["problem"] = k.Problem, ["reason"] = k.Reason, ["last_used_at"] = lastUsed,
            ["expires_at"] = loaded ? _sshGraceUntil : 0, ["hosts"] = SshArr(k.Hosts),
        };
    }

    static JsonArray SshArr(IEnumerable<string> items) => new([.. items.Select(s => (JsonNode?)s)]);

    static string SshGroupPath(string groupId)
    {
        var v = V();
        var names = new List<string>();
        for (var g = v.Groups.Find(x => x.Id == groupId); g is not null && g.Id != v.RootId && names.Count < 64;
             g = v.Groups.Find(x => x.Id == g.ParentId))
            names.Insert(0, g.Name);
        return string.Join("/", names);
    }

    static Entry SshEntry(JsonObject p)
    {
        var e = V().Entry(Req(p, "id"));
        return e.Kind == "ssh" ? e : throw Bad("not an SSH key entry");
    }

    /// <summary>Writes the KeeAgent.settings attachment (agent flag, key location, host rules).</summary>
    static void SshWriteSettings(Entry e, string attachment, bool agent, IReadOnlyList<string> hosts)
    {
        var doc = new XDocument(new XElement("EntrySettings",
            new XElement("AllowUseOfSshKey", agent ? "true" : "false"),
            new XElement("AddAtDatabaseOpen", agent ? "true" : "false"),
            new XElement("RemoveAtDatabaseClose", "true"),
            new XElement("Location", new XElement("SelectedType", "attachment"), new XElement("AttachmentName", attachment)),
            new XElement("Hosts", hosts.Select(h => new XElement("Host", h)))));
        var data = Encoding.UTF8.GetBytes(doc.Declaration + doc.ToString());
        e.Attachments.RemoveAll(a => a.Name == SshSettingsName);
        e.Attachments.Add(new Attachment { Name = SshSettingsName, Data = data });
        e.ModifiedAt = Now();
    }

    // ---- handlers ----

    static JsonNode SshStatus(JsonObject _)
    {
        SshAgentSync();
        var a = _sshAgent;
        return new JsonObject
        {
            ["supported"] = true, ["enabled"] = Setting("ssh_agent") == "on", ["state"] = a?.State ?? "stopped",
            ["pipe"] = a?.Path ?? SshPipe, ["error"] = a?.Error ?? "", ["keys_loaded"] = _sshKeys?.Count ?? 0,
            ["keys_state"] = _sshKeysState, ["expires_at"] = _sshGraceUntil, ["vault_unlocked"] = IsUnlocked,
            ["ttl_s"] = SettingInt("ssh_key_ttl_s"), ["allow_forwarding"] = Setting("ssh_allow_forwarding") == "on",
            ["connections"] = a?.Connections ?? 0,
        };
    }

    static JsonNode SshKeys(JsonObject _)
    {
        var keys = new JsonArray();
        if (_vault is { } v)
            foreach (var e in v.Entries.Where(e => e.Kind == "ssh" && !v.InTrash(e))) keys.Add((JsonNode)SshInfo(e));
        else
            foreach (var k in _sshKeys ?? [])
                keys.Add((JsonNode)new JsonObject
                {
                    ["entry_id"] = k.EntryId, ["title"] = k.Title, ["algo"] = k.Key.Algo, ["bits"] = k.Key.Bits,
                    ["fingerprint"] = k.Key.Fingerprint, ["comment"] = k.Key.Comment, ["public_key"] = k.Key.PublicLine,
                    ["agent"] = true, ["loaded"] = true, ["expires_at"] = _sshGraceUntil, ["hosts"] = SshArr(k.Hosts),
                });
        return new JsonObject { ["vault_unlocked"] = IsUnlocked, ["keys"] = keys };
    }

    static JsonNode SshRecent(JsonObject p)
    {
        var limit = (int)Math.Clamp(Long(p, "limit", 50), 1, SshLogMax);
        lock (SshParsed)
            return new JsonObject { ["uses"] = new JsonArray([.. SshLogLoad().AsEnumerable().Reverse().Take(limit).Select(u => (JsonNode?)u.DeepClone())]) };
    }

    static JsonNode SshSelfTest(JsonObject _)
    {
        SshAgentSync();
        var r = new JsonObject { ["ok"] = false, ["listed"] = 0, ["fingerprints"] = new JsonArray(), ["error"] = "" };
        if (_sshAgent is not { State: "listening" } a) { r["error"] = "SSH agent is not running"; return r; }
        try
        {
            using Stream s = OperatingSystem.IsWindows() ? SshPipeClient(a.Path) : SshSocketClient(a.Path);
            var head = new byte[4];
            var mark = new SshWriter().Byte(27).Str(SshAgent.SelfTestExtension).ToArray();
            s.Write([.. new SshWriter().U32((uint)mark.Length).ToArray(), .. mark, 0, 0, 0, 1, 11]);
            s.ReadExactly(head);
            s.ReadExactly(new byte[System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(head)]);
            s.ReadExactly(head);
            var msg = new byte[System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(head)];
            s.ReadExactly(msg);
            var rd = new SshReader(msg);
            if (rd.Byte() != 12) throw new FormatException("unexpected agent reply");
            var n = rd.U32();
            var fps = new JsonArray();
            for (uint i = 0; i < n; i++) { fps.Add((JsonNode)SshKey.Fp(rd.Str())); rd.Str(); }
            (r["ok"], r["listed"], r["fingerprints"]) = (true, (int)n, fps);
        }
        catch (Exception e) when (e is IOException or SocketException or FormatException or TimeoutException or UnauthorizedAccessException)
        {
            r["error"] = e.Message;
        }
        return r;
    }

    static Stream SshSocketClient(string path)
    {
        var s = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified) { ReceiveTimeout = 5000 };
        s.Connect(new UnixDomainSocketEndPoint(path));
        return new NetworkStream(s, ownsSocket: true);
    }

    static Stream SshPipeClient(string path)
    {
        var c = new System.IO.Pipes.NamedPipeClientStream(".", path.Replace(@"\\.\pipe\", ""), System.IO.Pipes.PipeDirection.InOut);
        c.Connect(5000);
        return c;
    }

    /// <summary>The key file or pasted text of ssh.inspect / ssh.import.</summary>
    static byte[] SshSource(JsonObject p)
    {
        try
        {
            if (Str(p, "path") is { Length: > 0 } path)
            {
                var info = new FileInfo(path);
                if (!info.Exists) throw NotFound("file");
                if (info.Length > 64 * 1024) throw new CoreError("SSH_KEY_INVALID", "file too large", 0, new JsonObject { ["reason"] = "too_large" });
                return File.ReadAllBytes(path);
            }
            return Convert.FromBase64String(Req(p, "data_b64"));
        }
        catch (FormatException) { throw Bad("data_b64 is not base64"); }
    }

    static CoreError SshError(SshKeyException e) =>
        new(e.Code, e.Message, 0, new JsonObject { ["reason"] = e.Reason, ["wrong"] = e.Wrong });

    static SshKey.Parsed SshRead(byte[] data, string passphrase)
    {
        try { return SshKey.Read(data, passphrase); }
        catch (SshKeyException e) { throw SshError(e); }
    }

    /// <summary>Entries that hold the key with this public blob.</summary>
    static List<Entry> SshHolders(byte[] blob) => _vault is not { } v ? []
        : [.. v.Entries.Where(e => e.Kind == "ssh" && !v.InTrash(e) && SshOf(e).Parsed?.Blob is { } b && b.AsSpan().SequenceEqual(blob))];

    static JsonArray SshInVault(byte[]? blob) => blob is null ? []
        : new([.. SshHolders(blob).Select(e => (JsonNode?)new JsonObject { ["entry_id"] = e.Id, ["title"] = e.Title })]);

    static JsonNode SshInspect(JsonObject p)
    {
        var k = SshRead(SshSource(p), Str(p, "passphrase"));
        var (algo, bits) = k.Blob is null ? ("", 0) : SshKey.Describe(k.Blob);
        return new JsonObject
        {
            ["format"] = k.Format, ["encrypted"] = k.Encrypted, ["cipher"] = k.Cipher, ["kdf"] = k.Kdf,
            ["needs_passphrase"] = k.NeedsPassphrase, ["wrong_passphrase"] = k.WrongPassphrase,
            ["algo"] = algo, ["bits"] = bits, ["fingerprint"] = k.Blob is null ? "" : SshKey.Fp(k.Blob),
            ["comment"] = k.Key?.Comment ?? k.Comment, ["public_key"] = k.Key?.PublicLine ?? "",
            ["in_vault"] = SshInVault(k.Blob),
        };
    }

    /// <summary>Adds a new ssh entry holding the key (unencrypted OpenSSH) and returns the SshStored reply.</summary>
    static JsonNode SshStore(JsonObject p, SshKey key, string attachment)
    {
        var v = V();
        var groupId = Str(p, "group_id") is { Length: > 0 } g ? v.Group(g).Id : v.RootId;
        if (attachment.Length == 0 || attachment == SshSettingsName)
            attachment = key.Algo switch { "ssh-ed25519" => "id_ed25519", "ssh-rsa" => "id_rsa", _ => "id_ecdsa" };
        var now = Now();
        var e = new Entry
        {
            Id = NewId(), GroupId = groupId, Kind = "ssh", Title = Str(p, "title") is { Length: > 0 } t ? t : key.Comment,
            CreatedAt = now, ModifiedAt = now,
        };
        e.Attachments.Add(new Attachment { Name = attachment, Data = Encoding.UTF8.GetBytes(key.ToOpenSsh()) });
        SshWriteSettings(e, attachment, Bool(p, "agent"), []);
        v.Entries.Add(e);
        Save("ssh");
        return new JsonObject
        {
            ["id"] = e.Id, ["fingerprint"] = key.Fingerprint, ["public_key"] = key.PublicLine,
            ["algo"] = key.Algo, ["bits"] = key.Bits, ["attachment_name"] = attachment,
        };
    }

    static JsonNode SshImport(JsonObject p)
    {
        V();
        var k = SshRead(SshSource(p), Str(p, "passphrase"));
        if (k.Key is null)
            throw new CoreError("SSH_KEY_PASSPHRASE", k.WrongPassphrase ? "wrong passphrase" : "the key needs its passphrase", 0,
                new JsonObject { ["reason"] = k.WrongPassphrase ? "wrong_passphrase" : "needs_passphrase", ["wrong"] = k.WrongPassphrase });
        if (!Bool(p, "allow_duplicate") && SshHolders(k.Key.Blob).FirstOrDefault() is { } dup)
            throw new CoreError("SSH_KEY_DUPLICATE", "this key is already in the vault", 0,
                new JsonObject { ["entry_id"] = dup.Id, ["duplicate_id"] = dup.Id, ["title"] = dup.Title, ["reason"] = "duplicate" });
        var name = Str(p, "attachment_name");
        if (name.Length == 0 && Str(p, "path") is { Length: > 0 } path) name = Path.GetFileName(path);
        return SshStore(p, k.Key, name);
    }

    static JsonNode SshGenerate(JsonObject p)
    {
        V();
        try { return SshStore(p, SshKey.Generate(Req(p, "type"), (int)Long(p, "bits"), Str(p, "comment")), ""); }
        catch (SshKeyException) { throw Bad("unsupported key type or size"); }
    }

    static JsonNode? SshSetAgent(JsonObject p)
    {
        var k = SshOf(SshEntry(p));
        SshWriteSettings(k.Entry, k.Attachment, Bool(p, "enabled"), k.Hosts);
        Save("ssh");
        return null;
    }

    static JsonNode SshSetHosts(JsonObject p)
    {
        var k = SshOf(SshEntry(p));
        var hosts = StrList(p, "hosts").Select(h => h.Trim()).Where(h => h.Length > 0).Distinct(StringComparer.Ordinal).ToList();
        if (hosts.Count > 32) throw Bad("at most 32 host patterns");
        if (hosts.FirstOrDefault(h => !SshHostValid(h)) is { } bad)
            throw new CoreError("INVALID_ARGUMENT", "bad host pattern: " + bad, 0, new JsonObject { ["reason"] = "bad_host", ["host"] = bad });
        SshWriteSettings(k.Entry, k.Attachment, k.Agent, hosts);
        Save("ssh");
        return new JsonObject { ["hosts"] = SshArr(hosts) };
    }

    /// <summary>The host pattern rule the UI checks too: SHA256 host-key fingerprint, known_hosts:exact host, or a glob.</summary>
    static bool SshHostValid(string p)
    {
        if (p.Length > 255) return false;
        if (p.StartsWith("SHA256:", StringComparison.Ordinal))
        {
            try { return p.Length == 50 && Convert.FromBase64String(p[7..] + "=").Length == 32; }
            catch (FormatException) { return false; }
        }
        if (p.StartsWith("known_hosts:", StringComparison.Ordinal))
        {
            p = p[12..];
            if (p.Length == 0 || p.Contains('*') || p.Contains('?')) return false;
        }
        return p.All(c => char.IsAsciiLetterOrDigit(c) || ".-_*?:[]".Contains(c));
    }

    static JsonNode SshNormalize(JsonObject p)
    {
        var e = SshEntry(p);
        var k = SshOf(e);
        var att = e.Attachments.Find(a => a.Name == k.Attachment) ?? throw new CoreError("SSH_KEY_INVALID", "no key attachment", 0, new JsonObject { ["reason"] = k.Problem });
        var pass = Str(p, "passphrase") is { Length: > 0 } given ? given : e.Password;
        var parsed = SshRead(att.Data, pass);
        if (parsed.Key is null)
            throw new CoreError("SSH_KEY_PASSPHRASE", "wrong passphrase", 0, new JsonObject { ["reason"] = "wrong_passphrase", ["wrong"] = parsed.WrongPassphrase });
        if (parsed.Encrypted || k.Settings is null)
        {
            if (parsed.Encrypted) att.Data = Encoding.UTF8.GetBytes(parsed.Key.ToOpenSsh());
            if (k.Settings is null) SshWriteSettings(e, att.Name, k.Agent, k.Hosts);
            e.ModifiedAt = Now();
            Save("ssh");
        }
        return new JsonObject { ["fingerprint"] = parsed.Key.Fingerprint };
    }

    static JsonNode? SshExport(JsonObject p)
    {
        var e = SshEntry(p);
        CheckMaster(Creds.From(p));
        var key = SshOf(e).Parsed?.Key ?? throw new CoreError("SSH_KEY_PASSPHRASE", "remove the key's own passphrase first", 0,
            new JsonObject { ["reason"] = "needs_passphrase", ["wrong"] = false });
        var pass = Str(p, "passphrase");
        string text;
        try
        {
            text = Req(p, "format") switch
            {
                "openssh" => key.ToOpenSsh(pass),
                "pkcs8" => key.ToPkcs8(pass),
                "pem" when pass.Length == 0 => key.ToPem(),
                "pem" => throw Bad("the pem format takes no passphrase"),
                var f => throw Bad("unknown format: " + f),
            };
        }
        catch (SshKeyException x) { throw SshError(x); }
        SshWriteFile(Req(p, "path"), text);
        return null;
    }

    static void SshWriteFile(string path, string text)
    {
        var opts = new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write };
        if (!OperatingSystem.IsWindows()) opts.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        using var f = new FileStream(path, opts);
        f.Write(Encoding.UTF8.GetBytes(text));
    }

    static JsonNode SshWritePub(JsonObject p)
    {
        var path = Req(p, "path");
        var line = SshPublicLine(SshOf(SshEntry(p)));
        if (File.Exists(path))
        {
            var have = File.ReadAllText(path).Split([' ', '\t', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries);
            return new JsonObject { ["state"] = have.Length >= 2 && have[1] == line.Split(' ')[1] ? "same" : "different" };
        }
        File.WriteAllText(path, line + "\n");
        return new JsonObject { ["state"] = "created" };
    }

    static JsonNode SshScan(JsonObject p)
    {
        var dir = Str(p, "dir") is { Length: > 0 } d ? Path.GetFullPath(d) : Path.Combine(SshHome, ".ssh");
        var config = new SshConfig(Path.Combine(dir, "config"), SshHome);
        var cmp = OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        var identities = config.Blocks.SelectMany(b => b.Options.Where(o => o.Key == "identityfile")
            .Select(o => (Block: b, Opt: o, Path: config.Expand(o.Value)))).ToList();
        var items = new JsonArray();
        int skipped = 0;
        string[] files = Directory.Exists(dir) ? Directory.GetFiles(dir) : [];
        foreach (var f in files.Order())
        {
            byte[] data;
            try { data = new FileInfo(f).Length <= 64 * 1024 && !f.EndsWith(".pub") ? File.ReadAllBytes(f) : []; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { data = []; }
            var text = Encoding.UTF8.GetString(data);
            if (!text.Contains("PRIVATE KEY-----") && !text.StartsWith("PuTTY-User-Key-File")) { skipped++; continue; }
            SshKey.Parsed? k = null;
            string problem = "";
            try { k = SshKey.Read(data); }
            catch (SshKeyException x) { problem = x.Code == "SSH_KEY_INVALID" ? "corrupt" : x.Reason; }
            var pub = f + ".pub";
            string pubState = "missing";
            if (File.Exists(pub))
            {
                var words = File.ReadAllText(pub).Split([' ', '\t', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries);
                pubState = k?.Blob is null ? "unverified"
                    : words.Length >= 2 && words[1] == Convert.ToBase64String(k.Blob) ? "ok" : "mismatch";
            }
            var refs = identities.Where(i => string.Equals(i.Path, Path.GetFullPath(f), cmp)).ToList();
            var (algo, bits) = k?.Blob is null ? ("", 0) : SshKey.Describe(k.Blob);
            var inVault = SshInVault(k?.Blob);
            items.Add((JsonNode)new JsonObject
            {
                ["path"] = f, ["format"] = k?.Format ?? "", ["encrypted"] = k?.Encrypted ?? false, ["algo"] = algo, ["bits"] = bits,
                ["fingerprint"] = k?.Blob is null ? "" : SshKey.Fp(k.Blob), ["comment"] = k?.Comment ?? "",
                ["pub_path"] = pub, ["pub_state"] = pubState,
                ["config_hosts"] = SshArr(refs.SelectMany(r => r.Block.Patterns).Where(h => !h.StartsWith('!')).Distinct()),
                ["referenced_by"] = new JsonArray([.. refs.Select(r => (JsonNode?)new JsonObject { ["file"] = r.Opt.File, ["line"] = r.Opt.Line })]),
                ["problem"] = problem, ["in_vault"] = inVault,
                // The same facts under the second item shape the UI knows.
                ["kind"] = k?.Format ?? "", ["alg"] = algo, ["reason"] = problem,
                ["state"] = problem.Length > 0 ? "unsupported" : inVault.Count > 0 ? "in_vault" : "importable",
            });
        }
        var hosts = new JsonArray();
        foreach (var b in config.Blocks.Where(b => b.Patterns.Any(a => !a.StartsWith('!') && !a.Contains('*') && !a.Contains('?'))))
        {
            string Opt(string key) => b.Options.FirstOrDefault(o => o.Key == key)?.Value ?? "";
            hosts.Add((JsonNode)new JsonObject
            {
                ["aliases"] = SshArr(b.Patterns.Where(a => !a.StartsWith('!') && !a.Contains('*') && !a.Contains('?'))),
                ["host_name"] = Opt("hostname"), ["user"] = Opt("user"), ["port"] = Opt("port"),
                ["identity_files"] = SshArr(b.Options.Where(o => o.Key == "identityfile").Select(o => o.Value)),
            });
        }
        return new JsonObject
        {
            ["dir"] = dir, ["items"] = items, ["skipped"] = skipped, ["vault_unlocked"] = IsUnlocked,
            ["config_hosts"] = hosts, ["config_partial"] = config.Partial,
        };
    }

    static JsonNode SshConfigTargets(JsonObject p)
    {
        var path = Str(p, "path") is { Length: > 0 } given ? given : Path.Combine(SshHome, ".ssh", "config");
        var config = new SshConfig(path, SshHome);
        var targets = new JsonArray();
        foreach (var alias in config.Aliases)
        {
            var host = config.Effective(alias, "hostname") is { Length: > 0 } h ? h.Replace("%h", alias) : alias;
            var port = int.TryParse(config.Effective(alias, "port"), out var n) ? n : 22;
            var lookup = config.Effective(alias, "hostkeyalias") is { Length: > 0 } ka ? ka : host;
            var form = port == 22 ? lookup : $"[{lookup}]:{port}";
            var files = config.Effective(alias, "userknownhostsfile") is { Length: > 0 } kh
                ? kh.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(f => config.Expand(f)) : [SshKnownHosts];
            targets.Add((JsonNode)new JsonObject
            {
                ["alias"] = alias, ["host_name"] = host, ["port"] = port,
                ["known_host"] = files.Any(f => KnownHosts.Has(f, form, null)) ? form : "",
            });
        }
        return new JsonObject { ["targets"] = targets, ["partial"] = config.Partial };
    }
}
