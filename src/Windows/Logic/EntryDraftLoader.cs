namespace LorbeLia.Windows.Logic;

/// <summary>
/// Built from <c>entry.get</c>, which deliberately never returns values: the masked <c>detail</c> is for
/// rendering, and only <c>entry.reveal</c> yields a secret. Building a draft from the masked detail would
/// produce an empty password field and, on save, write out blanks — so the load has to go through reveal.
/// </summary>
public static class EntryDraftLoader
{
    /// <summary>Assemble a full, editable draft by revealing every protected row.</summary>
    public static EntryDraft Load(VaultApi api, string id)
    {
        var detail = api.Get(id);

        // Kind is normalised here, so a blank kind from the core loads as login.
        var draft = new EntryDraft
        {
            Id = detail.Id,
            GroupId = detail.Summary.GroupId,
            Kind = EntryKinds.Normalize(detail.Summary.Kind),
            Title = detail.Summary.Title,
            Username = detail.Summary.Username,
            Url = detail.Summary.Url,
            Notes = detail.Notes,
            TagsText = string.Join(", ", detail.Summary.Tags),
            ExpiresAt = detail.Summary.ExpiresAt,
        };

        // The built-in password is stored under the name "password", which is exactly how entry.update
        // addresses it and how DetailRows.Password recognises it — so a saved entry does not surface its
        // own password a second time under an editable name.
        if (detail.HasPassword)
        {
            // Each secret needs its own reveal call: one for the password, one for TOTP, and one
            // per protected field that has a value.
            draft.Password = api.Reveal(id, "password");
        }

        if (detail.Summary.HasTotp)
        {
            draft.Totp = api.Reveal(id, "totp_secret");
        }

        foreach (var row in detail.Fields)
        {
            // An unprotected row already carries its value. A protected row with no value becomes
            // "" without calling reveal.
            var value = row.Protected
                ? (row.HasValue ? api.Reveal(id, DetailRows.FieldKey(row.Name)) : "")
                : row.Value;

            // Rows keep the core's order, which matters because SameContentAs compares fields by
            // position.
            draft.Fields.Add(new DraftField { Name = row.Name, Value = value, Protected = row.Protected });
        }

        return draft;
    }
}
