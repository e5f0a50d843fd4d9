/*
 * Turns an entry's detail into an ordered list of display rows (username, password, URL, custom
 * fields, notes) and decides each row's text. Password and protected-field rows carry no value, so
 * NeedsFetch flags them and Display shows the mask until a revealed string is passed in.
 */
namespace LorbeLia.Windows.Logic;

/// <summary>One detail row (label + value + actions), like the macOS detail pane.</summary>
public sealed record DetailRow(
    string Key,
    string Label,
    DetailKind Kind,
    string RevealField,
    string KnownValue,
    bool Concealed,
    bool CanCopy)
{
    public const string Mask = "••••••••";
}

public static class DetailRows
{
    /// <summary>
    /// The prefix keeps a custom field named "password" or "url" from colliding with the built-in
    /// row keys.
    /// </summary>
    public static string FieldKey(string name) => "field:" + name;

    public static IReadOnlyList<DetailRow> Build(EntryDetail d)
    {
        var tpl = KindTemplate.For(d.Summary.Kind);
        List<DetailRow> rows = new();
        if (d.Summary.Username.Length > 0)
            rows.Add(new DetailRow("username", "用户名", DetailKind.Text, "username", d.Summary.Username, false, true));
        if (d.HasPassword)
            rows.Add(new DetailRow("password", tpl.PasswordLabel, DetailKind.Secret, "password", "", true, true));
        if (d.Summary.Url.Length > 0)
            rows.Add(new DetailRow("url", tpl.UrlLabel, DetailKind.Link, "url", d.Summary.Url, false, true));
        foreach (var f in d.Fields)
        {
            if (f.Protected)
            {
                // A protected field without a value becomes a plain, uncopyable row, so Display
                // shows "—" and nothing is fetched.
                if (f.HasValue)
                    rows.Add(new DetailRow(FieldKey(f.Name), f.Name, DetailKind.Secret, FieldKey(f.Name), "", true, true));
                else
                    rows.Add(new DetailRow(FieldKey(f.Name), f.Name, DetailKind.Text, FieldKey(f.Name), "", false, false));
            }
            else
                rows.Add(new DetailRow(FieldKey(f.Name), f.Name, DetailKind.Text, FieldKey(f.Name), f.Value, false, f.Value.Length > 0));
        }
        if (d.Notes.Length > 0)
        {
            // Concealed notes still carry their text, so NeedsFetch is false and Display falls
            // back to it when the revealed string is empty.
            var concealed = d.Summary.Kind is "note" or "secret";
            rows.Add(new DetailRow("notes", "备注", DetailKind.Notes, "notes", d.Notes, concealed, true));
        }
        return rows;
    }

    /// <summary>What to display for a row given its current reveal state.</summary>
    public static string Display(DetailRow row, string? revealed)
        => !row.Concealed ? (row.KnownValue.Length > 0 || row.CanCopy ? row.KnownValue : "—")
        : revealed is null ? DetailRow.Mask
        : revealed.Length > 0 ? revealed : row.KnownValue;

    /// <summary>True if the row's value must be fetched with reveal to display (or copy).</summary>
    public static bool NeedsFetch(DetailRow row) => row.Concealed && row.KnownValue.Length == 0;
}
