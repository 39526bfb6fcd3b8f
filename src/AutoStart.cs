using System;
using Microsoft.Win32;

namespace HighspeedMonitor;

/// <summary>Start with Windows: the value "HighspeedMonitor" under HKCU\...\Run holds the quoted executable path.</summary>
public static class AutoStart
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "HighspeedMonitor";

    private static string Command => "\"" + Environment.ProcessPath + "\"";

    public static void SetEnabled(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey, writable: true);
        if (enabled) key.SetValue(ValueName, Command);
        else key.DeleteValue(ValueName, throwOnMissingValue: false);
    }

    /// <summary>True when the entry names this executable (a moved installation registers again).</summary>
    public static bool IsEnabled()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey);
        return string.Equals(key?.GetValue(ValueName) as string, Command, StringComparison.OrdinalIgnoreCase);
    }
}
