namespace LorbeLia.Windows.Logic;

/// <summary>
/// Kind strings are compared exactly and case-sensitively throughout.
/// </summary>
public static class EntryKinds
{
    public const string Login = "login";
    public const string ApiKey = "apikey";
    public const string Secret = "secret";
    public const string Note = "note";
    public const string Ssh = "ssh";

    /// <summary>The kinds the create/edit dialog can produce.</summary>
    public static readonly IReadOnlyList<string> All =
        [Login, ApiKey, Secret, Note];

    /// <summary>Kinds the list and detail views recognise, including SSH entries created outside this Windows build.</summary>
    public static readonly IReadOnlyList<string> Known =
        [Login, ApiKey, Secret, Note, Ssh];

    /// <summary>
    /// Null, empty or whitespace becomes login. Anything else is only trimmed, so "Login" stays
    /// distinct from "login", and an unknown kind passes through unchanged.
    /// </summary>
    public static string Normalize(string? kind)
        => string.IsNullOrWhiteSpace(kind) ? Login : kind.Trim();

    /// <summary>Whether the create/edit dialog can produce this kind.</summary>
    public static bool IsCreatable(string? kind)
        => kind is Login or ApiKey or Secret or Note;
}
