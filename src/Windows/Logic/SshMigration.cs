/*
 * Decides, for one scanned SSH key, whether it may be imported, whether it starts ticked, and
 * whether its file may be recycled, and builds its explanatory notes. SelectByDefault builds on
 * CanImport. CanRecycle gathers every blocking reason instead of stopping at the first, and allows
 * recycling only when none remain.
 */
namespace LorbeLia.Windows.Logic;

/// <summary>
/// "这条 SSH 记录，要不要导进密码库"——那把钥匙能不能导、原文件能不能删、备注怎么写。
/// 纯逻辑：界面只管把算出来的东西摆上去。真正读文件、写密码库的活在平台里。
/// </summary>
public static class SshMigration
{
    /// <summary>
    /// 文件读不出来（换了口令、认不出格式、.pub 读不了）时不让选。
    /// </summary>
    public static bool CanImport(SshScanItem item) => item.Problem.Length == 0;

    /// <summary>
    /// 能导、而且还不在库里的才默认勾上。
    /// </summary>
    public static bool SelectByDefault(SshScanItem item) => CanImport(item) && !item.InVaultAlready;

    /// <summary>
    /// 删不删得成文件。理由列表就是界面上的说明；空 = 能删。
    /// 四条：库里的钥匙和这个文件对不上；旁边没有对得上的 .pub 文件；
    /// SSH 代理还没有列出这把钥匙；还有 ssh 配置文件引用着它。
    /// </summary>
    public static RecycleDecision CanRecycle(
        SshScanItem item, string importedFingerprint, string pubState,
        IReadOnlyCollection<string> agentFingerprints)
    {
        var reasons = new List<string>();
        // An empty imported fingerprint always blocks. An item with no fingerprint of its own is
        // not compared, so only a non-empty, differing fingerprint blocks.
        if (importedFingerprint.Length == 0 || (item.Fingerprint.Length > 0 && item.Fingerprint != importedFingerprint))
            reasons.Add("密码库里的密钥和这个文件对不上");

        // Only "ok", "created" and "same" pass. Any other value, including "mismatch" or an empty
        // string, adds a reason.
        if (pubState is not ("ok" or "created" or "same"))
            reasons.Add("旁边没有对得上的 .pub 文件，ssh 配置会找不到这把钥匙");

        // Skipped when nothing was imported, since the first reason already covers that. Matching
        // is exact string containment.
        if (importedFingerprint.Length > 0 && !agentFingerprints.Contains(importedFingerprint))
            reasons.Add("SSH 代理还没有列出这把钥匙");

        // File names are deduplicated, so two references in the same config file are listed once.
        if (item.ReferencedBy.Count > 0)
            reasons.Add(Strings.SshBlockReferenced(
                item.ReferencedBy.Select(r => Path.GetFileName(r.File)).Distinct().ToList()));

        return new RecycleDecision(reasons.Count == 0, reasons);
    }

    /// <summary>
    /// 选择面板里的情况说明（被哪些主机用 / 被哪些 ssh 配置引用 / 公钥对不上 / 读不了）。
    /// </summary>
    public static IReadOnlyList<string> Notes(SshScanItem item)
    {
        var notes = new List<string>();
        if (item.ConfigHosts.Count > 0)
            notes.Add(Strings.SshUsedByHosts(item.ConfigHosts));

        foreach (var r in item.ReferencedBy)
            notes.Add(Strings.SshReferencedBy(Path.GetFileName(r.File), r.Line));

        if (item.PubState == "mismatch")
            notes.Add("旁边的 .pub 不是这把钥匙的公钥");
        // Any problem code other than "corrupt" is shown in the "unsupported" category, with the
        // raw code passed along.
        if (item.Problem.Length > 0)
            notes.Add(SshText.Problem(item.Problem == "corrupt" ? "corrupt" : "unsupported", item.Problem));
        return notes;
    }
}
