// Replaces the native core library (lorbelia_core): the group tree (root, nested groups, trash).
using System.Text;
using System.Text.Json.Nodes;

namespace LorbeLia.Core;

static partial class Core
{
    static readonly bool GroupsArea = Area(
        ("vault.groups", VaultGroups), ("group.add", GroupAdd), ("group.rename", GroupRename),
        ("group.delete", GroupDelete));

    internal static string NewId() => Guid.NewGuid().ToString("N");

    static string GroupName(JsonObject p)
    {
        var name = Str(p, "name").Trim();
        if (name.Length == 0 || Encoding.UTF8.GetByteCount(name) > 128) throw Bad("group name must be 1..128 bytes");
        return name;
    }

    static JsonNode VaultGroups(JsonObject _)
    {
        var v = V();
        return new JsonObject
        {
            ["groups"] = new JsonArray([.. v.Groups.Select(g => (JsonNode?)new JsonObject
            {
                ["id"] = g.Id, ["name"] = g.Name, ["parent_id"] = g.ParentId, ["is_trash"] = g.Id == v.TrashId,
                ["entries"] = v.Entries.Count(e => e.GroupId == g.Id),
            })]),
        };
    }

    static JsonNode GroupAdd(JsonObject p)
    {
        var v = V();
        var parent = Str(p, "parent_id") is { Length: > 0 } pid ? v.Group(pid).Id : v.RootId;
        if (parent == v.TrashId) throw Bad("no groups inside the trash");
        var g = new Group { Id = NewId(), Name = GroupName(p), ParentId = parent };
        v.Groups.Add(g);
        Save("save");
        return new JsonObject { ["id"] = g.Id };
    }

    static JsonNode? GroupRename(JsonObject p)
    {
        var v = V();
        var g = v.Group(Req(p, "id"));
        if (g.Id == v.TrashId) throw Bad("the trash cannot be renamed");
        g.Name = GroupName(p);
        Save("save");
        return null;
    }

    static JsonNode? GroupDelete(JsonObject p)
    {
        var v = V();
        var g = v.Group(Req(p, "id"));
        if (g.Id == v.RootId || g.Id == v.TrashId) throw Bad("the root and the trash cannot be deleted");
        if (v.Entries.Any(e => e.GroupId == g.Id) || v.Groups.Any(c => c.ParentId == g.Id))
            throw new CoreError("GROUP_NOT_EMPTY", "the group still holds entries or groups");
        v.Groups.Remove(g);
        Save("delete");
        return null;
    }
}
