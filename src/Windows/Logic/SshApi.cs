/*
 * Wraps the core's ssh.* calls in typed methods. Each method builds a parameter object and sends
 * it through ICoreCaller.Call with a method name. The returned JSON is then turned into a model
 * with FromJson, or a single field is read from it with JsonRead. No state is kept beyond the core
 * reference, and the class itself imposes no call order.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using LorbeLia.Windows.Interop;

namespace LorbeLia.Windows.Logic;

/// <summary>Typed Rust-SSH boundary. Windows keeps setup/transport only; cores own behavior.</summary>
public sealed class SshApi(ICoreCaller core)
{
    /// <summary>
    /// Only the response's "preserving" flag is returned; the rest of the reply is ignored.
    /// </summary>
    public bool PrepareUpdate(bool keep) => JsonRead.Bool(
        core.Call("ssh.prepare_update", new { keep }), "preserving");
    public SshStatus Status() => SshStatus.FromJson(core.Call("ssh.status", null));
    public SshKeyList Keys() => SshKeyList.FromJson(core.Call("ssh.keys", null));
    /// <summary>
    /// The collection expression copies the mapped uses into a list at once, so later enumeration
    /// does not run the selector again.
    /// </summary>
    public IReadOnlyList<SshUse> Recent(int limit = 50)
        => [.. JsonRead.Arr(core.Call("ssh.recent", new { limit }), "uses").Select(SshUse.FromJson)];
    public SshSelfTest SelfTest() => SshSelfTest.FromJson(core.Call("ssh.selftest", null));
    public SshInspect Inspect(SshSource source, string passphrase = "")
        => SshInspect.FromJson(core.Call("ssh.inspect", source.ToParams(passphrase)));
    public SshStored Import(SshSource source, string passphrase, string title,
        string groupId = "", bool agent = true, string attachmentName = "",
        bool allowDuplicate = false)
    {
        // Starts from the source's path or base64 text and its passphrase. Optional keys are added
        // only when they differ from their defaults, so the core sees them as absent rather than
        // empty.
        var p = source.ToParams(passphrase);
        p["title"] = title;
        p["agent"] = agent;
        if (groupId.Length > 0) { p["group_id"] = groupId; }
        if (attachmentName.Length > 0) { p["attachment_name"] = attachmentName; }
        if (allowDuplicate) { p["allow_duplicate"] = true; }
        return SshStored.FromJson(core.Call("ssh.import", p));
    }
    public SshStored Generate(string type, int bits, string title, string comment = "",
        string groupId = "", bool agent = true)
    {
        var p = new Dictionary<string, object?>
            { ["type"] = type, ["title"] = title, ["agent"] = agent };
        // A bits value of zero or less is left out of the request.
        if (bits > 0) { p["bits"] = bits; }
        if (comment.Length > 0) { p["comment"] = comment; }
        if (groupId.Length > 0) { p["group_id"] = groupId; }
        return SshStored.FromJson(core.Call("ssh.generate", p));
    }
    public string PublicKey(string id)
        => JsonRead.Str(core.Call("ssh.public_key", new { id }), "public_key");
    public void SetAgent(string id, bool enabled)
        => core.Call("ssh.set_agent", new { id, enabled });
    public IReadOnlyList<string> SetHosts(string id, IReadOnlyList<string> hosts)
        => JsonRead.StrArr(core.Call("ssh.set_hosts", new { id, hosts }), "hosts");
    public string Normalize(string id, string passphrase = "")
        => JsonRead.Str(core.Call("ssh.normalize", new { id, passphrase }), "fingerprint");
    public void Export(string id, string format, string passphrase, string path,
        VaultCreds master)
    {
        var p = new Dictionary<string, object?>
            { ["id"] = id, ["format"] = format, ["path"] = path };
        if (passphrase.Length > 0) { p["passphrase"] = passphrase; }
        // master.AddTo is given the request dictionary together with the two key names it may
        // fill.
        master.AddTo(p, "password", "key_file_b64");
        core.Call("ssh.export", p);
    }
    /// <summary>
    /// An empty dir sends null parameters, unlike ConfigTargets, which always sends its path even
    /// when it is empty.
    /// </summary>
    public SshScan Scan(string dir = "")
        => SshScan.FromJson(dir.Length > 0
            ? core.Call("ssh.scan", new { dir })
            : core.Call("ssh.scan", null));
    public SshConfigTargets ConfigTargets(string path = "")
        => SshConfigTargets.FromJson(core.Call("ssh.config_targets", new { path }));
    public string WritePub(string path, string id)
        => JsonRead.Str(core.Call("ssh.write_pub", new { path, id }), "state");
}
