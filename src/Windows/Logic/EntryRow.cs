/*
 * Turns vault data into display-ready values for the entry list and toolbar. EntryRow works out
 * every label and badge for one entry summary when it is constructed, and From builds a whole list
 * against a single "now" so that every expiry badge agrees. ToolbarState sets which buttons are
 * enabled from the active quick filter and the selection. UrlText shortens URLs to host text, and
 * ListTexts supplies the count and empty-list messages. VaultStatus and PasswordStrength build
 * records from JSON elements through the JsonRead helpers.
 */
namespace LorbeLia.Windows.Logic;

public sealed class EntryRow
{
    public EntryRow(EntrySummary e, DateTimeOffset now)
    {
        Summary = e;
        Id = e.Id;
        Title = e.Title.Length > 0 ? e.Title : "（无标题）";
        Glyph = KindTemplate.GlyphFor(e.Kind);
        Subtitle = Describe(e);
        Url = e.Url;
        TotpBadge = e.HasTotp ? "验证码" : "";
        // Expiry is checked once, against the caller's time, so a row does not update itself as
        // time passes; rebuild the rows to refresh the badges.
        var exp = QuickFilters.Expiry(e.ExpiresAt, now);
        ExpiryBadge = exp switch
        {
            ExpiryState.Expired => "已过期",
            ExpiryState.Soon => "即将到期",
            _ => ""
        };
        // Only two colours are possible, and both Soon and no expiry get the second one, so the
        // colour only matters when ExpiryBadge is non-empty.
        ExpiryBrushArgb = exp == ExpiryState.Expired ? 0xFFD93025u /*#D93025*/ : 0xFFB36B00u /*#B36B00*/;
        AttachBadge = e.HasAttachments ? "📎" : "";
    }

    public EntrySummary Summary { get; }
    public string Id { get; }
    public string Title { get; }
    /// <summary>种类符号。</summary>
    public string Glyph { get; }
    public string Subtitle { get; }
    public string Url { get; }
    public string TotpBadge { get; }
    public string ExpiryBadge { get; }
    public uint ExpiryBrushArgb { get; }
    public string AttachBadge { get; }
    /// <summary>
    /// InTrash reads through Summary each time instead of being captured in the constructor like
    /// the other properties.
    /// </summary>
    public bool InTrash => Summary.InTrash;

    /// <summary>副标题同时带用户名和网址（两个都有就并排）。</summary>
    public static string Describe(EntrySummary e)
    {
        var parts = new List<string>();
        if (e.Username.Length > 0) parts.Add(e.Username);
        if (e.Url.Length > 0) parts.Add(UrlText.Short(e.Url));
        // Example: username "ann" plus a URL whose host is example.com gives "ann  ·
        // example.com"; with neither field set, the result is an empty string.
        return string.Join("  ·  ", parts);
    }

    public static IReadOnlyList<EntryRow> From(IEnumerable<EntrySummary> entries, DateTimeOffset now)
        => entries.Select(e => new EntryRow(e, now)).ToList();
}

public readonly record struct ToolbarState(bool CanEdit, bool CanDelete, bool CanRestore, bool CanEmptyTrash, string DeleteLabel)
{
    /// <summary>工具条能翻动的按钮：回收站里只剩恢复/彻底删除；没选中则删除键失效。</summary>
    public static ToolbarState For(QuickFilter filter, bool hasSelection)
    {
        bool trash = filter == QuickFilter.Trash;
        // In the trash, editing is off and restoring needs a selection; emptying the trash is
        // allowed whether or not anything is selected, and delete only needs a selection in either
        // view.
        return new ToolbarState(hasSelection && !trash, hasSelection, hasSelection && trash, trash, DeleteLabel: trash ? "永久删除" : "删除");
    }
}

public static class UrlText
{
    public static string Short(string url, int max = 48)
    {
        var u = UrlSafety.TryGetWebUri(url);
        // When the text is not recognised as a web URI, the trimmed raw string is shown in place
        // of a host.
        var host = u is not null ? u.Host : url.Trim();
        // Truncation keeps max-1 characters plus the ellipsis, so the total stays at max: a
        // 60-character host with max 48 becomes 47 characters plus "…".
        return host.Length > max ? host[..(max - 1)] + "…" : host;
    }
}

/// <summary>条目列表的壳：计数文字、空态文字。</summary>
public static class ListTexts
{
    public static string Count(int n) => Strings.VaultCount(n);

    public static string Empty(QuickFilter f, bool searching)
    {
        // An active search takes precedence over the filter-specific message.
        if (searching) return "没有找到匹配的条目。";
        return f switch
        {
            QuickFilter.Trash => "回收站是空的。",
            _ => "这里还没有条目。点击“新建”添加第一个。"
        };
    }
}

public sealed record VaultStatus(bool Exists, bool Unlocked, int AutolockS, int ClipClearS, int RetryAfterS, int Entries, int Backups, long LastManualBackupAt, string Kdf, bool KeyFile = false)
{
    public static VaultStatus FromJson(System.Text.Json.JsonElement r)
    {
        var kdf = JsonRead.Obj(r, "kdf");
        // Each KDF field is read under its snake_case key, with the PascalCase key's value passed
        // as the default, so either spelling is accepted.
        long mem = JsonRead.Long(kdf, "memory_mib", JsonRead.Long(kdf, "MemoryMiB", 0));
        long it = JsonRead.Long(kdf, "iterations", JsonRead.Long(kdf, "Iterations", 0));
        // The text is built only when "kdf" is an object; memory_mib 64 with iterations 3 gives
        // "Argon2d 64 MiB × 3".
        string kdfText = kdf.ValueKind == System.Text.Json.JsonValueKind.Object ? $"Argon2d {mem} MiB × {it}" : "";
        return new VaultStatus(
            JsonRead.Bool(r, "exists"),
            JsonRead.Bool(r, "unlocked"),
            (int)JsonRead.Long(r, "autolock_s", 300),
            (int)JsonRead.Long(r, "clip_clear_s", 20),
            (int)JsonRead.Long(r, "retry_after_s"),
            (int)JsonRead.Long(r, "entries"),
            (int)JsonRead.Long(r, "backups"),
            JsonRead.Long(r, "last_manual_backup_at"),
            kdfText,
            JsonRead.Bool(r, "key_file"));
    }
}

/// <summary>主口令强度：开/建库状态栏的反馈。</summary>
public sealed record PasswordStrength(double Bits, string Label)
{
    public static PasswordStrength FromJson(System.Text.Json.JsonElement r)
    {
        // Bits is 0 unless r is an object whose "bits" property is a JSON number; the label
        // defaults to "very_weak".
        double bits = r.ValueKind == System.Text.Json.JsonValueKind.Object && r.TryGetProperty("bits", out var b) && b.ValueKind == System.Text.Json.JsonValueKind.Number ? b.GetDouble() : 0;
        return new(bits, JsonRead.Str(r, "label", "very_weak"));
    }
}
