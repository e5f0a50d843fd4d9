namespace LorbeLia.Windows.Logic;

/// <summary>
/// Reveal bookkeeping for the detail view: per-field reveal deadlines (15 s like
/// the macOS app) and resetting on entry change. Pure so it's testable.
/// </summary>
public sealed class RevealState
{
    public const int Seconds = 15;
    /// <summary>
    /// Maps a row reveal key to the moment it re-conceals.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _until = new();
    private string _entryId = "";

    public string EntryId => _entryId;

    public void SelectEntry(string entryId)
    {
        // Changing entry drops every deadline, so a value revealed on one entry is not shown on
        // the next. Reselecting the same entry keeps them.
        if (entryId != _entryId) _until.Clear();
        _entryId = entryId;
    }

    /// <summary>
    /// Revealing again restarts the window; for example, a reveal at 10:00:00 lasts until 10:00:15.
    /// </summary>
    public void Reveal(string key, DateTimeOffset now) => _until[key] = now.AddSeconds(Seconds);
    public void Hide(string key) => _until.Remove(key);
    /// <summary>
    /// Strictly later than now, so a key is hidden exactly at its deadline, matching Expired's
    /// &lt;=.
    /// </summary>
    public bool IsRevealed(string key, DateTimeOffset now) => _until.TryGetValue(key, out var t) && t > now;

    /// <summary>Keys whose deadline has passed (callers re-conceal these).</summary>
    public IReadOnlyList<string> Expired(DateTimeOffset now)
    {
        // The keys are copied to a list before removal, because changing the dictionary while
        // enumerating it throws.
        var dead = _until.Where(kv => kv.Value <= now).Select(kv => kv.Key).ToList();
        foreach (var k in dead) _until.Remove(k);
        return dead;
    }

    public bool Any => _until.Count > 0;
    public void Clear() { _until.Clear(); _entryId = ""; }
}

/// <summary>
/// Local TOTP countdown between RPC refreshes: the bar ticks down continuously
/// and we only call the engine every ~2 s to (re)fetch the code. Mirrors the
/// macOS TOTP ticker; pure so it's testable.
/// </summary>
public sealed class TotpCountdown
{
    public string Code { get; private set; } = "";
    private DateTimeOffset _expires = DateTimeOffset.MinValue;
    private int _period = 30;

    public bool HasCode => Code.Length > 0;

    /// <summary>Take a fresh code from an RPC response; expiry is anchored
    /// engine-side, `now` is only the local arrival time.</summary>
    public void Update(TotpCode code, DateTimeOffset now)
    {
        Code = code.Code;
        // A negative value counts as 0, so the code is expired at once and NeedsRefresh is true. A
        // reply of 45 s raises the period to 60 (ceil(45/30)*30). The period only grows until
        // Clear.
        var sec = Math.Max(0, code.SecondsLeft);
        _expires = now.AddSeconds(sec);
        // Track the longest seen window as the period (30 default; longer TOTP
        // periods are exact multiples of 30 in practice).
        if (sec > _period) _period = (int)Math.Ceiling(sec / 30.0) * 30;
    }

    public void Clear()
    {
        Code = "";
        _expires = DateTimeOffset.MinValue;
        _period = 30;
    }

    public int SecondsLeft(DateTimeOffset now)
    {
        var left = _expires - now;
        // Rounds up, so 0.2 s left shows 1 and 0 appears only at or after expiry.
        return left <= TimeSpan.Zero ? 0 : (int)Math.Ceiling(left.TotalSeconds);
    }

    /// <summary>
    /// For example, 15 s left of a 30 s period gives 0.5.
    /// </summary>
    public double Fraction(DateTimeOffset now) =>
        Math.Clamp(SecondsLeft(now) / (double)_period, 0, 1);

    /// <summary>True when there is no code or the window has rolled over.</summary>
    public bool NeedsRefresh(DateTimeOffset now) => !HasCode || SecondsLeft(now) <= 0;

    /// <summary>123456 → "123 456"; 7-digit → 3-4; 8-digit → 4-4; other
    /// lengths unchanged.
    /// </summary>
    public static string Group(string code) => code.Length switch
    {
        6 => code[..3] + " " + code[3..],
        8 => code[..4] + " " + code[4..],
        7 => code[..3] + " " + code[3..],
        _ => code,
    };

    /// <summary>Bar color as 0xAARRGGBB: accent normally, red in the last 5 s
    /// (mirrors the macOS ring).
    /// </summary>
    public static uint ColorArgb(int secondsLeft) => secondsLeft > 5 ? 0xFF1A73E8 : 0xFFD93025;
}
