/*
 * Exercises the vault's content operations through VaultApi, on a freshly created vault per test:
 * listing and filtering, nested groups, entry round-trips with withheld secrets, trash, version
 * history, attachments, TOTP codes, copying, the password generator, strength labels and the
 * health report. Each test opens its own CoreSession, and the "core" collection keeps these tests
 * from running alongside the others that share the single native core. Failures from the core are
 * checked by their string code through CoreSession.Code rather than by exception type.
 */
using LorbeLia.Windows.Interop;
using LorbeLia.Windows.Logic;

namespace LorbeLia.Windows.Tests;

[Collection("core")]
public class VaultContentsTests
{
    /// <summary>
    /// Builds a query whose defaults filter nothing; the second VaultQuery argument is always
    /// passed empty. With deleted set to true it asks for trashed entries instead of live ones, so
    /// with nothing deleted it yields an empty list.
    /// </summary>
    private static VaultQuery Q(string search = "", string kind = "", string tag = "", bool deleted = false)
        => new(search, "", kind, tag, deleted);

    /// <summary>
    /// Leaves Kind at EntryDraft's default; every optional value defaults to empty, so each test
    /// sets only what it checks.
    /// </summary>
    private static EntryDraft Login(string title, string password = "", string user = "", string totp = "") => new()
    {
        Title = title, Username = user, Password = password, Totp = totp,
    };

    [Fact]
    public void ListSearchesTitleUserUrlNotesAndFiltersKindAndTag()
    {
        using var s = new CoreSession();
        var a = s.Api;
        a.Add(new EntryDraft { Title = "Mail", Username = "alice", Url = "https://mail.example", TagsText = "work" });
        a.Add(new EntryDraft { Kind = EntryKinds.Note, Title = "Diary", Notes = "the Blue door" });
        a.Add(new EntryDraft { Kind = EntryKinds.ApiKey, Title = "Git token", Password = "t" });
        // An empty query lists all three kinds, so Q() applies no kind filter.
        Assert.Equal(3, a.List(Q()).Count);
        // Search ignores case and reaches the username ("ALICE" finds "alice"), the URL and the
        // notes ("blue" finds "the Blue door").
        Assert.Equal("Mail", Assert.Single(a.List(Q("ALICE"))).Title);
        Assert.Equal("Mail", Assert.Single(a.List(Q("mail.example"))).Title);
        Assert.Equal("Diary", Assert.Single(a.List(Q("blue"))).Title);
        // The kind filter takes the lowercase kind name, and the tag filter ignores case ("Work"
        // matches the stored "work").
        Assert.Equal("Git token", Assert.Single(a.List(Q(kind: "apikey"))).Title);
        Assert.Equal("Mail", Assert.Single(a.List(Q(tag: "Work"))).Title);
        Assert.Empty(a.List(Q(deleted: true)));
    }

    [Fact]
    public void GroupsNestRenameCountAndDeleteOnlyWhenEmpty()
    {
        using var s = new CoreSession();
        var a = s.Api;
        // A new vault holds exactly one root group, the only one with an empty ParentId that is
        // not trash, and exactly one trash group.
        var root = Assert.Single(a.Groups(), g => g.ParentId == "" && !g.IsTrash);
        Assert.Single(a.Groups(), g => g.IsTrash);
        // An empty parent id files the group under the root, as the later check on work's ParentId
        // confirms.
        var work = a.GroupAdd("", "Work");
        var sub = a.GroupAdd(work, "Servers");
        a.GroupRename(sub, "Hosts");
        Assert.Equal(root.Id, a.Groups().Single(g => g.Id == work).ParentId);
        // A name of only spaces is refused with INVALID_ARGUMENT.
        Assert.Equal("INVALID_ARGUMENT", CoreSession.Code(() => a.GroupAdd(work, "  ")));

        var id = a.Add(new EntryDraft { Title = "db", GroupId = sub });
        // sub, which holds the one entry, reports an Entries count of 1.
        Assert.Equal(1, a.Groups().Single(g => g.Id == sub).Entries);
        // work is refused while its subgroup still holds the entry; after the entry moves up to
        // work, sub is empty and deleting it succeeds.
        Assert.Equal("GROUP_NOT_EMPTY", CoreSession.Code(() => a.GroupDelete(work)));
        a.Move(id, work);
        Assert.Equal(work, a.Get(id).Summary.GroupId);
        a.GroupDelete(sub);
        Assert.DoesNotContain(a.Groups(), g => g.Id == sub);
        // Moving to a group id that does not exist fails with NOT_FOUND.
        Assert.Equal("NOT_FOUND", CoreSession.Code(() => a.Move(id, "missing")));
    }

    [Fact]
    public void EntryRoundTripsThroughDraftLoaderWithoutSendingSecrets()
    {
        using var s = new CoreSession();
        var a = s.Api;
        var draft = new EntryDraft
        {
            Kind = EntryKinds.Login, Title = " Bank ", Username = "bob", Password = "s3cret!", Url = "https://bank.example",
            Notes = "n", TagsText = "money, home", Totp = "JBFHX9CSUMMI2IFV", ExpiresAt = 4102444800,
            Fields = [new DraftField { Name = "pin", Value = "1234", Protected = true }, new DraftField { Name = "branch", Value = "north" }],
        };
        var id = a.Add(draft);
        var d = a.Get(id);
        // The stored title is trimmed: " Bank " comes back as "Bank".
        Assert.Equal("Bank", d.Summary.Title);
        // Get reports only that a password and a TOTP secret exist; their values are fetched with
        // Reveal.
        Assert.True(d.HasPassword && d.Summary.HasTotp);
        // TagsText is split on commas and each tag trimmed: "money, home" becomes ["money",
        // "home"].
        Assert.Equal(["money", "home"], d.Summary.Tags);
        // A protected field comes back with an empty Value and HasValue true, while the
        // unprotected one carries its value; Reveal with "field:" plus the name returns the
        // withheld value, and an unknown name gives NOT_FOUND.
        Assert.Equal(("", true), (d.Fields[0].Value, d.Fields[0].HasValue));
        Assert.Equal("north", d.Fields[1].Value);
        Assert.Equal("1234", a.Reveal(id, "field:pin"));
        Assert.Equal("NOT_FOUND", CoreSession.Code(() => a.Reveal(id, "field:nope")));

        var loaded = EntryDraftLoader.Load(a, id);
        // The original draft's title is trimmed to match what the core stored before it is
        // compared with the draft loaded from the entry.
        draft.Title = "Bank";
        Assert.True(loaded.SameContentAs(draft));

        loaded.Password = "changed";
        // The loaded draft, edited in one value, saves back through Update.
        a.Update(id, loaded);
        Assert.Equal("changed", a.Reveal(id, "password"));
        // An unknown kind, a TOTP value that is not valid base32 and a list of 32 tags ("0" to
        // "31") are each refused with INVALID_ARGUMENT.
        Assert.Equal("INVALID_ARGUMENT", CoreSession.Code(() => a.Add(new EntryDraft { Kind = "bogus" })));
        Assert.Equal("INVALID_ARGUMENT", CoreSession.Code(() => a.Add(new EntryDraft { Totp = "not base32!" })));
        Assert.Equal("INVALID_ARGUMENT", CoreSession.Code(() => a.Add(new EntryDraft { TagsText = string.Join(",", Enumerable.Range(0, 32)) })));
    }

    [Fact]
    public void TrashMovesRestoresPurgesAndEmpties()
    {
        using var s = new CoreSession();
        var a = s.Api;
        var g = a.GroupAdd("", "Home");
        var id = a.Add(new EntryDraft { Title = "wifi", GroupId = g });
        var other = a.Add(Login("old"));
        // Delete on a live entry moves it to the trash and returns false; on an entry already in
        // the trash it purges it and returns true.
        Assert.False(a.Delete(id));
        Assert.True(Assert.Single(a.List(Q(deleted: true))).InTrash);
        a.RestoreEntry(id);
        // Restoring puts the entry back in the group it was deleted from, not in the root.
        Assert.Equal(g, a.Get(id).Summary.GroupId);
        Assert.False(a.Delete(id));
        Assert.True(a.Delete(id));
        // After the purge the entry can no longer be read at all.
        Assert.Equal("NOT_FOUND", CoreSession.Code(() => a.Get(id)));
        a.Delete(other);
        // Only other is left in the trash, since id was purged, so EmptyTrash reports 1.
        Assert.Equal(1, a.EmptyTrash());
        Assert.Empty(a.List(Q(deleted: true)));
        // Deletions raise a vault.changed event with reason "delete"; SawEvent polls the session's
        // event queue for it.
        Assert.True(s.SawEvent("vault.changed", "delete"));
    }

    [Fact]
    public void UpdatesKeepHistoryAndRestoreSavesCurrent()
    {
        using var s = new CoreSession();
        var a = s.Api;
        var id = a.Add(Login("v1", "p1"));
        a.Update(id, Login("v2", "p2"));
        a.Update(id, Login("v3", "p3"));
        // Two updates leave two old versions listed newest first: index 1 is v2, and index 0, the
        // last item, is the original v1.
        var h = a.History(id);
        Assert.Equal([1, 0], h.Select(v => v.Index));
        Assert.Equal("v1", h[^1].Title);
        // Restoring index 0 brings back v1's title and password and keeps the current v3 as a
        // version, so the count grows to 3 with v3 at the head.
        a.HistoryRestore(id, 0);
        Assert.Equal("v1", a.Get(id).Summary.Title);
        Assert.Equal("p1", a.Reveal(id, "password"));
        Assert.Equal(3, a.Get(id).History);
        Assert.Equal("v3", a.History(id)[0].Title);
        // An index outside the history gives NOT_FOUND.
        Assert.Equal("NOT_FOUND", CoreSession.Code(() => a.HistoryRestore(id, 9)));
    }

    [Fact]
    public void AttachmentsAddSaveRemove()
    {
        using var s = new CoreSession();
        var a = s.Api;
        var id = a.Add(Login("files"));
        var src = Path.Combine(s.Dir, "in.bin");
        // 3000 bytes of the repeating 0 to 255 pattern, so a truncated or reordered copy would not
        // compare equal.
        var bytes = Enumerable.Range(0, 3000).Select(i => (byte)i).ToArray();
        File.WriteAllBytes(src, bytes);
        a.AttachAdd(id, "in.bin", src);
        // The attachment is stored under the given name with its byte size, and the list summary
        // flags the entry as having attachments.
        Assert.Equal(3000, Assert.Single(a.Get(id).Attachments).Size);
        Assert.True(a.List(Q()).Single().HasAttachments);
        var dest = Path.Combine(s.Dir, "out.bin");
        // Saving writes the stored bytes out to a new file, which is then compared with the
        // source.
        a.AttachSave(id, "in.bin", dest);
        Assert.Equal(bytes, File.ReadAllBytes(dest));
        a.AttachRemove(id, "in.bin");
        Assert.Empty(a.Get(id).Attachments);
        // Removing the same name twice gives NOT_FOUND; adding from a path that does not exist
        // gives IO.
        Assert.Equal("NOT_FOUND", CoreSession.Code(() => a.AttachRemove(id, "in.bin")));
        Assert.Equal("IO", CoreSession.Code(() => a.AttachAdd(id, "x", Path.Combine(s.Dir, "missing"))));
    }

    [Theory]
    [InlineData("SHA1", "GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQ", 59, "94287082")]
    [InlineData("SHA1", "GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQ", 1111111109, "07081804")]
    [InlineData("SHA256", "GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQGEZA====", 1111111111, "67062674")]
    [InlineData("SHA256", "GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQGEZA====", 2000000000, "90698825")]
    [InlineData("SHA512", "GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQGEZDGNA=", 1234567890, "93441116")]
    [InlineData("SHA512", "GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQGEZDGNA=", 20000000000, "47863826")]
    public void TotpMatchesRfc6238Vectors(string alg, string secret, long at, string code)
    {
        using var s = new CoreSession();
        // The secret is given as an otpauth URI that sets the hash algorithm, eight digits and a
        // 30-second period.
        var id = s.Api.Add(Login("otp", totp: $"otpauth://totp/Ex:me?secret={secret}&algorithm={alg}&digits=8&period=30"));
        // Goes below VaultApi to the raw entry.totp call, so that the time can be fixed through
        // the at parameter.
        var r = s.Host.Call("entry.totp", new { id, at });
        Assert.Equal(code, JsonRead.Str(r, "code"));
        // seconds_left counts down to the next 30-second step: at 59, 59 % 30 = 29, so 1 second
        // remains.
        Assert.Equal(30 - (int)(at % 30), (int)JsonRead.Long(r, "seconds_left"));
    }

    [Fact]
    public void TotpAndCopyGiveCurrentCodeAndClearDelay()
    {
        using var s = new CoreSession();
        // The clipboard clear delay set here is what every copy result reports as
        // ClearAfterSeconds.
        s.Core.SettingsSet("vault_clip_clear_s", "7");
        // A bare base32 secret, lowercase and with spaces, is accepted; with no URI the code has
        // six digits.
        var id = s.Api.Add(Login("otp", "pw-1", "carol", "jbsw y3dp ehpk 3pxp"));
        var t = s.Api.Totp(id);
        Assert.Matches("^[0-9]{6}$", t.Code);
        // The time left lies between 1 and 30 seconds.
        Assert.InRange(t.SecondsLeft, 1, 30);
        var copy = s.Api.Copy(id, "totp");
        Assert.Matches("^[0-9]{6}$", copy.Value);
        Assert.Equal(7, copy.ClearAfterSeconds);
        // Copy takes a field name and returns the value to put on the clipboard together with the
        // clear delay.
        Assert.Equal(new CopyResult("pw-1", 7), s.Api.Copy(id, "password"));
        Assert.Equal("carol", s.Api.Copy(id, "username").Value);
        // totp_secret reveals the secret in the lowercase form it was typed in; spaces are
        // stripped here before comparing.
        Assert.Equal("JBFHX9CSUMMI2IFV".ToLowerInvariant(), s.Api.Reveal(id, "totp_secret").Replace(" ", ""));
        var plain = s.Api.Add(Login("no otp"));
        // Asking for a code from an entry without a TOTP secret gives NOT_FOUND.
        Assert.Equal("NOT_FOUND", CoreSession.Code(() => s.Api.Totp(plain)));
    }

    [Fact]
    public void GeneratorHonoursOptions()
    {
        // No vault is created: the generator and the strength check run without one.
        using var s = new CoreSession(create: false);
        // The result must be 32 letters and digits, with at least one digit and none of the
        // look-alike characters "Il1O0o".
        var pw = s.Api.Generate(new GeneratorOptions(Length: 32, Symbols: false, ExcludeAmbiguous: true));
        Assert.Equal(32, pw.Value.Length);
        Assert.Matches("^[A-Za-z0-9]+$", pw.Value);
        Assert.Contains(pw.Value, char.IsAsciiDigit);
        Assert.DoesNotContain(pw.Value, c => "Il1O0o".Contains(c));
        Assert.Equal("very_strong", pw.Strength.Label);

        // Passphrase mode joins four words with the separator, capitalises each word's first
        // letter and, with Number, ends exactly one word in a digit.
        var phrase = s.Api.Generate(new GeneratorOptions(Passphrase: true, Words: 4, Separator: "_", Number: true)).Value;
        var words = phrase.Split('_');
        Assert.Equal(4, words.Length);
        Assert.All(words, w => Assert.True(char.IsUpper(w[0])));
        Assert.Single(words, w => char.IsAsciiDigit(w[^1]));
    }

    [Fact]
    public void StrengthLabelsMatchStrengthDisplay()
    {
        using var s = new CoreSession(create: false);
        // An empty password scores 0 and is labelled very_weak.
        Assert.Equal(new PasswordStrength(0, "very_weak"), s.Api.Strength(""));
        // Substituted letters with a trailing digit, or a plain run of letters, get labels that
        // StrengthDisplay treats as weak.
        Assert.True(StrengthDisplay.IsWeak(s.Api.Strength("P@ssw0rd1").Label));
        Assert.True(StrengthDisplay.IsWeak(s.Api.Strength("abcdefgh").Label));
        var strong = s.Api.Strength("tR7#qL9!vX2$mK4&");
        Assert.Equal("very_strong", strong.Label);
        // very_strong fills five segments.
        Assert.Equal(5, StrengthDisplay.Segments(strong.Label));
    }

    [Fact]
    public void HealthFindsWeakReusedExpiredButSkipsTrashAndNotes()
    {
        using var s = new CoreSession();
        var a = s.Api;
        // Strong enough not to be reported weak, and reused by three entries, one of which goes to
        // the trash.
        const string good = "tR7#qL9!vX2$mK4&";
        var weak = a.Add(Login("weak", "123456"));
        a.Add(Login("r1", good));
        a.Add(Login("r2", good));
        // The trashed copy is left out, so reuse is counted 2 for each of r1 and r2, not 3.
        a.Delete(a.Add(Login("r3 trashed", good)));
        // Notes are skipped, so this one-character password is not reported weak.
        a.Add(new EntryDraft { Kind = EntryKinds.Note, Title = "note", Password = "1" });
        var expired = a.Add(new EntryDraft { Title = "exp", Password = "another Long pass 42!", ExpiresAt = 1000, Totp = "JBFHX9CSUMMI2IFV" });
        var h = a.Health();
        Assert.Equal(weak, Assert.Single(h.Weak).Id);
        Assert.Equal(["2", "2"], h.Reused.Select(r => r.Info));
        // ExpiresAt 1000 puts exp in the expired list, and nothing is reported as old.
        Assert.Equal(expired, Assert.Single(h.Expired).Id);
        Assert.Empty(h.Old);
        // Total counts the four live entries that are not notes: weak, r1, r2 and exp; only exp
        // has a TOTP secret, which leaves 3 without.
        Assert.Equal(4, h.Total);
        Assert.Equal(3, h.WithoutTotp);
    }
}
