namespace LorbeLia.Mac.Platform;

/// <summary>User notifications through osascript's display notification. The title and text go as
/// the script's arguments, so nothing in them needs quoting. Does not wait for the tool.</summary>
static class MacNotifier
{
    public static void Show(string title, string text) => _ = Task.Run(() =>
    {
        try
        {
            MacTool.Run("/usr/bin/osascript",
                ["-e", "on run argv", "-e", "display notification (item 2 of argv) with title (item 1 of argv)", "-e", "end run", title, text]);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException or InvalidOperationException)
        {
            MacLog.Error("notification", ex);
        }
    });
}
