using System.ComponentModel;
using LorbeLia.Windows.Logic;

namespace LorbeLia.Mac.Platform;

/// <summary>Raises <see cref="LockTrigger.SessionLock"/> when the screen locks (the console session's
/// CGSSessionScreenIsLocked flag in the IORegistry, read with ioreg) and
/// <see cref="LockTrigger.Suspend"/> after the Mac slept (the uptime clock stands still in sleep
/// while the wall clock does not). Polls every 5 s on a pool thread; handlers run there.</summary>
sealed class MacSessionWatcher : IDisposable
{
    private static readonly TimeSpan Every = TimeSpan.FromSeconds(5);
    private Timer? _timer;
    private bool _locked;
    private long _lastUptime;
    private DateTime _lastWall;
    private int _busy;

    public event Action<LockTrigger>? Triggered;

    public void Start()
    {
        _lastUptime = Environment.TickCount64;
        _lastWall = DateTime.UtcNow;
        _timer = new Timer(_ => Poll(), null, Every, Every);
    }

    private void Poll()
    {
        // A slow ioreg must not let polls pile up.
        if (Interlocked.Exchange(ref _busy, 1) == 1) return;
        try
        {
            var uptime = Environment.TickCount64;
            var wall = DateTime.UtcNow;
            var slept = (wall - _lastWall).TotalMilliseconds - (uptime - _lastUptime) > 20_000;
            (_lastUptime, _lastWall) = (uptime, wall);
            if (slept) Triggered?.Invoke(LockTrigger.Suspend);
            var locked = ScreenLocked();
            if (locked && !_locked) Triggered?.Invoke(LockTrigger.SessionLock);
            _locked = locked;
        }
        catch (Exception ex) when (ex is Win32Exception or IOException or InvalidOperationException)
        {
            MacLog.Error("session watcher", ex);
        }
        finally
        {
            Volatile.Write(ref _busy, 0);
        }
    }

    private static bool ScreenLocked()
    {
        var (exit, xml, _) = MacTool.Run("/usr/sbin/ioreg", ["-n", "Root", "-d1", "-a"]);
        const string key = "<key>CGSSessionScreenIsLocked</key>";
        var at = xml.IndexOf(key, StringComparison.Ordinal);
        return exit == 0 && at >= 0 && xml.AsSpan(at + key.Length).TrimStart().StartsWith("<true/>");
    }

    public void Dispose()
    {
        _timer?.Dispose();
        _timer = null;
    }
}
