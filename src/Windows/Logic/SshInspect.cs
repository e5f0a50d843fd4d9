/*
 * Records that turn JSON objects into immutable values describing SSH keys: a parsed candidate key
 * file, a key held in the vault, and a file-and-line reference. Each FromJson reads snake_case
 * fields through JsonRead helpers and passes them positionally, so the argument order must match
 * the record's parameter order.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace LorbeLia.Windows.Logic;

/// <summary>Parse of a candidate key file.
/// Carries only public parameters.</summary>
public sealed record SshInspect(
    string Format, bool Encrypted, string Cipher, string Kdf, bool NeedsPassphrase,
    bool WrongPassphrase, string Algo, int Bits, string Fingerprint, string Comment,
    string PublicKey, IReadOnlyList<(string EntryId, string Title)> InVault)
{
    /// <summary>
    /// The "bits" value is read as a long and cast to int. ToList builds the "in_vault" pairs once,
    /// so InVault does not re-run the Select query each time it is read.
    /// </summary>
    public static SshInspect FromJson(JsonElement r) => new(
        JsonRead.Str(r, "format"), JsonRead.Bool(r, "encrypted"),
        JsonRead.Str(r, "cipher"), JsonRead.Str(r, "kdf"),
        JsonRead.Bool(r, "needs_passphrase"), JsonRead.Bool(r, "wrong_passphrase"),
        JsonRead.Str(r, "algo"), (int)JsonRead.Long(r, "bits"),
        JsonRead.Str(r, "fingerprint"), JsonRead.Str(r, "comment"),
        JsonRead.Str(r, "public_key"),
        JsonRead.Arr(r, "in_vault").Select(v => (JsonRead.Str(v, "entry_id"),
            JsonRead.Str(v, "title"))).ToList());

    /// <summary>
    /// Computed again from Algo and Bits on each access.
    /// </summary>
    public string TypeText => SshText.Algo(Algo, Bits);
}

/// <summary>A key held in the vault. Public parameters only.</summary>
public sealed record SshStored(
    string Id, string Fingerprint, string PublicKey, string Algo, int Bits, string AttachmentName)
{
    /// <summary>
    /// Arguments follow the constructor order: id, fingerprint, public key, algo, bits, attachment
    /// name.
    /// </summary>
    public static SshStored FromJson(JsonElement r) => new(
        JsonRead.Str(r, "id"), JsonRead.Str(r, "fingerprint"),
        JsonRead.Str(r, "public_key"), JsonRead.Str(r, "algo"),
        (int)JsonRead.Long(r, "bits"), JsonRead.Str(r, "attachment_name"));
}

/// <summary>A file and a line in it.</summary>
public sealed record SshRef(string File, int Line);
