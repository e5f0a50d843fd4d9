namespace LorbeLia.Mac.Platform;

/// <summary>Where the Mac program keeps its files: the macOS per-user folders under the home folder,
/// or the folder LORBELIA_DATA_DIR names (a development instance, as on Windows).</summary>
static class MacPaths
{
    private static string Home => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    private static string? Override =>
        Environment.GetEnvironmentVariable("LORBELIA_DATA_DIR") is { Length: > 0 } dir && Path.IsPathFullyQualified(dir)
            ? dir.TrimEnd('/') : null;

    public static string DataDir => Override ?? Path.Combine(Home, "Library", "Application Support", "LorbeLia");

    public static string LogDir => Override is { } dir ? Path.Combine(dir, "logs") : Path.Combine(Home, "Library", "Logs", "LorbeLia");

    public static string StagingDir => Path.Combine(DataDir, "staging");

    /// <summary>The running LorbeLia.app (the executable sits in LorbeLia.app/Contents/MacOS); null for a
    /// development build run from its output folder.</summary>
    public static string? BundlePath
    {
        get
        {
            var macOs = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/'));
            var bundle = macOs.Parent?.Parent;
            return macOs.Name == "MacOS" && macOs.Parent?.Name == "Contents" && bundle?.Extension == ".app"
                ? bundle.FullName : null;
        }
    }
}
