/*
 * Reads build values from the assembly's metadata attributes, using 0, "dev" or an empty string
 * when a key is missing or unusable.
 */
using System.Linq;
using System.Reflection;

namespace LorbeLia.Windows.Update;

public static class BuildInfo
{
    private static string Meta(string key) =>
        typeof(BuildInfo).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == key)?.Value ?? "";
    /// <summary>
    /// Missing, non-numeric, zero or negative values all become 0.
    /// </summary>
    public static long VersionCode => long.TryParse(Meta("CbVersionCode"), out var value) && value > 0 ? value : 0;
    public static string VersionName => Meta("CbVersionName") is { Length: > 0 } value ? value : "dev";
    public static string UpdateUrl => Meta("CbUpdateUrl");
}
