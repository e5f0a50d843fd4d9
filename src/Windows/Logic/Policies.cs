namespace LorbeLia.Windows.Logic;

/// <summary>
/// The core measures autolock idleness by vault calls. Typing or moving the mouse in a vault window
/// makes none, so the shell pings while the user is active — but never once they have been idle for
/// the autolock time, or the vault would never lock.
/// </summary>
public static class IdleKeepAlive
{
    public static bool ShouldPing(DateTimeOffset lastActivity, DateTimeOffset lastPing, DateTimeOffset now, int autolockSeconds)
    {
        // 0 = never autolocks: nothing to keep alive. No activity since the last ping: nothing to report.
        if (autolockSeconds <= 0 || lastActivity <= lastPing) return false;
        if (now - lastActivity >= TimeSpan.FromSeconds(autolockSeconds)) return false;
        // At most every third of the autolock time (5 s .. 60 s), so a ping lands well before it.
        return now - lastPing >= TimeSpan.FromSeconds(Math.Clamp(autolockSeconds / 3, 5, 60));
    }
}

/// <summary>
/// A TOTP fetch is a vault call and resets the core's idle clock, so the detail pane stops polling
/// once the user has been idle for the autolock time.
/// </summary>
public static class TotpActivityPolicy
{
    public static bool ShouldPoll(DateTimeOffset lastActivity, DateTimeOffset now, int autolockSeconds)
        => autolockSeconds <= 0 || now - lastActivity < TimeSpan.FromSeconds(autolockSeconds);
}

/// <summary>The start-at-login command line: the quoted exe path plus <c>--minimized</c>.</summary>
public static class AutoStartCommand
{
    public static string Build(string exePath) => $"\"{exePath}\" {StartupOptions.MinimizedFlag}";

    /// <summary>Whether a Run-key value starts this exe (quoted or not; path compared ignoring case).</summary>
    public static bool Matches(string? command, string exePath)
    {
        var c = command?.Trim() ?? "";
        if (c.Length == 0) return false;
        string path;
        if (c[0] == '"')
        {
            var end = c.IndexOf('"', 1);
            if (end < 0) return false;
            path = c[1..end];
        }
        else
        {
            var space = c.IndexOf(' ');
            path = space < 0 ? c : c[..space];
        }
        return string.Equals(path, exePath, StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>The unlock back-off: how long the unlock button stays disabled after a rate-limited try.</summary>
public sealed class RateLimitCountdown
{
    private DateTimeOffset _until = DateTimeOffset.MinValue;

    public void Start(int seconds, DateTimeOffset now) => _until = seconds > 0 ? now.AddSeconds(seconds) : DateTimeOffset.MinValue;

    public void Clear() => _until = DateTimeOffset.MinValue;

    /// <summary>Rounded up, so 0.2 s left shows 1; 0 once the wait is over.</summary>
    public int SecondsLeft(DateTimeOffset now)
    {
        var left = _until - now;
        return left <= TimeSpan.Zero ? 0 : (int)Math.Ceiling(left.TotalSeconds);
    }

    public bool IsBlocked(DateTimeOffset now) => SecondsLeft(now) > 0;
}

/// <summary>
/// Collapses bursts: a request while a run is going asks for exactly one more run after it, however
/// many requests arrive. The returned task completes when no run is pending (faulted with the last
/// run's failure). Runs continue on the caller's context.
/// </summary>
public sealed class Coalescer(Func<Task> run)
{
    private readonly object _gate = new();
    private TaskCompletionSource? _loop;
    private bool _again;

    public Task RunAsync()
    {
        TaskCompletionSource loop;
        lock (_gate)
        {
            if (_loop is not null)
            {
                _again = true;
                return _loop.Task;
            }
            loop = _loop = new(TaskCreationOptions.RunContinuationsAsynchronously);
        }
        _ = LoopAsync(loop);
        return loop.Task;
    }

    private async Task LoopAsync(TaskCompletionSource loop)
    {
        Exception? failure;
        while (true)
        {
            failure = null;
            try { await run(); }
            catch (Exception ex) { failure = ex; }
            lock (_gate)
            {
                if (!_again) { _loop = null; break; }
                _again = false;
            }
        }
        if (failure is null) loop.SetResult(); else loop.SetException(failure);
    }
}

/// <summary>What the lock screen says after a failed unlock, and how long it must wait.</summary>
public sealed record UnlockOutcome(string Message, int RetryAfterSeconds)
{
    /// <summary>Any retry delay means rate limiting, whatever the code.</summary>
    public static UnlockOutcome FromError(string errorCode, int retryAfterSeconds)
        => retryAfterSeconds > 0
            ? new(Strings.ErrVaultRateLimited(retryAfterSeconds), retryAfterSeconds)
            : new(ErrorMessages.ForCode(errorCode), 0);
}
