/*
 * Provides CoreSession, the fixture every core-facing test uses, and tests of the vault lifecycle:
 * creation, locking, restart, rate limiting, re-keying, idle autolock and settings. A session
 * starts a CoreHost on a fresh temp data directory with a random device key, records the host's
 * events in one queue and, by default, creates a vault with Master on the cheap "low" KDF preset.
 * Restart disposes the host and starts another on the same directory, which is how the tests check
 * what is persisted. The "core" collection runs all these tests one after another.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using LorbeLia.Windows.Interop;
using LorbeLia.Windows.Logic;

namespace LorbeLia.Windows.Tests;

/// <summary>The native core is one per process: its tests run one at a time.</summary>
[CollectionDefinition("core", DisableParallelization = true)]
public sealed class CoreCollection;

/// <summary>VaultApi → CoreHost → the core library, in a temp data_dir.</summary>
public sealed class CoreSession : IDisposable
{
    public const string Master = "correct horse 7";
    /// <summary>
    /// A fresh directory per session, so no test sees another test's vault.
    /// </summary>
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "lorbelia-test-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Kept so that Restart reopens with the same key unless a test passes another one.
    /// </summary>
    public readonly string DeviceKey;
    /// <summary>
    /// Replaced on every Start; Api and Core build a new wrapper on each access, so they always
    /// reach the current host.
    /// </summary>
    public CoreHost Host = new();
    /// <summary>
    /// One queue spans restarts: each new host appends to it, so SawEvent can also match events
    /// raised before the latest restart.
    /// </summary>
    public readonly ConcurrentQueue<JsonElement> Events = new();

    public CoreSession(bool create = true, string? deviceKey = null)
    {
        DeviceKey = deviceKey ?? Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        Start();
        // The "low" preset keeps key derivation quick; Status shows it as "Argon2d 16 MiB × 2".
        if (create) Api.Create(new VaultCreds(Master), "low");
    }

    public VaultApi Api => new(Host);
    public CoreApi Core => new(Host);

    public void Start(string? deviceKey = null)
    {
        Host = new CoreHost();
        Host.EventReceived += Events.Enqueue;
        // Without device_key, Start fails with CONFIG.
        Host.Start(new { data_dir = Dir, device_key = deviceKey ?? DeviceKey, device_name = "test-box", platform = "windows" });
    }

    public void Restart(string? deviceKey = null)
    {
        // The old host is disposed before a new one opens the same directory.
        Host.Dispose();
        Start(deviceKey);
    }

    /// <summary>Waits for an event of this type (and reason, if given).</summary>
    public bool SawEvent(string type, string? reason = null, int timeoutMs = 3000)
    {
        // The loop runs at least once, so a zero timeout still checks the queue; every 20 ms it
        // rescans all events received so far, until the deadline passes.
        var until = Environment.TickCount64 + timeoutMs;
        do
        {
            if (Events.Any(e => JsonRead.Str(e, "type") == type && (reason is null || JsonRead.Str(e, "reason") == reason)))
                return true;
            Thread.Sleep(20);
        } while (Environment.TickCount64 < until);
        return false;
    }

    /// <summary>
    /// Assert.Throws demands exactly CoreException and fails the test when nothing is thrown; the
    /// core's error code is returned for comparison.
    /// </summary>
    public static string Code(Action a) => Assert.Throws<CoreException>(a).Code;

    public void Dispose()
    {
        Host.Dispose();
        // An IOException while removing the directory is ignored; other exceptions still surface.
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}

[Collection("core")]
public class VaultLifecycleTests
{
    [Fact]
    public void CreateLockUnlockAndReopen()
    {
        using var s = new CoreSession(create: false);
        Assert.True(s.SawEvent("core.started"));
        // device_name reports the value passed to Start.
        Assert.Equal("test-box", JsonRead.Str(s.Core.Status(), "device_name"));
        Assert.False(s.Api.Status().Exists);
        // Before a vault exists, vault calls fail as VAULT_LOCKED.
        Assert.Equal("VAULT_LOCKED", CoreSession.Code(() => s.Api.Groups()));

        Assert.True(s.Api.Create(new VaultCreds(CoreSession.Master), "low") >= 0);
        var st = s.Api.Status();
        Assert.True(st.Exists && st.Unlocked);
        Assert.Equal("Argon2d 16 MiB × 2", st.Kdf);
        Assert.Equal("VAULT_EXISTS", CoreSession.Code(() => s.Api.Create(new VaultCreds("x"), "low")));

        s.Api.Lock("user");
        Assert.True(s.SawEvent("vault.locked", "user"));
        Assert.False(s.Api.Status().Unlocked);
        Assert.True(s.Api.Unlock(new VaultCreds(CoreSession.Master)) >= 0);
        s.Api.Add(new EntryDraft { Title = "kept" });

        // After a restart the vault is locked again, but the entry added before it is still there.
        s.Restart();
        Assert.False(s.Api.Status().Unlocked);
        s.Api.Unlock(new VaultCreds(CoreSession.Master));
        Assert.Equal("kept", Assert.Single(s.Api.List(new VaultQuery("", "", "", ""))).Title);

        // The master password alone opens the file, whatever the device key.
        s.Restart(Convert.ToBase64String(new byte[32]));
        Assert.True(s.Api.Unlock(new VaultCreds(CoreSession.Master)) >= 0);
    }

    [Fact]
    public void StartNeedsDataDirAndDeviceKey()
    {
        using var host = new CoreHost();
        var e = Assert.Throws<CoreException>(() => host.Start(new { data_dir = Path.GetTempPath() }));
        Assert.Equal("CONFIG", e.Code);
    }

    [Fact]
    public void WrongPasswordsAreRateLimited()
    {
        using var s = new CoreSession();
        s.Api.Lock("user");
        var bad = new VaultCreds("wrong");
        // Four wrong passwords fail plainly; the fifth is refused as rate limited with a retry
        // delay of 1 to 30 seconds, which Status also reports.
        for (int i = 0; i < 4; i++) Assert.Equal("VAULT_WRONG_CREDENTIALS", CoreSession.Code(() => s.Api.Unlock(bad)));
        var limited = Assert.Throws<CoreException>(() => s.Api.Unlock(bad));
        Assert.Equal("VAULT_RATE_LIMITED", limited.Code);
        Assert.InRange(limited.RetryAfterSeconds, 1, 30);
        Assert.InRange(s.Api.Status().RetryAfterS, 1, 30);
        // While limited even the right password is refused.
        Assert.Equal("VAULT_RATE_LIMITED", CoreSession.Code(() => s.Api.Unlock(new VaultCreds(CoreSession.Master))));
    }

    [Fact]
    public void ChangeMasterRekeysWithKeyFile()
    {
        using var s = new CoreSession();
        // A 64-byte random key file goes with the new password.
        var keyFile = RandomNumberGenerator.GetBytes(64);
        var next = new VaultCreds("new master 9", keyFile);
        Assert.Equal("VAULT_WRONG_CREDENTIALS",
            CoreSession.Code(() => s.Api.ChangeMaster(new VaultCreds("nope"), next, "")));
        s.Api.ChangeMaster(new VaultCreds(CoreSession.Master), next, "");
        Assert.True(s.Api.Status().KeyFile);
        s.Api.Lock("user");
        // After re-keying, neither the old master nor the new password alone opens the vault; only
        // the password together with the key file does.
        Assert.Equal("VAULT_WRONG_CREDENTIALS", CoreSession.Code(() => s.Api.Unlock(new VaultCreds(CoreSession.Master))));
        Assert.Equal("VAULT_WRONG_CREDENTIALS", CoreSession.Code(() => s.Api.Unlock(new VaultCreds("new master 9"))));
        s.Api.Unlock(next);
        Assert.True(s.Api.Status().Unlocked);
    }

    [Fact]
    public void AutolockAfterIdleEmitsLockedEvent()
    {
        using var s = new CoreSession();
        Thread.Sleep(3200); // idle for longer than the time set next
        // Three seconds, shorter than the sleep above.
        s.Core.SettingsSet("vault_autolock_s", "3");
        Assert.Equal(3, s.Api.Status().AutolockS);
        // Changing the time counts as activity: it runs from the change, not from the last vault call.
        Assert.False(s.SawEvent("vault.locked", "idle", 1500));
        Assert.True(s.SawEvent("vault.locked", "idle", 4000));
        // Once locked for idle time, vault calls fail again.
        Assert.Equal("VAULT_LOCKED", CoreSession.Code(() => s.Api.Groups()));
    }

    [Fact]
    public void SettingsAreCheckedAndKept()
    {
        using var s = new CoreSession();
        // A negative delay and an unknown key are both refused.
        Assert.Equal("INVALID_ARGUMENT", CoreSession.Code(() => s.Core.SettingsSet("vault_clip_clear_s", "-1")));
        Assert.Equal("INVALID_ARGUMENT", CoreSession.Code(() => s.Core.SettingsSet("no_such_key", "1")));
        s.Core.SettingsSet("vault_clip_clear_s", "7");
        s.Core.SettingsSet("ssh_agent", "on");
        // Both values survive a restart, so they are persisted and not held only by the running
        // host.
        s.Restart();
        Assert.Equal(7, s.Api.Status().ClipClearS);
        Assert.Equal("on", JsonRead.Str(s.Core.SettingsGet(), "ssh_agent"));
        var diag = s.Core.Diagnostics();
        Assert.Equal("windows", JsonRead.Str(diag, "platform"));
        // A method name the core does not know fails as UNKNOWN_METHOD.
        Assert.Equal("UNKNOWN_METHOD", CoreSession.Code(() => s.Host.Call("no.such", null)));
    }
}
