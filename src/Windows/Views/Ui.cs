/*
 * Builds the small pieces of this view layer: styled text, grid and dock placement, icon and text
 * buttons, a per-type data template, a validated text prompt shown as a dialog, and the platform
 * file, folder and save pickers. The button helpers apply their own setup first, add the caller's
 * style classes after it, and run the given action on every click. Each picker gets the storage
 * provider from the owner's top level and converts what comes back to local paths. The prompt
 * keeps its answer in a local that only a passing validation sets.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Lumen.UI.Controls;
using Icon = Lumen.UI.Controls.Icon;

namespace LorbeLia.Windows.Views;

/// <summary>界面辅助：控件构造片段与文件选择对话框。</summary>
internal static class Ui
{
    /// <summary>带样式类的文本块，避免各处重复 with-初始化。</summary>
    public static TextBlock Text(string text, params string[] classes)
    {
        // Wrapping is on for every block, so long text in a narrow column breaks into lines
        // instead of clipping.
        var block = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap };
        foreach (var c in classes)
            block.Classes.Add(c);
        return block;
    }

    /// <summary>Puts a control in a grid column and returns it, for use inside initializers.</summary>
    public static T At<T>(T c, int column) where T : Control
    {
        Grid.SetColumn(c, column);
        return c;
    }

    /// <summary>Docks a control to one side of its DockPanel and returns it.</summary>
    public static T Dock<T>(T c, Dock dock) where T : Control
    {
        DockPanel.SetDock(c, dock);
        return c;
    }

    /// <summary>应用图标，尺寸由调用方给。</summary>
    public static Icon Icon(string key, double size = 16)
        => new() { NameKey = key, Size = size };

    /// <summary>按类型造视图的模板：数据是 T 时交给 build，否则给空面板。</summary>
    public static FuncDataTemplate Template<T>(Func<T, Control> build)
        => new(typeof(T), (data, _) => data is T item ? build(item) : new Panel());

    /// <summary>图标 + 文字的按钮。</summary>
    public static Avalonia.Controls.Button Button(string iconKey, string text, Action onClick, params string[] classes)
    {
        // The icon is 14 when the classes contain "sm" and 15 otherwise; IconButton uses 16
        // instead of 15.
        var button = new Avalonia.Controls.Button
        {
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Children =
                {
                    Icon(iconKey, classes.Contains("sm") ? 14 : 15),
                    new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center },
                },
            },
        };
        foreach (var c in classes)
            button.Classes.Add(c);
        // The handler ignores sender and args, and nothing here ever removes it.
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>无图标的常规按钮（取消、关闭）。</summary>
    public static Avalonia.Controls.Button TextButton(string text, Action onClick, params string[] classes)
    {
        var button = new Avalonia.Controls.Button { Content = text };
        foreach (var c in classes)
            button.Classes.Add(c);
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>仅图标的按钮（顶栏的搜索、编辑、菜单）。</summary>
    public static Avalonia.Controls.Button IconButton(string iconKey, string tip, Action onClick, params string[] classes)
    {
        // The fixed "ghost" and "icon" classes go in first and the caller's classes are added
        // after them; the tip text becomes the tooltip, because the button has no label.
        var button = new Avalonia.Controls.Button { Classes = { "ghost", "icon" } };
        button.Content = Icon(iconKey, classes.Contains("sm") ? 14 : 16);
        foreach (var c in classes)
            button.Classes.Add(c);
        ToolTip.SetTip(button, tip);
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>执行期间禁用按钮，避免重复提交。</summary>
    public static async Task Busy(Avalonia.Controls.Button button, Func<Task> work)
    {
        button.IsEnabled = false;
        // The finally block re-enables the button even when work throws, and the exception still
        // reaches the caller.
        try { await work(); } finally { button.IsEnabled = true; }
    }

    /// <summary>Prompt for a string; returns null when cancelled.</summary>
    public static async Task<string?> PromptAsync(Visual anchor, string title, string prompt, string initial,
        Func<string, string?> validate, string invalidText, string okText, bool multiline = false)
    {
        // In multiline mode Enter inserts newlines, text wraps, and the height is held between 96
        // and 220; in single-line mode there is no wrapping and no height cap.
        var box = new TextBox
        {
            Text = initial,
            AcceptsReturn = multiline,
            TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap,
            MinHeight = multiline ? 96 : 0,
            MaxHeight = multiline ? 220 : double.PositiveInfinity,
        };
        var field = new FormField { Label = prompt, Content = box };
        // This stays null unless submit passes validation, so the cancel button yields null.
        string? result = null;

        // IsDefault is off in multiline mode so that Enter can add a newline; Ctrl+Enter submits
        // instead, through the key handler below.
        var ok = new Avalonia.Controls.Button { Content = okText, IsDefault = !multiline, MinWidth = 88 };
        ok.Classes.Add("primary");
        var cancel = new Avalonia.Controls.Button { Content = "取消", IsCancel = true, MinWidth = 88 };

        var panel = new StackPanel
        {
            Spacing = 14,
            Width = 400,
            Children =
            {
                Text(title, "title"),
                field,
                new StackPanel
                {
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Children = { cancel, ok },
                },
            },
        };

        var submit = () =>
        {
            // validate returns the value to keep, which may be changed, or null to reject it. On
            // rejection the field shows invalidText and the dialog stays open. For example, a
            // trimming validator turns " a " into "a", and "a" is what gets returned.
            var value = validate(box.Text!);
            if (value == null)
            {
                field.Error = invalidText;
                return;
            }
            result = value;
            Dialog.Close(panel, value);
        };
        ok.Click += (_, _) => submit();
        cancel.Click += (_, _) => Dialog.Close(panel, null);
        // Any edit clears the error, so it shows only until the user types again.
        box.TextChanged += (_, _) => field.Error = null;
        if (multiline)
            box.KeyDown += (_, e) =>
            {
                // Only exactly Control plus Enter submits; Ctrl+Shift+Enter does not. Handled
                // keeps the newline out of the box.
                if (e.Key == Avalonia.Input.Key.Enter && e.KeyModifiers == Avalonia.Input.KeyModifiers.Control)
                {
                    submit();
                    e.Handled = true;
                }
            };
        // Focus and select-all on show, so typing replaces the initial text at once. The box's
        // own attach is used: the panel's comes before its children are in the tree.
        box.AttachedToVisualTree += (_, _) =>
        {
            box.Focus();
            box.SelectAll();
        };

        // result is read only after the dialog finishes, which is why submit assigns it before
        // closing.
        await Dialog.ShowAsync(panel, anchor);
        return result;
    }

    /// <summary>选一组文件。用户取消时返回空集合，而不是 null，便于直接遍历。</summary>
    public static async Task<IReadOnlyList<string>> PickFilesAsync(Visual owner, string title)
    {
        var provider = TopLevel.GetTopLevel(owner)?.StorageProvider;
        // Without a top level or storage provider, no picker opens and the caller gets an empty
        // list.
        if (provider == null)
            return Array.Empty<string>();
        var files = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = true,
        });
        // Files with no local path map to null and OfType drops them, so the list can be shorter
        // than the selection.
        return files.Select(f => f.TryGetLocalPath()).OfType<string>().ToList();
    }

    /// <summary>选一个文件夹，返回本机路径；取消返回 null。<paramref name="start"/> 是建议起始位置。</summary>
    public static async Task<string?> PickFolderAsync(Visual owner, string title, string? start = null)
    {
        var sp = TopLevel.GetTopLevel(owner)?.StorageProvider;
        if (sp == null) return null;
        IStorageFolder? startFolder = null;
        // A start folder is suggested only for a non-blank path that exists on disk.
        if (!string.IsNullOrWhiteSpace(start) && Directory.Exists(start))
            startFolder = await sp.TryGetFolderFromPathAsync(start);
        var folders = await sp.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            SuggestedStartLocation = startFolder,
        });
        // With multiple selection off, at most one folder comes back; no selection and a non-local
        // folder both give null.
        return folders.FirstOrDefault()?.TryGetLocalPath();
    }

    /// <summary>选保存位置。取消返回 null。</summary>
    public static async Task<string?> PickSaveFileAsync(Visual owner, string title, string suggestedName, string? startDir, string? extension)
    {
        var sp = TopLevel.GetTopLevel(owner)?.StorageProvider;
        if (sp == null) return null;
        IStorageFolder? start = null;
        if (!string.IsNullOrWhiteSpace(startDir) && Directory.Exists(startDir))
            start = await sp.TryGetFolderFromPathAsync(startDir);
        var options = new FilePickerSaveOptions
        {
            Title = title,
            SuggestedFileName = suggestedName,
            SuggestedStartLocation = start,
            ShowOverwritePrompt = true,
        };
        if (!string.IsNullOrEmpty(extension))
        {
            // The leading dot is dropped, so ".txt" and "txt" both give default extension "txt", a
            // "TXT" type with pattern "*.txt", and then an all-files choice.
            var ext = extension.TrimStart('.');
            options.DefaultExtension = ext;
            options.FileTypeChoices = new[]
            {
                new FilePickerFileType(ext.ToUpperInvariant()) { Patterns = new[] { "*." + ext } },
                FilePickerFileTypes.All,
            };
        }
        var file = await sp.SaveFilePickerAsync(options);
        // A cancelled dialog and a file with no local path both return null, so the caller cannot
        // tell them apart.
        return file?.TryGetLocalPath();
    }
}
