// Replaces the native core library (lorbelia_core): the local health report (no breach lookup;
// entries in the trash and notes are left out).
using System.Text.Json.Nodes;

namespace LorbeLia.Core;

static partial class Core
{
    const long Year = 365L * 24 * 3600;

    static readonly bool HealthArea = Area(("vault.health", _ =>
    {
        var v = V();
        long now = Now();
        var live = v.Entries.Where(e => !v.InTrash(e) && e.Kind != "note").ToList();
        JsonNode? Issue(Entry e, string info) => new JsonObject { ["id"] = e.Id, ["title"] = e.Title, ["info"] = info };
        var reuse = live.Where(e => e.Password.Length > 0).GroupBy(e => e.Password).Where(g => g.Count() > 1)
            .SelectMany(g => g.Select(e => Issue(e, g.Count().ToString())));
        return new JsonObject
        {
            ["weak"] = new JsonArray([.. live.Where(e => e.Password.Length > 0)
                .Select(e => (e, l: Label(Estimate(e.Password)))).Where(x => IsWeak(x.l)).Select(x => Issue(x.e, x.l))]),
            ["reused"] = new JsonArray([.. reuse]),
            ["old"] = new JsonArray([.. live.Where(e => now - e.ModifiedAt > Year).Select(e => Issue(e, ""))]),
            ["expired"] = new JsonArray([.. live.Where(e => e.ExpiresAt > 0 && e.ExpiresAt <= now).Select(e => Issue(e, ""))]),
            ["without_totp"] = live.Count(e => e.Totp.Length == 0),
            ["total"] = live.Count,
        };
    }));
}
