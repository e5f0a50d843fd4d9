using System.Globalization;
using System.Text.RegularExpressions;

namespace LorbeLia.Windows.Logic;

public static class Formatting
{
    private static readonly string[] Units = ["KB", "MB", "GB", "TB"];

    /// <summary>1536 → "1.5 KB", 5 MiB → "5.0 MB", 300 MiB → "300 MB"; below 1024 plain bytes.</summary>
    public static string Bytes(long bytes)
    {
        if (bytes < 1024) return Math.Max(0, bytes) + " B";
        double v = bytes;
        var i = -1;
        do { v /= 1024; i++; } while (v >= 1024 && i < Units.Length - 1);
        return v.ToString(v < 10 ? "0.0" : "0", CultureInfo.InvariantCulture) + " " + Units[i];
    }

    /// <summary>0.256 → "26%"; clamped to 0..100.</summary>
    public static string Percent(double fraction)
        => (double.IsNaN(fraction) ? 0 : (int)Math.Round(Math.Clamp(fraction, 0, 1) * 100)) + "%";
}

/// <summary>User text for core error codes. Unknown codes are named in the text.</summary>
public static class ErrorMessages
{
    public static string ForCode(string code) => code switch
    {
        "INTERNAL" => "核心内部错误，请重试；如果一再出现，请复制诊断信息反馈。",
        "VAULT_LOCKED" => "密码库已锁定，请先解锁。",
        "VAULT_WRONG_CREDENTIALS" => "主密码或密钥文件不正确。",
        "VAULT_RATE_LIMITED" => "尝试次数过多，请稍后再试。",
        "VAULT_EXISTS" => "密码库已经存在。",
        "VAULT_MISSING" => "还没有密码库，请先创建。",
        "VAULT_CORRUPT" => "密码库文件已损坏，可以从备份恢复。",
        "GROUP_NOT_EMPTY" => "分组不是空的，请先移走其中的条目。",
        "NOT_FOUND" => "找不到这一项，它可能已被删除。",
        "INVALID_ARGUMENT" => "输入的内容不正确。",
        "INVALID_FORMAT" => "无法识别这个文件的格式。",
        "TOO_LARGE" => "文件太大。",
        "IO" => "读写文件失败，请检查路径和权限。",
        "AGENT_EXPIRED" => "这个请求已经过期。",
        "SSH_KEY_PASSPHRASE" => "这把密钥需要口令。",
        "SSH_KEY_INVALID" => "无法读取这把私钥。",
        "SSH_KEY_UNSUPPORTED" => "不支持这种密钥。",
        "SSH_KEY_DUPLICATE" => "这把密钥已经在密码库里了。",
        "SYNC_SIGN_IN" => "请先登录账户。",
        "SYNC_NETWORK" => "网络连接失败，请稍后重试。",
        "UPDATE_NETWORK" => "无法连接更新服务器，请稍后重试。",
        "UPDATE_MANIFEST" => "更新服务器返回的信息不正确。",
        "UPDATE_CHECKSUM" => "更新包校验失败，请重新下载。",
        "UPDATE_NONE" => "没有可下载的新版本，请先检查更新。",
        "UPDATE_DISABLED" => "这个版本没有开启自动更新。",
        _ => $"操作失败（{code}）。",
    };

    /// <summary>SSH errors: a wrong passphrase wins; the core's reason is appended as detail.</summary>
    public static string ForSsh(string code, string reason, bool wrongPassphrase)
        => wrongPassphrase ? "密钥口令不正确。"
        : ForCode(code) + (reason.Length > 0 && code != "SSH_KEY_DUPLICATE" ? $"（{reason}）" : "");
}

public static class UrlSafety
{
    /// <summary>An absolute http/https URL with a host; anything else (javascript:, file:, bare text) is null.</summary>
    public static Uri? TryGetWebUri(string url)
        => Uri.TryCreate(url.Trim(), UriKind.Absolute, out var u)
           && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps)
           && u.Host.Length > 0 ? u : null;
}

/// <summary>The core's strength labels (very_weak … very_strong) as text, bar segments (of 5) and colour.</summary>
public static class StrengthDisplay
{
    public static string Text(string label) => label switch
    {
        "very_weak" => "非常弱",
        "weak" => "弱",
        "fair" => "一般",
        "strong" => "强",
        "very_strong" => "非常强",
        _ => label,
    };

    public static bool IsWeak(string label) => label is "very_weak" or "weak";

    public static int Segments(string label) => label switch
    {
        "very_weak" => 1,
        "weak" => 2,
        "fair" => 3,
        "strong" => 4,
        "very_strong" => 5,
        _ => 0,
    };

    /// <summary>0xAARRGGBB, like TotpCountdown.ColorArgb.</summary>
    public static uint Color(string label) => label switch
    {
        "very_weak" => 0xFFD93025,
        "weak" => 0xFFE8710A,
        "fair" => 0xFFB36B00,
        "strong" => 0xFF1E8E3E,
        "very_strong" => 0xFF137333,
        _ => 0xFF9AA0A6,
    };

    /// <summary>"约 72 位"; "" when there is no estimate.</summary>
    public static string Bits(double bits) => bits > 0 ? $"约 {Math.Round(bits):0} 位" : "";
}

/// <summary>Unix-seconds timestamps as local time text.</summary>
public static class StampText
{
    /// <summary>"2024-05-01 14:30"; null for 0 or below (unknown).</summary>
    public static string? Local(long unixSeconds) => unixSeconds <= 0 ? null
        : DateTimeOffset.FromUnixTimeSeconds(unixSeconds).ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);

    /// <summary>"2024-05-01"; "—" for 0 or below.</summary>
    public static string DateOnly(long unixSeconds) => unixSeconds <= 0 ? "—"
        : DateTimeOffset.FromUnixTimeSeconds(unixSeconds).ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}

/// <summary>Line endings of copied text: CRLF for the Windows clipboard, LF for the pasteboard.</summary>
public static class ClipText
{
    public static string ToClipboard(string text) => ToCore(text).Replace("\n", "\r\n");

    public static string ToCore(string text) => text.Replace("\r\n", "\n").Replace('\r', '\n');
}

public static class SearchInput
{
    public const int MaxLength = 256;
    private static readonly Regex Spaces = new(@"\s+", RegexOptions.CultureInvariant);

    /// <summary>Trimmed, whitespace runs as one space, at most 256 characters; null is "".</summary>
    public static string Normalize(string? text)
    {
        var s = Spaces.Replace(text ?? "", " ").Trim();
        return s.Length > MaxLength ? s[..MaxLength] : s;
    }
}

/// <summary>What the vault page shows for a status, and the note above the unlock box after a lock.</summary>
public static class VaultScreens
{
    public static VaultScreen From(VaultStatus status)
        => !status.Exists ? VaultScreen.Create : status.Unlocked ? VaultScreen.Unlocked : VaultScreen.Locked;

    /// <summary>"" for the user's own lock and unknown reasons (no note shown).</summary>
    public static string LockedNote(string reason) => reason switch
    {
        "idle" => "长时间没有操作，密码库已自动锁定。",
        "session" => "系统锁屏、注销或断开远程连接时，密码库已自动锁定。",
        "suspend" => "电脑进入睡眠时，密码库已自动锁定。",
        _ => "",
    };
}

/// <summary>The app mark on a 24-unit grid: a crescent with a keyhole cut out of its thick part.</summary>
public static class BrandMark
{
    /// <summary>Flat x,y pairs of one closed polygon.</summary>
    public static double[] Crescent { get; } = BuildCrescent();

    public static double[] Keyhole { get; } = BuildKeyhole();

    private static void Arc(List<double> to, double cx, double cy, double r, double fromDeg, double toDeg, int steps)
    {
        for (var i = 0; i <= steps; i++)
        {
            var a = (fromDeg + (toDeg - fromDeg) * i / steps) * Math.PI / 180;
            to.Add(Math.Round(cx + r * Math.Cos(a), 3));
            to.Add(Math.Round(cy + r * Math.Sin(a), 3));
        }
    }

    // Outer circle (12,12) r10 minus circle (16,9) r8; they cross at 15.6° / 270.7° on the outer
    // circle and 45.2° / 241.1° on the inner one (y grows downwards).
    private static double[] BuildCrescent()
    {
        var p = new List<double>();
        Arc(p, 12, 12, 10, 15.6, 270.7, 32);
        Arc(p, 16, 9, 8, 241.1, 45.2, 24);
        return [.. p];
    }

    private static double[] BuildKeyhole()
    {
        var p = new List<double>();
        Arc(p, 7.5, 14, 1.5, 120, 420, 16);
        p.AddRange([8.5, 18.5, 6.5, 18.5]);
        return [.. p];
    }
}
