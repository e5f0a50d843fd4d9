/*
 * Turns the health report and entry lists from Rust into what the health view and the sidebar
 * display. HealthView builds non-empty groups in a fixed order (weak, reused, old, expired), each
 * row with its own side text. QuickFilters maps each sidebar filter to a label, a kind string and
 * a VaultQuery. It also classifies expiry timestamps and filters entry lists locally. GroupNode
 * renders tree rows with their indent.
 */
namespace LorbeLia.Windows.Logic;

/// 一个密码健康分组：原因（对应 Rust 的 HealthSection）、标题、说明与条目
public sealed record HealthGroup(HealthSection Section, string Title, string Hint, IReadOnlyList<HealthRow> Items);

/// 健康分组里的一行（id + 标题 + 右侧说明）
public sealed record HealthRow(string Id, string Title, string Info);

/// 把 Rust 给出的分类翻译成界面要摆的分组与文案。
public static class HealthView
{
    /// 没有条目的分组不显示。
    public static IReadOnlyList<HealthGroup> Groups(HealthReport r)
    {
        var list = new List<HealthGroup>();
        void Add(HealthSection s, string title, string hint, IReadOnlyList<HealthIssue> items,
                 Func<string, string> info)
        {
            // An empty group is skipped, and an issue with an empty title shows a placeholder
            // instead.
            if (items.Count > 0)
                list.Add(new HealthGroup(s, title, hint,
                    items.Select(i => new HealthRow(i.Id, i.Title.Length > 0 ? i.Title : "（无标题）", info(i.Info))).ToList()));
        }
        Add(HealthSection.Weak, "弱密码", "容易被猜到或穷举，建议换成生成器产生的密码。", r.Weak, i => StrengthDisplay.Text(i));
        Add(HealthSection.Reused, "重复使用的密码", "一个网站泄露后，其他用同一密码的账号都有风险。", r.Reused,
            i => int.TryParse(i, out var n) ? Strings.HealthSharedBy(n) : "");
        Add(HealthSection.Old, "很久没有修改", "条目超过一年没有修改，考虑更新一下。", r.Old, _ => "");
        Add(HealthSection.Expired, "已过期", "设置了到期日期并且已经过了。", r.Expired, _ => "");
        return list;
    }

    /// <summary>
    /// When IssueCount is zero, only Total is passed, to the all-good text.
    /// </summary>
    public static string Summary(HealthReport r) =>
        r.IssueCount == 0 ? Strings.HealthAllGood(r.Total)
        : Strings.HealthSummary(r.Total, r.Weak.Count, r.Reused.Count, r.Old.Count, r.Expired.Count);
}

/// 侧边栏的快捷筛选：显示名、对应的条目类型与查询参数。
public static class QuickFilters
{
    /// <summary>
    /// Holds every enum value, ordered by underlying value.
    /// </summary>
    public static readonly IReadOnlyList<QuickFilter> All = [.. Enum.GetValues<QuickFilter>()];

    public static string Label(QuickFilter f) => f switch
    {
        QuickFilter.Logins => "网站登录",
        QuickFilter.Notes => "笔记",
        QuickFilter.Ssh => "SSH 密钥",
        QuickFilter.ApiKeys => "API 密钥",
        QuickFilter.Secrets => "机密",
        QuickFilter.Expiring => "即将到期",
        QuickFilter.Trash => "回收站",
        _ => "全部",
    };

    /// 这组筛选对应的条目类型（空串表示不按类型过滤）
    public static string KindOf(QuickFilter f) => f switch
    {
        QuickFilter.Logins => "login",
        QuickFilter.Notes => "note",
        QuickFilter.Ssh => "ssh",
        QuickFilter.ApiKeys => "apikey",
        QuickFilter.Secrets => "secret",
        _ => "",
    };

    /// <summary>
    /// The search is trimmed, and group and tag stay empty. Deleted is true only for Trash. Filters
    /// with no kind, such as Expiring, send an empty Kind.
    /// </summary>
    public static VaultQuery ToQuery(QuickFilter f, string search) =>
        new(Search: search.Trim(), GroupId: "", Kind: KindOf(f), Tag: "", Deleted: f == QuickFilter.Trash, ShowGenerated: false);

    public const int SoonDays = 30;

    public static ExpiryState Expiry(long expiresAt, DateTimeOffset now)
    {
        // Zero or a negative value means the entry has no expiry.
        if (expiresAt <= 0) return ExpiryState.None;
        var nowSec = now.ToUnixTimeSeconds();
        if (expiresAt < nowSec) return ExpiryState.Expired;
        // The window is 30 × 86400 = 2,592,000 seconds. With now = 1,000,000, an expiresAt of
        // 3,000,000 is 2,000,000 seconds away, so it is Soon. A timestamp exactly equal to now is
        // also Soon, not Expired.
        return expiresAt - nowSec <= SoonDays * 24L * 3600 ? ExpiryState.Soon : ExpiryState.Ok;
    }

    /// 回收站交给 Rust，这里不判断。
    public static IReadOnlyList<EntrySummary> Apply(
        IReadOnlyList<EntrySummary> entries, QuickFilter f, ISet<string>? groupIds, string search, DateTimeOffset now)
    {
        IEnumerable<EntrySummary> filtered = entries;
        // The group filter applies only when there is no search text and the filter is not Trash,
        // so a search covers all groups.
        if (groupIds != null && search.Trim().Length == 0 && f != QuickFilter.Trash)
            filtered = filtered.Where(e => groupIds.Contains(e.GroupId));

        // Sorting by timestamp puts already-expired entries first, then the nearest upcoming ones.
        // Ties are broken by title, ignoring case.
        if (f == QuickFilter.Expiring)
            return filtered
                .Where(e => Expiry(e.ExpiresAt, now) is ExpiryState.Expired or ExpiryState.Soon)
                .OrderBy(e => e.ExpiresAt)
                .ThenBy(e => e.Title, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        return filtered.ToList();
    }
}

/// 侧边栏树里的一行（已经算好缩进）
public sealed record GroupNode(string Id, string Name, int Depth, int Entries)
{
    /// 树的缩进
    public string Indent => new(' ', Depth * 3);
    /// <summary>
    /// Depth 2 adds six leading spaces.
    /// </summary>
    public string Display => Indent + Name;
}
