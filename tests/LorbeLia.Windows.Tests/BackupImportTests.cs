/*
 * Drives the vault's backup, restore, import and export calls through VaultApi against a running
 * core, each test in a fresh CoreSession that is disposed at its end. The snapshot tests check
 * which write leaves which reason, that a snapshot keeps the master password it was written under,
 * and how pruning thins old files. The restore tests compare preview, selected-entry, merge and
 * replace results. The import tests round-trip KDBX under four key-file kinds, CSV from four
 * exporters, Bitwarden JSON, and OTP links and QR images.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using LorbeLia.Windows.Logic;
using LorbeLia.Windows.Views;
using SkiaSharp;

namespace LorbeLia.Windows.Tests;

/// <summary>Backups, restore, import, export and OTP transfer: VaultApi → CoreHost → the core.</summary>
[Collection("core")]
public class BackupImportTests
{
    /// <summary>
    /// This is the master password of every CoreSession vault: BackupVerify and the export calls
    /// accept it, and any other text gives VAULT_WRONG_CREDENTIALS.
    /// </summary>
    private static readonly VaultCreds M = new(CoreSession.Master);
    /// <summary>
    /// Four empty filter strings match every entry, and setting the flag to true lists the trash
    /// instead, which is why Dump below joins both lists to cover every entry.
    /// </summary>
    private static VaultQuery Q(bool deleted = false) => new("", "", "", "", deleted);

    /// <summary>
    /// Because this helper is named File, code in this class writes System.IO.File for the
    /// framework type. The file lands in the session's folder, and the returned path goes to the
    /// import call.
    /// </summary>
    private static string File(CoreSession s, string name, string text)
    {
        var path = Path.Combine(s.Dir, name);
        System.IO.File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Gives a unique path outside every session folder, so an export outlives its session and the
    /// next session can read it; each caller deletes the file.
    /// </summary>
    private static string Temp(string ext) => Path.Combine(Path.GetTempPath(), "lorbelia-test-" + Guid.NewGuid().ToString("N") + ext);

    /// <summary>
    /// Single throws when no live entry, or more than one, has the title, so a duplicate left by an
    /// import fails the test.
    /// </summary>
    private static EntryDetail ByTitle(VaultApi a, string title) => a.Get(a.List(Q()).Single(e => e.Title == title).Id);

    [Fact]
    public void SnapshotsAreTakenBeforeWritesAndVerifyWithTheirPassword()
    {
        using var s = new CoreSession();
        var a = s.Api;
        var id = a.Add(new EntryDraft { Title = "Mail", Password = "one" });
        a.Update(id, new EntryDraft { Title = "Mail", Password = "two" });
        a.Delete(id);
        a.BackupNow();
        var list = a.BackupList();
        // Add and Update each snapshot with the reason save, Delete with delete and BackupNow with
        // manual, and the list is newest first, hence manual, delete, save, save; Take(4) ignores
        // anything older.
        Assert.Equal(["manual", "delete", "save", "save"], list.Take(4).Select(b => b.Reason));
        Assert.All(list, b => Assert.True(b.Time > 0 && b.Size > 0));
        Assert.Equal(list.Count, a.Status().Backups);

        // the "delete" snapshot is the vault just before the delete: one live entry, empty trash
        var v = a.BackupVerify(list[1].Name, M);
        Assert.Equal((1, 0, 0), (v.Entries, v.Groups, v.InTrash));
        Assert.True(v.ModifiedAt > 0);
        Assert.Equal("VAULT_WRONG_CREDENTIALS", CoreSession.Code(() => a.BackupVerify(list[1].Name, new VaultCreds("nope"))));
        // A name that reaches outside the backups folder counts as unknown and gives NOT_FOUND.
        Assert.Equal("NOT_FOUND", CoreSession.Code(() => a.BackupVerify("../vault.kdbx", M)));
    }

    [Fact]
    public void SnapshotsStayUnderTheOldMasterPasswordAfterRekey()
    {
        using var s = new CoreSession();
        var a = s.Api;
        a.Add(new EntryDraft { Title = "Old" });
        a.BackupNow();
        var before = a.BackupList()[0].Name;
        // Rekeying snapshots the vault under the old password, with the reason rekey.
        a.ChangeMaster(M, new VaultCreds("brand new 9"), "");
        Assert.Equal("rekey", a.BackupList()[0].Reason);
        // Null credentials work against an unchanged master in the other tests but fail here,
        // while M opens the old snapshot and finds its one entry unchanged.
        Assert.Equal("VAULT_WRONG_CREDENTIALS", CoreSession.Code(() => a.PreviewRestore(before, null)));
        Assert.Equal(1, a.PreviewRestore(before, M).Same);
        Assert.Equal("VAULT_WRONG_CREDENTIALS", CoreSession.Code(() => a.BackupVerify(before, new VaultCreds("brand new 9"))));
    }

    [Fact]
    public void PreviewAndRestoreSelectedEntries()
    {
        using var s = new CoreSession();
        var a = s.Api;
        var changed = a.Add(new EntryDraft { Title = "Changed", Password = "old" });
        var trashed = a.Add(new EntryDraft { Title = "Trashed" });
        a.Add(new EntryDraft { Title = "Same" });
        a.BackupNow();
        var snap = a.BackupList()[0].Name;
        a.Update(changed, new EntryDraft { Title = "Changed", Password = "new" });
        a.Delete(trashed);
        var added = a.Add(new EntryDraft { Title = "Added" });

        // Against the snapshot, the trashed entry counts as only in the backup, the edited one as
        // changed, the one added afterwards as only in current, and the untouched one as the
        // single Same.
        var p = a.PreviewRestore(snap, null);
        Assert.Equal(trashed, Assert.Single(p.OnlyInBackup).Id);
        Assert.Equal(changed, Assert.Single(p.Changed).Id);
        Assert.Equal(added, Assert.Single(p.OnlyInCurrent).Id);
        Assert.Equal(1, p.Same);

        var sel = new RestoreSelection(p);
        // The selection built from the preview, restored in Entries mode, updates two entries and
        // adds none. The changed entry gets its old password back and the trashed one leaves the
        // trash, while Added stays, which leaves four live entries.
        var stats = a.Restore(snap, RestoreModes.Wire(RestoreMode.Entries), sel.SelectedIds, null);
        Assert.Equal((0, 2, 0), (stats.EntriesAdded, stats.EntriesUpdated, stats.EntriesRemoved));
        Assert.Equal("old", a.Reveal(changed, "password"));
        // The history count is 2: one version from the update to new and one from the restore
        // itself.
        Assert.Equal(2, a.Get(changed).History);
        Assert.False(a.Get(trashed).Summary.InTrash);
        Assert.Equal(4, a.List(Q()).Count);
        Assert.Equal("restore", a.BackupList()[0].Reason);
        // A mode string the core does not know gives INVALID_ARGUMENT.
        Assert.Equal("INVALID_ARGUMENT", CoreSession.Code(() => a.Restore(snap, "everything", null, null)));
    }

    [Fact]
    public void MergeKeepsNewerAndReplaceIsUndoneByThePreRestoreSnapshot()
    {
        using var s = new CoreSession();
        var a = s.Api;
        var kept = a.Add(new EntryDraft { Title = "Kept", Password = "v1" });
        var purged = a.Add(new EntryDraft { Title = "Purged" });
        a.BackupNow();
        var snap = a.BackupList()[0].Name;
        a.Update(kept, new EntryDraft { Title = "Kept", Password = "v2" });
        a.Delete(purged);
        // The second Delete, on an entry already in the trash, purges it, so it is in neither the
        // live list nor the trash.
        a.Delete(purged);
        var fresh = a.Add(new EntryDraft { Title = "Fresh" });

        // Merge adds back only the purged entry. Kept is not updated because its current password
        // v2 is the newer change, and Fresh stays, which gives three entries.
        var m = a.Restore(snap, "merge", null, null);
        Assert.Equal((1, 0, 0), (m.EntriesAdded, m.EntriesUpdated, m.EntriesRemoved));
        Assert.Equal("v2", a.Reveal(kept, "password"));
        Assert.Equal(3, a.List(Q()).Count);

        // Replace makes the vault match the snapshot: Kept goes back to v1 and Fresh is removed,
        // while Purged, already back from the merge, is left as it is.
        var r = a.Restore(snap, "replace", null, null);
        Assert.Equal((0, 1, 1), (r.EntriesAdded, r.EntriesUpdated, r.EntriesRemoved));
        Assert.Equal(["Kept", "Purged"], a.List(Q()).Select(e => e.Title).Order());
        Assert.Equal("v1", a.Reveal(kept, "password"));

        // The newest snapshot is the one Replace took before writing, so replacing from it brings
        // back v2 and Fresh.
        var undo = a.BackupList()[0];
        Assert.Equal("restore", undo.Reason);
        a.Restore(undo.Name, "replace", null, null);
        Assert.Equal("v2", a.Reveal(kept, "password"));
        Assert.Equal("Fresh", a.Get(fresh).Summary.Title);
    }

    [Fact]
    public void VaultFileIsKdbxThatKeepsEverythingOnReopen()
    {
        using var s = new CoreSession();
        var work = s.Api.GroupAdd("", "Work");
        var draft = new EntryDraft { Title = "Server", Notes = "only notes", GroupId = work, TagsText = "ops", Totp = "JBFHX9CSUMMI2IFV",
            ExpiresAt = 4102444800, Fields = [new() { Name = "PIN", Value = "1234", Protected = true }] };
        var id = s.Api.Add(draft);
        draft.Notes = "edited";
        s.Api.Update(id, draft);
        var att = Path.Combine(s.Dir, "a.bin");
        System.IO.File.WriteAllBytes(att, [1, 2, 3]);
        s.Api.AttachAdd(id, "a.bin", att);
        var gone = s.Api.Add(new EntryDraft { Kind = EntryKinds.Note, Title = "Old", Notes = "x", GroupId = work });
        s.Api.Delete(gone);
        // Joins the raw JSON of the groups and of every live and trashed entry with its history,
        // so any field, version or attachment the vault file fails to keep changes the text.
        string Dump() => s.Host.Call("vault.groups", null).GetRawText() + string.Concat(s.Api.List(Q()).Concat(s.Api.List(Q(true))).Select(e =>
            s.Host.Call("entry.get", new { id = e.Id }).GetRawText() + s.Host.Call("entry.history", new { id = e.Id }).GetRawText()));
        var before = Dump();
        // After Restart the vault is locked again, so it is unlocked with M before the second dump
        // is compared.
        s.Restart();
        s.Api.Unlock(M);
        Assert.Equal(before, Dump());
        Assert.Equal(("1234", "JBFHX9CSUMMI2IFV"), (s.Api.Reveal(id, "field:PIN"), s.Api.Reveal(id, "totp_secret")));
        // The restored note goes back to Work, so the file keeps a trashed entry's group.
        s.Api.RestoreEntry(gone);
        Assert.Equal(work, s.Api.Get(gone).Summary.GroupId);
    }

    [Fact]
    public void PruningKeepsTheLatestTwentyPlusOlderDaysAndWeeks()
    {
        using var s = new CoreSession();
        var a = s.Api;
        var dir = Path.Combine(s.Dir, "backups");
        Directory.CreateDirectory(dir);
        var vault = Path.Combine(s.Dir, "vault.kdbx");
        // This is midnight UTC a hundred days back, so every planted snapshot is older than the
        // manual one that BackupNow makes.
        var day = DateTime.UtcNow.AddDays(-100).Date;
        string Name(DateTime t) => t.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture) + "_save.kdbx";
        // Plants thirty copies of the vault, named as save snapshots one minute apart on that day,
        // and one more copy 300 days earlier.
        for (int i = 0; i < 30; i++) System.IO.File.Copy(vault, Path.Combine(dir, Name(day.AddMinutes(i))));
        System.IO.File.Copy(vault, Path.Combine(dir, Name(day.AddDays(-300))));
        a.BackupNow();
        var names = a.BackupList().Select(b => b.Name).ToList();
        // Worked example: the 31 planted files plus the manual one make 32. The newest twenty are
        // the manual one and minutes 11 to 29, and the 300-day-old file stays as another, older
        // day. Minutes 0 to 10 fall on a day that already has kept files and are removed, which
        // leaves 21.
        Assert.Equal(21, names.Count);
        Assert.Equal("manual", a.BackupList()[0].Reason);
        Assert.Contains(Name(day.AddMinutes(11)), names);
        Assert.DoesNotContain(Name(day.AddMinutes(10)), names);
        Assert.Contains(Name(day.AddDays(-300)), names);
    }

    /// <summary>
    /// The four key files are KeePass XML version 2, the raw 32 key bytes, the key as 64 hex
    /// characters, and 100 random bytes that match none of these forms.
    /// </summary>
    public static TheoryData<string> KeyFiles => new() { "xml2", "bin32", "hex64", "other" };

    private static byte[] KeyFile(string kind)
    {
        var key = RandomNumberGenerator.GetBytes(32);
        var hex = Convert.ToHexString(key);
        // The XML form writes the key in hex as two 32-character halves split by a space. Its Hash
        // attribute holds the first 4 bytes of the key's SHA-256, as 8 hex characters.
        return kind switch
        {
            "xml2" => Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<KeyFile><Meta><Version>2.0</Version></Meta><Key>"
                + $"<Data Hash=\"{Convert.ToHexString(SHA256.HashData(key), 0, 4)}\">{hex[..32]} {hex[32..]}</Data></Key></KeyFile>"),
            "bin32" => key,
            "hex64" => Encoding.ASCII.GetBytes(hex),
            _ => RandomNumberGenerator.GetBytes(100),
        };
    }

    [Theory]
    [MemberData(nameof(KeyFiles))]
    public void KdbxExportImportsIntoAnotherVault(string keyKind)
    {
        var path = Temp(".kdbx");
        var fileCreds = new VaultCreds("file pw", KeyFile(keyKind));
        var fields = new List<DraftField> { new() { Name = "PIN", Value = "1234", Protected = true }, new() { Name = "Port", Value = "22" } };
        string id;
        using (var s = new CoreSession())
        {
            var a = s.Api;
            var work = a.GroupAdd("", "Work");
            var draft = new EntryDraft { Title = "Server", Username = "root", Password = "pä$$ wörd", Url = "https://srv",
                Notes = "two\nlines", GroupId = work, TagsText = "ops, db", Totp = "JBFHX9CSUMMI2IFV", Fields = fields };
            id = a.Add(draft);
            a.Update(id, draft);
            var att = Path.Combine(s.Dir, "a.bin");
            System.IO.File.WriteAllBytes(att, [1, 2, 3]);
            a.AttachAdd(id, "a.bin", att);
            a.Add(new EntryDraft { Kind = EntryKinds.Note, Title = "Diary", Notes = "secret" });
            // Exporting checks the vault's own master credentials; the file's password and key
            // file are a separate set.
            Assert.Equal("VAULT_WRONG_CREDENTIALS", CoreSession.Code(() => a.ExportFile(path, new VaultCreds("bad"), fileCreds)));
            // The other key kind also picks chacha20 as the file cipher, so one case covers a
            // non-default cipher, while the rest pass an empty string.
            a.ExportFile(path, M, fileCreds, keyKind == "other" ? "chacha20" : "");
            // importing it back into the same vault changes nothing
            var again = a.ImportFile(path, fileCreds);
            Assert.Equal((0, 0, 0), (again.EntriesAdded, again.EntriesUpdated, again.GroupsAdded));
            Assert.Equal("import", a.BackupList()[0].Reason);
        }
        try
        {
            using var t = new CoreSession();
            var b = t.Api;
            // The password alone fails, because the file also needs its key file.
            Assert.Equal("VAULT_WRONG_CREDENTIALS", CoreSession.Code(() => b.ImportFile(path, new VaultCreds("file pw"))));
            var st = b.ImportFile(path, fileCreds);
            // Two entries and the Work group are added. The Server entry keeps its id, tags,
            // protected and plain fields, TOTP secret, attachment and one history version.
            Assert.Equal((2, 1), (st.EntriesAdded, st.GroupsAdded));
            var e = ByTitle(b, "Server");
            Assert.Equal((id, "root", "https://srv", "two\nlines"), (e.Summary.Id, e.Summary.Username, e.Summary.Url, e.Notes));
            Assert.Equal(["db", "ops"], e.Summary.Tags.Order());
            Assert.Equal("Work", b.Groups().Single(g => g.Id == e.Summary.GroupId).Name);
            Assert.Equal("pä$$ wörd", b.Reveal(id, "password"));
            Assert.Equal("1234", b.Reveal(id, "field:PIN"));
            Assert.Equal("22", e.Fields.Single(f => f.Name == "Port").Value);
            Assert.Equal("JBFHX9CSUMMI2IFV", b.Reveal(id, "totp_secret"));
            Assert.Equal(new AttachmentInfo("a.bin", 3), Assert.Single(e.Attachments));
            Assert.Equal(1, e.History);
            Assert.Equal(EntryKinds.Note, ByTitle(b, "Diary").Summary.Kind);
        }
        finally { System.IO.File.Delete(path); }
    }

    [Fact]
    public void CsvImportReadsBrowserBitwardenOnePasswordAndLastPassHeaders()
    {
        var csv = Temp(".csv");
        using (var s = new CoreSession())
        {
            var a = s.Api;
            // The Chrome row's quoted password holds a comma and a doubled quote, which decode to
            // p,"w, and its quoted note spans a line break.
            Assert.Equal((1, 0), a.ImportCsv(File(s, "chrome.csv", "name,url,username,password,note\r\nGH,https://github.com,me,\"p,\"\"w\",\"multi\nline\"\r\n")));
            Assert.Equal("p,\"w", a.Reveal(ByTitle(a, "GH").Summary.Id, "password"));
            Assert.Equal("multi\nline", ByTitle(a, "GH").Notes);
            // The Bitwarden CSV puts the login in a Mail group taken from its folder column, and
            // reads the second row, of type note, as the second count.
            Assert.Equal((1, 1), a.ImportCsv(File(s, "bw.csv",
                "folder,favorite,type,name,notes,fields,reprompt,login_uri,login_username,login_password,login_totp\n"
                + "Mail,,login,Inbox,,,0,https://mail,bob,pw,JBFHX9CSUMMI2IFV\n,,note,Memo,remember,,0,,,,\n")));
            Assert.True(ByTitle(a, "Inbox").Summary.HasTotp);
            Assert.Equal("Mail", a.Groups().Single(g => g.Id == ByTitle(a, "Inbox").Summary.GroupId).Name);
            Assert.Equal((1, 0), a.ImportCsv(File(s, "1p.csv", "Title,Url,Username,Password,OTPAuth,Favorite,Archived,Tags,Notes\nBank,https://bank,ann,x,,false,false,money,\n")));
            Assert.Equal(["money"], ByTitle(a, "Bank").Summary.Tags);
            Assert.Equal((1, 1), a.ImportCsv(File(s, "lp.csv", "url,username,password,totp,extra,name,grouping,fav\nhttp://sn,,,,note text,Safe,Notes,0\nhttps://a.com,u,p,,,,Work,0\n")));
            Assert.Equal(EntryKinds.Note, ByTitle(a, "Safe").Summary.Kind);
            Assert.Equal("u", ByTitle(a, "a.com").Summary.Username);
            // A header that matches no known exporter gives INVALID_FORMAT.
            Assert.Equal("INVALID_FORMAT", CoreSession.Code(() => a.ImportCsv(File(s, "x.csv", "foo,bar\n1,2\n"))));
            Assert.DoesNotContain("INVALID_FORMAT", ErrorMessages.ForCode("INVALID_FORMAT")); // the import window says it in words

            Assert.Equal("VAULT_WRONG_CREDENTIALS", CoreSession.Code(() => a.ExportCsv(csv, new VaultCreds("bad"))));
            a.ExportCsv(csv, M);
        }
        // our own CSV export reads back
        try
        {
            using var t = new CoreSession();
            // Reading back our own export gives (4, 2), the sum of the four import results above.
            Assert.Equal((4, 2), t.Api.ImportCsv(csv));
            Assert.Equal("p,\"w", t.Api.Reveal(ByTitle(t.Api, "GH").Summary.Id, "password"));
        }
        finally { System.IO.File.Delete(csv); }
    }

    [Fact]
    public void BitwardenJsonImportsUpdatesAndSkips()
    {
        using var s = new CoreSession();
        var a = s.Api;
        string Json(string pw) => "{\"encrypted\":false,\"folders\":[{\"id\":\"f1\",\"name\":\"Social\"}],\"items\":["
            + "{\"type\":1,\"name\":\"Forum\",\"folderId\":\"f1\",\"notes\":null,\"login\":{\"username\":\"kim\",\"password\":\"" + pw + "\","
            + "\"totp\":\"JBFHX9CSUMMI2IFV\",\"uris\":[{\"uri\":\"https://forum\"},{\"uri\":\"https://m.forum\"}]},"
            + "\"fields\":[{\"name\":\"Q\",\"value\":\"A\",\"type\":1}]},"
            + "{\"type\":2,\"name\":\"Wifi\",\"notes\":\"hunter2\",\"secureNote\":{\"type\":0}},"
            + "{\"type\":3,\"name\":\"Visa\",\"card\":{\"number\":\"4111\"}}]}";
        // Json(pw) builds an unencrypted export with one folder, a login that has two URIs and a
        // custom field, a secure note and a card. The first import adds the login and the note and
        // skips the card.
        Assert.Equal((2, 0, 1), a.ImportBitwardenJson(File(s, "bw.json", Json("pw1"))));
        var forum = ByTitle(a, "Forum");
        Assert.Equal("Social", a.Groups().Single(g => g.Id == forum.Summary.GroupId).Name);
        Assert.Equal("A", a.Reveal(forum.Summary.Id, "field:Q"));
        // The second URI is kept as a custom field.
        Assert.Contains(forum.Fields, f => f.Value == "https://m.forum");
        Assert.Equal(EntryKinds.Note, ByTitle(a, "Wifi").Summary.Kind);
        // The same file again skips all three items, while changing only the login's password
        // updates that login and skips the other two.
        Assert.Equal((0, 0, 3), a.ImportBitwardenJson(File(s, "bw.json", Json("pw1"))));
        Assert.Equal((0, 1, 2), a.ImportBitwardenJson(File(s, "bw.json", Json("pw2"))));
        Assert.Equal("pw2", a.Reveal(forum.Summary.Id, "password"));
        // An encrypted Bitwarden export gives INVALID_FORMAT.
        Assert.Equal("INVALID_FORMAT", CoreSession.Code(() => a.ImportBitwardenJson(File(s, "e.json", "{\"encrypted\":true,\"items\":[]}"))));
    }

    // protobuf: field 1 = repeated OtpParameters {1 secret, 2 name, 3 issuer, 4 algorithm, 5 digits, 6 type}
    private static byte[] Len(int field, byte[] data) => [(byte)(field << 3 | 2), (byte)data.Length, .. data];
    /// <summary>
    /// Len and Var write the tag and the length or value in one byte each, so they encode only
    /// fields below 16 and lengths or values below 128. Wire type 2 is length-delimited and wire
    /// type 0 a varint.
    /// </summary>
    private static byte[] Var(int field, int v) => [(byte)(field << 3), (byte)v];
    /// <summary>
    /// Wraps one OtpParameters message as a field-1 entry of the outer migration payload.
    /// </summary>
    private static byte[] Otp(byte[] secret, string name, string issuer, int alg, int digits, int type) =>
        Len(1, [.. Len(1, secret), .. Len(2, Encoding.UTF8.GetBytes(name)), .. Len(3, Encoding.UTF8.GetBytes(issuer)),
            .. Var(4, alg), .. Var(5, digits), .. Var(6, type)]);

    [Fact]
    public void OtpMigrationImportAndLinkExport()
    {
        OtpExportItem[] items;
        using (var s = new CoreSession())
        {
            var a = s.Api;
            var group = a.GroupAdd("", "2FA");
            // Holds three parameter sets: ACME as a label with no issuer, Bank with issuer set and
            // algorithm and digits both 2, and an item of type 1. Var(2, 1) appends one more
            // top-level field.
            byte[] payload = [.. Otp("hello12345"u8.ToArray(), "ACME:ann@x", "", 1, 1, 2), .. Otp("abcdefghij"u8.ToArray(), "bob", "Bank", 2, 2, 2),
                .. Otp("countercnt"u8.ToArray(), "hot", "H", 1, 1, 1), .. Var(2, 1)];
            string[] links =
            [
                "otpauth-migration://offline?data=" + Uri.EscapeDataString(Convert.ToBase64String(payload)),
                "otpauth://totp/Git:me?secret=JBFHX9CSUMMI2IFV&issuer=Git",
                "otpauth://totp/Again?secret=JBFHX9CSUMMI2IFV",
                "not a link",
            ];
            // Only ACME, Bank and Git become entries, as the export list below shows. The type-1
            // item, the second link reusing Git's secret and the text that is not a link are not
            // added.
            Assert.Equal((3, 1, 2), a.ImportOtp(links, group));
            var acme = ByTitle(a, "ACME");
            // With no issuer, the part of the label before the colon becomes the title and the
            // rest becomes the username.
            Assert.Equal(("ann@x", group, true), (acme.Summary.Username, acme.Summary.GroupId, acme.Summary.HasTotp));
            Assert.Equal(6, a.Totp(acme.Summary.Id).Code.Length);
            // ACME, with digits 1, gives 6-digit codes, and Bank, with digits 2, gives 8-digit
            // codes.
            Assert.Equal(8, a.Totp(ByTitle(a, "Bank").Summary.Id).Code.Length);

            Assert.Equal("VAULT_WRONG_CREDENTIALS", CoreSession.Code(() => a.ExportOtp(new VaultCreds("bad"), null)));
            (items, var unsupported) = a.ExportOtp(M, null);
            Assert.Equal(0, unsupported);
            Assert.Equal(["ACME", "Bank", "Git"], items.Select(i => i.Title));
            // Bank's link carries its issuer, SHA256 and 8 digits, and its secret is abcdefghij in
            // base32.
            Assert.StartsWith("otpauth://totp/Bank:bob?secret=MFRGGZDFMZTWQ2LK&issuer=Bank&algorithm=SHA256&digits=8", items[1].Link);
            var one = a.ExportOtp(M, acme.Summary.Id).Items;
            // An entry id exports that entry alone. The @ in the username is percent-encoded, and
            // ACME's link carries no algorithm or digits.
            Assert.Equal("otpauth://totp/ACME:ann%40x?secret=NBSWY3DPGEZDGNBV&issuer=ACME", Assert.Single(one).Link);
        }
        // the exported links import into another vault unchanged
        using var t = new CoreSession();
        // Imported into a new vault with an empty group id, all three links are added, and the
        // other two counts stay zero.
        Assert.Equal((3, 0, 0), t.Api.ImportOtp(items.Select(i => i.Link).ToArray(), ""));
        // Bank's revealed TOTP secret is its whole exported link, with algorithm and digits.
        Assert.Equal(items[1].Link, t.Api.Reveal(ByTitle(t.Api, "Bank").Summary.Id, "totp_secret"));

        // a link's QR code saved as a PNG with an alpha channel, as screenshots are, scans back to the link
        var qr = new ZXing.BarcodeWriterPixelData { Format = ZXing.BarcodeFormat.QR_CODE, Options = new() { Width = 300, Height = 300 } }.Write(items[1].Link);
        var png = Temp(".png");
        // An unpremultiplied BGRA bitmap keeps an alpha channel in the saved PNG, as a
        // screenshot's would. Marshal.Copy fills the bitmap's rows only when qr.Pixels has 4 bytes
        // per pixel and the rows have no padding.
        using (var bitmap = new SKBitmap(new SKImageInfo(qr.Width, qr.Height, SKColorType.Bgra8888, SKAlphaType.Unpremul)))
        {
            System.Runtime.InteropServices.Marshal.Copy(qr.Pixels, 0, bitmap.GetPixels(), qr.Pixels.Length);
            System.IO.File.WriteAllBytes(png, bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray());
        }
        Assert.Equal(items[1].Link, OtpTransferWindow.ReadQr(png));
        System.IO.File.Delete(png);
    }
}
