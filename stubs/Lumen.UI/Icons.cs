// Stand-in for Lumen.UI's icon set (Lumen.UI.Icons): the IconKind values the LorbeLia views use, each
// with plain geometric stroke data of this stand-in's own on a 24-unit grid, and the name registry
// that the Icon control draws from.
namespace Lumen.UI.Icons;

public enum IconKind
{
    None, Add, Alert, AlertCircle, AlertTriangle, CheckCircle, CloudDone, ContactCard, Copy, Delete, Edit,
    ExternalLink, Eye, FilesFolder, Folder, FolderOpen, Folders, Hide, History, Info, Lock, Minus, More,
    Note, Notepad, Plus, Refresh, Rename, Search, SearchX, Server, Settings, Trash, Upload, User, ViewShow,
}

public static class LumenIcons
{
    private const string Circle = "M3 12 A9 9 0 1 0 21 12 A9 9 0 1 0 3 12 Z ";
    private const string EyeShape = "M2 12 C5 5.5 19 5.5 22 12 C19 18.5 5 18.5 2 12 Z M9 12 A3 3 0 1 0 15 12 A3 3 0 1 0 9 12 Z";
    private const string FolderShape = "M3 6 V19 H21 V8 H11 L9 5 H4 Z";
    private const string Lens = "M4 10.5 A6.5 6.5 0 1 0 17 10.5 A6.5 6.5 0 1 0 4 10.5 Z M15.5 15.5 L21 21";
    private const string Bin = "M4 7 H20 M9 7 V4 H15 V7 M6 7 L7 21 H17 L18 7 M10 11 V17 M14 11 V17";
    private const string Plus = "M12 5 V19 M5 12 H19";

    /// <summary>Stroke data (24-unit grid) for every IconKind but None.</summary>
    public static IReadOnlyDictionary<IconKind, string> PathData { get; } = new Dictionary<IconKind, string>
    {
        [IconKind.Add] = Plus,
        [IconKind.Plus] = Plus,
        [IconKind.Minus] = "M5 12 H19",
        [IconKind.Alert] = "M12 4 V14 M12 19 V19.01",
        [IconKind.AlertCircle] = Circle + "M12 7 V13 M12 16.5 V16.51",
        [IconKind.AlertTriangle] = "M12 3 L22 20 H2 Z M12 9 V14 M12 17 V17.01",
        [IconKind.CheckCircle] = Circle + "M8 12 L11 15 L16 9",
        [IconKind.Info] = Circle + "M12 11 V16.5 M12 7.5 V7.51",
        [IconKind.CloudDone] = "M7 19 H17 A4 4 0 0 0 17.5 11 A6 6 0 0 0 6 10 A4.5 4.5 0 0 0 7 19 Z M9 14.5 L11 16.5 L15 12.5",
        [IconKind.ContactCard] = "M3 5 H21 V19 H3 Z M7 10 A2 2 0 1 0 11 10 A2 2 0 1 0 7 10 Z M5.5 16 A3.5 3.5 0 0 1 12.5 16 M14 9 H18 M14 13 H18",
        [IconKind.Copy] = "M8 8 H20 V20 H8 Z M16 8 V4 H4 V16 H8",
        [IconKind.Delete] = Bin,
        [IconKind.Trash] = Bin,
        [IconKind.Edit] = "M4 20 L5 15 L15 5 L19 9 L9 19 Z M13 7 L17 11",
        [IconKind.Rename] = "M4 7 H14 M9 7 V18 M17 5 V19 M15 5 H19 M15 19 H19",
        [IconKind.ExternalLink] = "M14 4 H20 V10 M20 4 L11 13 M18 14 V20 H4 V6 H10",
        [IconKind.Eye] = EyeShape,
        [IconKind.ViewShow] = EyeShape,
        [IconKind.Hide] = EyeShape + " M4 4 L20 20",
        [IconKind.Folder] = FolderShape,
        [IconKind.FolderOpen] = "M3 19 V5 H9 L11 8 H19 V11 M3 19 L6 11 H22 L19 19 Z",
        [IconKind.Folders] = "M7 8 V4 H11 L13 6 H21 V16 H17 M3 8 H9 L11 10 H17 V20 H3 Z",
        [IconKind.FilesFolder] = "M8 3 H15 L20 8 V19 H8 Z M15 3 V8 H20 M5 7 V22 H16",
        [IconKind.History] = "M4 12 A8 8 0 1 0 6.3 6.3 M4 4 V9 H9 M12 8 V12 L15 14",
        [IconKind.Lock] = "M5 11 H19 V21 H5 Z M8 11 V7 A4 4 0 0 1 16 7 V11",
        [IconKind.More] = "M5 12 H5.01 M12 12 H12.01 M19 12 H19.01",
        [IconKind.Note] = "M5 3 H19 V21 H5 Z M9 8 H15 M9 12 H15 M9 16 H13",
        [IconKind.Notepad] = "M6 4 H18 V21 H6 Z M9 2 V6 M12 2 V6 M15 2 V6 M9 10 H15 M9 14 H15 M9 18 H13",
        [IconKind.Refresh] = "M20 12 A8 8 0 1 1 17.7 6.3 M20 3 V8 H15",
        [IconKind.Search] = Lens,
        [IconKind.SearchX] = Lens + " M8 8 L13 13 M13 8 L8 13",
        [IconKind.Server] = "M4 4 H20 V10 H4 Z M4 14 H20 V20 H4 Z M8 7 H8.01 M8 17 H8.01",
        [IconKind.Settings] = "M9 12 A3 3 0 1 0 15 12 A3 3 0 1 0 9 12 Z M5 12 A7 7 0 1 0 19 12 A7 7 0 1 0 5 12 Z M12 2 V5 M12 19 V22 M2 12 H5 M19 12 H22 M4.9 4.9 L7 7 M17 17 L19.1 19.1 M4.9 19.1 L7 17 M17 7 L19.1 4.9",
        [IconKind.Upload] = "M12 16 V4 M7 9 L12 4 L17 9 M5 20 H19",
        [IconKind.User] = "M8 8 A4 4 0 1 0 16 8 A4 4 0 1 0 8 8 Z M4 21 A8 8 0 0 1 20 21",
    };

    private static readonly Dictionary<string, string> Names = new(StringComparer.Ordinal);

    /// <summary>Adds or replaces a named icon; later lookups by that name draw the new data.</summary>
    public static void Register(string name, string pathData) => Names[name] = pathData;

    internal static string? Find(string name) => Names.TryGetValue(name, out var data) ? data : null;

    internal static string? Find(IconKind kind) => PathData.TryGetValue(kind, out var data) ? data : null;

    /// <summary>
    /// Registers the library's own names: each IconKind in kebab case ("lock", "alert-circle") and the
    /// glyphs the library's controls draw. Names already registered are left alone.
    /// </summary>
    internal static void RegisterBuiltIns()
    {
        foreach (var (kind, data) in PathData)
            Names.TryAdd(Kebab(kind.ToString()), data);
        Names.TryAdd("lumen-close", "M6 6 L18 18 M18 6 L6 18");
        Names.TryAdd("lumen-menu", "M4 7 H20 M4 12 H20 M4 17 H20");
        Names.TryAdd("lumen-theme", "M20 14.5 A8 8 0 1 1 9.5 4 A6.5 6.5 0 0 0 20 14.5 Z");
    }

    private static string Kebab(string name) =>
        string.Concat(name.Select((c, i) => char.IsUpper(c) ? (i > 0 ? "-" : "") + char.ToLowerInvariant(c) : c.ToString()));
}
