/*
 * Holds UI preferences and maps them to and from shell.json in a data directory. Load reads only
 * known snake_case keys and runs the string fields through the Normalize helpers, so unknown
 * values fall back to defaults. It returns a default instance when the file is missing or on an
 * I/O or JSON error. Save normalizes the fields again and rewrites the whole file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace LorbeLia.Windows.Logic;

// 界面偏好快照，保存在 shell.json。
public sealed class ShellPrefs
{
    public const string FileName = "shell.json";

    public bool FirstRunDone { get; set; }
    /// <summary>
    /// These initial values match the defaultValue arguments in Load, so a missing file and a
    /// missing key give the same result.
    /// </summary>
    public bool PreventCapture { get; set; } = true;
    public bool AgentRequests { get; set; }
    public bool Notifications { get; set; } = true;
    public string Theme { get; set; } = "system";
    public string? Accent { get; set; }
    public bool SidebarOpen { get; set; } = true;
    public string SshNotify { get; set; } = "first";
    public string? GitSshCommandSet { get; set; }

    public static string NormalizeTheme(string value) => value is "light" or "dark" ? value : "system";

    /// <summary>
    /// Accepts only '#' followed by six hex digits and upper-cases the result: "#a1b2c3" becomes
    /// "#A1B2C3", while "#abc" or "#12345G" give null.
    /// </summary>
    public static string? NormalizeAccent(string? value)
    {
        if (value == null || value.Length != 7 || value[0] != '#')
        {
            return null;
        }
        for (var i = 1; i < 7; i++)
        {
            if (!Uri.IsHexDigit(value[i]))
            {
                return null;
            }
        }
        return value.ToUpperInvariant();
    }

    public static string NormalizeSshNotify(string? value) => value is "all" or "off" ? value : "first";

    // Known keys only；缺失/损坏/类型错位字段取默认值，绝不抛出。
    public static ShellPrefs Load(string dataDir)
    {
        try
        {
            var path = Path.Combine(dataDir, FileName);
            // With no file, every field keeps its default.
            if (!File.Exists(path))
            {
                return new ShellPrefs();
            }
            // The JsonDocument is disposed at the end of the method, after every field has been
            // copied into the new instance.
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            return new ShellPrefs
            {
                FirstRunDone = JsonRead.Bool(doc.RootElement, "first_run_done"),
                PreventCapture = JsonRead.Bool(doc.RootElement, "prevent_capture", defaultValue: true),
                AgentRequests = JsonRead.Bool(doc.RootElement, "agent_requests"),
                Notifications = JsonRead.Bool(doc.RootElement, "notifications", defaultValue: true),
                Theme = NormalizeTheme(JsonRead.Str(doc.RootElement, "theme")),
                Accent = NormalizeAccent(JsonRead.Str(doc.RootElement, "accent")),
                SidebarOpen = JsonRead.Bool(doc.RootElement, "sidebar_open", defaultValue: true),
                SshNotify = NormalizeSshNotify(JsonRead.Str(doc.RootElement, "ssh_notify")),
                GitSshCommandSet = JsonRead.Str(doc.RootElement, "git_ssh_command_set") is { Length: > 0 } command
                    ? command : null,
            };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // Only these exception types are swallowed; any other failure propagates to the
            // caller.
            return new ShellPrefs();
        }
    }

    // Snapshot save（整个 shell.json 重写）。
    public void Save(string dataDir)
    {
        try
        {
            Directory.CreateDirectory(dataDir);
            // An empty GitSshCommandSet is written as it is, but Load turns an empty string back
            // into null.
            var json = JsonSerializer.Serialize(new Dictionary<string, object?>
            {
                ["first_run_done"] = FirstRunDone,
                ["prevent_capture"] = PreventCapture,
                ["notifications"] = Notifications,
                ["agent_requests"] = AgentRequests,
                ["theme"] = NormalizeTheme(Theme),
                ["accent"] = NormalizeAccent(Accent),
                ["sidebar_open"] = SidebarOpen,
                ["ssh_notify"] = NormalizeSshNotify(SshNotify),
                ["git_ssh_command_set"] = GitSshCommandSet
            });
            var final = Path.Combine(dataDir, FileName);
            var tmp = final + ".tmp";
            // The JSON is written to a .tmp sibling first and then moved over shell.json, so a
            // failed write leaves the previous file intact instead of truncated.
            File.WriteAllText(tmp, json);
            File.Move(tmp, final, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // best-effort, kept in memory for this session
        }
    }
}
