/*
 * Tests the pure rules behind the Windows UI: tolerant JSON reading, core error codes mapped to
 * messages, the unlock rate-limit countdown, form checks and value parsers. It also covers file
 * naming, the auto-start command, lock policy, the idle keep-alive, entry validation, URL
 * filtering and small formatters. Most cases are table-driven theories whose rows each pin one
 * branch, including which check wins when several would fail.
 */
using System.Text.Json;
using LorbeLia.Windows.Logic;

namespace LorbeLia.Windows.Tests;

public class LogicRuleTests
{
    private static JsonElement Parse(string json) => JsonDocument.Parse(json).RootElement;

    /// <summary>
    /// Rows: StrArr counts only the string items (p and q of three), and wrong kinds give fallbacks
    /// with no coercion of "5" or "true". A root array has no properties, and 2.9 reads as 2.
    /// </summary>
    [Theory]
    [InlineData("""{"s":"x","n":5,"b":true,"a":["p",1,"q"],"o":{"k":1}}""", "x", 5, true, 2, true)]
    [InlineData("""{"s":1,"n":"5","b":"true","a":{},"o":[]}""", "-", -1, false, 0, false)]
    [InlineData("""[1,2]""", "-", -1, false, 0, false)]
    [InlineData("""{"n":2.9}""", "-", 2, false, 0, false)]
    public void JsonReadFallsBackOnMissingOrWrongKinds(string json, string s, long n, bool b, int strs, bool obj)
    {
        // Each row also runs on default(JsonElement), whose kind is Undefined; every reader must
        // return its fallback there rather than throw.
        foreach (var e in new[] { Parse(json), default })
        {
            var isDefault = e.ValueKind == JsonValueKind.Undefined;
            Assert.Equal(isDefault ? "-" : s, JsonRead.Str(e, "s", "-"));
            Assert.Equal(isDefault ? -1 : n, JsonRead.Long(e, "n", -1));
            Assert.Equal(!isDefault && b, JsonRead.Bool(e, "b"));
            Assert.Equal(isDefault ? 0 : strs, JsonRead.StrArr(e, "a").Count);
            Assert.Equal(!isDefault && obj, JsonRead.Obj(e, "o").ValueKind == JsonValueKind.Object);
        }
    }

    [Fact]
    public void BoolDefaultAppliesOnlyWhenAbsent()
    {
        // defaultValue applies only when x is missing; an explicit false wins.
        Assert.True(JsonRead.Bool(Parse("{}"), "x", defaultValue: true));
        Assert.False(JsonRead.Bool(Parse("""{"x":false}"""), "x", defaultValue: true));
    }

    /// <summary>
    /// An empty code with a 7-second delay still gives the rate-limit text, while an unknown code
    /// with no delay shows the code itself in parentheses.
    /// </summary>
    [Theory]
    [InlineData("VAULT_WRONG_CREDENTIALS", 0, "主密码或密钥文件不正确。", 0)]
    [InlineData("VAULT_RATE_LIMITED", 42, "尝试次数过多，请 42 秒后再试。", 42)]
    [InlineData("", 7, "尝试次数过多，请 7 秒后再试。", 7)]
    [InlineData("NEW_CODE", 0, "操作失败（NEW_CODE）。", 0)]
    public void UnlockOutcomeTreatsAnyDelayAsRateLimit(string code, int retry, string message, int wait)
    {
        Assert.Equal(new UnlockOutcome(message, wait), UnlockOutcome.FromError(code, retry));
    }

    [Fact]
    public void VaultResultCarriesCodeAndText()
    {
        // A negative delay is stored as 0, and Error holds the ForCode text for the code.
        var fail = VaultResult<int>.Fail("VAULT_LOCKED", -3);
        Assert.False(fail.Ok);
        Assert.Equal(0, fail.RetryAfterSeconds);
        Assert.Equal(ErrorMessages.ForCode("VAULT_LOCKED"), fail.Error);
        Assert.Null(VaultResult<int>.Success(1).Error);
    }

    [Fact]
    public void SshErrorsPreferWrongPassphraseAndAppendReason()
    {
        // The wrong-passphrase flag wins over any code; for other codes the reason is appended in
        // full-width parentheses.
        Assert.Equal("密钥口令不正确。", ErrorMessages.ForSsh("X", "r", true));
        Assert.EndsWith("（bad header）", ErrorMessages.ForSsh("SSH_BAD", "bad header", false));
        // DuplicateId is read from entry_id in the result's data element.
        var dup = new SshResult<bool>(false, false, "SSH_KEY_DUPLICATE", "", Parse("""{"entry_id":"e1"}"""));
        Assert.Equal("e1", dup.DuplicateId);
    }

    [Fact]
    public void RateLimitCountdownRoundsUpAndEnds()
    {
        var t0 = DateTimeOffset.UnixEpoch;
        var c = new RateLimitCountdown();
        Assert.False(c.IsBlocked(t0));
        c.Start(30, t0);
        Assert.Equal(30, c.SecondsLeft(t0));
        // At 29.2 s, 0.8 s remain and round up to 1; at exactly 30 s the block is over.
        Assert.Equal(1, c.SecondsLeft(t0.AddSeconds(29.2)));
        Assert.False(c.IsBlocked(t0.AddSeconds(30)));
        c.Start(30, t0);
        c.Clear();
        Assert.Equal(0, c.SecondsLeft(t0));
    }

    [Theory]
    [InlineData("", "", "请输入主密码。")]
    [InlineData("abc", "abd", "两次输入的密码不一致。")]
    [InlineData("abc", "abc", null)]
    public void CreateVaultFormNeedsMatchingPassword(string pw, string confirm, string? error)
    {
        // Check returns (Error, Weak): Weak is true for the "weak" label even when an error is
        // reported, and false for null.
        Assert.Equal((error, true), CreateVaultForm.Check(pw, confirm, "weak"));
        Assert.False(CreateVaultForm.Check(pw, confirm, null).Weak);
        Assert.Equal("standard", CreateVaultForm.KdfChoices[1]);
    }

    /// <summary>
    /// Checks run in order: a missing current password is reported even when the new ones match,
    /// and a mismatch only once all fields are filled.
    /// </summary>
    [Theory]
    [InlineData("", "n", "n", "请输入当前主密码。")]
    [InlineData("c", "", "", "请输入新的主密码。")]
    [InlineData("c", "n", "m", "两次输入的新密码不一致。")]
    [InlineData("c", "n", "n", null)]
    public void ChangeMasterFormChecksInOrder(string current, string next, string confirm, string? error)
        => Assert.Equal(error, ChangeMasterForm.Check(current, next, confirm));

    [Theory]
    [InlineData("", "f", "f", "请输入当前主密码。")]
    [InlineData("m", "", "", "请为导出文件设置密码。")]
    [InlineData("m", "f", "g", "两次输入的导出文件密码不一致。")]
    [InlineData("m", "f", "f", null)]
    public void ExportKdbxChecks(string master, string file, string confirm, string? error)
        => Assert.Equal(error, ExportForm.CheckKdbx(master, file, confirm));

    [Fact]
    public void ConfirmPromptsNameTheWordTheirChecksAccept()
    {
        // The prompt names the word in curly quotes, and CsvConfirmed accepts it with surrounding
        // spaces but not a different word.
        Assert.Contains("“" + ExportForm.CsvConfirmWord + "”", Strings.ExportCsvConfirmPrompt);
        Assert.True(ExportForm.CsvConfirmed(" " + ExportForm.CsvConfirmWord + " "));
        Assert.False(ExportForm.CsvConfirmed("yes"));
        Assert.Contains("“替换”", Strings.RestoreReplaceConfirm);
        Assert.True(RestoreModes.ReplaceConfirmed("替换"));
        // The timestamp follows the app name as yyyyMMdd-HHmm, then the requested extension.
        Assert.Equal("LorbeLia-20240501-0930.csv", ExportForm.DefaultFileName("csv", new DateTimeOffset(2024, 5, 1, 9, 30, 0, TimeSpan.Zero)));
    }

    [Theory]
    [InlineData("  工作  ", "工作")]
    [InlineData("   ", null)]
    [InlineData("", null)]
    public void GroupNamesTrimAndRejectEmpty(string name, string? expected) => Assert.Equal(expected, GroupNames.Normalize(name));

    [Fact]
    public void GroupNamesCountUtf8Bytes()
    {
        // '组' takes 3 bytes in UTF-8, so the accepted limit falls between 126 and 128 bytes.
        Assert.NotNull(GroupNames.Normalize(new string('组', 42)));  // 126 bytes
        Assert.Null(GroupNames.Normalize(new string('组', 43)));     // 129 bytes
    }

    /// <summary>
    /// 0 turns autolock off; otherwise 30 to 86400 seconds is accepted after trimming, and an error
    /// is reported exactly when no value is.
    /// </summary>
    [Theory]
    [InlineData("0", 0)]
    [InlineData(" 300 ", 300)]
    [InlineData("29", null)]
    [InlineData("86401", null)]
    [InlineData("-5", null)]
    [InlineData("abc", null)]
    [InlineData("", null)]
    public void AutolockAcceptsZeroOrRange(string text, int? value)
    {
        var (v, error) = VaultSettingsForm.ParseAutolock(text);
        Assert.Equal(value, v);
        Assert.Equal(value is null, error is not null);
    }

    /// <summary>
    /// Same shape for clipboard clearing: 0, or 5 to 3600 seconds.
    /// </summary>
    [Theory]
    [InlineData("0", 0)]
    [InlineData("5", 5)]
    [InlineData("4", null)]
    [InlineData("3601", null)]
    public void ClipClearAcceptsZeroOrRange(string text, int? value) => Assert.Equal(value, VaultSettingsForm.ParseClipClear(text).Value);

    [Fact]
    public void ExpiryDatesRoundTripTheCalendarDay()
    {
        var day = new DateTime(2030, 3, 14);
        // FromDate gives a Unix time that ToDate maps back to the same day; 0 stands for no expiry
        // in both directions.
        var unix = ExpiryDates.FromDate(day);
        Assert.Equal(day, ExpiryDates.ToDate(unix));
        // Valid through the picked day: its last second is still that day, the next one is not.
        Assert.NotEqual(day, ExpiryDates.ToDate(unix + 1));
        Assert.Null(ExpiryDates.ToDate(0));
        Assert.Equal(0, ExpiryDates.FromDate(null));
    }

    [Fact]
    public void FreeNameSkipsExistingFiles()
    {
        // a.kdbx and a (2).kdbx are taken, so numbering starts at 2 and the first free name is a
        // (3).kdbx; a free path comes back unchanged.
        var taken = new HashSet<string> { Path.Combine("d", "a.kdbx"), Path.Combine("d", "a (2).kdbx") };
        Assert.Equal(Path.Combine("d", "a (3).kdbx"), FreeName.Next(Path.Combine("d", "a.kdbx"), taken.Contains));
        Assert.Equal(Path.Combine("d", "b.csv"), FreeName.Next(Path.Combine("d", "b.csv"), taken.Contains));
    }

    [Theory]
    [InlineData(@"C:\Apps\LorbeLia\LorbeLia.exe")]
    [InlineData(@"C:\Program Files\LorbeLia\LorbeLia.exe")]
    public void AutoStartCommandRoundTrips(string exe)
    {
        // The exe path is quoted, so the Program Files path with a space survives; Matches
        // compares paths case-insensitively and is false for null.
        var command = AutoStartCommand.Build(exe);
        Assert.True(AutoStartCommand.Matches(command, exe));
        Assert.True(AutoStartCommand.Matches(command, exe.ToUpperInvariant()));
        Assert.False(AutoStartCommand.Matches(command, @"C:\Other\LorbeLia.exe"));
        Assert.False(AutoStartCommand.Matches(null, exe));
        // Everything after the last quote is the argument list, which must parse as minimized.
        var args = command[(command.LastIndexOf('"') + 1)..].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        Assert.True(StartupOptions.Parse(args).Minimized);
    }

    /// <summary>
    /// Only the exact lowercase --minimized flag counts.
    /// </summary>
    [Theory]
    [InlineData(new[] { "--minimized" }, true)]
    [InlineData(new[] { "--snapshot", "x" }, false)]
    [InlineData(new[] { "--Minimized" }, false)]
    public void StartupOptionsParseMinimized(string[] args, bool minimized)
        => Assert.Equal(minimized, StartupOptions.Parse(args).Minimized);

    /// <summary>
    /// Session-type triggers lock with reason session, and suspend with reason suspend; unlock and
    /// resume do not lock but still report session.
    /// </summary>
    [Theory]
    [InlineData(LockTrigger.SessionLock, true, "session")]
    [InlineData(LockTrigger.SessionLogoff, true, "session")]
    [InlineData(LockTrigger.UserSwitch, true, "session")]
    [InlineData(LockTrigger.RemoteDisconnect, true, "session")]
    [InlineData(LockTrigger.Suspend, true, "suspend")]
    [InlineData(LockTrigger.SessionUnlock, false, "session")]
    [InlineData(LockTrigger.Resume, false, "session")]
    public void SessionLockAndLogoffLock(LockTrigger trigger, bool locks, string reason)
    {
        Assert.Equal(locks, LockPolicy.ShouldLock(trigger));
        Assert.Equal(reason, LockPolicy.Reason(trigger));
    }

    [Theory]
    [InlineData(10, 0, 300, true)]    // active since the last ping, ping interval passed
    [InlineData(10, 0, 0, false)]     // autolock off
    [InlineData(10, 20, 300, false)]  // no activity since the last ping
    [InlineData(-400, -500, 300, false)] // idle for the autolock time: let it lock
    public void KeepAlivePingsOnlyForRecentActivity(int activity, int ping, int autolock, bool expected)
    {
        var now = DateTimeOffset.UnixEpoch.AddSeconds(1000);
        // Times count from 100 s before now. Row 1: activity at now-90 follows the ping at
        // now-100, so it pings. Row 3: activity at now-90 precedes the ping at now-80. Row 4:
        // activity at now-500 follows the ping at now-600, but 500 s idle reaches the 300 s
        // autolock.
        Assert.Equal(expected, IdleKeepAlive.ShouldPing(now.AddSeconds(activity - 100), now.AddSeconds(ping - 100), now, autolock));
    }

    [Fact]
    public void FormVisibilityKeepsSectionsHoldingData()
    {
        // A note hides the username section until the draft holds one, and the TOTP section stays
        // hidden.
        var note = new EntryDraft { Kind = "note" };
        Assert.False(FormVisibility.For(note).Username);
        note.Username = "alice";
        Assert.True(FormVisibility.For(note).Username);
        Assert.False(FormVisibility.For(note).Totp);
    }

    [Fact]
    public void EntryValidatorBlocksOnlyOnErrors()
    {
        // The URL with no scheme gives one warning, not an error, and the spaced base32 TOTP is
        // accepted.
        var d = new EntryDraft { Title = "t", Url = "example.com", Totp = "JBSW Y3DP EHPK 3PXP" };
        var issues = EntryValidator.Validate(d);
        Assert.False(EntryValidator.HasErrors(issues));
        Assert.Single(issues);   // the URL warning
        d.Title = " ";
        d.Totp = "not-base32!";
        // Four errors: the blank title, the non-base32 TOTP, names that clash once trimmed, and a
        // value with no name.
        d.Fields = [new DraftField { Name = "k", Value = "1" }, new DraftField { Name = "k ", Value = "2" }, new DraftField { Value = "x" }];
        Assert.Equal(4, EntryValidator.Validate(d).Count(i => i.IsError));
    }

    /// <summary>
    /// Only absolute http and https URIs pass; javascript, file and scheme-less text are refused.
    /// </summary>
    [Theory]
    [InlineData("https://example.com/x", true)]
    [InlineData("http://a.b", true)]
    [InlineData("javascript:alert(1)", false)]
    [InlineData("file:///C:/x", false)]
    [InlineData("example.com", false)]
    public void UrlSafetyAllowsOnlyWebUrls(string url, bool ok) => Assert.Equal(ok, UrlSafety.TryGetWebUri(url) is not null);

    /// <summary>
    /// 1536 / 1024 gives 1.5 KB, and a whole result such as 300 MB drops the decimal.
    /// </summary>
    [Theory]
    [InlineData(0, "0 B")]
    [InlineData(1536, "1.5 KB")]
    [InlineData(300L * 1024 * 1024, "300 MB")]
    public void BytesAreHumanSized(long bytes, string text) => Assert.Equal(text, Formatting.Bytes(bytes));

    /// <summary>
    /// LogLine is the type plus the id when present; the reason stays on the event but is not
    /// logged.
    /// </summary>
    [Theory]
    [InlineData("""{"type":"vault.locked","id":"e7","reason":"idle"}""", "vault.locked e7")]
    [InlineData("""{"type":"vault.locked","reason":"idle"}""", "vault.locked")]
    public void CoreEventsKeepTheirIdForTheLog(string json, string logLine)
    {
        var ev = Assert.IsType<VaultLockedEvent>(CoreEventParser.Parse(json));
        Assert.Equal(("idle", logLine), (ev.Reason, ev.LogLine));
    }

    [Fact]
    public void ClipTextNormalizesLineEnds()
    {
        // A lone LF becomes CRLF without doubling an existing CRLF; toward the core, CRLF and a
        // lone CR both become LF.
        Assert.Equal("a\r\nb\r\nc", ClipText.ToClipboard("a\nb\r\nc"));
        Assert.Equal("a\nb\nc", ClipText.ToCore("a\r\nb\rc"));
    }
}
