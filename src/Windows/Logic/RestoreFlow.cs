/*
 * Holds the restore dialog's logic that does not depend on the UI. It maps each restore mode to
 * its wire value, label and description, and checks the typed confirmation for a full replace.
 * RestoreSelection starts from a RestorePreview with every backup-only and changed entry selected.
 * It lets the dialog toggle entries one at a time or a whole group at once, then returns the
 * selected ids in sorted order. Only ids in OnlyInBackup or Changed can ever be selected.
 * StatsText turns merge counts into one display line.
 */
namespace LorbeLia.Windows.Logic;

/// 还原流程纯逻辑：三种模式、「全不选」状态、整库替换的二次确认、合并结果的提示文字。
/// Avalonia 侧只负责摆控件和调这里的函数。
public static class RestoreModes
{
    /// 发给 Rust 的模式字段
    public static string Wire(RestoreMode m) => m switch
    {
        RestoreMode.Merge => "merge",
        RestoreMode.Replace => "replace",
        _ => "entries",
    };

    /// 界面上显示的名字
    public static string Label(RestoreMode m) => m switch
    {
        RestoreMode.Merge => "合并进当前库",
        RestoreMode.Replace => "整库替换",
        _ => "只恢复选中的条目",
    };

    /// 一句话说明这个模式会做什么，显示在切换的下面
    public static string Describe(RestoreMode m) => m switch
    {
        RestoreMode.Merge => "按合并规则把备份并入当前库：谁改得新就用谁，另一份进历史，不会删除现有条目。",
        RestoreMode.Replace => "整个库换成备份的内容。只在当前库里的条目会消失（它们仍在恢复前的快照里）。",
        _ => "把勾选的条目恢复成备份里的样子；当前版本进入历史，已经不存在的会重新建出来。",
    };

    /// 整库替换的二次确认：必须敲对词才启用确认按钮。
    public static bool ReplaceConfirmed(string typed) => string.Equals(typed.Trim(), "替换", StringComparison.Ordinal);
}

/// 一组可处理的条目（只在备份里 / 内容不同）
public sealed record DiffGroup(DiffSection Section, string Title, string Hint, IReadOnlyList<DiffItem> Items, bool Selectable);

/// 恢复对话框里的选择状态。
public sealed class RestoreSelection
{
    public RestorePreview Preview { get; }
    /// <summary>
    /// Ordinal comparison, so ids that differ only in case are separate entries. After
    /// construction, only Set and SetAll change this set, and both go through the Restorable check.
    /// </summary>
    private readonly HashSet<string> _selected = new(StringComparer.Ordinal);

    public RestoreSelection(RestorePreview preview)
    {
        Preview = preview;
        // 默认全选：备份里有的全部要恢复，内容不同的采用备份里的版本。
        foreach (var i in preview.OnlyInBackup) _selected.Add(i.Id);
        foreach (var i in preview.Changed) _selected.Add(i.Id);
    }

    /// 要显示的分组（按 Rust 给出的原因分好，这里只负责排序与改说明）
    public IReadOnlyList<DiffGroup> Groups()
    {
        var list = new List<DiffGroup>();
        // Groups always come in the order backup-only, changed, current-only, and an empty group
        // is left out. Each group is sorted by title, ignoring case, in the current culture.
        if (Preview.OnlyInBackup.Count > 0)
            list.Add(new DiffGroup(DiffSection.OnlyInBackup, "只在备份里（可以找回）", "当前库里没有这些条目。",
                Preview.OnlyInBackup.OrderBy(i => i.Title, StringComparer.CurrentCultureIgnoreCase).ToList(), Selectable: true));
        if (Preview.Changed.Count > 0)
            list.Add(new DiffGroup(DiffSection.Changed, "内容不同", "两边都有，但内容不一样；这里显示的是备份里的版本。",
                Preview.Changed.OrderBy(i => i.Title, StringComparer.CurrentCultureIgnoreCase).ToList(), Selectable: true));
        if (Preview.OnlyInCurrent.Count > 0)
            list.Add(new DiffGroup(DiffSection.OnlyInCurrent, "只在当前库里", "整库替换时这些条目会消失；其他方式不会动它们。",
                Preview.OnlyInCurrent.OrderBy(i => i.Title, StringComparer.CurrentCultureIgnoreCase).ToList(), Selectable: false));
        return list;
    }

    /// <summary>
    /// Preview.Same goes to the text but does not count toward IsEmpty.
    /// </summary>
    public string Summary => Strings.DiffSummary(Preview.OnlyInBackup.Count, Preview.Changed.Count, Preview.OnlyInCurrent.Count, Preview.Same);
    /// <summary>
    /// A preview where every entry matches the backup counts as empty.
    /// </summary>
    public bool IsEmpty => Preview.OnlyInBackup.Count + Preview.Changed.Count + Preview.OnlyInCurrent.Count == 0;

    /// <summary>
    /// Scans both lists on every call, so SelectedIds costs one scan per selected id.
    /// </summary>
    private bool Restorable(string id) => Preview.OnlyInBackup.Any(i => i.Id == id)
                                       || Preview.Changed.Any(i => i.Id == id);
    public bool IsSelected(string id) => _selected.Contains(id);

    public void Set(string id, bool selected)
    {
        // Ids from OnlyInCurrent, or ids found in neither restorable list, are ignored without
        // error.
        if (!Restorable(id)) return;
        if (selected) _selected.Add(id); else _selected.Remove(id);
    }

    /// 只在当前库里的条目在「条目恢复」里永远不会动，所以它的分组从来不参与批量操作
    public void SetAll(DiffSection section, bool selected)
    {
        var items = section switch
        {
            DiffSection.OnlyInBackup => Preview.OnlyInBackup,
            DiffSection.Changed => Preview.Changed,
            _ => (IReadOnlyList<DiffItem>)Array.Empty<DiffItem>(),
        };
        // Each id still passes through Set's Restorable check. Any other section maps to an empty
        // list, so the call does nothing.
        foreach (var i in items) Set(i.Id, selected);
    }

    /// 发给 Rust 的 selectedIds（与备份无关的 id 直接丢掉）
    public IReadOnlyList<string> SelectedIds => _selected.Where(Restorable).OrderBy(x => x, StringComparer.Ordinal).ToList();

    /// 「条目恢复」模式下没选任何条目时确认按钮应禁用
    public bool CanRestore(RestoreMode mode) => mode != RestoreMode.Entries || SelectedIds.Count > 0;
}

public static class StatsText
{
    /// <summary>
    /// Counts are passed in this order: entries added, updated, removed, moved, then groups added
    /// and removed.
    /// </summary>
    public static string Describe(MergeStats s) =>
        Strings.StatsLine(s.EntriesAdded, s.EntriesUpdated, s.EntriesRemoved, s.EntriesMoved, s.GroupsAdded, s.GroupsRemoved);
}
