/*
 * Drives the program's real App, ShellController and MainWindow on Avalonia's headless platform
 * and checks the main window's jobs as a user reaches them: first run, creating and unlocking the
 * vault, adding and searching entries, restoring versions, trash, revealing and copying with
 * clipboard clearing, the FirefoxBridge pipe while locked, settings and diagnostics. HeadlessApp
 * points App's data directory at a temp folder before App is touched and starts one headless
 * session for the whole assembly. Each test goes through Run, which on the UI thread wipes the
 * data directory, builds the shell and window, optionally creates a vault through the lock panel,
 * runs the body and tears everything down. Helpers find visible controls by their text and poll
 * with Wait, because core replies and timers arrive through the dispatcher.
 */
using System.IO.Pipes;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using LorbeLia.Windows.Logic;
using LorbeLia.Windows.Services;
using LorbeLia.Windows.Views;
using Lumen.UI;
using Lumen.UI.Controls;

namespace LorbeLia.Windows.Tests;

/// <summary>The program's own App, styles and windows on Avalonia's headless platform.</summary>
public static class HeadlessApp
{
    /// <summary>App.DataDir reads LORBELIA_DATA_DIR once: it is set before any test touches App.</summary>
    [ModuleInitializer]
    internal static void UseTempDataDir()
    {
        // A module initializer runs before other code in the test assembly, so the variable is set
        // before App first reads it.
        string dir = Directory.CreateTempSubdirectory("lorbelia-ui").FullName;
        Environment.SetEnvironmentVariable(App.DataDirVariable, dir);
        // The folder is removed when the process exits; an IOException there is ignored.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(dir, true); } catch (IOException) { } };
    }

    /// <summary>
    /// The headless session looks up this static method on the type passed to StartNew; headless
    /// drawing avoids a real renderer.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = true }).UseLumen();

    /// <summary>
    /// PerAssembly isolation keeps one App for every test in the assembly, so a test must undo any
    /// change it makes to application-wide state.
    /// </summary>
    public static readonly HeadlessUnitTestSession Session =
        HeadlessUnitTestSession.StartNew(typeof(HeadlessApp), AvaloniaTestIsolationLevel.PerAssembly);
}

/// <summary>The jobs of the main window, driven through ShellController and MainWindow as App.Setup joins them.</summary>
[Collection("core")]
public sealed class WindowJobTests
{
    const string Master = CoreSession.Master;
    /// <summary>
    /// Set by Run before the body runs; null! only satisfies nullability until then.
    /// </summary>
    ShellController _shell = null!;
    MainWindow _main = null!;

    /// <summary>Runs a test on the UI thread against a fresh data dir, then shuts down the way the program exits.</summary>
    static Task Run(Func<WindowJobTests, Task> body, bool vault = true) => HeadlessApp.Session.Dispatch(async () =>
    {
        // Everything in the data directory except the logs folder is removed, so prefs, vault and
        // first-run state don't carry over from an earlier test.
        foreach (var e in new DirectoryInfo(App.DataDir).EnumerateFileSystemInfos())
            if (e.Name != "logs") { if (e is DirectoryInfo d) d.Delete(true); else e.Delete(); }
        var t = new WindowJobTests();
        // The shell is built first, its prefs are applied to the appearance, and only then is the
        // main window created on that shell.
        AppIcons.Register();
        t._shell = new ShellController(Dispatcher.UIThread);
        Appearance.Apply(t._shell.Prefs);
        t._main = new MainWindow(t._shell);
        try
        {
            // The shell is started, the window shown and first-run handling run before the vault
            // is optionally created through the UI.
            await t._shell.StartAsync();
            t._shell.ShowMainWindow();
            await t._shell.RunFirstRunIfNeededAsync(false);
            if (vault) await t.CreateVaultAsync();
            await body(t);
        }
        finally
        {
            // The shell is marked as exiting before any window closes; owned dialogs, snapshotted
            // with ToList, close before the main window, and the shell is disposed last.
            t._shell.MarkExiting();
            foreach (var w in t._main.OwnedWindows.ToList()) w.Close();
            t._main.Close();
            t._shell.Dispose();
        }
        // Dispatch needs a result, so a value is returned.
        return true;
    }, CancellationToken.None);

    /// <summary>
    /// The main window followed by every window it owns, such as the entry editor and prompts.
    /// </summary>
    IEnumerable<Window> Windows => [_main, .. _main.OwnedWindows];

    /// <summary>Visible controls of a type in every open window (or under one root), after a layout pass.</summary>
    IEnumerable<T> All<T>(Visual? root = null) where T : Visual
    {
        // UpdateLayout makes freshly set content build its visual children before the tree is
        // walked.
        foreach (var w in Windows) w.UpdateLayout();
        return (root is null ? (IEnumerable<Visual>)Windows : [root]).SelectMany(r => r.GetVisualDescendants()).OfType<T>().Where(c => c.IsEffectivelyVisible);
    }

    /// <summary>Polls the UI (letting the dispatcher run core replies, events and timers) until a probe holds.</summary>
    async Task<T> Wait<T>(Func<T?> probe, string what, int ms = 10000)
    {
        // The first probe runs at once, then one every 25 ms.
        for (long until = Environment.TickCount64 + ms; ; await Task.Delay(25))
        {
            // Any non-null result ends the wait except false: a bool probe waits for true and a
            // reference probe for non-null, so waiting on field.Error ends once an error string is
            // set.
            if (probe() is { } v && !Equals(v, false)) return v;
            // Past the deadline it throws, naming what was awaited.
            if (Environment.TickCount64 > until) throw new TimeoutException("waiting for " + what);
        }
    }

    /// <summary>
    /// A button's label is its string content, else the first TextBlock inside a panel content,
    /// else its string tooltip, so icon-only buttons are found by tooltip; a button with none of
    /// these gives an empty string.
    /// </summary>
    static string Text(Button b) => b.Content as string ?? (b.Content as Panel)?.Children.OfType<TextBlock>().FirstOrDefault()?.Text
        ?? ToolTip.GetTip(b) as string ?? "";

    Task<Button> Button(string label, Visual? root = null) => Wait(() => All<Button>(root).FirstOrDefault(b => Text(b) == label), label);

    async Task Click(string label, Visual? root = null) => Click(await Button(label, root));

    /// <summary>
    /// The click event is raised directly on an enabled button; no pointer input is simulated.
    /// </summary>
    static void Click(Button b)
    {
        Assert.True(b.IsEffectivelyEnabled);
        b.RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
    }

    /// <summary>The grid that holds a row's caption, so a row's own buttons and value can be found.</summary>
    Task<Grid> Row(string caption) => Wait(() => All<TextBlock>().FirstOrDefault(t => t.Text == caption && t is not SelectableTextBlock)
        ?.GetVisualAncestors().OfType<Grid>().First(), caption);

    Task<bool> Shows(string text) => Wait(() => All<TextBlock>().Any(t => t.Text == text), text);

    /// <summary>
    /// The entry list is the ListBox bound to EntryRow items; its rows are copied, and with no such
    /// list the result is empty.
    /// </summary>
    List<EntryRow> Rows => All<ListBox>().Select(l => l.ItemsSource).OfType<IEnumerable<EntryRow>>().FirstOrDefault()?.ToList() ?? [];

    /// <summary>
    /// Throws when no entry list is visible, unlike Rows.
    /// </summary>
    ListBox EntryList => All<ListBox>().First(l => l.ItemsSource is IEnumerable<EntryRow>);

    async Task CreateVaultAsync()
    {
        await Shows("创建密码库");
        // Both masked boxes of the create form get the master password, and exactly two must be
        // present.
        var boxes = All<TextBox>(All<VaultLockPanel>().Single()).Where(b => b.PasswordChar == '•').ToList();
        Assert.Equal(2, boxes.Count);
        boxes.ForEach(b => b.Text = Master);
        // The advanced section is expanded so that its KDF choice can be set to the cheap "low"
        // preset.
        All<Expander>().Single(e => e.Header as string == "高级选项").IsExpanded = true;
        All<ComboBox>().Single(c => c.ItemsSource == CreateVaultForm.KdfChoices).SelectedItem = "low";
        await Click("创建密码库");
        // Creating raises a prompt window, dismissed by its skip button; the vault counts as open
        // once it is unlocked and no owned window is left.
        await Click("暂时跳过", await Wait(() => Windows.FirstOrDefault(w => w.Title == "密码库已创建"), "created prompt"));
        await Wait(() => _shell.VaultUnlocked && _main.OwnedWindows.Count == 0, "vault open");
    }

    async Task AddEntryAsync(string title, string password)
    {
        await Click("新建");
        // The editor is found among the owned windows by its title.
        var editor = await Wait(() => Windows.FirstOrDefault(w => w.Title == "新建条目"), "editor");
        var fields = All<FormField>(editor).ToList();
        ((TextBox)fields.Single(f => f.Label == "标题").Content!).Text = title;
        ((TextBox)fields.Single(f => f.Label == "用户名").Content!).Text = "me";
        // The password goes through the SecretBox inside the password field, not a plain TextBox.
        All<SecretBox>(fields.Single(f => f.Label == "密码")).Single().Text = password;
        await Click("保存", editor);
        // The entry counts as saved once its title is listed and the editor is hidden.
        await Wait(() => Rows.Any(r => r.Title == title) && !editor.IsVisible, "saved entry");
    }

    async Task LockedAsync()
    {
        // The locked state shows the unlock button and hides the lock button.
        await Button("解锁");
        Assert.False(_shell.VaultUnlocked);
        Assert.False(_main.FindControl<Button>("LockButton")!.IsVisible);
    }

    [Fact]
    public Task FirstRunShowsTheCreateScreen() => Run(async t =>
    {
        await t.Button("创建密码库");
        Assert.False(t._shell.VaultUnlocked);
        Assert.DoesNotContain(t.All<Button>(), b => Text(b) == "解锁");
        // Showing the create screen already marks first run as done in the saved prefs.
        Assert.True(ShellPrefs.Load(App.DataDir).FirstRunDone);
    }, vault: false);

    [Fact]
    public Task CreateVaultThroughTheLockPanel() => Run(async t =>
    {
        await t.CreateVaultAsync();
        Assert.True(t._main.FindControl<Button>("LockButton")!.IsVisible);
        // The KDF chosen in the UI reached the core.
        Assert.Equal("Argon2d 16 MiB × 2", t._shell.Vault.Status().Kdf);
        // An empty vault shows the empty-list message.
        await t.Shows("这里还没有条目。点击“新建”添加第一个。");
    }, vault: false);

    [Fact]
    public Task LockByButtonAndCtrlLThenUnlock() => Run(async t =>
    {
        Click(t._main.FindControl<Button>("LockButton")!);
        await t.LockedAsync();
        // The lock panel's single masked box; its FormField shows the unlock error.
        var box = t.All<TextBox>(t.All<VaultLockPanel>().Single()).Single(b => b.PasswordChar == '•');
        var field = box.GetVisualAncestors().OfType<FormField>().First();
        box.Text = "wrong password";
        await t.Click("解锁");
        await t.Wait(() => field.Error, "unlock error");
        // A wrong password leaves the vault locked and sets this message on the field.
        Assert.Equal("主密码或密钥文件不正确。", field.Error);
        Assert.False(t._shell.VaultUnlocked);
        box.Text = Master;
        await t.Click("解锁");
        await t.Wait(() => t._shell.VaultUnlocked, "unlocked");
        // Ctrl+L locks the vault again from the keyboard.
        t._main.KeyPress(Key.L, RawInputModifiers.Control, PhysicalKey.L, "l");
        await t.LockedAsync();
    });

    [Fact]
    public Task AddedEntryIsListedAndSearchFiltersIt() => Run(async t =>
    {
        await t.AddEntryAsync("GitHub", "pw-1");
        await t.AddEntryAsync("Mail", "pw-2");
        var search = t.All<SearchBox>().Single();
        // Search ignores case: "git" keeps only GitHub, an unmatched term empties the list, and
        // clearing the box brings both entries back.
        search.Text = "git";
        await t.Wait(() => t.Rows.Count == 1, "filtered list");
        Assert.Equal("GitHub", t.Rows[0].Title);
        search.Text = "nothing-like-this";
        await t.Wait(() => t.Rows.Count == 0, "empty list");
        search.Text = "";
        await t.Wait(() => t.Rows.Count == 2, "full list");

        // the editor asked for with no entry id at all opens for a new entry as well
        var added = EntryEditorWindow.ShowAsync(t._main, t._shell, [], null, null, "login");
        var editor = await t.Wait(() => t.Windows.FirstOrDefault(w => w.Title == "新建条目"), "editor");
        ((TextBox)t.All<FormField>(editor).Single(f => f.Label == "标题").Content!).Text = "Bank";
        await t.Click("保存", editor);
        // The task from ShowAsync completes with the new entry's id after the save.
        Assert.Equal("Bank", t._shell.Vault.Get((await added)!).Summary.Title);
    });

    [Fact]
    public Task RestoredVersionGoesOnlyToTheEntryItWasAskedFor() => Run(async t =>
    {
        await t.AddEntryAsync("GitHub", "old-1");
        await t.AddEntryAsync("Mail", "old-2");
        var api = t._shell.Vault;
        // Each entry gets a new password through the API, which leaves exactly one old version in
        // each history.
        foreach (var row in t.Rows)
        {
            var draft = EntryDraftLoader.Load(api, row.Id);
            draft.Password = "new-" + row.Title;
            api.Update(row.Id, draft);
        }
        var (gitHub, mail) = (t.Rows.Single(r => r.Title == "GitHub").Id, t.Rows.Single(r => r.Title == "Mail").Id);
        // Selecting GitHub shows its details, whose history expander header carries the version
        // count, 1 here.
        t.EntryList.SelectedItem = t.Rows.Single(r => r.Id == gitHub);
        (await t.Wait(() => t.All<Expander>().FirstOrDefault(e => e.Header as string == "历史版本 (1)"), "history")).IsExpanded = true;
        var restoreButton = await t.Button("恢复到此版本");
        Click(restoreButton);
        // The confirmation uses the same label, so it is told apart from the first restore button
        // by reference.
        var confirm = await t.Wait(() => t.All<Button>().FirstOrDefault(b => Text(b) == "恢复到此版本" && b != restoreButton), "confirm");
        // another entry is selected while the question is open
        t.EntryList.SelectedItem = t.Rows.Single(r => r.Id == mail);
        // The detail pane must switch to Mail before the confirmation is clicked.
        await t.Wait(() => t.All<EntryDetailPane>().Single().CurrentId == mail, "other entry shown");
        Click(confirm);
        // A fixed pause gives any restore time to run before the checks.
        await Task.Delay(1000);
        // Neither entry has changed: Mail keeps its new password and single version, and GitHub
        // keeps its new password.
        Assert.Equal(("new-Mail", 1), (api.Reveal(mail, "password"), api.Get(mail).History));
        Assert.Equal("new-GitHub", api.Reveal(gitHub, "password"));
    });

    [Fact]
    public Task DeleteMovesToTrashAndRestoreBringsBack() => Run(async t =>
    {
        await t.AddEntryAsync("GitHub", "pw-1");
        t.EntryList.SelectedIndex = 0;
        await t.Click("删除");
        // The confirmation is matched on a plain string Content only, unlike Text, which also
        // reads panels and tooltips.
        var confirm = await t.Wait(() => t.All<Button>().FirstOrDefault(b => b.Content as string == "删除"), "confirm");
        Click(confirm);
        await t.Wait(() => t.Rows.Count == 0, "deleted");
        // Switching the quick-filter list to Trash shows the deleted entry there.
        t.All<ListBox>().First(l => l.ItemsSource == QuickFilters.All).SelectedItem = QuickFilter.Trash;
        await t.Wait(() => t.Rows.Count == 1, "trash list");
        t.EntryList.SelectedIndex = 0;
        // Restoring takes the entry out of the trash view; back on All it is listed again.
        await t.Click("还原");
        await t.Wait(() => t.Rows.Count == 0, "restored out of trash");
        t.All<ListBox>().First(l => l.ItemsSource == QuickFilters.All).SelectedItem = QuickFilter.All;
        await t.Wait(() => t.Rows.Count == 1, "back in the list");
    });

    [Fact]
    public Task RevealAndCopyThenClipboardIsCleared() => Run(async t =>
    {
        // A one-second clear delay keeps the test short.
        t._shell.Api.SettingsSet("vault_clip_clear_s", "1");
        await t.AddEntryAsync("GitHub", "s3cret-pw");
        t.EntryList.SelectedIndex = 0;
        await t.Click("显示", await t.Row("密码"));
        // Revealed values appear in a SelectableTextBlock.
        await t.Wait(() => t.All<SelectableTextBlock>().Any(v => v.Text == "s3cret-pw"), "revealed value");
        await t.Click("复制", await t.Row("密码"));
        // Reading the clipboard needs a window handle; the secret must appear and then be cleared
        // within 5 seconds.
        using var owner = new ClipboardOwnerWindow();
        var clip = new ClipboardAccess();
        await t.Wait(() => clip.Read(owner.Handle).Text == "s3cret-pw", "secret on the clipboard");
        await t.Wait(() => clip.Read(owner.Handle).Status == ClipReadStatus.Empty, "clipboard cleared", 5000);
    });

    [Fact]
    public Task FirefoxSaveWhileLockedAnswersLocked() => Run(async t =>
    {
        Click(t._main.FindControl<Button>("LockButton")!);
        await t.LockedAsync();
        using var bridge = new FirefoxBridge(t._shell);
        // The bridge listens on FirefoxBridge.PipeName; requests and replies travel as frames
        // through WriteFrameAsync and ReadFrameAsync.
        bridge.Start();
        using var pipe = new NamedPipeClientStream(".", FirefoxBridge.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(5000);
        await FirefoxBridge.WriteFrameAsync(pipe, Encoding.UTF8.GetBytes("""{"id":1,"type":"save","url":"https://example.com","username":"me","password":"pw"}"""), default);
        var reply = JsonNode.Parse((await FirefoxBridge.ReadFrameAsync(pipe, default))!)!;
        // A save request while the vault is locked is answered with the error "locked".
        Assert.Equal("locked", (string?)reply["error"]);
    });

    [Fact]
    public Task SettingsSaveThemeAndNotifications() => Run(async t =>
    {
        // Ctrl+comma opens the settings.
        t._main.KeyPress(Key.OemComma, RawInputModifiers.Control, PhysicalKey.Comma, ",");
        var theme = await t.Wait(() => t.All<SegmentedControl>().FirstOrDefault(c => c.Items.OfType<SegmentedItem>().Any(i => i.Content as string == "深色")), "theme choice");
        // Index 2 is the dark choice; the change is saved to prefs and applied to the Application
        // at once.
        theme.SelectedIndex = 2;
        Assert.Equal("dark", ShellPrefs.Load(App.DataDir).Theme);
        Assert.Equal(Avalonia.Styling.ThemeVariant.Dark, Application.Current!.ActualThemeVariant);
        var notify = t.All<ToggleSwitch>(await t.Row("显示通知")).Single();
        Assert.True(notify.IsChecked);
        notify.IsChecked = false;
        // The notification switch starts on, and turning it off is saved immediately.
        Assert.False(ShellPrefs.Load(App.DataDir).Notifications);
        // The theme is set back because the Application is shared by every test in the assembly.
        theme.SelectedIndex = 0;
    }, vault: false);

    [Fact]
    public Task DiagnosticsShowsAndCopiesTheReport() => Run(async t =>
    {
        t._main.ShowPage(MainPage.Diagnostics);
        // The report is the read-only TextBox that has text in it.
        var report = await t.Wait(() => t.All<TextBox>().FirstOrDefault(b => b.IsReadOnly && b.Text?.Length > 0), "report");
        Assert.StartsWith("LorbeLia 诊断信息", report.Text);
        Assert.Contains("平台: windows", report.Text);
        await t.Click("复制诊断信息");
        using var owner = new ClipboardOwnerWindow();
        // What lands on the clipboard is the report passed through ClipText.ToClipboard, which
        // need not equal the raw text.
        await t.Wait(() => new ClipboardAccess().Read(owner.Handle).Text == ClipText.ToClipboard(report.Text!), "report on the clipboard");
    }, vault: false);
}
