/*
 * Puts a shortcut to the running shell on the desktop that opens one tool. There is no COM here,
 * so the .lnk file is written directly in the [MS-SHLLINK] form without an ID list or LinkInfo:
 * the 76-byte ShellLinkHeader, then StringData (RELATIVE_PATH = full exe path, WORKING_DIR,
 * COMMAND_LINE_ARGUMENTS, ICON_LOCATION; each a UInt16 character count and UTF-16LE text), then
 * the four-byte terminal block. The tool's icon is kept as <dataDir>/shortcuts/<id>.ico; an .ico
 * is copied as is, other images become a one-image ICO holding PNG bytes, and without a usable
 * icon the exe's own icon is used.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Text;
using System.Windows.Forms;

namespace TinyShell;

internal static class ShortcutService
{
    public static string Create(ToolDefinition tool, string iconPath, string dataDir, string arguments)
    {
        var exe = Application.ExecutablePath;
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        Directory.CreateDirectory(desktop);
        var name = string.IsNullOrWhiteSpace(tool.Name) ? tool.Id : tool.Name.Trim();
        foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        var path = Path.Combine(desktop, name + ".lnk");
        var icon = iconPath == null ? exe : SaveIcon(iconPath, Path.Combine(dataDir, "shortcuts", tool.Id + ".ico")) ?? exe;

        using (var w = new BinaryWriter(File.Create(path)))
        {
            // ShellLinkHeader: size, LinkCLSID, flags HasRelativePath | HasWorkingDir | HasArguments
            // | HasIconLocation | IsUnicode, attributes, three FILETIMEs, file size, icon index,
            // SW_SHOWNORMAL, no hotkey, reserved.
            w.Write(0x4C);
            w.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
            w.Write(0x08 | 0x10 | 0x20 | 0x40 | 0x80);
            w.Write(0x80);
            w.Write(new byte[24]);
            w.Write(0);
            w.Write(0);
            w.Write(1);
            w.Write(new byte[12]);
            foreach (var s in new[] { exe, Path.GetDirectoryName(exe), arguments ?? "", icon })
            {
                w.Write((ushort)s.Length);
                w.Write(Encoding.Unicode.GetBytes(s));
            }
            w.Write(0);
        }
        Log.Write("shortcut created: " + path + " -> " + arguments);
        return path;
    }

    /// <summary>为命令行加引号：含空白或引号时才加，反斜杠按 Windows 规则转义。</summary>
    public static string Quote(string value)
    {
        if (value.Length > 0 && value.IndexOfAny(new[] { ' ', '\t', '"' }) < 0) return value;
        var sb = new StringBuilder("\"");
        int slashes = 0;
        foreach (var c in value)
        {
            if (c == '\\') { slashes++; continue; }
            sb.Append('\\', c == '"' ? slashes * 2 + 1 : slashes).Append(c);
            slashes = 0;
        }
        return sb.Append('\\', slashes * 2).Append('"').ToString();
    }

    // Returns the .ico path, or null when the image cannot be read (svg, webp, broken files).
    private static string SaveIcon(string source, string target)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            if (Path.GetExtension(source).Equals(".ico", StringComparison.OrdinalIgnoreCase))
            {
                File.Copy(source, target, true);
                return target;
            }
            using var image = Image.FromFile(source);
            var scale = Math.Min(1.0, 256.0 / Math.Max(image.Width, image.Height));
            using var bitmap = new Bitmap(image, Math.Max(1, (int)(image.Width * scale)), Math.Max(1, (int)(image.Height * scale)));
            using var png = new MemoryStream();
            bitmap.Save(png, ImageFormat.Png);
            using var w = new BinaryWriter(File.Create(target));
            // ICONDIR (reserved, type 1 = icon, one image), then one ICONDIRENTRY (256 is stored
            // as 0) pointing at the PNG bytes right after the 22-byte header.
            w.Write((ushort)0);
            w.Write((ushort)1);
            w.Write((ushort)1);
            w.Write((byte)(bitmap.Width & 0xFF));
            w.Write((byte)(bitmap.Height & 0xFF));
            w.Write((ushort)0);
            w.Write((ushort)1);
            w.Write((ushort)32);
            w.Write((int)png.Length);
            w.Write(22);
            w.Write(png.ToArray());
            return target;
        }
        catch (Exception e)
        {
            Log.Write("shortcut icon failed: " + e.Message);
            return null;
        }
    }
}
