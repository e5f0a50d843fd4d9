/*
 * Turns probe results (SshEnvFacts) and the agent's SshStatus into a list of SshEnvIssue entries
 * without querying the system itself. Check runs its tests in a fixed order: missing Windows
 * OpenSSH, a pipe conflict, Git's ssh choice, then SSH_AUTH_SOCK, so the returned list follows
 * that order. IsWindowsSsh is the helper that judges Git's configured command. With
 * SshEnvFacts.Unknown, only the conflict test can still raise an issue, and only if the status
 * says so.
 */
namespace LorbeLia.Windows.Logic;

/// <summary>
/// SSH 代理所在机器环境的判断——Git for Windows 是不是用了别的 ssh、
/// 代理管道被谁占了、Windows 自带的 OpenSSH 客户端在不在。纯函数：传进去的是
/// <see cref="SshEnvFacts"/>（怎么探测由调用方决定），判断本身沾不到系统。
/// </summary>
public static class SshEnv
{
    /// <summary>
    /// Windows 自带 OpenSSH 客户端的路径。
    /// 一律用正斜杠（<c>IsWindowsSsh</c> 比较前把反斜杠换成了正斜杠）。
    /// </summary>
    public const string WindowsSshCommand = "C:/Windows/System32/OpenSSH/ssh.exe";

    /// <summary>"让 Git 改用 Windows 自带的 OpenSSH"这个问题的编号，也是它的修复动作。</summary>
    public const string FixGitSsh = "git_ssh";

    /// <summary>这条命令是不是 Windows 自带的 OpenSSH（忽略大小写、正反斜杠、包在引号里的路径都认）。</summary>
    public static bool IsWindowsSsh(string? command)
    {
        // Null, empty or whitespace counts as "not Windows ssh". Check handles a blank Git command
        // on its own before calling this.
        if (string.IsNullOrWhiteSpace(command)) return false;
        // Whitespace is trimmed before quotes, so " \"C:\\Windows\\System32\\OpenSSH\\ssh.exe\" "
        // becomes C:/Windows/System32/OpenSSH/ssh.exe. Only quotes at the two ends are removed.
        var path = command.Trim().Trim('"', '\'').Replace('\\', '/');
        // Three forms match, all ignoring case: the constant, the same path without .exe, or any
        // path ending in /System32/OpenSSH/ssh.exe, such as D:/Windows/System32/OpenSSH/ssh.exe.
        return path.Equals(WindowsSshCommand, StringComparison.OrdinalIgnoreCase)
            || path.Equals("C:/WINDOWS/System32/OpenSSH/ssh", StringComparison.OrdinalIgnoreCase)
            || path.EndsWith("/System32/OpenSSH/ssh.exe", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>从探测结果里找出环境问题。</summary>
    public static IReadOnlyList<SshEnvIssue> Check(SshEnvFacts f, SshStatus status)
    {
        var issues = new List<SshEnvIssue>();
        if (!f.WindowsSshFound)
            issues.Add(new SshEnvIssue("no_openssh", true,
                "没有找到 Windows 自带的 OpenSSH 客户端",
                "在“设置 → 系统 → 可选功能”里添加“OpenSSH 客户端”。"));
        // A conflict is blamed on the Windows agent service only when AgentService is exactly
        // "running". Otherwise the generic pipe_taken issue names status.Pipe.
        if (status.State == "conflict")
        {
            issues.Add(f.AgentService == "running"
                ? new SshEnvIssue("service", true,
                    "Windows 的 OpenSSH Authentication Agent 服务占用了代理管道",
                    "停止并禁用这个服务（需要管理员权限），LorbeLia 才能接管 ssh 的默认代理地址。也可以改用别的管道名，再在 ssh 配置里写 IdentityAgent。")
                : new SshEnvIssue("pipe_taken", true, "代理管道已被其它程序占用", Strings.SshEnvPipeTakenText(status.Pipe)));
        }
        // Git is judged only when found. A blank command means Git's bundled ssh and yields the
        // fixable git_ssh warning. A non-Windows command yields only a non-warning notice, and
        // Windows ssh yields nothing.
        if (f.GitFound)
        {
            if (string.IsNullOrWhiteSpace(f.GitSshCommand))
                issues.Add(new SshEnvIssue(FixGitSsh, true,
                    "Git 用的是自带的 ssh，连不上这个代理",
                    "Git for Windows 自带的 ssh 不认 Windows 命名管道。让 Git 改用 Windows 自带的 OpenSSH 后，git pull / push 就能用密码库里的密钥。",
                    FixGitSsh));
            else if (!IsWindowsSsh(f.GitSshCommand))
                issues.Add(new SshEnvIssue("git_ssh_other", false, "Git 指定了别的 ssh 程序", Strings.SshEnvGitOtherText(f.GitSshCommand)));
        }
        // The process-level value wins over the user-level one. A value naming the agent's own
        // pipe, compared ignoring case, is not an issue.
        var authSock = f.SshAuthSockProcess ?? f.SshAuthSockUser;
        if (!string.IsNullOrWhiteSpace(authSock) && !string.Equals(authSock, status.Pipe, StringComparison.OrdinalIgnoreCase))
            issues.Add(new SshEnvIssue("auth_sock", true, "SSH_AUTH_SOCK 指向了别的代理", Strings.SshEnvAuthSockText(authSock)));
        return issues;
    }
}

/// <summary>一次探测看到的事实。</summary>
// GitSshCommand 没探到是 null。
public sealed record SshEnvFacts(
    bool GitFound, string? GitSshCommand,
    bool WindowsSshFound, string WindowsSshVersion,
    string AgentService, string? SshAuthSockProcess, string? SshAuthSockUser)
{
    /// <summary>还没探测过时的默认值：什么都不算出问题。</summary>
    public static readonly SshEnvFacts Unknown = new(
        false, null, true, "", "unknown", null, null);
}

/// <summary>一条环境问题（<see cref="SshEnv.Check"/>）。</summary>
// IsWarning：会让 ssh 连不上；不是警告的那档只是提醒。
public sealed record SshEnvIssue(
    string Id, bool IsWarning, string Title, string Text, string? Fix = null);
