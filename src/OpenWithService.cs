/*
 * Registers the shell as an "open with" choice for file extensions, per user under
 * HKCU\Software\Classes: a ProgId TinyShell.<app id>.<tool id> named after the tool whose open
 * command is "<exe>" <the shell's --app/--config/--tools> --open <tool id> "%1", and the ProgId
 * listed under .<ext>\OpenWithProgids. Extensions are lowercased with the dot added; ones with
 * characters other than a-z and 0-9 are skipped.
 */
using System.Windows.Forms;
using Microsoft.Win32;

namespace TinyShell;

internal static class OpenWithService
{
    public static int Register(string appId, string toolId, string toolName, IEnumerable<string> extensions, string[] launchArguments)
    {
        var exe = Application.ExecutablePath;
        var progId = "TinyShell." + appId + "." + toolId;
        using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + progId))
        {
            key.SetValue("", toolName);
            using (var icon = key.CreateSubKey("DefaultIcon")) icon.SetValue("", exe + ",0");
            using (var command = key.CreateSubKey(@"shell\open\command"))
                command.SetValue("", "\"" + exe + "\" " + string.Concat(launchArguments.Select(a => ShortcutService.Quote(a) + " ")) + "--open " + ShortcutService.Quote(toolId) + " \"%1\"");
        }

        var registered = extensions.Select(e => e.Trim().TrimStart('.').ToLowerInvariant())
            .Where(e => e.Length > 0 && e.All(c => (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')))
            .Distinct().ToList();
        foreach (var ext in registered)
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\." + ext + @"\OpenWithProgids"))
                key.SetValue(progId, "");
        Log.Write("open-with registered: " + progId + " for ." + string.Join(" .", registered));
        return registered.Count;
    }
}
