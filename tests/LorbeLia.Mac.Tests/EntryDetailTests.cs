/*
 * Runs the Mac program's App on Avalonia's headless platform and puts the entry detail pane into a
 * plain window, over a vault opened through MacController. The test asks to restore one entry's
 * old version, shows another entry while the question is open, then confirms. It checks that
 * neither entry's password or history has moved.
 */
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using LorbeLia.Mac.Views;
using LorbeLia.Windows.Logic;

namespace LorbeLia.Mac.Tests;

/// <summary>The Mac program's App and views on Avalonia's headless platform.</summary>
public static class HeadlessMac
{
    /// <summary>The core's data folder and the Keychain stand-in's folder are the tests' own.</summary>
    [ModuleInitializer]
    internal static void UseTempFolders()
    {
        // A module initializer runs before other code in the assembly, so both variables are set
        // before Session starts the App and before any controller reads them.
        var root = Directory.CreateTempSubdirectory("lorbelia-mac-ui").FullName;
        Environment.SetEnvironmentVariable("LORBELIA_DATA_DIR", Path.Combine(root, "data"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(root, "config"));
    }

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = true });

    /// <summary>
    /// PerAssembly keeps one headless App for every test in the assembly, and Dispatch runs each
    /// test body on its UI thread.
    /// </summary>
    public static readonly HeadlessUnitTestSession Session =
        HeadlessUnitTestSession.StartNew(typeof(HeadlessMac), AvaloniaTestIsolationLevel.PerAssembly);
}

/// <summary>The entry detail pane driven through MacController, as the vault page holds it.</summary>
[Collection("mac")]
public sealed class EntryDetailTests
{
    /// <summary>
    /// Lays the window out first so that controls shown since the last pass are in the visual tree.
    /// Single fails the test when no button, or more than one, carries the label.
    /// </summary>
    static Button Button(Visual root, string label)
    {
        (TopLevel.GetTopLevel(root) as Window)?.UpdateLayout();
        return root.GetVisualDescendants().OfType<Button>().Single(b => b.Content as string == label);
    }

    static void Click(Button b) => b.RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));

    [Fact]
    public Task Restored_version_goes_only_to_the_entry_it_was_asked_for() => HeadlessMac.Session.Dispatch(async () =>
    {
        var shell = new MacController();
        var window = new Window();
        try
        {
            await shell.StartAsync();
            var a = shell.Vault;
            a.Create(new VaultCreds("correct horse 7"), "low");
            var ids = new[] { "GitHub", "Mail" }.Select(title =>
            {
                var id = a.Add(new EntryDraft { Title = title, Password = "old" });
                a.Update(id, new EntryDraft { Title = title, Password = "new" });
                return id;
            }).ToArray();
            var pane = new EntryDetailPane();
            window.Content = pane;
            window.Show();
            await pane.ShowAsync(ids[0]);
            window.UpdateLayout();
            pane.GetVisualDescendants().OfType<Expander>().Single().IsExpanded = true;
            Click(Button(pane, "恢复到此版本"));
            // Polls up to 200 times at 25 ms each, about five seconds, for the confirmation, which
            // opens as a window owned by the test window.
            for (var tries = 0; window.OwnedWindows.Count == 0 && tries < 200; tries++) await Task.Delay(25);
            var confirm = window.OwnedWindows.Single();
            // another entry is selected while the question is open
            await pane.ShowAsync(ids[1]);
            Click(Button(confirm, "恢复到此版本"));
            // The fixed one-second wait gives any restore started by the confirmation time to
            // reach the vault before the checks.
            await Task.Delay(1000);
            // Both entries still have the password new and one history version, as their update
            // left them, so the confirmation restored neither entry.
            Assert.Equal(("new", 1), (a.Reveal(ids[1], "password"), a.Get(ids[1]).History));
            Assert.Equal(("new", 1), (a.Reveal(ids[0], "password"), a.Get(ids[0]).History));
        }
        finally
        {
            window.Close();
            shell.Dispose();
        }
        return true;
    }, CancellationToken.None);
}
