namespace LorbeLia.Windows.Logic;

/// <summary>Pure verdict logic for the clipboard countdown + clear policies.</summary>
public static class ClipboardClearPolicy
{
    /// <summary>
    /// Countdown-timer verdict (mirrors the macOS ClipClear countdown):
    /// `ourSeq`/`currentSeq` are the clipboard sequence numbers right after our
    /// copy and now. Clear only if the clipboard still holds our value and auto
    /// clear is on.
    /// </summary>
    public static ClearDecision Decide(uint ourSeq, uint currentSeq, int clearAfterSeconds)
    {
        // Zero or a negative value turns off only the timer clear. DecideOnLock still clears on
        // lock.
        if (clearAfterSeconds <= 0) return ClearDecision.SkipDisabled;
        return DecideOnLock(ourSeq, currentSeq);
    }

    /// <summary>
    /// Lock-time verdict (mirrors the macOS ClipboardGuard.reportLocked): clear
    /// immediately if our value is still there. Clear-on-lock is part of what
    /// the copy promised (by default the lock/suspend event is what ends the
    /// window), so it is NOT gated on the clear-after setting.
    /// </summary>
    public static ClearDecision DecideOnLock(uint ourSeq, uint currentSeq)
    {
        // 0 means the sequence number is unknown, and the clipboard is then never cleared.
        if (ourSeq == 0 || currentSeq == 0) return ClearDecision.SkipUnknown;
        // Any later write changes the sequence, even one with the same text, and that content is
        // left alone.
        if (ourSeq != currentSeq) return ClearDecision.SkipChanged;
        return ClearDecision.Clear;
    }
}

/// <summary>Stateful wrapper used by the app: arm after a copy, query later.</summary>
public sealed class ClipboardClearGuard
{
    /// <summary>
    /// 0 also marks the guard as unarmed, so arming with 0 leaves it unarmed.
    /// </summary>
    private uint _seq;
    private int _afterSeconds;

    public bool Armed => _seq != 0;
    /// <summary>Clipboard sequence number right after our last copy, if armed.</summary>
    public uint Sequence => _seq;
    /// <summary>The countdown value the last copy was armed with (0 when unarmed).</summary>
    public int AfterSeconds => _afterSeconds;

    /// <summary>Arm with the clipboard sequence number observed right after writing.</summary>
    public void Arm(uint sequenceAfterWrite, int clearAfterSeconds)
    {
        // Re-arming replaces the earlier copy; only the latest copy is tracked.
        _seq = sequenceAfterWrite;
        _afterSeconds = clearAfterSeconds;
    }

    public void Disarm()
    {
        _seq = 0;
        _afterSeconds = 0;
    }

    /// <summary>
    /// Neither OnTimer nor OnLock disarms the guard; Disarm has to be called separately.
    /// </summary>
    public ClearDecision OnTimer(uint currentSeq)
        => _seq == 0
            ? ClearDecision.SkipUnknown
            : ClipboardClearPolicy.Decide(_seq, currentSeq, _afterSeconds);

    public ClearDecision OnLock(uint currentSeq)
        => _seq == 0
            ? ClearDecision.SkipUnknown
            : ClipboardClearPolicy.DecideOnLock(_seq, currentSeq);
}

public static class LockPolicy
{
    /// <summary>
    /// Any trigger not listed here (unlock, resume, other) never locks.
    /// </summary>
    public static bool ShouldLock(LockTrigger t) => t is LockTrigger.SessionLock or LockTrigger.SessionLogoff
        or LockTrigger.UserSwitch or LockTrigger.RemoteDisconnect or LockTrigger.Suspend or LockTrigger.Shutdown;
    /// <summary>
    /// Every trigger except Suspend is reported as "session", including logoff and shutdown.
    /// </summary>
    public static string Reason(LockTrigger t) => t == LockTrigger.Suspend ? "suspend" : "session";
}

public static class BackupLabels
{
    /// <summary>
    /// Unknown reasons are shown as given, and an empty reason shows "—".
    /// </summary>
    public static string Reason(string reason) => reason switch
    {
        "save" => "保存之前", "delete" => "删除之前", "import" => "导入之前",
        "restore" => "恢复之前", "rekey" => "更改主密码之前", "merge" => "合并之前",
        "create" => "创建库时", "upgrade" => "升级格式之前", "manual" => "手动备份",
        "previous" => "上一代文件", "export" => "导出时",
        "" => "—", _ => reason,
    };
}

/// <summary>One backup-timeline row, precomputed for display.</summary>
public sealed record BackupRow(BackupInfo Info, string TimeText, string ReasonText, string SizeText)
{
    public string Name => Info.Name;

    public static BackupRow From(BackupInfo b, DateTimeOffset now, TimeZoneInfo? zone = null)
    {
        zone ??= TimeZoneInfo.Local;
        // A Time of zero or below counts as missing; otherwise it is Unix seconds.
        // InvariantCulture keeps the digits and separators the same in every locale.
        var time = b.Time > 0
            ? TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeSeconds(b.Time), zone)
                .ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture)
            : "—";
        return new BackupRow(b, time, BackupLabels.Reason(b.Reason), Formatting.Bytes(b.Size));
    }
}
