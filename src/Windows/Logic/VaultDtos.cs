/*
 * Turns JSON result objects into immutable records for a restore preview, an offline merge summary
 * and a vault health report. Each record has a static FromJson that reads named properties through
 * JsonRead helpers, passing empty-string or zero defaults, and narrows long counters to int. Array
 * properties become lists of small item records through a private helper in each record.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace LorbeLia.Windows.Logic;

/// <summary>Restore-из-копии предпросмотр (только id + заголовки).</summary>
public sealed record RestorePreview(
    IReadOnlyList<DiffItem> OnlyInBackup,
    IReadOnlyList<DiffItem> OnlyInCurrent,
    IReadOnlyList<DiffItem> Changed,
    int Same)
{
    /// <summary>
    /// Maps each element of the named array to a DiffItem of id, title and modified_at, and
    /// materialises it with ToList so later enumeration does not rerun the projection.
    /// </summary>
    private static IReadOnlyList<DiffItem> Items(JsonElement r, string name) =>
        JsonRead.Arr(r, name).Select(i => new DiffItem(
            JsonRead.Str(i, "id", ""),
            JsonRead.Str(i, "title", ""),
            JsonRead.Long(i, "modified_at", 0L))).ToList();

    /// <summary>
    /// The three lists and the "same" counter are all read from the top level of r.
    /// </summary>
    public static RestorePreview FromJson(JsonElement r) => new(
        Items(r, "only_in_backup"),
        Items(r, "only_in_current"),
        Items(r, "changed"),
        (int)JsonRead.Long(r, "same", 0L));
}

/// <summary>Офлайн-слияние: сводка.</summary>
public sealed record MergeStats(
    int EntriesAdded,
    int EntriesUpdated,
    int EntriesRemoved,
    int EntriesMoved,
    int GroupsAdded,
    int GroupsRemoved)
{
    public static MergeStats FromJson(JsonElement r)
    {
        // The counters sit in a nested "stats" object, unlike the other records, which read
        // straight from r.
        var s = JsonRead.Obj(r, "stats");
        return new(
            (int)JsonRead.Long(s, "entries_added", 0L),
            (int)JsonRead.Long(s, "entries_updated", 0L),
            (int)JsonRead.Long(s, "entries_removed", 0L),
            (int)JsonRead.Long(s, "entries_moved", 0L),
            (int)JsonRead.Long(s, "groups_added", 0L),
            (int)JsonRead.Long(s, "groups_removed", 0L));
    }
}

public sealed record HealthIssue(string Id, string Title, string Info);

/// <summary>Отчёт о «здоровье» набора: проблемные списки.</summary>
public sealed record HealthReport(
    IReadOnlyList<HealthIssue> Weak,
    IReadOnlyList<HealthIssue> Reused,
    IReadOnlyList<HealthIssue> Old,
    IReadOnlyList<HealthIssue> Expired,
    int WithoutTotp,
    int Total)
{
    /// <summary>
    /// Same pattern as the restore preview, but the third field is the free-text "info" string
    /// rather than a timestamp.
    /// </summary>
    private static IReadOnlyList<HealthIssue> Issues(JsonElement r, string name) =>
        JsonRead.Arr(r, name).Select(i => new HealthIssue(
            JsonRead.Str(i, "id", ""),
            JsonRead.Str(i, "title", ""),
            JsonRead.Str(i, "info", ""))).ToList();

    public static HealthReport FromJson(JsonElement r) => new(
        Issues(r, "weak"),
        Issues(r, "reused"),
        Issues(r, "old"),
        Issues(r, "expired"),
        (int)JsonRead.Long(r, "without_totp", 0L),
        (int)JsonRead.Long(r, "total", 0L));

    /// <summary>
    /// Adds the four list sizes, so an entry listed as both weak and reused counts twice.
    /// WithoutTotp and Total are left out. Example: 2 weak, 1 reused, 0 old and 3 expired give 6.
    /// </summary>
    public int IssueCount => Weak.Count + Reused.Count + Old.Count + Expired.Count;
}
