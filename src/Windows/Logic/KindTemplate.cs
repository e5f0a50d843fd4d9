namespace LorbeLia.Windows.Logic;

/// <summary>
/// The create/edit dialog, rebuilt for Windows: <c>KindTemplate</c>, the shape of Linux's
/// <c>EntryFormDialog.ApplyKind</c>, and the reason this form differs from the other macOS and Linux ones:
/// <b>one dialog serves every kind</b>, with its fields showing and hiding as the kind changes, instead
/// of one dialog per kind. The submit path ignores hidden fields so switching the kind of a dialog with
/// something already typed cannot save the wrong data.
/// </summary>
public sealed record KindTemplate(
    string Kind,
    string Label,
    string Glyph,
    bool Username,
    bool Password,
    string PasswordLabel,
    bool Url,
    string UrlLabel,
    bool Totp,
    bool Notes,
    bool Tags,
    bool Expiry,
    bool CustomFields,
    IReadOnlyList<string> FieldSuggestions)
{
    /// <summary>The template a kind shows. Unknown kinds are login, the web default.</summary>
    public static KindTemplate For(string kind)
    {
        // The switch uses the normalised kind, so " note " selects note. Any unmatched kind,
        // including a case variant, gets the login template with Kind "login". Labels are filled
        // in even for hidden inputs, so every template has a value for every member. Secret is the
        // only kind hiding tags and expiry. Note and ssh hide the password input.
        return EntryKinds.Normalize(kind) switch
        {
            "apikey" => new(
                "apikey", "API 密钥", "🔑",
                Username: false, Password: true, PasswordLabel: "密钥（API Key / Token）",
                Url: true, UrlLabel: "服务 / 接口地址",
                Totp: false, Notes: true, Tags: true, Expiry: true, CustomFields: true,
                FieldSuggestions: ["Key ID", "Environment", "Region"]),
            "secret" => new(
                "secret", "单个机密", "🔒",
                Username: false, Password: true, PasswordLabel: "机密内容",
                Url: false, UrlLabel: "网址",
                Totp: false, Notes: true, Tags: false, Expiry: false, CustomFields: false,
                FieldSuggestions: []),
            "note" => new(
                "note", "安全笔记", "📝",
                Username: false, Password: false, PasswordLabel: "密码",
                Url: false, UrlLabel: "网址",
                Totp: false, Notes: true, Tags: true, Expiry: false, CustomFields: false,
                FieldSuggestions: []),
            // No create template in the core, but an existing SSH entry still has a kind and row.
            "ssh" => new(
                "ssh", "SSH 密钥", "🔐",
                Username: false, Password: false, PasswordLabel: "密码",
                Url: false, UrlLabel: "网址",
                Totp: false, Notes: true, Tags: true, Expiry: true, CustomFields: true,
                FieldSuggestions: []),
            _ => new(
                "login", "网站登录", "👤",
                Username: true, Password: true, PasswordLabel: "密码",
                Url: true, UrlLabel: "网址",
                Totp: true, Notes: true, Tags: true, Expiry: true, CustomFields: true,
                FieldSuggestions: []),
        };
    }

    /// <summary>The template's emoji glyph, for the plain surfaces (list rows, search rows) that do not
    /// show the kind dialog. Kept here so the icon that identifies a kind cannot drift between them.</summary>
    public static string GlyphFor(string kind) => For(kind).Glyph;
}
