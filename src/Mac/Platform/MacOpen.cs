using System.ComponentModel;

namespace LorbeLia.Mac.Platform;

/// <summary>Opens files, folders and URLs in their default app with /usr/bin/open (LaunchServices).
/// Returns an error text, or null when it opened.</summary>
static class MacOpen
{
    public static string? File(string pathOrUrl) => Open(pathOrUrl);

    public static string? Folder(string path) => Directory.Exists(path) ? Open(path) : "文件夹不存在：" + path;

    private static string? Open(string target)
    {
        try
        {
            var (exit, _, err) = MacTool.Run("/usr/bin/open", [target]);
            if (exit == 0) return null;
            MacLog.Write($"open failed ({exit}): {err.Trim()}");
        }
        catch (Exception ex) when (ex is Win32Exception or IOException or InvalidOperationException)
        {
            MacLog.Error("open", ex);
        }
        return "无法打开：" + target;
    }
}
