using System.Text.Json;

namespace LorbeLia.Windows.Logic;

/// <summary>Sidebar quick filters, in sidebar order (QuickFilters.All); All comes first and is the fallback.</summary>
public enum QuickFilter { All, Logins, Notes, Ssh, ApiKeys, Secrets, Expiring, Trash }

public enum ExpiryState { None, Ok, Soon, Expired }

public enum DetailKind { Text, Secret, Link, Notes }

/// <summary>Mirrors the core's health sections.</summary>
public enum HealthSection { Weak, Reused, Old, Expired }

public enum DiffSection { OnlyInBackup, Changed, OnlyInCurrent }

/// <summary>Entries (restore the picked entries) is the default.</summary>
public enum RestoreMode { Entries, Merge, Replace }

public enum ClearDecision { Clear, SkipDisabled, SkipUnknown, SkipChanged }

/// <summary>
/// System events that may lock the vault (one vocabulary for the session watchers and LockPolicy).
/// </summary>
public enum LockTrigger { SessionLock, SessionLogoff, UserSwitch, RemoteDisconnect, SessionUnlock, Suspend, Resume, Shutdown, Other }

/// <summary>How the device key was obtained (logged as text).</summary>
public enum KeySource { Dpapi, Migrated, PlaintextFallback, Created }

/// <summary>Loading is the first screen, before the first status arrives.</summary>
public enum VaultScreen { Loading, Create, Locked, Unlocked }

/// <summary>The tray's base image.</summary>
public enum TrayState { Normal, Warning }

/// <summary>One group as the core lists it; ParentId is "" for the root.</summary>
public sealed record GroupInfo(string Id, string Name, string ParentId, bool IsTrash, int Entries);

/// <summary>One entry in a restore preview; ModifiedAt in Unix seconds.</summary>
public sealed record DiffItem(string Id, string Title, long ModifiedAt);

/// <summary>One automatic or manual backup. Name is its id; Time in Unix seconds (&lt;= 0 = unknown).</summary>
public sealed record BackupInfo(string Name, long Time, string Reason, long Size);

public sealed record VaultQuery(string Search, string GroupId, string Kind, string Tag, bool Deleted = false, bool ShowGenerated = false);

public sealed record TotpCode(string Code, int SecondsLeft);

/// <summary>One earlier version of an entry; Index is passed back to restore it.</summary>
public sealed record VersionInfo(int Index, long ModifiedAt, string Title, string Username);

public sealed record BackupVerifyResult(int Entries, int Groups, int InTrash, long ModifiedAt);

/// <summary>Outcome of a vault call: the value, or the core's error code with its user text.</summary>
public sealed class VaultResult<T>
{
    private VaultResult(bool ok, T value, string? errorCode, int retryAfterSeconds)
    {
        Ok = ok;
        Value = value;
        ErrorCode = errorCode;
        RetryAfterSeconds = retryAfterSeconds;
    }

    public bool Ok { get; }
    public T Value { get; }
    public string? ErrorCode { get; }
    public int RetryAfterSeconds { get; }
    /// <summary>User text for the failure; null on success.</summary>
    public string? Error => Ok ? null : ErrorMessages.ForCode(ErrorCode ?? "");

    public static VaultResult<T> Success(T value) => new(true, value, null, 0);
    public static VaultResult<T> Fail(string code, int retryAfterSeconds) => new(false, default!, code, Math.Max(0, retryAfterSeconds));
}

/// <summary>Outcome of an SSH call. Error is user text ("" on success).</summary>
public sealed record SshResult<T>(bool Ok, T Value, string Code, string Error, JsonElement Details)
{
    /// <summary>For SSH_KEY_DUPLICATE: the id of the entry that already holds the key.</summary>
    public string DuplicateId => JsonRead.Str(Details, "entry_id");
}

/// <summary>
/// Lenient readers for core replies: a missing key, a wrong value kind, a non-object element or
/// <c>default(JsonElement)</c> all give the fallback instead of throwing.
/// </summary>
public static class JsonRead
{
    private static bool Try(JsonElement e, string name, out JsonElement v)
    {
        v = default;
        return e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out v);
    }

    public static string Str(JsonElement e, string name, string fallback = "")
        => Try(e, name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? fallback : fallback;

    public static bool Bool(JsonElement e, string name, bool defaultValue = false)
        => Try(e, name, out var v) && v.ValueKind is JsonValueKind.True or JsonValueKind.False ? v.GetBoolean() : defaultValue;

    /// <summary>A fractional number is truncated; one out of the long range gives the fallback.</summary>
    public static long Long(JsonElement e, string name, long fallback = 0)
    {
        if (!Try(e, name, out var v) || v.ValueKind != JsonValueKind.Number) return fallback;
        if (v.TryGetInt64(out var l)) return l;
        var d = v.GetDouble();
        return d >= long.MinValue && d < long.MaxValue ? (long)d : fallback;
    }

    /// <summary>The child object, or a default element when it is absent or not an object.</summary>
    public static JsonElement Obj(JsonElement e, string name)
        => Try(e, name, out var v) && v.ValueKind == JsonValueKind.Object ? v : default;

    public static IEnumerable<JsonElement> Arr(JsonElement e, string name)
        => Try(e, name, out var v) && v.ValueKind == JsonValueKind.Array ? v.EnumerateArray() : [];

    /// <summary>The string items of an array; other items are skipped.</summary>
    public static IReadOnlyList<string> StrArr(JsonElement e, string name)
        => [.. Arr(e, name).Where(i => i.ValueKind == JsonValueKind.String).Select(i => i.GetString()!)];
}
