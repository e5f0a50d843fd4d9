/*
 * Maps whether the core is running to a tray state and tooltip. UpdateView turns an UpdateInfo
 * into the update section's text, its button label, and whether that button has anything to do.
 */
using LorbeLia.Windows.Update;

namespace LorbeLia.Windows.Logic;

/// <summary>
/// 托盘的纯逻辑：由一个布尔值算出底图，按状态取提示文字。
/// </summary>
public static class TrayModel
{
    /// <summary>托盘底图怎么配：核心在跑是正常，否则是警告。</summary>
    public static TrayState Compute(bool coreRunning) => coreRunning ? TrayState.Normal : TrayState.Warning;

    /// <summary>
    /// 提示文字。用户最想知道的是"它有没有在保护我"，而不是"这是第几种不正常"。
    /// <br/>Windows 把托盘提示截到 63 个字（按码元数），超出的部分在这里截掉。
    /// </summary>
    public static string Tooltip(TrayState state, bool vaultUnlocked)
    {
        // Warning hides the vault state. Locked or unlocked is shown only in the Normal state.
        var text = state == TrayState.Warning
            ? "LorbeLia：需要注意"
            : vaultUnlocked ? "LorbeLia：密码库已解锁" : "LorbeLia：密码库已锁定";
        // Cuts by UTF-16 code units, keeping the first 63. The current texts are shorter, so they
        // pass unchanged.
        return text.Length > 63 ? text.Substring(0, 63) : text;
    }
}

/// <summary>
/// 更新那一段说的话、按钮上的字、按钮放不放得出来。
/// 纯逻辑；按钮本身由调用方绑：没有更新就没有按钮，而一个能按却什么都不会发生的按钮不如不存在。
///
/// 更新地址没配（<see cref="UpdateInfo.Enabled"/> 假）又分两种：开发版本，或尚未配置更新地址。
/// </summary>
public static class UpdateView
{
    public static string Text(UpdateInfo u)
    {
        // Enabled is checked first, so State is ignored when updates are off. A CurrentCode of 0
        // marks a development build.
        if (!u.Enabled)
            return u.CurrentCode == 0
                ? "开发版本：自动更新已关闭"
                : "尚未配置更新地址";

        // Unknown or empty states fall back to the current-version text. For "error", a non-empty
        // ErrorCode is preferred over the raw ErrorMessage.
        return u.State switch
        {
            "checking" => "正在检查更新…",
            "up_to_date" => Strings.UpdateUpToDate(u.CurrentName),
            "available" => Strings.UpdateAvailable(u.LatestName, u.Mandatory),
            "downloading" => Strings.UpdateDownloading(u.LatestName, Formatting.Percent(u.ProgressFraction)),
            "ready" => Strings.UpdateReady(u.LatestName, u.Mandatory),
            "error" => Strings.UpdateError(
                string.IsNullOrEmpty(u.ErrorCode) ? u.ErrorMessage : ErrorMessages.ForCode(u.ErrorCode)),
            _ => Strings.UpdateCurrent(u.CurrentName),
        };
    }

    /// <summary>按钮上的字（<see cref="IsActionable"/> 为假时没人看）。</summary>
    public static string ButtonText(UpdateInfo u) => u.ButtonAction switch
    {
        UpdateInfo.Action.Check => "检查更新",
        UpdateInfo.Action.Download => "下载",
        UpdateInfo.Action.Install => "重启并更新",
        _ => "",
    };

    /// <summary>
    /// 现在有事可做：能下就可以下，能装就可以装。
    /// </summary>
    public static bool IsActionable(UpdateInfo u)
        => u.State is "available" or "ready";
}
