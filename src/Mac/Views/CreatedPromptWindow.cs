using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using LorbeLia.Windows.Logic;

namespace LorbeLia.Mac.Views;

/// <summary>
/// Shown right after a vault is created, to offer an encrypted backup straight away.
/// </summary>
internal static class CreatedPrompt
{
    public static async Task ShowAsync(Window owner, MacController shell)
    {
        var export = DialogKit.Btn("现在导出备份…", 150);
        // Return picks the backup rather than skipping it.
        export.IsDefault = true;
        var skip = DialogKit.Btn("暂时跳过", 110);
        var body = Ui.Column(0,
            DialogKit.Text("现在导出一份加密备份吧：万一这台电脑出问题，凭备份文件和主密码仍能恢复全部内容。\n备份文件用你另外设定的密码加密。", null, 0, false, 0, 4),
            DialogKit.Text("主密码不会保存在任何地方，也没有“找回密码”功能。\n如果忘记主密码（以及你选用的密钥文件），密码库里的所有内容将永远无法打开，开发者和本程序都帮不上忙。\n建议创建后立刻导出一份加密备份，并把主密码记在安全的地方。", VaultUi.ErrorBrush, 12, false, 8, 0),
            DialogKit.ButtonRow(skip, export));
        var dialog = DialogKit.Create(shell, "密码库已创建", 500, body);

        // Stays false when the window is closed by its title-bar button, which counts as skipping.
        bool exportNow = false;
        export.Click += (_, _) => { exportNow = true; dialog.Close(); };
        skip.Click += (_, _) => dialog.Close();

        await VaultUi.ShowModalAsync(dialog, owner);
        // Opened only after the prompt has closed, so two modal windows are never stacked. The
        // default argument preselects KDBX.
        if (exportNow) await ExportWindow.ShowAsync(owner, shell);
    }
}

/// <summary>Window-level plumbing shared by the modal dialogs: registration so "Quit"
/// really quits, common brushes, the message dialog, and the open/save pickers.</summary>
internal static class VaultUi
{
    // Menlo is present on macOS and is a fixed-width code font.
    public static readonly FontFamily Mono = new("Menlo");

    /// <summary>
    /// Keyed by window, so tracking the same window twice replaces its close action.
    /// </summary>
    private static readonly Dictionary<Window, Action> OpenDialogs = new();

    // ------------------------------------------------------------------
    // Brushes
    // ------------------------------------------------------------------

    public static IBrush Brush(uint argb) => new SolidColorBrush(Color.FromUInt32(argb));

    /// <summary>
    /// Each access builds a new brush.
    /// </summary>
    public static IBrush ErrorBrush => Brush(0xFFC62828);
    public static IBrush OkBrush => Brush(0xFF1E8E3E);
    public static IBrush MutedBrush => Brush(0xFF8A8A8A);
    public static IBrush WarnBrush => Brush(0xFFB36B00);
    public static IBrush LinkBrush => Brush(0xFF1A73E8);
    public static IBrush NoteBrush => Brush(0xFF1A5FB4);

    /// <summary>Register a dialog so <see cref="CloseAll"/> (Quit) can close it too.</summary>
    public static void Track(Window dialog, Action? forceClose = null)
    {
        // For most dialogs a plain close is enough; the password dialogs supply one
        // that also wipes held credentials.
        OpenDialogs[dialog] = forceClose ?? dialog.Close;
        // Removes the entry on close, so the map holds only open dialogs.
        dialog.Closed += (_, _) => OpenDialogs.Remove(dialog);
    }
    public static void CloseAll()
    {
        // The snapshot is needed because each close fires Closed, which removes from the
        // dictionary while it would otherwise be enumerated.
        foreach (var close in OpenDialogs.Values.ToList())
        {
            // Swallowed so that one dialog failing to close does not stop the rest.
            try { close(); } catch (InvalidOperationException) { }
        }
    }

    /// <summary>The window an in-window control lives in, or null.</summary>
    public static Window? OwnerOf(Visual v) => TopLevel.GetTopLevel(v) as Window;

    /// <summary>
    /// ShowDialog when the owner is visible, else a non-blocking show that completes
    /// when the dialog closes.
    /// </summary>
    public static async Task ShowModalAsync(Window dialog, Window? owner)
    {
        if (owner is not null && owner.IsVisible)
        {
            await dialog.ShowDialog(owner);
            return;
        }
        var done = new TaskCompletionSource();
        // Subscribed before Show so a close is never missed. TrySetResult tolerates a repeated
        // event.
        dialog.Closed += (_, _) => done.TrySetResult();
        // CenterOwner has no owner to centre on in this path.
        dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        dialog.Show();
        await done.Task;
    }

    private static async Task<bool> AskAsync(Window? owner, string title, string text, string? yes, string no, IBrush? foreground)
    {
        // Only the yes button sets this. Escape, No or the window's close button all give false.
        var result = false;
        var dialog = new Window
        {
            Title = title,
            Width = 420,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        // No is the default only when there is no yes button, so Return never confirms a question.
        // IsCancel maps Escape to No.
        var noButton = new Button { Content = no, MinWidth = 80, IsCancel = true, IsDefault = yes is null };
        noButton.Click += (_, _) => dialog.Close();
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        buttons.Children.Add(noButton);
        if (yes is not null)
        {
            var yesButton = new Button { Content = yes, MinWidth = 80 };
            yesButton.Click += (_, _) => { result = true; dialog.Close(); };
            buttons.Children.Add(yesButton);
        }
        var textBlock = Ui.Text(text, 13, FontWeight.Normal, 1);
        if (foreground is not null) textBlock.Foreground = foreground;
        dialog.Content = Ui.With(Ui.Column(16, textBlock, buttons), p => p.Margin = new Thickness(20));
        // Tracked so Quit can close a question left open.
        Track(dialog);

        await ShowModalAsync(dialog, owner);
        return result;
    }

    /// <summary>Yes/No confirmation (modal). `warning` paints the text in the warning
    /// colour.</summary>
    public static Task<bool> ConfirmAsync(Visual from, string text, string title = "LorbeLia",
        string? yes = null, bool warning = false)
        => AskAsync(OwnerOf(from), title, text, yes ?? "确定", "取消", warning ? WarnBrush : null);

    /// <summary>Single-button 「确定」 (modal); title defaults to "LorbeLia".</summary>
    public static Task InfoAsync(Visual from, string text, string title = "LorbeLia")
        => AskAsync(OwnerOf(from), title, text, null, "确定", null);

    /// <summary>Single-button dialog with red text (modal).</summary>
    public static Task ErrorAsync(Visual from, string text, string title = "LorbeLia")
        => AskAsync(OwnerOf(from), title, text, null, "确定", ErrorBrush);

    // ------------------------------------------------------------------
    // File pickers
    // ------------------------------------------------------------------

    public static readonly FilePickerFileType KdbxType = new("KDBX 文件") { Patterns = new[] { "*.kdbx" } };
    public static readonly FilePickerFileType CsvType = new("CSV 文件") { Patterns = new[] { "*.csv" } };
    public static readonly FilePickerFileType AnyType = new("所有文件") { Patterns = new[] { "*" } };

    /// <summary>NSOpenPanel via the top level's storage provider; null when cancelled.</summary>
    public static async Task<string?> PickOpenFileAsync(Visual from, string title, FilePickerFileType? type = null)
    {
        var provider = TopLevel.GetTopLevel(from)?.StorageProvider;
        if (provider is null) return null;
        var options = new FilePickerOpenOptions { Title = title, AllowMultiple = false };
        // AnyType is appended so a file with another extension can still be chosen.
        if (type is not null) options.FileTypeFilter = new[] { type, AnyType };
        var picked = await provider.OpenFilePickerAsync(options);
        // Entries without a local path are dropped. An empty selection yields null.
        return picked.Select(f => f.TryGetLocalPath()).OfType<string>().FirstOrDefault();
    }

    /// <summary>
    /// NSSavePanel via the top level's storage provider. The chosen path goes through
    /// FreeName so that an existing file is not used as the target. Returns null on
    /// cancel.
    /// </summary>
    public static async Task<string?> PickSaveFileAsync(Visual from, string title, string fileName,
        FilePickerFileType? type = null)
    {
        var provider = TopLevel.GetTopLevel(from)?.StorageProvider;
        if (provider is null) return null;
        // The overwrite prompt is off because FreeName.Next, checked against File.Exists, moves
        // the target away from an existing file.
        var options = new FilePickerSaveOptions { Title = title, SuggestedFileName = fileName, ShowOverwritePrompt = false };
        if (type is not null) options.FileTypeChoices = new[] { type };
        var picked = await provider.SaveFilePickerAsync(options);
        // picked is null when the panel is cancelled.
        var path = picked?.TryGetLocalPath();
        return path is null ? null : FreeName.Next(path, File.Exists);
    }
}
