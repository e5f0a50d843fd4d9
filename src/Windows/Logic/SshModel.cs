/*
 * Defines the input shapes for SSH calls. SshSource turns a file path or pasted key text into call
 * parameters. SshHostForm checks host-entry fields against fixed patterns and throws
 * ArgumentException with a user-facing message at the first field that fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LorbeLia.Windows.Logic;

/// <summary>Either a safely read regular file identified by Rust, or pasted text.</summary>
public sealed record SshSource(string Path = "", string Text = "")
{
    public static SshSource File(string path) => new(path, "");
    public static SshSource Pasted(string text) => new("", text);

    public Dictionary<string, object?> ToParams(string passphrase)
    {
        var p = new Dictionary<string, object?>();
        // A non-empty Path wins and Text is then ignored; text is sent as base64 of its UTF-8
        // bytes, so "ab" becomes "YWI=".
        if (Path.Length > 0) { p["path"] = Path; }
        else { p["data_b64"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(Text)); }
        if (passphrase.Length > 0) { p["passphrase"] = passphrase; }
        return p;
    }
}

public sealed record SshHostForm(
    string Alias, string Host, string User, int Port,
    string Jump = "", string HostKeyAlias = "")
{
    /// <summary>
    /// Names are 1 to 63 characters and cannot start with '.' or '-'; \A and \z anchor the whole
    /// string, so a trailing newline also fails.
    /// </summary>
    private static readonly Regex Name = new("\\A[A-Za-z0-9_][A-Za-z0-9._-]{0,62}\\z",
        RegexOptions.CultureInvariant);
    private static readonly Regex Dns = new("\\A[A-Za-z0-9_][A-Za-z0-9._-]{0,252}\\z",
        RegexOptions.CultureInvariant);
    private static readonly Regex JumpPart = new(
        "\\A(?:[A-Za-z0-9_][A-Za-z0-9._-]{0,62}@)?" +
        "(?:[A-Za-z0-9_][A-Za-z0-9._-]{0,252}|\\[[0-9A-Fa-f:]+\\])(?::[0-9]{1,5})?\\z",
        RegexOptions.CultureInvariant);

    public static bool IsAlias(string value) => Name.IsMatch(value);

    public static void Check(SshHostForm host)
    {
        if (!IsAlias(host.Alias))
            throw new ArgumentException("别名只能包含英文字母、数字、点、下划线和短横线。");
        // A host is either a DNS-style name of up to 253 characters or a parsable IP address with
        // no '%' zone suffix.
        if (!Dns.IsMatch(host.Host) && !(System.Net.IPAddress.TryParse(host.Host, out _) &&
                !host.Host.Contains('%')))
            throw new ArgumentException("请输入有效的服务器域名或 IP 地址。");
        if (!Name.IsMatch(host.User)) throw new ArgumentException("请输入有效的 SSH 登录用户名。");
        if (host.Port is < 1 or > 65535) throw new ArgumentException("SSH 端口必须在 1 到 65535 之间。");
        // A jump list is comma-separated and at most 1024 characters. Each part is a name,
        // user@host or user@[IPv6], with an optional port of one to five digits, as in
        // "admin@[::1]:2222,bastion".
        if (host.Jump.Length > 0 && (host.Jump.Length > 1024 ||
            host.Jump.Split(',').Any(part => !JumpPart.IsMatch(part))))
            throw new ArgumentException("跳板机格式应为别名、user@host 或 user@host:port。");
        if (host.HostKeyAlias.Length > 0 && !Dns.IsMatch(host.HostKeyAlias))
            throw new ArgumentException("已有配置的 HostKeyAlias 无法安全迁移。");
    }
}

public sealed record SshManagedIdentity(string PublicId, string Pipe);
