using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using LorbeLia.Windows.Logic;
using LorbeLia.Windows.Services;
using Lumen.UI.Controls;
using Lumen.UI.Icons;

namespace LorbeLia.Windows.Views;

/// <summary>The logic UIs share, and the rules they keep: tracked dialogs are closed when
/// the vault locks instead of being stranded, an open question on the main window is
/// closed with them, and a save dialog never overwrites an existing file.</summary>
internal static class VaultUi
{
    /// <summary>
    /// A count rather than a flag, because questions on the main window can be open at once;
    /// CloseAll closes the main DialogHost only while this is above zero.
    /// </summary>
    private static int _mainQuestions;               // a question asked on the main window
    private static readonly Dictionary<Window, System.Action> OpenWindows = new();

    /// <summary>A solid brush from a packed ARGB value.</summary>
    public static IBrush Brush(uint argb) => new SolidColorBrush(Color.FromUInt32(argb));

    /// <summary>Keeps a window on the list that <see cref="CloseAll"/> closes; one with undo
    /// or running work inside to unwind passes its own way of closing.</summary>
    public static void Track(Window dialog, System.Action? forceClose = null)
    {
        // The indexer replaces the close action when a window is tracked again, where Add would
        // throw on the duplicate key.
        OpenWindows[dialog] = forceClose ?? dialog.Close;
        // Once closed, a window leaves the list, so CloseAll never calls a window that has already
        // gone.
        dialog.Closed += (_, _) => OpenWindows.Remove(dialog);
    }

    /// <summary>Lock sends every tracked window home through its own way of closing. A window
    /// closed that way never answers its caller, so whatever it was asking simply does not
    /// happen.</summary>
    public static void CloseAll()
    {
        // Each close raises Closed, which removes that window from the dictionary, so the values
        // are copied first; walking the live collection would throw on the change. A window that
        // refuses to close is skipped so the rest still close.
        foreach (var close in OpenWindows.Values.ToList())
            try { close(); } catch (System.InvalidOperationException) { }
        // A question asked on the main window draws through its own DialogHost rather than
        // opening a window, so it is told to close too.
        if (_mainQuestions > 0 && MainWindow.Instance is { } mainWindow)
            DialogHost.FindFor(mainWindow)?.Close(null);
    }

    /// <summary>
    /// Counts only questions whose visual sits in the main window; those draw in its DialogHost
    /// rather than a window of their own.
    /// </summary>
    private static async Task<T> Asking<T>(Avalonia.Visual from, System.Func<Task<T>> ask)
    {
        // Decided once, before the await, so the decrement always matches the increment.
        var inMain = TopLevel.GetTopLevel(from) is MainWindow;
        if (inMain) _mainQuestions++;
        // The decrement sits in finally, so a question that throws or is closed by CloseAll still
        // releases its count.
        try { return await ask(); }
        finally { if (inMain) _mainQuestions--; }
    }

    /// <summary>The window a visual sits in, if any.</summary>
    public static Window? OwnerOf(Avalonia.Visual v) => TopLevel.GetTopLevel(v) as Window;
    /// <summary>The icon name for an entry kind.</summary>
    public static string KindIcon(string kind) => EntryKinds.Normalize(kind) switch
    {
        "apikey" => "key",
        "secret" => "shield",
        "note"   => AppIcons.Of(IconKind.Notepad),
        "ssh"    => "terminal",
        _        => AppIcons.Of(IconKind.FilesFolder),
    };

    /// <summary>A yes-or-no question; <paramref name="warning"/> shows the confirm button as
    /// a dangerous action.</summary>
    public static Task<bool> ConfirmAsync(Avalonia.Visual from, string text, string title = "请确认",
                                          string? yes = null, bool warning = false) =>
        Asking(from, () => Lumen.UI.Controls.Dialog.ConfirmAsync(title, text, yes ?? "确定", "取消",
            warning, from));

    /// <summary>A message with one way to acknowledge it.</summary>
    public static Task InfoAsync(Avalonia.Visual from, string text, string title = "LorbeLia") =>
        Asking(from, async () => { await Lumen.UI.Controls.Dialog.AlertAsync(title, text, "确定", from); return true; });

    public static Task ErrorAsync(Avalonia.Visual from, string text, string title = "出错了") =>
        Asking(from, async () => { await Lumen.UI.Controls.Dialog.AlertAsync(title, text, "确定", from); return true; });

    public static readonly FilePickerFileType KdbxType = new("KeePass 数据库 (*.kdbx)") { Patterns = new[] { "*.kdbx" } };
    public static readonly FilePickerFileType CsvType = new("CSV 文件 (*.csv)") { Patterns = new[] { "*.csv" } };
    /// <summary>Bitwarden's JSON export — its own choice rather than hiding under "any",
    /// so it is offered by name.</summary>
    public static readonly FilePickerFileType BitwardenType = new("Bitwarden JSON") { Patterns = new[] { "*.json" } };
    public static readonly FilePickerFileType AnyType = new("所有文件") { Patterns = new[] { "*.*" } };

    public static async Task<string?> PickOpenFileAsync(Avalonia.Visual from, string title,
                                                        FilePickerFileType? type = null)
    {
        var storage = TopLevel.GetTopLevel(from)?.StorageProvider;
        if (storage == null) return null;
        var options = new FilePickerOpenOptions { Title = title, AllowMultiple = false };
        // AnyType follows the given type, so the given type is the default filter while any file
        // can still be chosen.
        if (type != null) options.FileTypeFilter = new[] { type, AnyType };
        var files = await storage.OpenFilePickerAsync(options);
        // A cancelled picker gives an empty list and an item with no local path gives null; either
        // way the result is null.
        return files.Select(f => f.TryGetLocalPath()).OfType<string>().FirstOrDefault();
    }

    /// <summary>The dialog asks nothing about overwriting: a chosen name that already exists
    /// moves on to the next free name instead.</summary>
    public static async Task<string?> PickSaveFileAsync(Avalonia.Visual from, string title,
                                                        string fileName, FilePickerFileType? type = null)
    {
        var storage = TopLevel.GetTopLevel(from)?.StorageProvider;
        if (storage == null) return null;
        // Overwrite prompt off because an existing name is replaced by a free one below, never
        // written over.
        var options = new FilePickerSaveOptions { Title = title, SuggestedFileName = fileName, ShowOverwritePrompt = false };
        if (type != null)
        {
            options.FileTypeChoices = new[] { type };
            // The extension comes from the first pattern, e.g. "*.kdbx" becomes "kdbx"; a type
            // with no patterns leaves it null.
            options.DefaultExtension = type.Patterns?.FirstOrDefault()?.TrimStart('*', '.');
        }
        var file = await storage.SaveFilePickerAsync(options);
        var path = file?.TryGetLocalPath();
        // A cancelled picker returns null; otherwise FreeName.Next is handed File.Exists to test
        // the chosen name and the ones after it.
        return path == null ? null : FreeName.Next(path, File.Exists);
    }
}
