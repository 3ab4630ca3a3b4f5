/*
 * Turns launch at sign-in on or off by writing or deleting a value under the current user's Run
 * registry key. The value is the quoted executable path, followed by --minimized when the app
 * should start minimized.
 */
using System.Diagnostics;
using Microsoft.Win32;
using LantaRa.Models;

namespace LantaRa.Services;

public class StartupManager
{
    private const string RunRegistryKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
    private const string AppRegistryName = "LantaRa";

    public AutoLaunchState GetLaunchState()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunRegistryKey, false);
            var val = key?.GetValue(AppRegistryName);
            // Any value under the name counts as enabled, whatever path it holds.
            return val != null ? AutoLaunchState.Enabled : AutoLaunchState.Disabled;
        }
        catch
        {
            return AutoLaunchState.Disabled;
        }
    }

    public bool IsRegisteredWithMinimized()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunRegistryKey, false);
            var val = key?.GetValue(AppRegistryName) as string;
            return val != null && val.Contains("--minimized", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // A read failure reports true.
            return true;
        }
    }

    public void SetLaunchState(AutoLaunchState state, bool startMinimized)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunRegistryKey, true);
            if (key is null) return;

            if (state == AutoLaunchState.Enabled)
            {
                // Falls back to the main module's file name when ProcessPath is null; if neither
                // yields a path, nothing is written.
                var exePath = Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule?.FileName;
                if (string.IsNullOrEmpty(exePath)) return;

                // The quotes keep a path containing spaces as a single command.
                var val = startMinimized ? $"\"{exePath}\" --minimized" : $"\"{exePath}\"";
                key.SetValue(AppRegistryName, val);
            }
            else
            {
                // Passing false means a missing value raises no exception.
                key.DeleteValue(AppRegistryName, false);
            }
        }
        catch
        {
        }
    }
}
