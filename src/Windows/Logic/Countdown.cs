/*
 * Pure time arithmetic for an authorization's remaining time: it parses the expiry text, then
 * formats it or tests it against a caller-supplied now.
 */
namespace LorbeLia.Windows.Logic;

using System.Globalization;

/// <summary>
/// 授权剩余时间的纯逻辑（DESIGN §6 —— 倒数一切由桌面做,核心的 <c>expires_at</c> 不是每秒推的）。
/// </summary>
public static class Countdown
{
    /// <summary>把 RFC3339 时间文本解析成时间点;无效返回 null。</summary>
    public static DateTimeOffset? ParseRfc3339(string text) =>
        DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var t)
            ? t : null;

    /// <summary>
    /// 距过期还剩多久,格式 <c>MM:SS</c>;已过期返回 null。向上取整到秒,所以刚授权出来显示的是
    /// 完整的时长,而不是少一秒。
    /// </summary>
    public static string? Remaining(DateTimeOffset expires, DateTimeOffset now)
    {
        var left = expires - now;
        if (left <= TimeSpan.Zero) return null;
        // Rounds up, so 90.2 s left gives s = 91, shown as 01:31, and 0.4 s gives 00:01. Minutes
        // are not capped, so 3600 s shows 60:00.
        var s = (int)Math.Ceiling(left.TotalSeconds);
        return $"{s / 60:D2}:{s % 60:D2}";
    }

    /// <summary>是否已经过期(到点的那一秒就算)。</summary>
    public static bool IsExpired(DateTimeOffset expires, DateTimeOffset now) => expires <= now;
}
