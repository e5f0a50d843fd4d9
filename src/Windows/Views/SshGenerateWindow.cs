/*
 * Shows a modal dialog that creates a new SSH key inside the vault. It collects the key type, the
 * size (for RSA and ECDSA), a required title, a comment and the agent flag. UpdateType keeps the
 * size list and the hint in step with the selected type. GenerateAsync sends the inputs to the
 * shell's SSH call together with the group id given to ShowAsync. On success it swaps the form for
 * a result panel that shows the public key, a copy button, the algorithm and the fingerprint, and
 * it records the new entry id. ShowAsync returns that id once the dialog closes.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Lumen.UI.Controls;
using Lumen.UI.Icons;
using LorbeLia.Windows.Logic;
using LorbeLia.Windows.Services;

namespace LorbeLia.Windows.Views;

/// <summary>Generates a key and leaves it in the vault.</summary>
internal sealed class SshGenerateWindow
{
    private readonly ShellController _shell;
    private readonly string _groupId;
    private readonly VaultWindow _window;

    private readonly SegmentedControl _type = new();
    private readonly ComboBox _bits = new() { MinWidth = 120 };
    private readonly TextBlock _typeHint = Ui.Text("推荐：短小、快、安全", "caption", "tertiary");
    private readonly TextBox _title = new() { PlaceholderText = "例如 GitHub、公司跳板机" };
    private readonly TextBox _comment = new();
    private readonly CheckBox _agent = new() { Content = "导入后提供给 SSH 代理", IsChecked = true };
    private readonly FormField _titleField;
    private readonly StackPanel _form;
    private readonly StackPanel _result;
    private readonly InfoBar _error = new() { Severity = Severity.Error, IsOpen = false };
    private readonly Button _go;
    private readonly Button _close;

    /// <summary>What was created; null if cancelled.</summary>
    public string? CreatedId { get; private set; }

    private SshGenerateWindow(ShellController shell, string groupId)
    {
        _shell = shell;
        _groupId = groupId;

        // Each tag is the lower-case value that Type returns and Generate receives; the second
        // string is only the visible label.
        foreach (var (value, label) in new[] { ("ed25519", "Ed25519"), ("rsa", "RSA"), ("ecdsa", "ECDSA") })
        {
            _type.Items.Add(new SegmentedItem { Tag = value, Content = label });
        }

        _type.SelectedIndex = 0;
        _type.SelectionChanged += (_, _) => UpdateType();

        _titleField = new FormField { Label = "名称", IsRequired = true, Content = _title };
        // Editing the title clears the required-field error and shows the title as the comment
        // placeholder.
        _title.TextChanged += (_, _) =>
        {
            _titleField.Error = null; _comment.PlaceholderText = _title.Text;
        };

        _form = new StackPanel { Spacing = 14 }.With(s =>
        {
            s.Children.Add(
                DialogKit.Text("新钥匙只存在密码库里。把公钥贴到 GitHub、服务器的 authorized_keys 等处即可使用。",
                    "caption", "secondary")
                    .With(t => t.TextWrapping = TextWrapping.Wrap));

            s.Children.Add(new FormField
            {
                Label = "类型",
                Content = new StackPanel { Spacing = 6 }.With(p =>
                {
                    p.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 }.With(
                        row =>
                        {
                            row.Children.Add(_type);
                            row.Children.Add(_bits);
                        }));
                    p.Children.Add(_typeHint);
                }),
            });

            s.Children.Add(_titleField);
            s.Children.Add(new FormField { Label = "注释（写进公钥末尾）", Content = _comment });
            s.Children.Add(_agent);
            s.Children.Add(_error);
        });

        _go = DialogKit.Btn("生成", 96, "primary");
        _go.IsDefault = true;
        _go.Click += (_, _) => Ui.Busy(_go, GenerateAsync);

        var cancel = DialogKit.Btn("取消");
        cancel.IsCancel = true;
        _close = DialogKit.Btn("完成", 96, "primary");
        // Done stays hidden until generation succeeds, and then it takes over from Generate as the
        // default button.
        _close.IsVisible = false;

        // The result panel stays empty and hidden until GenerateAsync fills it after a success.
        _result = new StackPanel { Spacing = 10, IsVisible = false };

        var d = new StackPanel { Spacing = 0 };
        d.Children.Add(_form);
        d.Children.Add(_result);
        d.Children.Add(DialogKit.ButtonRow(cancel, _go, _close));

        _window = DialogKit.Create(shell, "生成 SSH 密钥", 560, d);
        cancel.Click += (_, _) => _window.Close();
        _close.Click += (_, _) => _window.Close();

        // Called once here so the initial Ed25519 state hides the size box and sets its hint.
        UpdateType();
    }

    /// <summary>Returns created id, or null.</summary>
    public static async Task<string?> ShowAsync(Window owner, ShellController shell, string groupId = "")
    {
        // The group id, empty by default, is passed through unchanged to Generate.
        var w = new SshGenerateWindow(shell, groupId);
        w._window.Opened += (_, _) => w._title.Focus();
        await w._window.ShowModalAsync(owner);
        return w.CreatedId;
    }

    /// <summary>
    /// Falls back to "ed25519" when nothing is selected or the tag is not a string.
    /// </summary>
    private string Type => _type.SelectedItem is SegmentedItem s ? s.Tag as string ?? "ed25519" : "ed25519";

    private void UpdateType()
    {
        // The list is rebuilt on every type change, so a size chosen earlier is dropped. For
        // example, RSA resets to 3072.
        _bits.Items.Clear();
        switch (Type)
        {
            case "rsa":
                _bits.Items.Add("3072");
                _bits.Items.Add("4096");
                _typeHint.Text = "兼容很老的服务器";
                break;
            case "ecdsa":
                _bits.Items.Add("256");
                _bits.Items.Add("384");
                _bits.Items.Add("521");
                _typeHint.Text = "少数设备只认 ECDSA";
                break;
            default:
                _typeHint.Text = "推荐：短小、快、安全";
                break;
        }

        // Ed25519 adds no sizes, so the box is hidden and has no selected item.
        _bits.IsVisible = _bits.Items.Count > 0;
        if (_bits.Items.Count > 0)
        {
            _bits.SelectedIndex = 0;
        }
    }

    private async Task GenerateAsync()
    {
        var title = (_title.Text ?? "").Trim();
        // A title made only of whitespace is rejected after trimming.
        if (title.Length == 0)
        {
            _titleField.Error = "请填写标题。"; return;
        }

        var type = Type;
        // With no size selected, as for Ed25519, bits is 0. Selecting "384" gives 384.
        var bits = _bits.SelectedItem as string is { } b && int.TryParse(b, out var n) ? n : 0;
        var comment = (_comment.Text ?? "").Trim();
        // An indeterminate check state counts as not offering the key to the agent.
        var agent = _agent.IsChecked ?? false;

        var r = await _shell.SshCallAsync(a => a.Generate(type, bits, title, comment, _groupId, agent));
        if (!r.Ok)
        {
            // On failure the form stays visible so the user can correct the inputs and try again.
            _error.Message = r.Error; _error.IsOpen = true; return;
        }

        CreatedId = r.Value.Id;
        // Hiding Generate here leaves Done as the only action after a key has been created.
        _form.IsVisible = false; _go.IsVisible = false;
        _close.IsVisible = true; _close.IsDefault = true;

        var pub = r.Value.PublicKey;
        _result.Children.Add(new InfoBar
        {
            Severity = Severity.Success,
            IsOpen = true,
            IsClosable = false,
            Message = "已生成。复制下面的公钥，贴到要登录的地方。",
        });
        // The copy button below copies the same public key string that is shown in this block.
        _result.Children.Add(SshUi.Block(SshUi.Mono(pub)));
        _result.Children.Add(
            new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 }.With(row =>
            {
                row.Children.Add(Ui.Button(AppIcons.Of(IconKind.Copy), "复制公钥",
                    () => SshUi.CopyAsync(_shell, pub, "公钥已复制"), "soft"));
                // The caption joins SshText.Algo's text for the returned algorithm and bits with
                // the key fingerprint.
                row.Children.Add(Ui.Text(
                        SshText.Algo(r.Value.Algo, r.Value.Bits) + "  ·  " + r.Value.Fingerprint,
                        "caption", "tertiary")
                    .With(t => t.VerticalAlignment = VerticalAlignment.Center));
            }));
        _result.IsVisible = true;
    }
}
