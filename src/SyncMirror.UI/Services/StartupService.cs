using System;
using Microsoft.Win32;

namespace SyncMirror.UI.Services;

/// <summary>
/// Per-user auto-start via the HKCU Run key — no elevation required. The
/// value holds the quoted path to the running process executable.
/// </summary>
public static class StartupService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "SyncMirror";

    public static bool IsEnabled()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: false);
            var value = key?.GetValue(ValueName) as string;
            // Only the presence of a value is checked, not whether it points to the current
            // executable.
            return !string.IsNullOrEmpty(value);
        }
        catch
        {
            return false;
        }
    }

    public static void SetEnabled(bool enabled)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
            if (key is null) return;

            if (enabled)
            {
                var exePath = Environment.ProcessPath;
                // Quoting the path keeps an executable path that contains spaces from being split
                // into separate arguments at logon.
                if (string.IsNullOrWhiteSpace(exePath)) return;
                key.SetValue(ValueName, $"\"{exePath}\"", RegistryValueKind.String);
            }
            else if (key.GetValue(ValueName) is not null)
            {
                // If the Run key itself is missing, the early return means enabling silently does
                // nothing; the key is never created here.
                key.DeleteValue(ValueName, throwOnMissingValue: false);
            }
        }
        catch
        {
            // Startup registration is best-effort; never fail the UI flow.
        }
    }
}
