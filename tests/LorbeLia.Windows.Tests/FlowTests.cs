/*
 * Tests view-model logic with plain inputs and no windows: restore selection over a backup diff,
 * the group tree, turning an entry draft into request parameters, and update status text and
 * buttons. It also covers the tray state and the arguments of the update-applier launch. Each test
 * feeds constructed values to the logic types and compares their output directly.
 */
using LorbeLia.Windows.Logic;
using LorbeLia.Windows.Update;

namespace LorbeLia.Windows.Tests;

public class FlowTests
{
    /// <summary>
    /// Builds a DiffItem; an empty title falls back to the id.
    /// </summary>
    private static DiffItem D(string id, string title = "") => new(id, title.Length > 0 ? title : id, 0);

    [Fact]
    public void RestoreSelectionStartsFullAndIgnoresCurrentOnlyIds()
    {
        // c1 is left out of the initial full selection, and Set("c1", true) does not add it, so
        // the second list holds the current-only items; x1, from the third list, starts selected.
        var s = new RestoreSelection(new RestorePreview([D("b1"), D("b2")], [D("c1")], [D("x1")], 4));
        Assert.Equal(["b1", "b2", "x1"], s.SelectedIds);
        s.Set("c1", true);
        s.SetAll(DiffSection.OnlyInBackup, false);
        Assert.Equal(["x1"], s.SelectedIds);
        s.Set("x1", false);
        // With nothing selected an entries restore is refused, while a merge restore is still
        // allowed.
        Assert.False(s.CanRestore(RestoreMode.Entries));
        Assert.True(s.CanRestore(RestoreMode.Merge));
        // Groups come in a fixed section order, regardless of the order in which the constructor
        // takes its lists.
        Assert.Equal([DiffSection.OnlyInBackup, DiffSection.Changed, DiffSection.OnlyInCurrent], s.Groups().Select(g => g.Section));
        Assert.Equal("replace", RestoreModes.Wire(RestoreMode.Replace));
    }

    [Fact]
    public void GroupTreeNestsSortsAndSkipsRootTrashAndCycles()
    {
        GroupInfo G(string id, string name, string parent, bool trash = false) => new(id, name, parent, trash, 0);
        var groups = new[]
        {
            G("root", "Root", ""), G("trash", "回收站", "root", true),
            G("b", "B", "root"), G("a", "A", "root"), G("a1", "A1", "a"),
            G("o", "Orphan", "gone"), G("x", "X", "y"), G("y", "Y", "x"),
        };
        var flat = GroupTree.Flatten(groups);
        // Root and trash are dropped, and root's children sit at depth 0 sorted by name (A before
        // B, though given after). The orphan with a missing parent is lifted to depth 0, and the
        // x/y cycle is left out.
        Assert.Equal(["A:0", "A1:1", "B:0", "Orphan:0"], flat.Select(n => $"{n.Name}:{n.Depth}"));
        Assert.Equal(new HashSet<string> { "a", "a1" }, GroupTree.WithDescendants(groups, "a"));
        // Choices, unlike Flatten, keeps the root group and lists it first.
        Assert.Equal("root", GroupTree.Choices(groups)[0].Id);
    }

    [Fact]
    public void DraftParamsTrimAndDropEmptyRows()
    {
        var d = new EntryDraft
        {
            GroupId = "g", Title = " t ", Username = " u ", Url = " https://x ", TagsText = "a, b; a",
            Fields = [new DraftField { Name = " n ", Value = " v ", Protected = true }, new DraftField { Name = "  " }],
        };
        var create = d.ToParams(includeGroup: true);
        // Title and URL are trimmed but the username keeps its spaces; tags are split on comma and
        // semicolon, trimmed, and deduplicated in first-seen order.
        Assert.Equal(("t", " u ", "https://x", "g"), (create["title"], create["username"], create["url"], create["group_id"]));
        Assert.Equal(["a", "b"], (IReadOnlyList<string>)create["tags"]!);
        // The row with a blank name is dropped; field names are trimmed, but values keep their
        // spaces.
        var field = Assert.Single((List<Dictionary<string, object?>>)create["fields"]!);
        Assert.Equal(("n", " v ", true), (field["name"], field["value"], field["protected"]));
        Assert.False(d.ToParams(includeGroup: false).ContainsKey("group_id"));
    }

    /// <summary>
    /// Only enabled, state, code and error vary; 50 and 200 give the 25% in the downloading text,
    /// and "boom" is the message shown for a plain error.
    /// </summary>
    private static UpdateInfo Info(bool enabled, string state, long code = 5, string error = "") =>
        new(enabled, false, state, code, "1.0", 6, "1.1", "", false, 50, 200, "", error, "boom");

    /// <summary>
    /// With updates off, code 0 gives the development-build text and code 5 the not-configured
    /// text. The INTERNAL error code replaces the raw message with a fixed hint, and an unknown
    /// state falls back to the current version.
    /// </summary>
    [Theory]
    [InlineData(false, "", 0, "", "开发版本：自动更新已关闭")]
    [InlineData(false, "", 5, "", "尚未配置更新地址")]
    [InlineData(true, "up_to_date", 5, "", "已是最新版本（1.0）")]
    [InlineData(true, "downloading", 5, "", "正在下载 1.1… 25%")]
    [InlineData(true, "error", 5, "", "更新失败：boom")]
    [InlineData(true, "error", 5, "INTERNAL", "更新失败：核心内部错误，请重试；如果一再出现，请复制诊断信息反馈。")]
    [InlineData(true, "weird", 5, "", "当前版本 1.0")]
    public void UpdateViewTextFollowsState(bool enabled, string state, long code, string error, string text)
        => Assert.Equal(text, UpdateView.Text(Info(enabled, state, code, error)));

    [Fact]
    public void UpdateButtonOnlyWhenActionable()
    {
        // Only the ready state is actionable, and a disabled updater gets no button text even when
        // ready.
        Assert.True(UpdateView.IsActionable(Info(true, "ready")));
        Assert.Equal("重启并更新", UpdateView.ButtonText(Info(true, "ready")));
        Assert.False(UpdateView.IsActionable(Info(true, "checking")));
        Assert.Equal("", UpdateView.ButtonText(Info(false, "ready")));
    }

    [Theory]
    [InlineData(true, true, TrayState.Normal, "LorbeLia：密码库已解锁")]
    [InlineData(true, false, TrayState.Normal, "LorbeLia：密码库已锁定")]
    [InlineData(false, true, TrayState.Warning, "LorbeLia：需要注意")]
    public void TrayWarnsWhenCoreIsDown(bool coreRunning, bool unlocked, TrayState state, string tooltip)
    {
        // The state depends only on whether the core runs; in Warning the tooltip ignores the lock
        // state.
        Assert.Equal(state, TrayModel.Compute(coreRunning));
        Assert.Equal(tooltip, TrayModel.Tooltip(state, unlocked));
    }

    /// <summary>
    /// A repeated --pid keeps the last value (1 then 7 gives 7), and --minimized is optional.
    /// </summary>
    [Theory]
    [InlineData(new[] { "--apply-update", "--pid", "42", "--target", "/t", "--minimized" }, 42, "/t", true)]
    [InlineData(new[] { "--apply-update", "--pid", "1", "--pid", "7", "--target", "/t" }, 7, "/t", false)]
    public void ApplyArgsParse(string[] args, int pid, string target, bool minimized)
    {
        Assert.True(UpdateApplier.TryParseApplyArgs(args, out var parsed));
        Assert.Equal(new ApplyArgs(pid, target, minimized), parsed);
    }

    /// <summary>
    /// Rejected: no --apply-update flag, pid 0, a non-numeric pid, and --target with no value;
    /// parsed is null on every failure.
    /// </summary>
    [Theory]
    [InlineData("--pid 42 --target /t")]
    [InlineData("--apply-update --pid 0 --target /t")]
    [InlineData("--apply-update --pid x --target /t")]
    [InlineData("--apply-update --pid 3 --target")]
    public void ApplyArgsRejectIncomplete(string args)
    {
        Assert.False(UpdateApplier.TryParseApplyArgs(args.Split(' '), out var parsed));
        Assert.Null(parsed);
    }
}
