/*
 * Builds the zh-CN interface text that needs numbers, names, paths or times spliced in, grouped by
 * screen: update, vault, health, backup and import, and SSH. Every member is a pure function of
 * its arguments. Optional parts, such as a mandatory marker, a reason or a clear-after note, are
 * appended only when their value is non-empty or above zero. Times are rendered through the shared
 * local clock helper, and lists through the shared joiner. SSH messages fall back to shortened
 * fingerprints when a title or host is blank.
 */
using System.Globalization;
using LorbeLia.Windows.Logic;

namespace LorbeLia.Windows;

/// <summary>
/// 带数字、名字、路径的界面文字（zh-CN）。固定的句子就写在各自的界面里；这里只放要拼的。
/// </summary>
public static class Strings
{
    /// <summary>
    /// Converts to the machine's local zone before formatting, and invariant culture keeps the
    /// 24-hour digits fixed; for example, a 06:30 UTC instant shows as 14:30 on a UTC+8 machine.
    /// </summary>
    private static string Clock(DateTimeOffset t) => t.ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture);
    /// <summary>
    /// Joins with the Chinese enumeration comma; an empty list gives "", so the caller's sentence
    /// simply ends after its colon.
    /// </summary>
    private static string Join(IReadOnlyList<string> items) => string.Join("、", items);
    /// <summary>
    /// Returns "" when the update is optional, so UpdateAvailable and UpdateReady then end at the
    /// version name.
    /// </summary>
    private static string Required(bool mandatory) => mandatory ? "（必须更新）" : "";

    // ── 关于 / 更新 ──
    public static string AboutVersion(string versionName) => $"LorbeLia 版本 {versionName}";
    public static string UpdateUpToDate(string currentName) => $"已是最新版本（{currentName}）";
    public static string UpdateCurrent(string currentName) => $"当前版本 {currentName}";
    public static string UpdateAvailable(string latestName, bool mandatory) => $"有新版本 {latestName} 可以下载" + Required(mandatory);
    public static string UpdateDownloading(string latestName, string percent) => $"正在下载 {latestName}… {percent}";
    public static string UpdateReady(string latestName, bool mandatory) => $"新版本 {latestName} 已下载，重启即可安装" + Required(mandatory);
    /// <summary>
    /// An empty core message drops the colon and leaves only the short failure text.
    /// </summary>
    public static string UpdateError(string message) => message.Length > 0 ? $"更新失败：{message}" : "更新失败";
    public static string UpdateBannerAvailable(string versionName) => $"LorbeLia {versionName} 已发布";
    public static string UpdateBannerReady(string versionName) => $"LorbeLia {versionName} 已下载，重启即可更新";
    public static string UpdatePrepareFailed(string message) => $"无法开始安装更新：{message}";
    public static string UpdateApplyFailed(string message) => $"更新没有完成，原来的文件已尽量恢复。\n\n{message}";

    // ── 密码库 ──
    public static string VaultCount(int count) => $"{count} 个条目";
    public static string VaultKdfInfo(string kdf) => $"密钥派生：{kdf}";
    /// <summary>
    /// The fixed explanation comes first and the core's message is appended after two blank lines,
    /// so the user reads the advice before the technical detail.
    /// </summary>
    public static string KeyCorruptText(string message) =>
        "无法读取这台电脑上的数据库密钥。为了不让现有的密码库再也打不开，LorbeLia 不会用新密钥覆盖它。\n\n" +
        "如果刚换了 Windows 账户或还原了系统，请回到原来的账户再试；请先备份数据文件夹。\n\n" + message;
    public static string KeyFileChosen(string name) => $"密钥文件：{name}";
    public static string UnlockWait(int seconds) => $"请等待 {seconds} 秒";
    public static string ErrVaultRateLimited(int seconds) => $"尝试次数过多，请 {seconds} 秒后再试。";
    /// <summary>
    /// A clear delay of 0 or below means the clipboard is not cleared, so only the copied part is
    /// shown; with 30 the note names 30 seconds.
    /// </summary>
    public static string Copied(string label, int clearAfterSeconds) =>
        $"已复制{label}" + (clearAfterSeconds > 0 ? $"，{clearAfterSeconds} 秒后自动清除剪贴板" : "");
    public static string EmptyTrashConfirm(int count) => $"永久删除回收站里的 {count} 个条目？删除后无法恢复。";
    public static string TrashEmptied(int count) => $"已永久删除 {count} 个条目。";
    public static string GenLength(int length) => $"长度：{length}";
    public static string GenWords(int words) => $"单词数：{words}";

    // ── 健康检查 ──
    public static string HealthAllGood(int total) => $"检查了 {total} 个条目，没有发现问题。";
    public static string HealthSummary(int total, int weak, int reused, int old, int expired) =>
        $"检查了 {total} 个条目：弱密码 {weak} 个，重复使用 {reused} 个，很久没有修改 {old} 个，已过期 {expired} 个。";
    public static string HealthSharedBy(int count) => $"{count} 个条目共用";
    public static string HealthWithoutTotp(int count) => $"另有 {count} 个网站登录没有设置动态验证码。";

    // ── 备份 / 恢复 / 导入导出 ──
    public static string BackupVerified(int entries, int groups, int inTrash, string? modifiedAt) =>
        $"备份完好：{entries} 个条目、{groups} 个分组，回收站里 {inTrash} 个" +
        (string.IsNullOrEmpty(modifiedAt) ? "。" : $"，最后修改于 {modifiedAt}。");
    public static string DiffSummary(int onlyInBackup, int changed, int onlyInCurrent, int same) =>
        $"只在备份里 {onlyInBackup} 个，内容不同 {changed} 个，只在当前库里 {onlyInCurrent} 个，相同 {same} 个。";
    /// <summary>The word must be the one RestoreModes.ReplaceConfirmed expects.</summary>
    public static string RestoreReplaceConfirm => "输入“替换”以确认整库替换";
    public static string StatsLine(int entriesAdded, int entriesUpdated, int entriesRemoved, int entriesMoved, int groupsAdded, int groupsRemoved)
    {
        var parts = new List<string>();
        // Formats each count into parts only when it is above zero, keeping the fixed order of the
        // calls below; for example, (2, 0, 1, 0, 0, 0) gives the added and removed phrases joined
        // by a comma.
        void Add(int n, string text) { if (n > 0) parts.Add(string.Format(CultureInfo.InvariantCulture, text, n)); }
        Add(entriesAdded, "新增 {0} 个条目");
        Add(entriesUpdated, "更新 {0} 个条目");
        Add(entriesRemoved, "删除 {0} 个条目");
        Add(entriesMoved, "移动 {0} 个条目");
        Add(groupsAdded, "新增 {0} 个分组");
        Add(groupsRemoved, "删除 {0} 个分组");
        // When every count is zero, a single "no change" sentence is returned instead of an empty
        // string.
        return parts.Count == 0 ? "没有任何变化。" : string.Join("，", parts) + "。";
    }
    public static string ImportedCsv(int logins, int notes) => $"已导入 {logins} 个网站登录、{notes} 条笔记。";
    public static string ImportedBitwarden(int imported, int updated, int skipped) => $"已导入 {imported} 个条目，更新 {updated} 个，跳过 {skipped} 个。";
    /// <summary>
    /// Embeds ExportForm.CsvConfirmWord, so the word shown in the prompt is the same constant the
    /// export form checks.
    /// </summary>
    public static string ExportCsvConfirmPrompt => $"确实要导出明文，请输入“{ExportForm.CsvConfirmWord}”";
    public static string ExportDoneAt(string path) => $"已导出到：\n{path}";

    // ── SSH ──
    private static string KeyName(SshUse use) => use.Title.Length > 0 ? use.Title : SshText.ShortFingerprint(use.Fingerprint);
    private static string Target(SshUse use)
    {
        // A blank host name falls back to the short host-key fingerprint.
        var host = use.Host.Length > 0 ? use.Host : SshText.ShortFingerprint(use.HostKeyFp);
        // If the host fingerprint is blank too, a generic "server" word is used; the user@ prefix
        // is added only when a user name is present.
        return host.Length == 0 ? "服务器" : use.User.Length > 0 ? $"{use.User}@{host}" : host;
    }

    public static string SshUsedTitle(SshUse use) =>
        use.ProgramName.Length > 0 ? $"{use.ProgramName} 使用了 SSH 密钥" : "SSH 密钥被使用";
    /// <summary>
    /// Only the "userauth" kind reads as a login to the target; every other kind is worded as a
    /// signature, with the namespace in parentheses when one is given. The forwarded marker is
    /// appended in both cases.
    /// </summary>
    public static string SshUsedText(SshUse use) =>
        (use.Kind == "userauth" ? $"用“{KeyName(use)}”登录 {Target(use)}"
            : $"用“{KeyName(use)}”签名" + (use.Namespace.Length > 0 ? $"（{use.Namespace}）" : ""))
        + (use.Forwarded ? "（经转发）" : "");
    public static string SshRefusedText(SshUse use) =>
        $"拒绝了对“{KeyName(use)}”的使用请求" + (use.Reason.Length > 0 ? $"：{use.Reason}" : "");
    public static string SshKeysNeededText(string program) =>
        (program.Length > 0 ? program : "有程序") + " 想使用 SSH 密钥，请先解锁密码库。";
    /// <summary>
    /// The grace clause appears only while inGrace, and shows expiresAt as local HH:mm from Clock.
    /// </summary>
    public static string SshStatusKeys(int keysLoaded, bool inGrace, DateTimeOffset expiresAt) =>
        $"已加载 {keysLoaded} 把密钥" + (inGrace ? $"（密码库已锁定，{Clock(expiresAt)} 前仍可使用）" : "");
    public static string SshBadgeGrace(DateTimeOffset until) => $"可用到 {Clock(until)}";
    public static string SshTtlMinutes(int minutes) => $"{minutes} 分钟";
    public static string SshTtlHours(int hours) => $"{hours} 小时";
    public static string SshLastUsed(string when) => $"上次使用：{when}";
    public static string SshHostsSuggest(IReadOnlyList<string> hosts) => $"最近用这把钥匙登录过：{Join(hosts)}";
    public static string SshUsedByHosts(IReadOnlyList<string> hosts) => $"ssh 配置里这些主机在用：{Join(hosts)}";
    public static string SshReferencedBy(string file, int line) => $"{file} 第 {line} 行引用了它";
    public static string SshBlockReferenced(IReadOnlyList<string> configFiles) => $"ssh 配置文件还引用着它：{Join(configFiles)}";
    /// <summary>
    /// Maps the core's format tags to display names, treating pem/pkcs1 and putty/ppk as synonyms;
    /// an empty tag reads as unknown, and any other tag is shown as it is.
    /// </summary>
    public static string SshFormatName(string format) => format switch
    {
        "openssh" => "OpenSSH 格式",
        "pkcs8" => "PKCS#8 格式",
        "pem" or "pkcs1" => "PEM 格式",
        "putty" or "ppk" => "PuTTY 格式",
        "" => "未知格式",
        _ => format,
    };
    public static string SshUnsupported(string reason) => reason.Length > 0 ? $"暂不支持这种密钥（{reason}）。" : "暂不支持这种密钥。";
    public static string SshMigrateFound(int count, string dir) => $"在 {dir} 里找到 {count} 把私钥。";
    /// <summary>
    /// The skipped clause is added only when skipped is above zero, and each branch carries its own
    /// full stop.
    /// </summary>
    public static string SshMigrateDone(int ok, int skipped) =>
        $"已导入 {ok} 把密钥" + (skipped > 0 ? $"，{skipped} 把没有导入。" : "。");
    public static string SshMigrateRecycled(int moved) => $"已把 {moved} 个私钥文件移到回收站。";
    public static string SshConfigTitle(int hostCount) => $"ssh 配置里的主机（{hostCount}）";
    public static string SshPubWritten(string path) => $"已写入公钥：{path}";
    public static string SshExported(string path) => $"私钥已导出到 {path}";
    public static string SshSelfTestOk(int listed) => $"自检通过：代理列出了 {listed} 把密钥。";
    public static string SshSelfTestFailed(string error) => $"自检失败：{error}";
    public static string SshGitFailed(string error) => $"修改 Git 配置失败：{error}";
    public static string SshFixGitText(string command) =>
        $"将运行：\n{command}\n\n之后 Git 会改用 Windows 自带的 OpenSSH，git pull / push 就能用密码库里的密钥。";
    public static string SshEnvPipeTakenText(string pipe) =>
        $"管道 {pipe} 被别的程序占用了（常见的是其他密码管理器的 SSH 代理）。关掉那个程序后，再重新开启 SSH 代理。";
    public static string SshEnvGitOtherText(string gitSshCommand) =>
        $"Git 的 core.sshCommand 设成了 {gitSshCommand}。如果它不认 Windows 命名管道，git 就用不了密码库里的密钥。";
    public static string SshEnvAuthSockText(string authSock) =>
        $"SSH_AUTH_SOCK 设成了 {authSock}，ssh 会去找那个代理而不是 LorbeLia。删掉这个环境变量，或改成 LorbeLia 的管道。";
}
