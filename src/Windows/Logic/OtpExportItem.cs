namespace LorbeLia.Windows.Logic;

/// <summary>
/// 从别的密码库读出来的一条动态口令条目：标题、用户名、otpauth 链接。
/// </summary>
public sealed record OtpExportItem(string Title, string Username, string Link)
{
    /// <summary>显示名（标题 + 用户名）。</summary>
    public override string ToString()
        => string.IsNullOrEmpty(Username) ? Title : Title + " (" + Username + ")";
}
