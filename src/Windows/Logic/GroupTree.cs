/*
 * Arranges flat group records, each of which names its parent, into a depth-first list with
 * depths, for a sidebar or a move-group picker. Flatten takes the first non-trash group with no
 * parent as the root, sorts the other non-trash groups by name into buckets keyed by parent, and
 * walks the tree from the root before walking any orphan buckets. Choices puts the root first as a
 * top-level item and moves every other node one level deeper. WithDescendants collects a subtree
 * by repeating passes until nothing new is added.
 */
namespace LorbeLia.Windows.Logic;

/// <summary>
/// 把平铺的分组列表（每个记着父组）摆成“侧栏 / 移组下拉框”那样的树：深度优先、
/// 名称排序、不成环。回收站不在分组视图里，悬空的父组别出现。
/// </summary>
public static class GroupTree
{
    public static IReadOnlyList<GroupNode> Flatten(IReadOnlyList<GroupInfo> groups)
    {
        var root = groups.FirstOrDefault(g => g.ParentId.Length == 0 && !g.IsTrash);
        // The root is excluded here, so Flatten never lists it; children of a trash group sit
        // under a known id and are never visited.
        var byParent = groups.Where(g => !g.IsTrash && g.Id != root?.Id)
            .GroupBy(g => g.ParentId)
            .ToDictionary(x => x.Key, x => x.OrderBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase).ToList());
        var result = new List<GroupNode>();
        var visited = new HashSet<string>();

        void Visit(string parentId, int depth)
        {
            if (!byParent.TryGetValue(parentId, out var kids)) return;
            foreach (var g in kids)
            {
                if (!visited.Add(g.Id)) continue; // 断环
                result.Add(new GroupNode(g.Id, g.Name, depth, g.Entries));
                Visit(g.Id, depth + 1);
            }
        }

        // Any other parentless groups fall into the "" bucket, which the orphan pass below visits
        // at depth 0 unless some group has an empty id.
        Visit(root?.Id ?? "", 0);
        // 父组指向不存在的组（异常/手改的库）→ 当根子组摆出来，别把它们整个丢掉。
        var known = groups.Select(g => g.Id).ToHashSet();
        foreach (var orphanParent in byParent.Keys)
            if (orphanParent != (root?.Id ?? "") && !known.Contains(orphanParent)) Visit(orphanParent, 0);
        return result;
    }

    /// <summary>自己和所有下级的 id（移动组时不能把父组挪进子组里）。</summary>
    public static ISet<string> WithDescendants(IReadOnlyList<GroupInfo> groups, string id)
    {
        var set = new HashSet<string> { id };
        bool changed = true;
        while (changed)
        {
            changed = false;
            // Each pass adds groups whose parent is already in the set. For a chain A←B←C listed
            // as C, B, A, the first pass adds B and the second adds C.
            foreach (var g in groups) if (!set.Contains(g.Id) && set.Contains(g.ParentId)) { set.Add(g.Id); changed = true; }
        }
        return set;
    }

    /// <summary>移组下拉框选项：顶层组作为第一项（避免 -1 哨兵），其余按树明缩进。</summary>
    public static IReadOnlyList<GroupNode> Choices(IReadOnlyList<GroupInfo> groups)
    {
        var root = groups.FirstOrDefault(g => g.ParentId.Length == 0 && !g.IsTrash);
        var list = new List<GroupNode>();
        if (root is not null) list.Add(new GroupNode(root.Id, "（顶层）", 0, root.Entries));
        // Every node moves one level deeper so it indents under the top-level item at depth 0.
        foreach (var n in Flatten(groups)) list.Add(n with { Depth = n.Depth + 1 });
        return list;
    }
}
