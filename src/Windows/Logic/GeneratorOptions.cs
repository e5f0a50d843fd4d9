namespace LorbeLia.Windows.Logic;

/// <summary>Generator settings — mirrors the macOS GenOptions / cli flags.</summary>
public sealed record GeneratorOptions(
    bool Passphrase = false,
    int Length = 20,
    bool Lower = true, bool Upper = true, bool Digits = true, bool Symbols = true,
    bool ExcludeAmbiguous = false,
    int Words = 6,
    string Separator = "-",
    bool Capitalize = true,
    bool Number = false)
{
    /// <summary>
    /// Bounds applied by Clamped; for example, a stored Length of 200 becomes 64 and Words of 1
    /// becomes 3.
    /// </summary>
    public const int MinLength = 8, MaxLength = 64, MinWords = 3, MaxWords = 20;

    /// <summary>Length/words/prefs are persisted as plain JSON ints, so a
    /// hand-edited or corrupt values file must be clamped before use.</summary>
    public GeneratorOptions Clamped() => this with
    {
        Length = Math.Clamp(Length, MinLength, MaxLength),
        Words = Math.Clamp(Words, MinWords, MaxWords),
        Lower = Lower || (!Upper && !Digits && !Symbols),
        Separator = Separator.Length > 8 ? Separator[..8] : Separator,
    };

    /// <summary>RPC params for the native generator op.</summary>
    public Dictionary<string, object?> ToParams()
    {
        // Every value sent comes from the clamped copy. Clamped also turns Lower on when all four
        // classes are off, so a password request always has at least one class. It also cuts
        // Separator to its first 8 characters.
        var o = Clamped();
        // Each mode sends only its own keys. An empty separator is sent as "-".
        return o.Passphrase
            ? new()
            {
                ["type"] = "passphrase",
                ["words"] = o.Words,
                ["separator"] = o.Separator.Length == 0 ? "-" : o.Separator,
                ["capitalize"] = o.Capitalize,
                ["number"] = o.Number,
            }
            : new()
            {
                ["type"] = "password",
                ["length"] = o.Length,
                ["lower"] = o.Lower,
                ["upper"] = o.Upper,
                ["digits"] = o.Digits,
                ["symbols"] = o.Symbols,
                ["exclude_ambiguous"] = o.ExcludeAmbiguous,
            };
    }
}
