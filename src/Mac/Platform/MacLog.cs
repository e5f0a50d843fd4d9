using LorbeLia.Windows.Logic;

namespace LorbeLia.Mac.Platform;

/// <summary>Appends lines to lorbelia.log in <see cref="MacPaths.LogDir"/>, keeping one older file
/// (lorbelia.log.1) once it passes 512 KB. Safe from any thread; a failed write is dropped.</summary>
static class MacLog
{
    private const long MaxBytes = 512 * 1024;
    private static readonly object Gate = new();

    public static void Write(string line)
    {
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(MacPaths.LogDir);
                var path = Path.Combine(MacPaths.LogDir, "lorbelia.log");
                if (File.Exists(path) && new FileInfo(path).Length > MaxBytes) File.Move(path, path + ".1", overwrite: true);
                File.AppendAllText(path, $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss} {line}{Environment.NewLine}");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>Type and message; a development build (no .app) adds the stack trace.</summary>
    public static void Error(string where, Exception ex) =>
        Write($"error in {where}: {ex.GetType().Name}: {ex.Message}" + (MacPaths.BundlePath == null ? Environment.NewLine + ex : ""));

    public static void Event(CoreEvent ev)
    {
        // update.progress comes many times a second.
        if (ev.Type != "update.progress") Write("event " + ev.LogLine);
    }
}
