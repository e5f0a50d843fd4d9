/*
 * Reads and writes the per-user Run registry value named LorbeLia, which starts the app at login.
 * IsEnabled reports whether the stored command matches the current executable path, and Set writes
 * or removes that value. Both turn security, access and IO failures into false, and Set also logs
 * them.
 */
using System;
using Microsoft.Win32;
using LorbeLia.Windows.Logic;

namespace LorbeLia.Windows.Services;

/// `HKCU\Software\Microsoft\Windows\CurrentVersion\Run\LorbeLia`: the per-user
/// start-at-login entry.
internal static class AutoStartRegistry
{
    private static string? ExePath => Environment.ProcessPath;

    public static bool IsEnabled()
    {
        try
        {
            // Without a known process path there is nothing to compare against, so auto-start
            // counts as off.
            if (ExePath == null) return false;
            using var key = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run");
            // A missing Run key or a non-string value passes null to Matches.
            return AutoStartCommand.Matches(key?.GetValue("LorbeLia") as string, ExePath);
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or System.IO.IOException)
        {
            return false;
        }
    }

    public static bool Set(bool enabled)
    {
        try
        {
            // CreateSubKey also opens an existing key, so enabling works on a profile where the
            // Run key is not there yet.
            using var key = Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run", writable: true);
            if (enabled)
            {
                if (ExePath == null) return false;
                key.SetValue("LorbeLia", AutoStartCommand.Build(ExePath), RegistryValueKind.String);
            }
            else
            {
                // Delete only LorbeLia's own value; other entries stay untouched.
                key.DeleteValue("LorbeLia", throwOnMissingValue: false);
            }
            // Disabling reports success even when no value was present.
            return true;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or System.IO.IOException)
        {
            AppLog.Error("autostart", ex);
            return false;
        }
    }
}
