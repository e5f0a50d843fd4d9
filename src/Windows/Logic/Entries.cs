using System.Text.Json;

namespace LorbeLia.Windows.Logic;

/// <summary>One entry in a list, as the vault worker reports it (no secrets).</summary>
/// <param name="Id">The entry id.</param>
/// <param name="GroupId">The id of the group the entry sits in.</param>
/// <param name="Kind">The entry kind (for example <c>login</c>).</param>
/// <param name="Title">The entry's title.</param>
/// <param name="Username">The entry's username.</param>
/// <param name="Url">The entry's URL.</param>
/// <param name="Tags">The entry's tags.</param>
/// <param name="HasTotp">Whether the entry carries a TOTP seed.</param>
/// <param name="HasAttachments">Whether the entry has any attachments.</param>
/// <param name="ModifiedAt">When the entry was last changed, as a Unix timestamp.</param>
/// <param name="ExpiresAt">When the entry expires, as a Unix timestamp (<c>0</c> for none).</param>
/// <param name="InTrash">Whether the entry is currently in the recycle bin.</param>
public sealed record EntrySummary(
    string Id, string GroupId, string Kind, string Title, string Username, string Url,
    IReadOnlyList<string> Tags, bool HasTotp, bool HasAttachments, long ModifiedAt,
    long ExpiresAt, bool InTrash)
{
    /// <summary>Reads one summary from a worker JSON object.</summary>
    /// <param name="e">The JSON element.</param>
    /// <returns>The parsed summary.</returns>
    public static EntrySummary FromJson(JsonElement e) => new(
        JsonRead.Str(e, "id"), JsonRead.Str(e, "group_id"), JsonRead.Str(e, "kind", "login"),
        JsonRead.Str(e, "title"), JsonRead.Str(e, "username"), JsonRead.Str(e, "url"),
        JsonRead.StrArr(e, "tags"), JsonRead.Bool(e, "has_totp", false), JsonRead.Bool(e, "has_attachments", false),
        JsonRead.Long(e, "modified_at", 0), JsonRead.Long(e, "expires_at", 0), JsonRead.Bool(e, "in_trash", false));

    /// <summary>Reads the result of the entries operation into a list.</summary>
    /// <param name="r">The result element.</param>
    /// <returns>The summaries, in the order the worker returned them.</returns>
    public static IReadOnlyList<EntrySummary> ListFromJson(JsonElement r) => JsonRead.Arr(r, "entries").Select(FromJson).ToList();
}

/// <summary>One named field of an entry.</summary>
/// <param name="Name">The field name.</param>
/// <param name="Value">The field value.</param>
/// <param name="Protected">Whether the field is stored encrypted.</param>
/// <param name="HasValue">Whether the field carries a value.</param>
public sealed record EntryFieldInfo(string Name, string Value, bool Protected, bool HasValue)
{
}

/// <summary>One attachment on an entry.</summary>
/// <param name="Name">The attachment name.</param>
/// <param name="Size">The attachment's size in bytes.</param>
public sealed record AttachmentInfo(string Name, long Size)
{
}

/// <summary>One entry in full — everything the detail view shows except a secret's value.</summary>
/// <param name="Summary">The entry's summary.</param>
/// <param name="Notes">The entry's notes.</param>
/// <param name="Fields">The entry's extra fields.</param>
/// <param name="HasPassword">Whether the password is set (the value itself is not sent).</param>
/// <param name="Attachments">The entry's attachments.</param>
/// <param name="History">How many previous versions the entry has.</param>
/// <param name="CreatedAt">When the entry was created, as a Unix timestamp.</param>
/// <param name="Strength">The vault worker's analysis of the entry's password.</param>
public sealed record EntryDetail(
    EntrySummary Summary, string Notes, IReadOnlyList<EntryFieldInfo> Fields,
    bool HasPassword, IReadOnlyList<AttachmentInfo> Attachments, int History,
    long CreatedAt, PasswordStrength Strength)
{
    /// <summary>Gets the entry's id (from its summary).</summary>
    public string Id => Summary.Id;

    /// <summary>Reads a detail from the entry operation's result.</summary>
    /// <param name="e">The JSON element.</param>
    /// <returns>The parsed detail.</returns>
    public static EntryDetail FromJson(JsonElement e)
    {
        // The "ssh" lookup is kept as a raw element so the initializer below can test its kind
        // before parsing it.
        var ssh = JsonRead.Obj(e, "ssh");
        // The summary is read from this same object, so the detail result carries the summary keys
        // at its top level next to notes, fields and attachments. Fields and attachments keep the
        // order the worker sent them in. A missing flag reads as false, so an entry without
        // "has_password" shows as having no password.
        return new(
            EntrySummary.FromJson(e), JsonRead.Str(e, "notes"),
            JsonRead.Arr(e, "fields").Select(f => new EntryFieldInfo(
                JsonRead.Str(f, "name"), JsonRead.Str(f, "value"),
                JsonRead.Bool(f, "protected", false), JsonRead.Bool(f, "has_value", false))).ToList(),
            JsonRead.Bool(e, "has_password", false),
            JsonRead.Arr(e, "attachments").Select(a => new AttachmentInfo(
                JsonRead.Str(a, "name"), JsonRead.Long(a, "size", 0))).ToList(),
            (int)JsonRead.Long(e, "history", 0),
            JsonRead.Long(e, "created_at", 0),
            PasswordStrength.FromJson(JsonRead.Obj(e, "password_strength")))
        {
            // Ssh is not a constructor parameter, so it is set here. Any value other than a JSON
            // object, including a missing key, leaves it null. While Ssh is null, OtherAttachments
            // returns every attachment unfiltered, including one named KeeAgent.settings. Only a
            // parsed key hides the settings file and the key's own attachment.
            Ssh = ssh.ValueKind == JsonValueKind.Object ? SshKeyInfo.FromJson(ssh) : null,
        };
    }

    /// <summary>
    /// Gets the SSH key the vault worker read out of this entry, or <c>null</c> for an entry
    /// that holds none.
    /// </summary>
    public SshKeyInfo? Ssh { get; init; }

    /// <summary>
    /// Gets the attachments shown as plain attachments — every one but the SSH key itself and its
    /// settings.
    /// </summary>
    public IReadOnlyList<AttachmentInfo> OtherAttachments =>
        Ssh is null ? Attachments
                    : Attachments.Where(a => a.Name != "KeeAgent.settings" && a.Name != Ssh.KeyAttachment).ToList();
}
