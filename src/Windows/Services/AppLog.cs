using System;
using System.IO;
using LorbeLia.Windows.Logic;

namespace LorbeLia.Windows.Services;

/// Appends log lines to logs\lorbelia.log under the app's data folder,
/// rotating at 512 KB. Writes nothing before Init().
internal static class AppLog
{
    private static LogFile? _file;

    public static string LogDirectory => Path.Combine(App.DataDir, "logs");

    public static void Init()
    {
        // ??= keeps the first file if Init runs again. The limit is 524,288 bytes.
        _file ??= new LogFile(Path.Combine(LogDirectory, "lorbelia.log"), 512 * 1024);
    }

    public static void Write(string line)
    {
        // Before Init, _file is null and lines are dropped.
        _file?.Write(line);
    }

    public static void Error(string where, Exception ex)
    {
        // The full exception text, stack trace included, is logged only for a dev instance.
        var detail = $"error in {where}: {ex.GetType().Name}: {ex.Message}"
                     + (App.IsDevInstance ? Environment.NewLine + ex : "");
        Write(detail);
    }

    public static void Event(CoreEvent ev)
    {
        // update.progress arrives many times a second; one line per event would be
        // constant disk churn.
        if (ev.Type == "update.progress") return;
        Write("event " + ev.LogLine);
    }
}
