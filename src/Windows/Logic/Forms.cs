using System.Globalization;
using System.Text;

namespace LorbeLia.Windows.Logic;

/// <summary>Expiry as a calendar date (the date picker) and back.</summary>
public static class ExpiryDates
{
    /// <summary>The local calendar day of the instant; null for 0 or below (no expiry).</summary>
    public static DateTime? ToDate(long unixSeconds)
        => unixSeconds <= 0 ? null : DateTimeOffset.FromUnixTimeSeconds(unixSeconds).ToLocalTime().Date;

    /// <summary>The last second of that local day, so the entry is valid through the date picked; null → 0.</summary>
    public static long FromDate(DateTime? date)
        => date is { } d
            ? new DateTimeOffset(DateTime.SpecifyKind(d.Date.AddDays(1).AddSeconds(-1), DateTimeKind.Local)).ToUnixTimeSeconds()
            : 0;
}

/// <summary>
/// Which editor sections show: the kind's template (<see cref="KindTemplate"/>), plus any section the
/// draft already holds data in, so switching the kind never hides typed or imported content.
/// </summary>
public sealed record FormVisibility(bool Username, bool Password, bool Url, bool Totp, bool Expiry, bool Tags, bool Notes, bool CustomFields)
{
    public static FormVisibility For(EntryDraft draft)
    {
        var t = KindTemplate.For(draft.Kind);
        return new(
            t.Username || draft.Username.Length > 0,
            t.Password || draft.Password.Length > 0,
            t.Url || draft.Url.Trim().Length > 0,
            t.Totp || draft.Totp.Trim().Length > 0,
            t.Expiry || draft.ExpiresAt > 0,
            t.Tags || draft.Tags.Count > 0,
            t.Notes || draft.Notes.Length > 0,
            t.CustomFields || draft.Fields.Count > 0);
    }
}

/// <summary>IsError false = a warning that does not block saving.</summary>
public sealed record ValidationIssue(bool IsError, string Message);

public static class EntryValidator
{
    public static IReadOnlyList<ValidationIssue> Validate(EntryDraft draft)
    {
        var issues = new List<ValidationIssue>();
        void Error(string m) => issues.Add(new(true, m));

        if (draft.Title.Trim().Length == 0) Error("请填写标题。");
        var totp = draft.Totp.Trim();
        if (totp.Length > 0 && !TotpLooksValid(totp))
            Error("验证码密钥无效：请粘贴 Base32 密钥或 otpauth:// 链接。");
        var url = draft.Url.Trim();
        if (url.Length > 0 && UrlSafety.TryGetWebUri(url) is null)
            issues.Add(new(false, "网址不是 http/https 链接，点击时不会打开。"));
        // Rows with a value need a name, and names must be unique: a field is addressed by its name.
        var rows = draft.Fields.Where(f => f.Name.Trim().Length > 0 || f.Value.Length > 0).ToList();
        if (rows.Any(f => f.Name.Trim().Length == 0)) Error("自定义字段需要填写名称。");
        foreach (var name in rows.Select(f => f.Name.Trim()).Where(n => n.Length > 0)
                     .GroupBy(n => n, StringComparer.Ordinal).Where(g => g.Count() > 1).Select(g => g.Key))
            Error($"自定义字段“{name}”重复了。");
        return issues;
    }

    public static bool HasErrors(IReadOnlyList<ValidationIssue> issues) => issues.Any(i => i.IsError);

    /// <summary>An otpauth:// link, or Base32 (spaces, '-' and '=' padding allowed, any case).</summary>
    private static bool TotpLooksValid(string s)
        => s.StartsWith("otpauth://", StringComparison.OrdinalIgnoreCase)
           || (s.Any(char.IsLetterOrDigit)
               && s.Where(c => c is not (' ' or '-' or '=')).All(c => char.ToUpperInvariant(c) is >= 'A' and <= 'Z' or >= '2' and <= '7'));
}

public static class ExportForm
{
    /// <summary>The word a CSV export must be confirmed with (Strings.ExportCsvConfirmPrompt names it).</summary>
    public const string CsvConfirmWord = "导出明文";

    public static string? CheckKdbx(string masterPassword, string filePassword, string filePasswordConfirm)
        => CheckCsv(masterPassword)
           ?? (filePassword.Length == 0 ? "请为导出文件设置密码。"
               : filePassword != filePasswordConfirm ? "两次输入的导出文件密码不一致。" : null);

    public static string? CheckCsv(string masterPassword) => masterPassword.Length == 0 ? "请输入当前主密码。" : null;

    public static bool CsvConfirmed(string typed) => string.Equals(typed.Trim(), CsvConfirmWord, StringComparison.Ordinal);

    /// <summary>"LorbeLia-20240501-1430.kdbx".</summary>
    public static string DefaultFileName(string extension, DateTimeOffset now)
        => $"LorbeLia-{now.ToString("yyyyMMdd-HHmm", CultureInfo.InvariantCulture)}.{extension}";
}

public static class ChangeMasterForm
{
    public static string? Check(string current, string next, string confirm)
        => current.Length == 0 ? "请输入当前主密码。"
        : next.Length == 0 ? "请输入新的主密码。"
        : next != confirm ? "两次输入的新密码不一致。"
        : null;
}

public static class CreateVaultForm
{
    /// <summary>Key-derivation presets; index 1 ("standard") is preselected.</summary>
    public static IReadOnlyList<string> KdfChoices { get; } = ["low", "standard"];

    public static string KdfLabel(string kdf) => kdf switch
    {
        "low" => "较低强度（解锁更快，适合较慢的电脑）",
        "standard" => "标准强度（推荐）",
        _ => kdf,
    };

    /// <summary>Weak is advice only: a weak password may still be used.</summary>
    public static (string? Error, bool Weak) Check(string password, string confirm, string? strengthLabel)
    {
        var error = password.Length == 0 ? "请输入主密码。"
            : password != confirm ? "两次输入的密码不一致。"
            : null;
        return (error, strengthLabel is not null && StrengthDisplay.IsWeak(strengthLabel));
    }
}

public static class GroupNames
{
    public const int MaxBytes = 128;

    /// <summary>Trimmed name, or null when empty or over 128 UTF-8 bytes.</summary>
    public static string? Normalize(string name)
    {
        var n = name.Trim();
        return n.Length == 0 || Encoding.UTF8.GetByteCount(n) > MaxBytes ? null : n;
    }
}

public static class FreeName
{
    /// <summary>The path itself if free, else "name (2).ext", "name (3).ext", … — never an existing file.</summary>
    public static string Next(string path, Func<string, bool> exists)
    {
        if (!exists(path)) return path;
        var dir = Path.GetDirectoryName(path) ?? "";
        var stem = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);
        for (var i = 2; i < 10_000; i++)
        {
            var candidate = Path.Combine(dir, $"{stem} ({i}){ext}");
            if (!exists(candidate)) return candidate;
        }
        throw new IOException("no free file name for " + path);
    }
}

public static class KeyFileRules
{
    public const long MaxBytes = 1024 * 1024;

    /// <summary>The key file's bytes, or the reason it cannot be used.</summary>
    public static (byte[]? Bytes, string? Error) Load(string path)
    {
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists) return (null, "找不到这个密钥文件。");
            if (info.Length == 0) return (null, "密钥文件是空的，不能使用。");
            if (info.Length > MaxBytes) return (null, "密钥文件太大（超过 1 MB）。");
            return (File.ReadAllBytes(path), null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return (null, "无法读取这个密钥文件。");
        }
    }
}

/// <summary>The vault settings dialog: whole seconds, 0 = off.</summary>
public static class VaultSettingsForm
{
    public static (int? Value, string? Error) ParseAutolock(string text)
        => Parse(text, 30, 86400, "自动锁定时间请填 0（永不）或 30 到 86400 之间的秒数。");

    public static (int? Value, string? Error) ParseClipClear(string text)
        => Parse(text, 5, 3600, "清除剪贴板时间请填 0（不清除）或 5 到 3600 之间的秒数。");

    private static (int? Value, string? Error) Parse(string text, int min, int max, string error)
        => int.TryParse(text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var v) && (v == 0 || v >= min && v <= max)
            ? (v, null)
            : (null, error);
}
