using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Lumen.UI.Services;
using LorbeLia.Windows.Logic;
using LorbeLia.Windows.Views;

namespace LorbeLia.Windows.Services;

/// Dev-only: render every page, theme, and dialog to PNGs, then exit.
internal static class Snapshots
{
    public const string Flag = "--snapshot";

    /// <summary>
    /// Returns the argument after the flag, matched case-insensitively. "--snapshot out" gives
    /// "out". The result is null when the flag is missing or is the last argument.
    /// </summary>
    public static string? ParseDir(string[] args)
    {
        int index = Array.FindIndex(args, a => string.Equals(a, Flag, StringComparison.OrdinalIgnoreCase));
        return index >= 0 && index + 1 < args.Length ? args[index + 1] : null;
    }

    public static async Task RunAsync(ShellController shell, string dir)
    {
        Directory.CreateDirectory(dir);
        shell.ShowMainWindow();
        // Assumes ShowMainWindow has set the instance.
        var main = MainWindow.Instance!;

        // The vault page reads asynchronously, so the first frame is a loading placeholder.
        await Task.Delay(1200);

        // Seed a sample vault. A vault that already holds entries gets no fixture.
        try { await SeedCoreDataAsync(shell); } catch (Exception e) { AppLog.Error("snapshot seed", e); }
        // The seed opened the vault behind the page; re-entering the page makes it read the status.
        main.ShowPage(MainPage.Diagnostics);

        foreach (var mode in new[] { ThemeMode.Light, ThemeMode.Dark })
        {
            // The suffix is "light" or "dark". It yields names like "{n}-Settings.dark.png", which
            // sort by page number and then theme.
            string suffix = mode.ToString().ToLowerInvariant();
            ThemeManager.SetMode(mode);
            foreach (var page in Enum.GetValues<MainPage>())
            {
                main.ShowPage(page);
                // Back to the top: the dark pass would otherwise keep the SSH card's scroll position.
                if (page == MainPage.Settings && main.GetVisualDescendants().OfType<SettingsPage>().FirstOrDefault()?.Content is ScrollViewer top)
                    top.ScrollToHome();
                // The vault page gets a longer wait than the other pages before capture.
                await Task.Delay(page == MainPage.Vault ? 1500 : 700);
                if (page == MainPage.Vault)
                {
                    // Select the first row so its detail is captured.
                    SelectFirst(main, typeof(EntryRow));
                    await Task.Delay(1200);
                }
                Save(main, Path.Combine(dir, $"{(int)page}-{page}.{suffix}.png"));

                // The SSH settings card has to scroll into view.
                if (page == MainPage.Settings)
                {
                    // When the card is absent, no SSH settings capture is written.
                    var ssh = main.GetVisualDescendants().OfType<SshSettingsCard>().FirstOrDefault();
                    if (ssh is not null)
                    {
                        ssh.BringIntoView();
                        await Task.Delay(900);
                        Save(main, Path.Combine(dir, $"{(int)page}-{page}-ssh.{suffix}.png"));
                    }
                }

                // Capture the SSH key entry, if the list holds one.
                if (page == MainPage.Vault &&
                    SelectWhere(main, typeof(EntryRow), o => o is EntryRow { Summary.Kind: "ssh" }))
                {
                    await Task.Delay(1500);
                    Save(main, Path.Combine(dir, $"{(int)page}-{page}-ssh.{suffix}.png"));
                }
            }

            // The editor is captured open and then closed.
            if (TopLevel.GetTopLevel(main) is not null &&
                Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                // If the groups call fails, the editor still opens with an empty group list.
                var groups = await shell.VaultCallAsync(a => a.Groups());
                // Started without awaiting, so the open window can be captured. The task is
                // awaited only after the window is closed.
                var editor = EntryEditorWindow.ShowAsync(main, shell,
                    groups.Ok ? groups.Value : Array.Empty<GroupInfo>(), "", "", "login");
                await Task.Delay(900);
                if (desktop.Windows.OfType<EntryEditorWindow>().FirstOrDefault() is { } editorWindow)
                {
                    Save(editorWindow, Path.Combine(dir, "win-entry-editor." + suffix + ".png"));
                    editorWindow.Close();
                }
                await editor;

                await SnapWindowAsync(desktop, () => SshGenerateWindow.ShowAsync(main, shell, ""),
                    Path.Combine(dir, "win-ssh-generate." + suffix + ".png"));
                // Writes the sample PEM files into the output directory. Each theme pass
                // overwrites them.
                await SnapWindowAsync(desktop, () => SshImportWindow.ShowAsync(main, shell, "", SampleKeys(dir)),
                    Path.Combine(dir, "win-ssh-import." + suffix + ".png"));
                // The migrate window gets 2500 ms to settle instead of the default 1200.
                await SnapWindowAsync(desktop, () => SshMigrateWindow.ShowAsync(main, shell),
                    Path.Combine(dir, "win-ssh-migrate." + suffix + ".png"), 2500);
            }

            await Task.Delay(300);
        }

        // The tray menu is captured as a bitmap in each theme.
        foreach (var mode in new[] { ThemeMode.Light, ThemeMode.Dark })
        {
            ThemeManager.SetMode(mode);
            SaveTrayMenu(shell, Path.Combine(dir, "tray-menu." + mode.ToString().ToLowerInvariant() + ".png"));
            await Task.Delay(300);
        }

        // Restores the theme from the user's preferences before exiting.
        ThemeManager.SetMode(Appearance.ToMode(shell.Prefs.Theme));
        AppLog.Write("snapshots written to " + dir);
        shell.ExitApp();
    }

    // ---- fixture -----------------------------------------------------

    /// <summary>Fixed password for the snapshot vault.</summary>
    private const string DevVaultPassword = "snapshot-dev-only-password";

    /// <summary>
    /// Unlocks the shell's own vault, creating one when none exists, then adds the sample
    /// fixture when the vault is empty.
    /// </summary>
    /// <remarks>
    /// An existing vault is opened with this same password.
    /// </remarks>
    private static async Task SeedCoreDataAsync(ShellController shell)
    {
        var creds = new VaultCreds(DevVaultPassword);
        var current = await shell.VaultCallAsync(a => a.Status());
        // Only the create screen leads to Create. Any other status, including a failed status
        // call, falls through to Unlock.
        if (current.Ok && VaultScreens.From(current.Value) == VaultScreen.Create)
            await shell.VaultCallAsync(a => a.Create(creds, "low"));
        else
            await shell.VaultCallAsync(a => a.Unlock(creds));

        // The fixture goes in once, over a vault that does not already hold anything. An empty
        // vault is the only time it is added.
        var existing = await shell.VaultCallAsync(a => a.List(new VaultQuery("", "", "", "")));
        // A failed list call adds nothing.
        if (existing.Ok && existing.Value.Count == 0)
        {
            await shell.VaultCallAsync(a => a.Add(new EntryDraft
                { Kind = "login", Title = "GitHub", Username = "octo@example.com", Password = "c0rrect-H0rse-battery", Url = "https://github.com", Totp = "JBFHX9CSUMMI2IFV", TagsText = "work dev" }));
            await shell.VaultCallAsync(a => a.Add(new EntryDraft
                { Kind = "apikey", Title = "OpenWeather API", Password = "sk_live_51HxQ2example", Url = "https://api.openweathermap.org" }));
            await shell.VaultCallAsync(a => a.Add(new EntryDraft
                { Kind = "login", Title = "家里路由器", Username = "admin", Password = "Tr0ub4dor&3", Url = "http://192.168.1.1" }));
            await shell.VaultCallAsync(a => a.Add(new EntryDraft
                { Kind = "note", Title = "Wi-Fi 访客网络", Notes = "SSID: Home-Guest\n密码写在冰箱上。" }));

            // One real SSH key, bound to its hosts, so every SSH surface has something to show.
            var generated = await shell.SshCallAsync(a => a.Generate("ed25519", 0, "GitHub 部署密钥", "deploy@lorbelia", "", true));
            // Hosts are bound only when key generation succeeded.
            if (generated is { Ok: true, Value: var key })
                await shell.SshCallAsync(a => a.SetHosts(key.Id, new[] { "github.com", "*.github.com" }));
        }

        // The agent listens on its own named pipe for the fixture, so it never touches a launch
        // that is using OpenSSH's.
        if (!shell.SshState.Listening)
        {
            // The process id gives each run its own pipe name.
            await shell.CallAsync(a => { a.SettingsSet("ssh_agent_pipe", @"\\.\pipe\lorbelia-snapshot-" + Environment.ProcessId); });
            await shell.SetSshAgentAsync(true);
        }
    }

    /// <summary>Selects the first item of the matching ListBox, if one is showing.</summary>
    private static void SelectFirst(Window window, Type rowType)
    {
        // A list matches only when its first item's exact runtime type equals rowType. Empty lists
        // and subclasses never match.
        var list = window.GetVisualDescendants().OfType<ListBox>()
            .FirstOrDefault(l => l.IsEffectivelyVisible && l.ItemsSource?.Cast<object>().FirstOrDefault()?.GetType() == rowType);
        if (list is not null) list.SelectedIndex = 0;
    }

    /// <summary>Two throwaway private keys for the import window: one plain, one encrypted.</summary>
    private static IReadOnlyList<string> SampleKeys(string dir)
    {
        var plain = Path.Combine(dir, "sample-plain.pem");
        var locked = Path.Combine(dir, "sample-locked.pem");
        // The plain key is P-256.
        using (var ec = System.Security.Cryptography.ECDsa.Create(System.Security.Cryptography.ECCurve.NamedCurves.nistP256))
        {
            File.WriteAllText(plain, ec.ExportPkcs8PrivateKeyPem());
        }
        using (var ec = System.Security.Cryptography.ECDsa.Create(System.Security.Cryptography.ECCurve.NamedCurves.nistP384))
        {
            // The locked key is P-384, encrypted with the password "snapshot" using AES-256-CBC
            // and SHA-256 over 10000 iterations.
            File.WriteAllText(locked, ec.ExportEncryptedPkcs8PrivateKeyPem("snapshot".AsSpan(),
                new System.Security.Cryptography.PbeParameters(System.Security.Cryptography.PbeEncryptionAlgorithm.Aes256Cbc,
                    System.Security.Cryptography.HashAlgorithmName.SHA256, 10000)));
        }
        return new[] { plain, locked };
    }

    /// <summary>Selects the first item of the matching ListBox whose row satisfies <paramref name="match"/>.</summary>
    private static bool SelectWhere(Window window, Type rowType, Func<object, bool> match)
    {
        var list = window.GetVisualDescendants().OfType<ListBox>()
            .FirstOrDefault(l => l.IsEffectivelyVisible && l.ItemsSource?.Cast<object>().FirstOrDefault()?.GetType() == rowType);
        var items = list?.ItemsSource;
        if (items is null) return false;
        // The first matching row wins.
        int index = items.Cast<object>().ToList().FindIndex(o => match(o));
        if (index < 0) return false;
        list!.SelectedIndex = index;
        return true;
    }

    /// <summary>
    /// Opens a window, captures it, and closes it. New top-level windows are detected by
    /// reference rather than by newest-first.
    /// </summary>
    private static async Task SnapWindowAsync(
        IClassicDesktopStyleApplicationLifetime desktop, Func<Task> open, string path, int settleMs = 1200)
    {
        // Only VaultWindow instances are tracked. A new window of any other type is not captured.
        var before = desktop.Windows.OfType<VaultWindow>().ToHashSet();
        var task = open();
        await Task.Delay(settleMs);
        // The first VaultWindow absent from the earlier set is taken as the newly opened one.
        if (desktop.Windows.OfType<VaultWindow>().FirstOrDefault(w => !before.Contains(w)) is { } w)
        {
            Save(w, path);
            w.Close();
        }
        await task;
    }

    /// <summary>Renders the tray menu window offscreen and saves it.</summary>
    private static void SaveTrayMenu(ShellController shell, string path)
    {
        var tray = shell.TrayForSnapshot;
        // The menu opens at a fixed point. The returned rectangle gives the bitmap size.
        var rect = tray.ShowMenuForSnapshot(new System.Drawing.Point(200, 200));
        // Lets queued Windows Forms messages run so the menu is laid out before it is drawn.
        System.Windows.Forms.Application.DoEvents();
        using var bitmap = new System.Drawing.Bitmap(rect.Width, rect.Height);
        tray.DrawMenu(bitmap);
        bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
        // The menu is hidden only after the PNG is written.
        tray.HideMenu();
    }

    private static void Save(Window window, string path)
    {
        // Runs pending UI-thread work so the capture reflects the latest state.
        Dispatcher.UIThread.RunJobs();
        // Rendered at the window's own scaling.
        var scale = window.RenderScaling;
        // Pixel size is the client size times the scale, truncated. For example, 800×600 at scale
        // 1.5 gives 1200×900 at 144 DPI.
        var bitmap = new RenderTargetBitmap(
            new PixelSize((int)(window.ClientSize.Width * scale), (int)(window.ClientSize.Height * scale)),
            new Vector(96 * scale, 96 * scale));
        // The bitmap is disposed even if rendering or saving throws.
        try
        {
            bitmap.Render(window);
            bitmap.Save(path);
        }
        finally { bitmap.Dispose(); }
    }
}
