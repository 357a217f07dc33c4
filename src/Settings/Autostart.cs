/*
 * Turns launching at Windows logon on or off through a value named after the app under the current
 * user's Run registry key. IsEnabled reads that value back.
 */
using System;
using Microsoft.Win32;

namespace Shotbox.Settings;

/// <summary>shotbox unter HKCU\…\Run eintragen bzw. wieder austragen.</summary>
public static class Autostart
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "shotbox";

    public static bool IsEnabled
    {
        get
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(RunKey);
                // Any string value that contains the app name, compared case-insensitively, counts
                // as enabled. The path it names is not checked.
                return key?.GetValue(ValueName) is string value
                       && value.Contains(ValueName, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                Log.Warn("Autostart konnte nicht gelesen werden: " + ex.Message);
                return false;
            }
        }
    }

    public static void Set(bool enabled)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
            // If the Run key is missing, nothing happens; the key is not created.
            if (key is null) return;

            if (!enabled)
            {
                key.DeleteValue(ValueName, throwOnMissingValue: false);
                return;
            }

            var path = Environment.ProcessPath
                       ?? System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
            if (string.IsNullOrEmpty(path)) return;

            // Quoting the path keeps paths with spaces intact, and --minimiert is passed on each
            // launch at logon.
            key.SetValue(ValueName, $"\"{path}\" --minimiert");
        }
        catch (Exception ex)
        {
            // Errors end here, so callers cannot tell whether the registry changed.
            Log.Error("Autostart konnte nicht gesetzt werden", ex);
        }
    }
}
