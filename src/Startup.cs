/*
 * Turns start-with-Windows on and off through value names under the current user's Run registry
 * key. Each app id is a value name whose string is the command line to launch. Every method
 * catches its own errors, logs them and returns false instead of throwing.
 */
using System;
using Microsoft.Win32;

namespace TinyShell
{
    internal static class Startup
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        public static bool IsEnabled(string appId)
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RunKey, false))
                {
                    // A missing key or a non-string value counts as disabled; the stored command
                    // is not compared with the current executable path.
                    var command = key == null ? null : key.GetValue(appId) as string;
                    return !string.IsNullOrEmpty(command);
                }
            }
            catch (Exception e)
            {
                Log.Write("autostart query failed: " + e.Message);
                return false;
            }
        }

        public static bool Enable(string appId, string command)
        {
            try
            {
                // CreateSubKey opens the key or creates it, and SetValue overwrites any earlier
                // command under the same id.
                using (var key = Registry.CurrentUser.CreateSubKey(RunKey, true))
                {
                    if (key == null)
                    {
                        return false;
                    }
                    key.SetValue(appId, command, RegistryValueKind.String);
                    Log.Write("autostart enabled: " + command);
                    return true;
                }
            }
            catch (Exception e)
            {
                Log.Write("autostart enable failed: " + e.Message);
                return false;
            }
        }

        public static bool Disable(string appId)
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RunKey, true))
                {
                    if (key != null)
                    {
                        // Passing false means a missing value is not an error, so disabling twice
                        // still returns true.
                        key.DeleteValue(appId, false);
                    }
                    Log.Write("autostart disabled");
                    return true;
                }
            }
            catch (Exception e)
            {
                Log.Write("autostart disable failed: " + e.Message);
                return false;
            }
        }
    }
}
