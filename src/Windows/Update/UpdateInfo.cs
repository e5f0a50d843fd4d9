/*
 * Turns the core's update status JSON into a flat record, then derives what the UI shows from it:
 * a button action, its label, a progress fraction and a status line. Fields that are absent, or of
 * another JSON kind, read as an empty string, zero or false. The nested "latest" and "error"
 * objects are flattened into their own fields.
 */
using System;

namespace LorbeLia.Windows.Update;

/// Normalized view of the core's update status payload.
public sealed record UpdateInfo(
    bool Enabled,
    bool Auto,
    string State,
    long CurrentCode,
    string CurrentName,
    long LatestCode,
    string LatestName,
    string Notes,
    bool Mandatory,
    long Received,
    long Total,
    string ReadyPath,
    string ErrorCode,
    string ErrorMessage)
{
    /// <summary>
    /// None means the button offers nothing, and ButtonText then gives an empty label.
    /// </summary>
    public enum Action { None, Check, Download, Install }

    public static UpdateInfo FromJson(System.Text.Json.JsonElement s)
    {
        string Str(System.Text.Json.JsonElement e, string name) =>
            e.ValueKind == System.Text.Json.JsonValueKind.Object && e.TryGetProperty(name, out var v)
                && v.ValueKind == System.Text.Json.JsonValueKind.String
                    ? v.GetString() ?? ""
                    : "";
        long Num(System.Text.Json.JsonElement e, string name) =>
            e.ValueKind == System.Text.Json.JsonValueKind.Object && e.TryGetProperty(name, out var v)
                && v.ValueKind == System.Text.Json.JsonValueKind.Number
                    ? v.GetInt64()
                    : 0;
        // Only JSON true gives true; false, null, the string "true" and an absent field all read
        // as false.
        bool Bool(System.Text.Json.JsonElement e, string name) =>
            e.ValueKind == System.Text.Json.JsonValueKind.Object && e.TryGetProperty(name, out var v)
                && v.ValueKind == System.Text.Json.JsonValueKind.True;
        // When "latest" or "error" is absent, the default JsonElement has ValueKind Undefined, so
        // the helpers fail their Object check and return "" or 0.
        var latest = s.ValueKind == System.Text.Json.JsonValueKind.Object
            && s.TryGetProperty("latest", out var l)
                ? l
                : default;
        var error = s.ValueKind == System.Text.Json.JsonValueKind.Object
            && s.TryGetProperty("error", out var e)
                ? e
                : default;
        return new UpdateInfo(
            Bool(s, "enabled"),
            Bool(s, "auto"),
            Str(s, "state"),
            Num(s, "current_code"),
            Str(s, "current_name"),
            Num(latest, "version_code"),
            Str(latest, "version_name"),
            Str(latest, "notes"),
            Bool(s, "mandatory"),
            Num(s, "received"),
            Num(s, "total"),
            Str(s, "ready_path"),
            Str(error, "code"),
            Str(error, "message"));
    }

    public Action ButtonAction
    {
        get
        {
            // When updates are disabled, no action is ever offered, whatever the state.
            if (!Enabled) return Action.None;
            // Any state not listed, including "up_to_date", "error" and an empty string, offers a
            // check.
            return State switch
            {
                "available" => Action.Download,
                "ready" => Action.Install,
                "checking" or "downloading" => Action.None,
                _ => Action.Check,
            };
        }
    }

    public string ButtonText => ButtonAction switch
    {
        Action.Check => "Check for updates",
        Action.Download => "Download",
        Action.Install => "Restart and update",
        _ => "",
    };

    /// <summary>
    /// Example: Received 300 of Total 1200 gives 0.25. Total 0 gives 0 instead of dividing by zero,
    /// and Received above Total is clamped to 1.
    /// </summary>
    public double ProgressFraction =>
        Total > 0 ? Math.Clamp((double)Received / Total, 0, 1) : 0;

    /// Human-readable status line.
    public string Text
    {
        get
        {
            // A current version code of 0 is reported as a development build.
            if (!Enabled)
                return CurrentCode == 0
                    ? "Development build: updates are off"
                    : "Updates are not configured";
            var mandatory = Mandatory ? " (required)" : "";
            // The downloading line shows ProgressFraction with P0, so 0.25 appears as a whole
            // percent. An error shows its message, falling back to its code, and unknown states
            // show only the current version name.
            return State switch
            {
                "checking" => "Checking for updates…",
                "up_to_date" => "Up to date (" + CurrentName + ")",
                "available" => "Version " + LatestName + " is available" + mandatory,
                "downloading" => $"Downloading {LatestName}… {ProgressFraction:P0}",
                "ready" => "Version " + LatestName + " is ready to install" + mandatory,
                "error" => "Update failed: " + (!string.IsNullOrEmpty(ErrorMessage) ? ErrorMessage : ErrorCode),
                _ => "Version " + CurrentName,
            };
        }
    }
}
