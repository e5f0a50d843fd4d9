using System.IO.Compression;
using LorbeLia.Mac.Platform;
using LorbeLia.Windows.Interop;
using LorbeLia.Windows.Logic;

namespace LorbeLia.Mac.Tests;

/// <summary>The Mac platform classes through the macOS tools and calls they use (on Linux, the
/// stand-ins of stubs/mac-host beside the test output). One class, so the environment is shared.</summary>
[Collection("mac")]
public sealed class PlatformTests
{
    private static readonly string Root = Directory.CreateTempSubdirectory("lorbelia-mac-tests").FullName;

    static PlatformTests()
    {
        // The stand-ins keep their state under these folders; HOME holds ~/Library.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        Environment.SetEnvironmentVariable("XDG_RUNTIME_DIR", Path.Combine(Root, "run"));
        Environment.SetEnvironmentVariable("HOME", Path.Combine(Root, "home"));
    }

    private static string NewDir() => Directory.CreateTempSubdirectory("lorbelia-mac-data").FullName;

    [Fact]
    public void KeyStore_keeps_one_key_per_data_folder_and_refuses_an_unreadable_item()
    {
        var dataDir = NewDir();
        var key = MacKeyStore.LoadOrCreate(dataDir);
        Assert.Matches("^[0-9a-f]{64}$", key);
        Assert.Equal(key, MacKeyStore.LoadOrCreate(dataDir));
        Assert.NotEqual(key, MacKeyStore.LoadOrCreate(NewDir()));

        // A damaged item is never replaced by a new key.
        var store = Path.Combine(Root, "config", "lorbelia-mac-host", "keychain");
        File.WriteAllText(store, File.ReadAllText(store).Replace(key, "not-a-key"));
        Assert.Throws<DevKeyException>(() => MacKeyStore.LoadOrCreate(dataDir));
    }

    [Fact]
    public void Pasteboard_change_count_tells_whether_it_still_holds_our_copy()
    {
        var ours = MacPasteboard.WriteText("s3cret", concealed: true);
        Assert.NotNull(ours);
        Assert.Equal(ours.Value, MacPasteboard.ChangeCount());
        var guard = new ClipboardClearGuard();
        guard.Arm(ours.Value, 20);
        Assert.Equal(ClearDecision.Clear, guard.OnTimer(MacPasteboard.ChangeCount()));

        // Anyone's later write moves the count on, and the guard then leaves the pasteboard alone.
        MacPasteboard.WriteText("someone else", concealed: false);
        Assert.Equal(ClearDecision.SkipChanged, guard.OnLock(MacPasteboard.ChangeCount()));
        MacPasteboard.Clear();
        Assert.True(MacPasteboard.ChangeCount() > ours.Value + 1);
    }

    [Fact]
    public void Update_staging_returns_the_app_bundle_and_refuses_bad_packages()
    {
        var staging = NewDir();
        string Package(params string[] entries)
        {
            var zip = Path.Combine(NewDir(), "update.zip");
            using var archive = ZipFile.Open(zip, ZipArchiveMode.Create);
            foreach (var entry in entries)
            {
                var e = archive.CreateEntry(entry);
                e.ExternalAttributes = 0b111_101_101 << 16;   // rwxr-xr-x, as a packed bundle's executable
                using (var w = new StreamWriter(e.Open())) w.Write("x");
            }
            return zip;
        }

        var app = MacUpdateApplier.Stage(Package("LorbeLia.app/Contents/MacOS/LorbeLia", "LorbeLia.app/Contents/Info.plist"), staging);
        Assert.True(File.Exists(Path.Combine(app, "Contents", "MacOS", "LorbeLia")));
        // Unpacking keeps the modes, so the swapped-in bundle can start.
        Assert.True(File.GetUnixFileMode(Path.Combine(app, "Contents", "MacOS", "LorbeLia")).HasFlag(UnixFileMode.UserExecute));

        Assert.Throws<InvalidDataException>(() => MacUpdateApplier.Stage(Package("Other.app/Contents/MacOS/Other"), staging));
        Assert.Throws<InvalidDataException>(() => MacUpdateApplier.Stage(Package("../escape.txt"), staging));
        // Failed stagings leave nothing behind.
        Assert.Single(Directory.GetDirectories(staging));
    }

    [Fact]
    public void Session_watcher_raises_a_lock_when_the_screen_locks()
    {
        using var watcher = new MacSessionWatcher();
        var locked = new TaskCompletionSource<LockTrigger>();
        watcher.Triggered += t => locked.TrySetResult(t);
        watcher.Start();
        var flag = Path.Combine(Root, "config", "lorbelia-mac-host", "screen-locked");
        Directory.CreateDirectory(Path.GetDirectoryName(flag)!);
        File.WriteAllText(flag, "");
        try
        {
            Assert.True(locked.Task.Wait(TimeSpan.FromSeconds(12)));
            Assert.Equal(LockTrigger.SessionLock, locked.Task.Result);
        }
        finally
        {
            File.Delete(flag);
        }
    }

    [Fact]
    public void Login_item_needs_an_installed_app_and_folder_open_needs_the_folder()
    {
        // A development build has no LorbeLia.app to register.
        Assert.Null(MacPaths.BundlePath);
        Assert.False(MacAutoStart.Set(true));
        Assert.False(MacAutoStart.IsEnabled());
        Assert.True(MacAutoStart.Set(false));

        Assert.StartsWith("文件夹不存在", MacOpen.Folder(Path.Combine(Root, "missing")));
    }
}
