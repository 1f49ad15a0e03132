/*
 * Turns a copy of the running executable into a one-page program and runs such a page. BuildFrom
 * validates a SinglePagePayload, serializes it as JSON, and appends it to a copy of the executable
 * together with its SHA-256, its length and an 8-byte magic marker. At launch, ReadSelf reads that
 * footer back from the end of its own file and rejects any payload whose hash does not match.
 * SinglePageWindow then hosts the page in WebView2 with its own data folder keyed by payload.Key.
 * For offline pages, PrepareBundle first extracts the base64 zip into a cached folder served under
 * the tinyshell.local virtual host.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;

namespace TinyShell
{
    /// <summary>
    /// 单页 EXE：打包后的程序读取自身末尾的 TSG1EXE! JSON 载荷，并以默认配置运行。
    /// </summary>
    public sealed class SinglePagePayload
    {
        /// <summary>
        /// Limit on the base64 text length of Bundle, checked in Validate.
        /// </summary>
        private const int MaxBundleChars = 90000000;

        /// <summary>
        /// Holds the page address for online mode; for offline mode Validate overwrites it with the
        /// virtual-host address of Entry.
        /// </summary>
        public string Url { get; set; } = "";
        public string Title { get; set; } = "小壳单页";
        public int Width { get; set; } = 1100;
        public int Height { get; set; } = 800;
        public bool TopMost { get; set; }
        public bool AutoStart { get; set; }
        /// <summary>entry html path inside bundle.</summary>
        public string Entry { get; set; } = "index.html";
        /// <summary>base64 zip bundle for offline HTML. Empty means network URL.</summary>
        public string Bundle { get; set; } = "";
        /// <summary>hash of bundle bytes used to validate cached extraction.</summary>
        public string BundleId { get; set; } = "";
        /// <summary>base64 图片（推荐 PNG），作为窗口图标</summary>
        public string Icon { get; set; } = "";
        [JsonIgnore]
        public bool IsOffline { get { return !string.IsNullOrWhiteSpace(Bundle); } }
        [JsonIgnore]
        public string Key
        {
            get
            {
                // Gives 12 hex chars of SHA-256 over Url, or over Url + "\n" + BundleId when a
                // bundle id exists. The same URL with a different bundle therefore gets a separate
                // data and cache folder, and the key is stable only after Validate has filled
                // BundleId.
                return Hash(Encoding.UTF8.GetBytes(BundleId.Length == 0 ? Url : Url + "\n" + BundleId)).Substring(0, 12);
            }
        }

        /// <summary>
        /// Normalizes the payload in place and throws InvalidOperationException on anything it
        /// cannot accept; both ReadFrom and BuildFrom call it, so stored payloads already carry the
        /// computed BundleId and Url.
        /// </summary>
        public void Validate()
        {
            Title = (Title ?? "").Trim();
            if (Title.Length == 0)
            {
                Title = "小壳单页";
            }
            if (Title.Length > 80)
            {
                // Titles are trimmed, default when blank, and cut to 80 chars.
                Title = Title.Substring(0, 80);
            }
            if (IsOffline)
            {
                if (Bundle.Length > MaxBundleChars)
                {
                    throw new InvalidOperationException("离线网页包超过 64 MB 上限");
                }
                // Leading slashes are removed so the entry stays relative to the virtual host
                // root, e.g. "/docs/index.html" becomes "docs/index.html".
                Entry = (Entry ?? "index.html").Trim().TrimStart('/');
                // Any ".." is refused outright, even inside a file name, so the entry cannot climb
                // out of the bundle root.
                if (Entry.Length == 0 || Entry.Contains("..") || Entry.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
                {
                    throw new InvalidOperationException("离线入口路径不合法");
                }
                if (!Entry.EndsWith(".html", StringComparison.OrdinalIgnoreCase) && !Entry.EndsWith(".htm", StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("离线入口必须是 .html / .htm 文件");
                }
                if (BundleId.Length == 0)
                {
                    try
                    {
                        // BundleId is filled only when empty, as the first 12 hex chars of SHA-256
                        // over the decoded zip bytes; this also surfaces bad base64 early.
                        BundleId = Hash(Convert.FromBase64String(Bundle)).Substring(0, 12);
                    }
                    catch (FormatException)
                    {
                        throw new InvalidOperationException("离线网页包不是有效的 Base64");
                    }
                }
                Url = new Uri(new Uri("https://tinyshell.local/"), Entry).AbsoluteUri;
            }
            else
            {
                Uri uri;
                if (!Uri.TryCreate(Url, UriKind.Absolute, out uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                {
                    throw new InvalidOperationException("单页 exe 只支持 http/https 网址，或带内嵌网页包的离线模式");
                }
            }

            // Sizes are clamped, not rejected: a width of 300 becomes 480 and a height of 9000
            // becomes 6000.
            Width = Math.Max(480, Math.Min(Width, 8000));
            Height = Math.Max(320, Math.Min(Height, 6000));
            // Icon and Splash limits count base64 characters, not decoded image bytes.
            if (Icon.Length > 2 * 1024 * 1024)
            {
                throw new InvalidOperationException("图标不能超过 2 MB");
            }
            if (Splash.Length > 4 * 1024 * 1024)
            {
                throw new InvalidOperationException("启动图不能超过 4 MB");
            }
            DownloadDir = (DownloadDir ?? "").Trim();
            if (DownloadDir.Length > 0 && !Path.IsPathRooted(DownloadDir))
            {
                // A relative download folder is resolved against the current working directory at
                // validation time, so the stored value is always absolute.
                DownloadDir = Path.GetFullPath(DownloadDir);
            }
        }

        /// <summary>Optional base64 image (recommended PNG) shown briefly as a splash at startup.</summary>
        public string Splash { get; set; } = "";

        /// <summary>Where the WebView2 puts downloaded files. Empty = user's Downloads folder.</summary>
        public string DownloadDir { get; set; } = "";

        /// <summary>
        /// Lowercase hex of SHA-256 without separators, 64 chars; callers take the first 12 for
        /// ids.
        /// </summary>
        public static string Hash(byte[] bytes)
        {
            return BitConverter.ToString(HashBytes(bytes)).Replace("-", "").ToLowerInvariant();
        }

        public static byte[] HashBytes(byte[] bytes)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                return sha.ComputeHash(bytes);
            }
        }
    }

    internal static class SinglePageStore
    {
        /// <summary>
        /// Footer is 32 bytes of payload hash, an 8-byte payload length, then the 8-byte magic.
        /// </summary>
        private const int FooterSize = 48;
        private static readonly byte[] Magic = Encoding.ASCII.GetBytes("TSG1EXE!");

        public static SinglePagePayload ReadSelf()
        {
            // Reads the payload appended to the executable now running; a plain build without a
            // footer returns null.
            return ReadFrom(Application.ExecutablePath);
        }

        public static SinglePagePayload ReadFrom(string path)
        {
            try
            {
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    long length = stream.Length;
                    // A file must hold the 48-byte footer plus at least 2 payload bytes (the
                    // smallest JSON object, "{}").
                    if (length < FooterSize + 2)
                    {
                        return null;
                    }

                    stream.Seek(length - Magic.Length, SeekOrigin.Begin);
                    var magic = new byte[Magic.Length];
                    ReadExact(stream, magic);
                    if (!magic.SequenceEqual(Magic))
                    {
                        return null;
                    }

                    // The length sits just before the magic and is read in BitConverter's machine
                    // byte order, matching how BuildFrom wrote it.
                    stream.Seek(length - Magic.Length - 8, SeekOrigin.Begin);
                    long payloadLength = ReadInt64(stream);
                    // Rejects lengths that would start the payload before the file begins, e.g.
                    // for a 1000-byte file anything above 952.
                    if (payloadLength <= 0 || payloadLength > length - FooterSize)
                    {
                        return null;
                    }

                    // With length L and payload length P, the layout is payload at L-48-P, hash
                    // right after it, then length and magic.
                    long payloadStart = length - FooterSize - payloadLength;
                    stream.Seek(payloadStart, SeekOrigin.Begin);
                    var payload = new byte[payloadLength];
                    ReadExact(stream, payload);

                    var expectedHash = new byte[32];
                    ReadExact(stream, expectedHash);
                    // A hash mismatch, bad JSON or a failed Validate all end as null, so the
                    // caller just sees "no single-page payload".
                    if (!SinglePagePayload.HashBytes(payload).SequenceEqual(expectedHash))
                    {
                        Log.Write("single page payload hash mismatch, ignoring");
                        return null;
                    }

                    var data = Encoding.UTF8.GetString(payload);
                    var single = JsonConvert.DeserializeObject<SinglePagePayload>(data, AppConfig.JsonSettings);
                    if (single == null)
                    {
                        return null;
                    }

                    single.Validate();
                    return single;
                }
            }
            catch (Exception e)
            {
                // ReadExact's EndOfStreamException and Validate's errors also land here.
                Log.Write("single page payload unreadable: " + e.Message);
                return null;
            }
        }

        public static string Build(SinglePagePayload payload, string outputPath)
        {
            return BuildFrom(Application.ExecutablePath, payload, outputPath);
        }

        /// <summary>
        /// Zips a folder to a temp file and returns it as base64. The 64 MB check is on compressed
        /// bytes, and the temp zip is removed even when zipping or the size check throws.
        /// </summary>
        public static string BuildBundle(string folder)
        {
            string zip = Path.Combine(Path.GetTempPath(), "tinyshell-pack-" + Guid.NewGuid().ToString("N") + ".zip");
            try
            {
                // The last argument is false, so folder contents sit at the zip root rather than
                // under the folder's own name.
                ZipFile.CreateFromDirectory(folder, zip, CompressionLevel.Optimal, false);
                var size = new FileInfo(zip).Length;
                if (size > 64L * 1024 * 1024)
                {
                    throw new InvalidOperationException("网页目录压缩后超过 64 MB 上限");
                }
                return Convert.ToBase64String(File.ReadAllBytes(zip));
            }
            finally
            {
                if (File.Exists(zip))
                {
                    File.Delete(zip);
                }
            }
        }

        /// <summary>
        /// Extracts an offline bundle into DataRoot\single\&lt;Key&gt;\web and returns that folder.
        /// A ".ready" marker holding BundleId makes later launches reuse the folder without
        /// unzipping. Extraction goes to a sibling ".tmp" folder that replaces the old one only
        /// after every entry succeeds. The marker is written last, so an interrupted run leaves no
        /// marker and is redone next time.
        /// </summary>
        public static string PrepareBundle(SinglePagePayload payload)
        {
            if (!payload.IsOffline)
            {
                throw new InvalidOperationException("这不是离线网页包");
            }
            var root = Path.Combine(ShellPaths.DataRoot, "single", payload.Key, "web");
            var marker = Path.Combine(root, ".ready");
            if (File.Exists(marker) && File.ReadAllText(marker).Trim() == payload.BundleId)
            {
                return root;
            }

            var temp = root + ".tmp";
            var zip = root + ".zip";
            try
            {
                if (Directory.Exists(temp))
                {
                    Directory.Delete(temp, true);
                }
                Directory.CreateDirectory(temp);
                // Decodes the bundle to a sibling zip file so ZipFile can open it from disk.
                File.WriteAllBytes(zip, Convert.FromBase64String(payload.Bundle));

                var tempFull = Path.GetFullPath(temp);
                // Appending the separator keeps a sibling such as "web.tmp2" from passing the
                // prefix test.
                var tempPrefix = tempFull + Path.DirectorySeparatorChar;
                using (var archive = ZipFile.OpenRead(zip))
                {
                    foreach (var entry in archive.Entries)
                    {
                        var target = Path.GetFullPath(Path.Combine(temp, entry.FullName));
                        // Each entry's resolved full path must stay under the temp folder; one
                        // entry like "../x" aborts the whole extraction with InvalidDataException.
                        if (!target.StartsWith(tempPrefix, StringComparison.OrdinalIgnoreCase))
                        {
                            throw new InvalidDataException("离线包包含越界路径：" + entry.FullName);
                        }
                        // Zip directory entries end with "/" and have no data to extract.
                        if (entry.FullName.EndsWith("/", StringComparison.Ordinal))
                        {
                            Directory.CreateDirectory(target);
                        }
                        else
                        {
                            // Parent folders are created because zips need not list them as
                            // separate entries.
                            Directory.CreateDirectory(Path.GetDirectoryName(target));
                            entry.ExtractToFile(target, true);
                        }
                    }
                }

                if (Directory.Exists(root))
                {
                    Directory.Delete(root, true);
                }
                // After a successful move the temp folder no longer exists, so the finally block
                // only cleans up after failures.
                Directory.Move(temp, root);
                File.WriteAllText(marker, payload.BundleId);
                return root;
            }
            finally
            {
                if (File.Exists(zip))
                {
                    File.Delete(zip);
                }
                if (Directory.Exists(temp))
                {
                    Directory.Delete(temp, true);
                }
            }
        }

        /// <summary>
        /// Writes a single-page program from sourcePath to outputPath and returns the payload hash
        /// in hex. The source executable is copied whole, so a source that already carries a footer
        /// still works: readers use only the last footer, which is the one appended here.
        /// </summary>
        public static string BuildFrom(string sourcePath, SinglePagePayload payload, string outputPath)
        {
            payload.Validate();
            var payloadBytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(payload, AppConfig.JsonSettings));
            var payloadHash = SinglePagePayload.Hash(payloadBytes);
            var sourceFullPath = Path.GetFullPath(sourcePath);
            var outputFullPath = Path.GetFullPath(outputPath);
            // Comparison ignores case, matching Windows paths.
            if (string.Equals(sourceFullPath, outputFullPath, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("不能覆盖正在运行的小壳主程序");
            }

            // The new file is assembled under "<output>.tmp" and only swapped in when fully
            // written, so a failed write never leaves a half-built program at the target name.
            var temp = outputFullPath + ".tmp";
            var directory = Path.GetDirectoryName(outputFullPath);
            Directory.CreateDirectory(directory);
            File.Copy(sourceFullPath, temp, true);
            using (var output = new FileStream(temp, FileMode.Append, FileAccess.Write, FileShare.None))
            {
                output.Write(payloadBytes, 0, payloadBytes.Length);

                // Converts the 64-char hex hash back to the 32 raw bytes ReadFrom compares
                // against.
                var hashBytes = HexToBytes(payloadHash);
                output.Write(hashBytes, 0, hashBytes.Length);
                // Order must match ReadFrom: payload, hash, 8-byte length, magic last.
                output.Write(BitConverter.GetBytes((long)payloadBytes.Length), 0, 8);
                output.Write(Magic, 0, Magic.Length);
            }

            Directory.CreateDirectory(Path.GetDirectoryName(outputFullPath));
            if (File.Exists(outputFullPath))
            {
                File.Delete(outputFullPath);
            }
            File.Move(temp, outputFullPath);

            // The sidecar ".sha256" uses "hash  filename" layout, but the hash is of the JSON
            // payload, not of the whole program file.
            var stamp = Path.ChangeExtension(outputFullPath, ".sha256");
            File.WriteAllText(stamp, payloadHash + "  " + Path.GetFileName(outputFullPath) + Environment.NewLine, new UTF8Encoding(false));
            Log.Write("single exe exported: " + outputFullPath);
            return payloadHash;
        }

        private static long ReadInt64(Stream stream)
        {
            var buffer = new byte[8];
            ReadExact(stream, buffer);
            return BitConverter.ToInt64(buffer, 0);
        }

        /// <summary>
        /// Stream.Read may return fewer bytes than asked, so this loops until the buffer is full
        /// and treats a zero read as a truncated file.
        /// </summary>
        private static void ReadExact(Stream stream, byte[] buffer)
        {
            int offset = 0;
            while (offset < buffer.Length)
            {
                int read = stream.Read(buffer, offset, buffer.Length - offset);
                if (read <= 0)
                {
                    throw new EndOfStreamException("单页 exe 尾部数据不完整");
                }
                offset += read;
            }
        }

        /// <summary>
        /// Two hex chars per byte; an odd trailing char is ignored by the integer division.
        /// </summary>
        private static byte[] HexToBytes(string value)
        {
            var bytes = new byte[value.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Convert.ToByte(value.Substring(i * 2, 2), 16);
            }
            return bytes;
        }
    }

    /// <summary>
    /// 单页窗口：把一个 URL 包成独立进程；顶部不带标签栏，
    /// 使用独立的 WebView2 用户数据目录，与主管理器互不影响。
    /// </summary>
    public sealed class SinglePageWindow : Form
    {
        private readonly SinglePagePayload _payload;
        private readonly WebView2 _view = new WebView2();
        private Form _splash;

        /// <summary>
        /// Sets up the window from the payload; WebView2 work waits for the Shown event so the
        /// window is on screen before the slower startup begins.
        /// </summary>
        public SinglePageWindow(SinglePagePayload payload)
        {
            _payload = payload;
            Text = payload.Title;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(payload.Width, payload.Height);
            MinimumSize = new Size(480, 320);
            BackColor = Color.FromArgb(10, 12, 15);
            DoubleBuffered = true;
            TopMost = payload.TopMost;
            try
            {
                if (!string.IsNullOrWhiteSpace(payload.Icon))
                {
                    // A bad or missing custom icon falls back to the executable's own icon; any
                    // icon error is swallowed and leaves the default form icon.
                    Icon = DecodeIcon(payload.Icon) ?? Icon.ExtractAssociatedIcon(Application.ExecutablePath);
                }
                else
                {
                    Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
                }
            }
            catch
            {
            }

            _view.Dock = DockStyle.Fill;
            _view.DefaultBackgroundColor = Color.FromArgb(10, 12, 15);
            Controls.Add(_view);
            // Async void-style handler: exceptions are caught inside StartAsync, since nothing
            // awaits this lambda.
            Shown += async (_, __) => await StartAsync();
            FormClosed += (_, __) =>
            {
                // Closes the splash if the window closes while the splash delay is still running.
                try { if (_splash != null) _splash.Close(); }
                catch { }
            };

            if (payload.AutoStart)
            {
                try
                {
                    // Registers a per-user Run entry named "single-" plus Key and quoting the
                    // path, so paths with spaces launch correctly; failure only logs.
                    Startup.Enable("single-" + payload.Key, "\"" + Application.ExecutablePath + "\"");
                }
                catch (Exception e)
                {
                    Log.Write("single autostart failed: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Shows the optional splash, then creates a WebView2 environment in this page's own data
        /// folder and applies settings and a download redirect. For offline pages it maps the
        /// extracted bundle to the virtual host, installs navigation guards, and finally loads Url.
        /// Any failure is logged and shown in a message box naming the log file.
        /// </summary>
        private async Task StartAsync()
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(_payload.Splash))
                {
                    ShowSplash();
                    // Render splash instantly, then allow WebView2 to navigate.
                    await Task.Delay(1200);
                    if (_splash != null)
                    {
                        _splash.Close();
                    }
                    _splash = null;
                }

                // Keyed by payload Key, so each packed page keeps its own cookies and storage
                // apart from other pages and from the main tool.
                var userData = Path.Combine(ShellPaths.DataRoot, "single", _payload.Key, "webview");
                Directory.CreateDirectory(userData);
                var env = await CoreWebView2Environment.CreateAsync(null, userData, null);
                await _view.EnsureCoreWebView2Async(env);
                var core = _view.CoreWebView2;
                core.Settings.AreDefaultContextMenusEnabled = true;
                core.Settings.AreDevToolsEnabled = false;
                core.Settings.IsStatusBarEnabled = false;
                core.Settings.IsZoomControlEnabled = true;

                if (!string.IsNullOrWhiteSpace(_payload.DownloadDir))
                {
                    try
                    {
                        Directory.CreateDirectory(_payload.DownloadDir);
                    }
                    catch
                    {
                    }
                    core.DownloadStarting += (_, e) =>
                    {
                        try
                        {
                            // If the folder could not be created or was removed, WebView2's
                            // default location is kept.
                            if (!Directory.Exists(_payload.DownloadDir))
                            {
                                return;
                            }
                            // Only the suggested file name is kept and moved into DownloadDir; a
                            // blank name becomes "download".
                            var name = Path.GetFileName(e.ResultFilePath);
                            if (string.IsNullOrWhiteSpace(name))
                            {
                                name = "download";
                            }
                            e.ResultFilePath = Path.Combine(_payload.DownloadDir, name);
                        }
                        catch (Exception x)
                        {
                            Log.Write("download path failed: " + x.Message);
                        }
                    };
                }

                if (_payload.IsOffline)
                {
                    // Must finish before the first navigation, since the virtual host would
                    // otherwise point at nothing.
                    var local = SinglePageStore.PrepareBundle(_payload);
                    core.SetVirtualHostNameToFolderMapping("tinyshell.local", local, CoreWebView2HostResourceAccessKind.Allow);
                    Log.Write("single page bundle ready: " + local);
                }

                core.NewWindowRequested += (_, e) =>
                {
                    // Popups never open a second WebView2 window: offline links to the bundle load
                    // in this view, and everything else goes to Shell.OpenExternal.
                    e.Handled = true;
                    if (_payload.IsOffline && e.Uri.StartsWith("https://tinyshell.local/", StringComparison.OrdinalIgnoreCase))
                    {
                        core.Navigate(e.Uri);
                        return;
                    }
                    Shell.OpenExternal(e.Uri);
                };
                core.NavigationStarting += (_, e) =>
                {
                    if (_payload.IsOffline)
                    {
                        // Offline pages may only navigate within tinyshell.local; other http/https
                        // targets go to Shell.OpenExternal and any other scheme is simply
                        // cancelled.
                        if (!e.Uri.StartsWith("https://tinyshell.local/", StringComparison.OrdinalIgnoreCase))
                        {
                            e.Cancel = true;
                            Uri external;
                            if (Uri.TryCreate(e.Uri, UriKind.Absolute, out external) && (external.Scheme == Uri.UriSchemeHttp || external.Scheme == Uri.UriSchemeHttps))
                            {
                                Shell.OpenExternal(e.Uri);
                            }
                        }
                        return;
                    }
                    Uri uri;
                    // Online pages may navigate anywhere over http/https but never to other
                    // schemes.
                    if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                    {
                        e.Cancel = true;
                    }
                };
                core.Navigate(_payload.Url);
            }
            catch (Exception e)
            {
                Log.Write("single page webview failed: " + e);
                MessageBox.Show(this, "网页内核启动失败：\n" + e.Message + "\n\n日志：" + Log.FilePath,
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void ShowSplash()
        {
            try
            {
                // GDI+ needs the source stream alive for an Image, so a Bitmap copy is handed to
                // the PictureBox before the stream is disposed.
                using (var ms = new MemoryStream(Convert.FromBase64String(_payload.Splash)))
                using (var image = Image.FromStream(ms))
                {
                    var splash = new Form
                    {
                        FormBorderStyle = FormBorderStyle.None,
                        StartPosition = FormStartPosition.CenterScreen,
                        ShowInTaskbar = false,
                        TopMost = true,
                        BackColor = Color.FromArgb(10, 12, 15),
                        ClientSize = new Size(_payload.Width, _payload.Height)
                    };
                    var pic = new PictureBox
                    {
                        Dock = DockStyle.Fill,
                        SizeMode = PictureBoxSizeMode.Zoom,
                        Image = new Bitmap(image)
                    };
                    splash.Controls.Add(pic);
                    splash.Show();
                    _splash = splash;
                }
            }
            catch (Exception e)
            {
                Log.Write("splash failed: " + e.Message);
            }
        }

        private static Icon DecodeIcon(string base64)
        {
            try
            {
                // Accepts any GDI+ readable image, turns it into an HICON and copies it at 32x32;
                // null on any failure lets the caller fall back.
                var bytes = Convert.FromBase64String(base64);
                using (var ms = new MemoryStream(bytes))
                using (var bmp = new Bitmap(ms))
                using (var ico = Icon.FromHandle(bmp.GetHicon()))
                {
                    return new Icon(ico, 32, 32);
                }
            }
            catch
            {
                return null;
            }
        }
    }
}
