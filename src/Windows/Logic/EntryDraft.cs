namespace LorbeLia.Windows.Logic;

/// <summary>
/// An entry as the UI edits it — a plain projection of <c>Entry</c> + <c>Field</c> from core/src/model.rs,
/// with the protected values revealed.
///
/// Kept in logic, not the Avalonia project. The dialog binds to it, and whether a loaded entry produces
/// an *untouched* draft — which decides whether `entry.update` runs at all — is exactly what the
/// reveal-on-load path gets wrong on one platform or another, so it has to be testable without a window.
/// </summary>
public sealed class EntryDraft
{
    public string Id { get; set; } = "";
    public string GroupId { get; set; } = "";
    public string Kind { get; set; } = EntryKinds.Login;
    public string Title { get; set; } = "";
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public string Url { get; set; } = "";
    public string Notes { get; set; } = "";
    public string Totp { get; set; } = "";
    public string TagsText { get; set; } = "";
    public List<DraftField> Fields { get; set; } = new();
    public long ExpiresAt { get; set; }

    /// <summary>
    /// Each custom field is copied, so editing a field on the clone leaves this draft unchanged.
    /// </summary>
    public EntryDraft Clone()
    {
        return new EntryDraft
        {
            Id = Id,
            GroupId = GroupId,
            Kind = Kind,
            Title = Title,
            Username = Username,
            Password = Password,
            Url = Url,
            Notes = Notes,
            Totp = Totp,
            TagsText = TagsText,
            ExpiresAt = ExpiresAt,
            Fields = Fields.Select(f => f.Clone()).ToList(),
        };
    }

    /// <summary>
    /// Split a comma / semicolon separated tag string into trimmed, de-duplicated tags — `tags.len() < 32`
    /// is the core's, not enforced here. Order is the order typed, so it round-trips.
    /// </summary>
    public static IReadOnlyList<string> ParseTags(string text)
    {
        // Duplicates are detected ignoring case, and the first spelling is kept. Example: "Work,
        // work; dev" gives ["Work", "dev"].
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var tags = new List<string>();
        // The full-width comma and semicolon are separators too, so tags typed with a CJK input
        // method still split.
        foreach (var raw in text.Split([',', ';', '，', '；'], StringSplitOptions.RemoveEmptyEntries))
        {
            var tag = raw.Trim();
            // A piece that is only whitespace trims to empty and is skipped.
            if (tag.Length > 0 && seen.Add(tag)) tags.Add(tag);
        }

        return tags;
    }

    /// <summary>
    /// Reparsed from TagsText on every access; nothing is cached.
    /// </summary>
    public IReadOnlyList<string> Tags => ParseTags(TagsText);

    /// <summary>
    /// Whether this draft is identical to <paramref name="other"/> — used after an edit load to decide
    /// whether a save would actually change anything, and is the single thing keeping it from rewriting
    /// every record as "edited" when the user opens one and closes it again.
    ///
    /// Covers every field the edit dialog shows, not just the obvious ones: a change to a custom field's
    /// <c>Protected</c> flag or to the TOTP secret is a real edit, and omitting it here would turn that
    /// save into a silent no-op.
    /// </summary>
    public bool SameContentAs(EntryDraft other)
    {
        // Id and GroupId are not compared. An update never carries the group (see ToParams), so
        // neither affects whether a save changes anything.
        if (Kind != other.Kind
            || Title != other.Title
            || Username != other.Username
            || Password != other.Password
            || Url != other.Url
            || Notes != other.Notes
            || Totp != other.Totp
            || ExpiresAt != other.ExpiresAt)
        {
            return false;
        }

        // Parsed tags are compared, not the raw text: "a,b" equals "a, b". Order and case still
        // count, so "Work" becoming "work" is an edit.
        if (!Tags.SequenceEqual(other.Tags, StringComparer.Ordinal)) return false;

        // Fields are compared by position and raw, untrimmed text. Reordering rows counts as a
        // change.
        if (Fields.Count != other.Fields.Count) return false;
        for (var i = 0; i < Fields.Count; i++)
        {
            var a = Fields[i];
            var b = other.Fields[i];
            if (a.Name != b.Name || a.Value != b.Value || a.Protected != b.Protected) return false;
        }

        return true;
    }

    /// <summary>
    /// Parameters for entry.create/update. <paramref name="includeGroup"/> is true for create only,
    /// matching CLI and Swift: update cannot move an entry between groups.
    /// </summary>
    public Dictionary<string, object?> ToParams(bool includeGroup)
    {
        // A row is dropped only when its trimmed name and its value are both empty. The value is
        // sent exactly as typed.
        var fields = Fields
            .Where(f => f.Name.Trim().Length > 0 || f.Value.Length > 0)
            .Select(f => new Dictionary<string, object?>
            {
                ["name"] = f.Name.Trim(),
                ["value"] = f.Value,
                ["protected"] = f.Protected,
            })
            .ToList();

        // Only title, url and totp are trimmed. Username, password and notes are sent as typed.
        var p = new Dictionary<string, object?>
        {
            ["kind"] = Kind,
            ["title"] = Title.Trim(),
            ["username"] = Username,
            ["password"] = Password,
            ["url"] = Url.Trim(),
            ["notes"] = Notes,
            ["tags"] = Tags,
            ["fields"] = fields,
            ["totp"] = Totp.Trim(),
            ["expires_at"] = ExpiresAt,
        };
        // An empty GroupId leaves group_id out entirely rather than sending an empty string.
        if (includeGroup && GroupId.Length > 0) p["group_id"] = GroupId;
        return p;
    }
}

public sealed class DraftField
{
    public string Name { get; set; } = "";
    public string Value { get; set; } = "";
    /// <summary>
    /// Mark this field as sensitive. The core encrypts every protected field with the key and keeps its
    /// value out of <c>entries.json</c>, so it never appears in search results or the list — <c>Entry</c>
    /// only carries the *names* of a record's protected fields (<c>protected_field_names</c>), and the
    /// value comes back through <c>mp_read_protected</c>.
    /// </summary>
    public bool Protected { get; set; }

    public DraftField Clone() => new()
    {
        Name = Name,
        Value = Value,
        Protected = Protected,
    };
}
