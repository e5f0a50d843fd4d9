/*
 * Builds a modal dialog that limits an SSH key to chosen hosts, plus small control and clipboard
 * helpers it and other views share. ShowAsync builds the window, waits for it to close and returns
 * the host list, which stays null unless Save ran. When the window opens, LoadAsync asks the shell
 * for the targets in the default SSH config, and picking a file reloads from that path. Each load
 * rebuilds the checkbox rows and keeps earlier choices. Selected merges checked rows with the
 * manual lines, and Save validates that list before storing it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Lumen.UI.Controls;
using LorbeLia.Windows.Logic;
using LorbeLia.Windows.Services;

namespace LorbeLia.Windows.Views;

internal static class SshUi
{
    /// <summary>
    /// Computed again on each access from the current user profile folder.
    /// </summary>
    public static string SshDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh");

    public static SelectableTextBlock Mono(string text, bool wrap = true) =>
        new() { Text = text, TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap, FontSize = 12, Classes = { "mono" } };

    public static Badge Badge(string text, string kind) =>
        new Badge { Content = text, VerticalAlignment = VerticalAlignment.Center }.With(b =>
        {
            // An empty kind adds no style class, so the badge keeps its default look.
            if (kind.Length > 0) b.Classes.Add(kind);
        });

    /// <summary>
    /// Undo is off, so the box keeps no undo history of what was typed.
    /// </summary>
    public static TextBox Passphrase(string placeholder) => new()
    {
        PasswordChar = '•', IsUndoEnabled = false, PlaceholderText = placeholder, MinWidth = 180,
    };

    public static Border Block(Control child, double padding = 12) => new Border
    {
        CornerRadius = new CornerRadius(10), Padding = new Thickness(padding),
        BorderThickness = new Thickness(1), Child = child,
    }.With(b => b.Bind(Border.BorderBrushProperty, b.GetResourceObservable("Lumen.Brush.Border")));

    /// <summary>
    /// Removes the control from its current parent so it can be placed elsewhere. Only panel,
    /// content-control and decorator parents are handled. A content or child slot is cleared only
    /// when it holds this exact control.
    /// </summary>
    public static T Detach<T>(T c) where T : Control
    {
        switch (c.Parent)
        {
            case Panel p: p.Children.Remove(c); break;
            case ContentControl { Content: Control o } cc when ReferenceEquals(o, c): cc.Content = null; break;
            case Decorator d when ReferenceEquals(d.Child, c): d.Child = null; break;
        }
        return c;
    }

    public static async Task CopyAsync(ShellController shell, string text, string done)
    {
        var copied = await shell.CopyTextAsync(text);
        // The status shows the caller's message on success and an error message otherwise.
        shell.ShowStatus(copied
            ? done : "无法写入剪贴板（可能被其他程序占用），请稍后重试。",
            copied ? StatusKind.Info : StatusKind.Error);
    }

    public static readonly FilePickerFileType KeyFiles = new("SSH 私钥")
    {
        Patterns = new[] { "id_*", "*.pem", "*.key", "*.ppk", "*.der", "*.p8", "*" },
    };
}

internal sealed class SshHostsWindow
{
    private readonly ShellController _shell;
    private readonly VaultWindow _window;
    private readonly TextBox _search = new() { PlaceholderText = "搜索别名或地址" };
    private readonly TextBox _manual = new() { AcceptsReturn = true, TextWrapping = Avalonia.Media.TextWrapping.Wrap, MinHeight = 64, MaxHeight = 120 };
    private readonly StackPanel _list = new() { Spacing = 4 };
    private readonly TextBlock _source = new() { TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis };
    private readonly TextBlock _note = Ui.Text("正在读取 SSH 配置…", "caption");
    private readonly FormField _field;
    private readonly Button _save;
    private readonly Button _choose;
    /// <summary>
    /// Search holds the aliases, host name and known-host text joined by spaces, which Filter
    /// matches against.
    /// </summary>
    private readonly List<(CheckBox Box, string Binding, string Search)> _rows = new();
    /// <summary>
    /// Stays null unless Save succeeds, so closing or cancelling returns null from ShowAsync.
    /// </summary>
    private IReadOnlyList<string>? _result;

    private SshHostsWindow(ShellController shell, IReadOnlyList<string> hosts)
    {
        _shell = shell;
        _manual.Text = string.Join("\n", hosts);
        _field = new FormField { Label = "手动添加规则", Content = _manual };
        // Any edit clears the validation error left by a failed Save.
        _manual.TextChanged += (_, _) => _field.Error = null;
        _search.TextChanged += (_, _) => Filter();
        _choose = Ui.TextButton("选择配置文件…", () => _ = ChooseAsync(), "soft", "sm");
        _save = DialogKit.Btn("保存", 88, "primary");
        _save.Click += (_, _) => Save();
        var cancel = DialogKit.Btn("取消", 88);
        cancel.IsCancel = true;
        var source = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 8 };
        _source.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(_source, 1);
        source.Children.Add(_choose);
        source.Children.Add(_source);
        var content = new StackPanel
        {
            Spacing = 8,
            Children =
            {
                Ui.Text("SSH 配置里的主机", "subtitle"), source,
                Ui.Text("代理会用 known_hosts 中对应的服务器主机密钥识别所选主机。", "caption", "secondary").With(t => t.TextWrapping = Avalonia.Media.TextWrapping.Wrap),
                _search, _note.With(t => t.TextWrapping = Avalonia.Media.TextWrapping.Wrap),
                new ScrollViewer { Content = _list, MaxHeight = 240 },
                _field,
                Ui.Text("每行一个主机名（可用 * 和 ?）、[主机]:端口或 SHA256 指纹。未选主机且规则为空时允许任何主机。", "caption", "secondary").With(t => t.TextWrapping = Avalonia.Media.TextWrapping.Wrap),
            },
        };
        var buttons = DialogKit.ButtonRow(cancel, _save);
        var body = new DockPanel();
        DockPanel.SetDock(buttons, Dock.Bottom);
        body.Children.Add(buttons);
        body.Children.Add(new ScrollViewer { Content = content });
        _window = DialogKit.Create(shell, "限定这把钥匙用于哪些主机", 580, body, 630);
        cancel.Click += (_, _) => _window.Close();
        // An empty path makes LoadAsync read the default config, shown as ~/.ssh/config.
        _window.Opened += (_, _) => _ = LoadAsync("");
    }

    public static async Task<IReadOnlyList<string>?> ShowAsync(Window owner, ShellController shell,
        IReadOnlyList<string> hosts)
    {
        var window = new SshHostsWindow(shell, hosts);
        await window._window.ShowModalAsync(owner);
        return window._result;
    }

    private async Task ChooseAsync()
    {
        if (_window.StorageProvider is not { } storage) return;
        // Starts the picker in ~/.ssh only when that folder exists; otherwise the picker chooses
        // its own location.
        var start = Directory.Exists(SshUi.SshDir) ? await storage.TryGetFolderFromPathAsync(SshUi.SshDir) : null;
        var path = (await storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "选择配置文件…", SuggestedStartLocation = start,
        })).FirstOrDefault()?.TryGetLocalPath();
        // A cancelled picker, or a file with no local path, leaves the current rows as they are.
        if (path is not null) await LoadAsync(path);
    }

    private async Task LoadAsync(string path)
    {
        // Both buttons stay disabled during the call, so a second load or a save cannot run on
        // half-built rows. On failure they are enabled again, the old rows stay, and the error
        // shows in the note.
        _choose.IsEnabled = _save.IsEnabled = false;
        _note.Text = "正在读取 SSH 配置…";
        var response = await _shell.SshCallAsync(api => api.ConfigTargets(path));
        _choose.IsEnabled = _save.IsEnabled = true;
        if (!response.Ok) { _note.Text = response.Error; return; }
        // Captures the current choices before the rows are cleared. Each new row whose binding is
        // in the list gets checked and is removed from it, and whatever is left goes back into the
        // manual box. For example, if "a" was checked and "b" typed, and the new config still has
        // binding "a", the "a" row is checked again and only "b" stays manual.
        var pins = Selected().ToList();
        _rows.Clear();
        _list.Children.Clear();
        _source.Text = path.Length == 0 ? "~/.ssh/config" : Path.GetFileName(path);
        ToolTip.SetTip(_source, path.Length == 0 ? Path.Combine(SshUi.SshDir, "config") : path);
        var scan = response.Value!;
        // Aliases that resolve to the same binding share one row. Aliases without a binding are
        // grouped by alias instead.
        foreach (var group in scan.Targets.GroupBy(t => t.Binding.Length > 0 ? t.Binding : t.Alias))
        {
            var target = group.First();
            var aliases = string.Join("、", group.Select(t => t.Alias));
            var binding = target.Binding;
            var key = binding.Length > 0 ? target.KnownHost : "无法从配置确定服务器标识，可手动填写主机密钥指纹。";
            var box = new CheckBox { Content = new StackPanel
            {
                Children =
                {
                    Ui.Text(aliases, "medium").With(t => t.TextWrapping = Avalonia.Media.TextWrapping.Wrap),
                    Ui.Text(key, "caption", "secondary").With(t => t.TextWrapping = Avalonia.Media.TextWrapping.Wrap),
                },
            }, IsEnabled = binding.Length > 0, IsChecked = binding.Length > 0 && pins.Remove(binding) };
            if (target.HostName.Length > 0) ToolTip.SetTip(box, $"{target.HostName} · {target.Port}");
            _rows.Add((box, binding, $"{aliases} {target.HostName} {target.KnownHost}"));
            _list.Children.Add(box);
        }
        _manual.Text = string.Join("\n", pins);
        // A partial scan takes priority in the note. Otherwise an empty result is reported, or the
        // note is cleared.
        _note.Text = scan.Partial ? "部分 SSH 配置无法读取或超出扫描范围。" : _rows.Count == 0 ? "没有找到命名的 Host 条目。" : "";
        Filter();
    }

    private void Filter()
    {
        // An empty term matches every row, because Contains with "" is always true.
        var term = _search.Text?.Trim() ?? "";
        foreach (var row in _rows)
            row.Box.IsVisible = row.Search.Contains(term, StringComparison.OrdinalIgnoreCase);
    }

    private IEnumerable<string> Selected() =>
        _rows.Where(r => r.Box.IsChecked ?? false).Select(r => r.Binding).Concat(SshHosts.Parse(_manual.Text)).Distinct(StringComparer.Ordinal);

    private void Save()
    {
        var hosts = Selected().ToList();
        // Too many entries, or any entry SshHosts rejects, keeps the dialog open and shows the
        // error under the manual field.
        if (hosts.Count > SshHosts.Max || SshHosts.FirstInvalid(hosts) is not null)
        {
            _field.Error = "有一行不是主机名、[主机]:端口或 SHA256 指纹，或者超过了 32 个。";
            return;
        }
        _result = hosts;
        _window.Close();
    }
}
