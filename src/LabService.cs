/*
 * The lab page's jobs behind one object that ShellWindow creates with its data folder and disposes
 * on close: a read-only HTTP share of a folder for phones on the LAN (HttpListener), speech to text
 * through whisper.cpp's command-line program, hardware facts (WMI where Windows has it, else what
 * .NET itself knows), barcode and QR reading with ZXing, a plain HTTP client for the debugger, the
 * syncthing program as a child process with its home under the data folder, speech through
 * System.Speech, Ollama's HTTP API, and a short newest-first list of events the shell raises.
 * Programs are looked up beside the exe under tools/ first, then on PATH. Answers are JSON shown to
 * the page as they are; failures throw with a Chinese message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Speech.Synthesis;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using ZXing;

namespace TinyShell
{
    /// <summary>
    /// Holds two independent background jobs (the LAN listener and the syncthing child) plus a
    /// lazily made speech synthesizer. Their shared fields are read and swapped under _gate, while
    /// slow work such as stopping a listener or killing a process runs outside it. Dispose stops
    /// all three.
    /// </summary>
    internal sealed class LabService : IDisposable
    {
        /// <summary>
        /// Cap on the event list. RaiseEvent trims everything past this index after each insert.
        /// </summary>
        private const int MaxEvents = 50;
        /// <summary>
        /// One client shared by every call. Its own timeout is infinite, so each caller sets its
        /// limit with a CancellationTokenSource: 100 seconds for the debugger, 15 seconds or 10
        /// minutes for Ollama.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        /// <summary>
        /// Windows is detected by its path separator. This picks the ".exe" suffix in FindProgram
        /// and case-insensitive path comparison in Serve.
        /// </summary>
        private static readonly bool IsWindows = Path.DirectorySeparatorChar == '\\';
        /// <summary>
        /// Content types for the LAN share, keyed by extension without regard to case, so ".JPG"
        /// and ".jpg" both give image/jpeg. Any other extension is served as
        /// application/octet-stream.
        /// </summary>
        private static readonly Dictionary<string, string> Mime = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [".html"] = "text/html; charset=utf-8", [".htm"] = "text/html; charset=utf-8", [".txt"] = "text/plain; charset=utf-8",
            [".json"] = "application/json", [".png"] = "image/png", [".jpg"] = "image/jpeg", [".jpeg"] = "image/jpeg",
            [".gif"] = "image/gif", [".webp"] = "image/webp", [".svg"] = "image/svg+xml", [".pdf"] = "application/pdf",
            [".mp3"] = "audio/mpeg", [".wav"] = "audio/wav", [".mp4"] = "video/mp4",
        };

        /// <summary>
        /// Root for the syncthing home and the folder searched for whisper models.
        /// </summary>
        private readonly string _dataDir;
        /// <summary>
        /// Guards _events and the LAN and syncthing fields, which the page's calls and background
        /// threads may reach at once.
        /// </summary>
        private readonly object _gate = new object();
        /// <summary>
        /// Newest first: index 0 is the latest event.
        /// </summary>
        private readonly List<JObject> _events = new List<JObject>();
        private HttpListener _lan;
        private string _lanFolder;
        private int _lanPort;
        /// <summary>
        /// Holds the addresses shown to the page. StopLan resets it to empty, while _lanFolder and
        /// _lanPort keep their last values, so a stopped share still reports them with
        /// running=false.
        /// </summary>
        private JArray _lanUrls = new JArray();
        private Process _syncthing;
        private string _syncthingGui;
        private SpeechSynthesizer _speech;

        public LabService(string dataDir)
        {
            _dataDir = dataDir;
        }

        /// <summary>
        /// Deep clones leave the caller with a snapshot it can change without touching the shared
        /// list.
        /// </summary>
        public JObject GetStatus()
        {
            lock (_gate)
                return new JObject { ["lan"] = LanState(), ["syncthing"] = SyncthingState(), ["events"] = new JArray(_events.Select(e => e.DeepClone())) };
        }

        /// <summary>
        /// Called from the shell. It records the event under the lock and writes the log line
        /// outside it.
        /// </summary>
        public void RaiseEvent(string kind, string title, string url, string detail)
        {
            lock (_gate)
            {
                // The local time is stored as text so the page can show it as it is.
                _events.Insert(0, new JObject { ["time"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), ["kind"] = kind, ["title"] = title, ["url"] = url, ["detail"] = detail });
                // With 51 entries this removes one item at index 50, the oldest, which keeps the
                // newest 50.
                if (_events.Count > MaxEvents) _events.RemoveRange(MaxEvents, _events.Count - MaxEvents);
            }
            Log.Write("lab event " + kind + ": " + title + " " + detail);
        }

        // ---- LAN share ----

        private JObject LanState() => new JObject { ["running"] = _lan != null, ["folder"] = _lanFolder, ["port"] = _lanPort, ["urls"] = _lanUrls.DeepClone() };

        /// <summary>
        /// Validates first, so a bad folder or port leaves a running share untouched. After that it
        /// always replaces any share already running.
        /// </summary>
        public JObject StartLan(string folder, int port)
        {
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) throw new InvalidOperationException("文件夹不存在：" + folder);
            if (port < 1 || port > 65535) throw new InvalidOperationException("端口要在 1 到 65535 之间");
            // Frees the old listener, which may hold the same port, before the new one binds.
            StopLan();
            // The root is made absolute because Serve compares every resolved request path against
            // it as a string prefix.
            var root = Path.GetFullPath(folder);
            // "+" takes every address of this machine (Windows wants admin or a URL ACL for it);
            // failing that only this machine can open the share.
            HttpListener listener = null;
            // Becomes true after the first prefix fails. A failure while it is already true means
            // even localhost could not bind, and that is reported to the page.
            bool localOnly = false;
            foreach (var prefix in new[] { "http://+:" + port + "/", "http://localhost:" + port + "/" })
            {
                listener = new HttpListener();
                listener.Prefixes.Add(prefix);
                // The loop is left only by this break or by the throw below, so a started listener
                // is always in hand after it.
                try { listener.Start(); break; }
                catch (Exception ex) when (ex is HttpListenerException || ex is SocketException)
                {
                    Log.Write("lan share " + prefix + ": " + ex.Message);
                    // A listener that failed to start is closed before the next prefix gets a
                    // fresh one.
                    try { listener.Close(); } catch { }
                    if (localOnly) throw new InvalidOperationException("端口 " + port + " 无法使用：" + ex.Message);
                    localOnly = true;
                }
            }
            var urls = new JArray(localOnly ? new[] { "http://localhost:" + port + "/" }
                : LocalIPv4().Concat(new[] { "127.0.0.1" }).Select(ip => "http://" + ip + ":" + port + "/").ToArray());
            lock (_gate)
            {
                _lan = listener;
                _lanFolder = root;
                _lanPort = port;
                _lanUrls = urls;
            }
            // Not awaited. The loop runs until StopLan stops this listener, because
            // GetContextAsync then throws.
            _ = AcceptLoopAsync(listener, root);
            Log.Write("lan share started: " + root + " on " + string.Join(" ", urls));
            var state = LanState();
            // The message tells the user how to reach the share: the admin command that grants the
            // "+" prefix, or how to open a URL from a phone.
            state["message"] = localOnly
                ? "只有本机能打开。要让手机访问，请以管理员身份运行一次：netsh http add urlacl url=http://+:" + port + "/ user=Everyone"
                : "手机和电脑连同一个局域网，在手机浏览器里打开上面任意一个地址";
            return state;
        }

        /// <summary>
        /// Also called by StartLan and Dispose. It is harmless when nothing is running.
        /// </summary>
        public JObject StopLan()
        {
            HttpListener listener;
            lock (_gate)
            {
                // The listener is taken out under the lock and stopped outside it, so status reads
                // are not held up while it shuts down.
                listener = _lan;
                _lan = null;
                _lanUrls = new JArray();
            }
            if (listener != null)
            {
                // Stop and Close make the pending GetContextAsync in AcceptLoopAsync fail, which
                // ends that loop.
                try { listener.Stop(); listener.Close(); } catch (Exception ex) { Log.Write("lan share stop: " + ex.Message); }
                Log.Write("lan share stopped");
            }
            lock (_gate) return LanState();
        }

        /// <summary>
        /// Collects the IPv4 addresses of interfaces that are up and not loopback, deduplicated.
        /// Any failure while enumerating gives an empty list, and the share then lists only
        /// 127.0.0.1.
        /// </summary>
        private static IEnumerable<string> LocalIPv4()
        {
            try
            {
                return NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus != OperationalStatus.Down && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(a => a.Address)
                    .Where(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a)).Select(a => a.ToString()).Distinct().ToList();
            }
            catch (Exception ex)
            {
                Log.Write("lan addresses: " + ex.Message);
                return new string[0];
            }
        }

        /// <summary>
        /// Static and bound to one listener, so a loop left over from an earlier share never serves
        /// for a newer one.
        /// </summary>
        private static async Task AcceptLoopAsync(HttpListener listener, string root)
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                // Any error here, which includes the one raised when the listener stops, ends the
                // loop quietly.
                try { ctx = await listener.GetContextAsync().ConfigureAwait(false); }
                catch { return; }
                // Each request runs on the thread pool, so a slow download does not hold up
                // accepting the next one.
                _ = Task.Run(() => Serve(ctx, root));
            }
        }

        /// <summary>
        /// Maps the URL path onto the shared folder and answers with a listing, a file, a redirect
        /// or an error status. Every branch closes or aborts the response itself.
        /// </summary>
        private static void Serve(HttpListenerContext ctx, string root)
        {
            var (req, resp) = (ctx.Request, ctx.Response);
            try
            {
                var urlPath = req.Url.AbsolutePath;
                // The path is unescaped and its slashes become the local separator. GetFullPath
                // then resolves "." and ".." segments before the containment test below.
                var full = Path.GetFullPath(Path.Combine(root, Uri.UnescapeDataString(urlPath).TrimStart('/').Replace('/', Path.DirectorySeparatorChar)));
                // Both sides end with a separator, so root "/data/share" does not match
                // "/data/share2/x". The root itself, "/data/share" plus the separator, equals
                // rootSep and passes.
                var rootSep = root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                // Only GET and HEAD are answered. Any other method gets 405.
                if (req.HttpMethod != "GET" && req.HttpMethod != "HEAD") Reply(resp, 405, "只读共享，只能下载");
                else if (!(full + Path.DirectorySeparatorChar).StartsWith(rootSep, IsWindows ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
                    Reply(resp, 403, "不在共享的文件夹里");
                else if (Directory.Exists(full))
                {
                    // The listing uses relative links, so a folder asked for without a trailing
                    // slash is redirected to the slash form first. Otherwise "a.txt" would resolve
                    // against the parent. The parent link is left out only at "/".
                    if (urlPath.EndsWith("/")) Reply(resp, 200, Listing(full, urlPath != "/"), "text/html; charset=utf-8");
                    else { resp.Redirect(urlPath + "/"); resp.Close(); }
                }
                else if (File.Exists(full))
                {
                    // FileShare.ReadWrite lets a file that another program still has open for
                    // writing be served.
                    using (var fs = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        resp.ContentType = Mime.TryGetValue(Path.GetExtension(full), out var type) ? type : "application/octet-stream";
                        // The length is set from the file even for HEAD, which then sends no body.
                        resp.ContentLength64 = fs.Length;
                        if (req.HttpMethod == "GET") fs.CopyTo(resp.OutputStream);
                    }
                    resp.Close();
                }
                else Reply(resp, 404, "没有这个文件");
            }
            catch (Exception ex)
            {
                Log.Write("lan share request: " + ex.Message);
                // Once headers or part of a body may have been sent, a status can no longer be
                // changed, so the connection is dropped instead.
                try { resp.Abort(); } catch { }
            }
        }

        /// <summary>
        /// Writes a small text or HTML body and closes the response.
        /// </summary>
        private static void Reply(HttpListenerResponse resp, int status, string text, string type = "text/plain; charset=utf-8")
        {
            // Content-Length counts UTF-8 bytes, not characters. Each Chinese character in these
            // messages takes 3 bytes.
            var bytes = Encoding.UTF8.GetBytes(text);
            resp.StatusCode = status;
            resp.ContentType = type;
            resp.ContentLength64 = bytes.Length;
            resp.OutputStream.Write(bytes, 0, bytes.Length);
            resp.Close();
        }

        /// <summary>
        /// Builds a small mobile-friendly HTML page: an optional parent link, then folders, then
        /// files, each group sorted by name without regard to case.
        /// </summary>
        private static string Listing(string dir, bool hasParent)
        {
            var info = new DirectoryInfo(dir);
            var sb = new StringBuilder("<!doctype html><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width\"><title>")
                .Append(WebUtility.HtmlEncode(info.Name)).Append("</title><style>body{font:16px sans-serif}li{margin:10px 0}</style><h3>小壳工作台 · ")
                .Append(WebUtility.HtmlEncode(info.Name)).Append("</h3><ul>");
            // Left out at the share root, where "../" would lead outside the share.
            if (hasParent) sb.Append("<li><a href=\"../\">⬆ 上一级</a>");
            // Names are URL-escaped inside href and HTML-encoded as text, so names with spaces,
            // "#" or "<" still link and display correctly.
            foreach (var d in info.GetDirectories().OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase))
                sb.Append("<li>📁 <a href=\"").Append(Uri.EscapeDataString(d.Name)).Append("/\">").Append(WebUtility.HtmlEncode(d.Name)).Append("/</a>");
            // Sizes are shown in KB with up to two decimals. For example 1536 bytes gives "1.5 KB"
            // and 1000 bytes gives "0.98 KB".
            foreach (var f in info.GetFiles().OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase))
                sb.Append("<li><a href=\"").Append(Uri.EscapeDataString(f.Name)).Append("\">").Append(WebUtility.HtmlEncode(f.Name))
                  .Append("</a> <small>").Append((f.Length / 1024.0).ToString("0.##")).Append(" KB</small>");
            return sb.Append("</ul>").ToString();
        }

        // ---- speech to text (whisper.cpp) ----

        public async Task<JObject> TranscribeAsync(string path)
        {
            // Checks for the audio file first, then the program. Each missing piece fails with its
            // own message.
            if (!File.Exists(path)) throw new InvalidOperationException("音频文件不存在：" + path);
            // Accepts any of three executable names under tools/whisper or tools/, and only
            // whisper-cli on PATH.
            var program = FindProgram("whisper", new[] { "whisper-cli", "main", "whisper" }, "whisper-cli")
                ?? throw new InvalidOperationException("没有找到 whisper.cpp 的命令行程序：请把 whisper-cli 放到程序目录的 tools/whisper 下，或放进 PATH");
            // The program runs in its own folder, where libraries beside it can be found.
            var programDir = Path.GetDirectoryName(program);
            // Uses the first ggml*.bin in the data folder by case-insensitive name. The -m option
            // is passed only when such a file exists.
            var model = Directory.GetFiles(_dataDir, "ggml*.bin").OrderBy(f => f, StringComparer.OrdinalIgnoreCase).FirstOrDefault();
            var watch = Stopwatch.StartNew();
            // Besides the input file, the arguments ask whisper.cpp for automatic language
            // detection and no timestamps, so standard output carries only the text.
            var (code, output, error) = await RunAsync(program, (model != null ? "-m " + ShortcutService.Quote(model) + " " : "") + "-f " + ShortcutService.Quote(path) + " -l auto -nt", programDir).ConfigureAwait(false);
            // A failure reports the exit code and the last three non-empty lines of standard
            // error, kept in their original order.
            if (code != 0)
                throw new InvalidOperationException("whisper 转写失败（退出码 " + code + "）：" + string.Join("\n", error.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).Reverse().Take(3).Reverse()));
            // The result is the non-empty lines of output, trimmed and joined by newlines.
            var text = string.Join("\n", output.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0));
            Log.Write("transcribed " + path + " with " + program + " in " + watch.ElapsedMilliseconds + " ms");
            return new JObject { ["text"] = text, ["ms"] = watch.ElapsedMilliseconds, ["program"] = program, ["model"] = model };
        }

        // ---- hardware ----

        public JObject GetHardware()
        {
            // Only ready fixed, removable and network drives with a nonzero size are listed. A
            // drive that throws while being read is logged and skipped, and the other drives are
            // still listed.
            var disks = new JArray();
            foreach (var d in DriveInfo.GetDrives())
            {
                try
                {
                    if (d.IsReady && d.TotalSize > 0 && (d.DriveType == DriveType.Fixed || d.DriveType == DriveType.Removable || d.DriveType == DriveType.Network))
                        disks.Add(new JObject { ["name"] = d.Name, ["type"] = d.DriveType.ToString(), ["format"] = d.DriveFormat, ["totalBytes"] = d.TotalSize, ["freeBytes"] = d.AvailableFreeSpace });
                }
                catch (Exception ex) { Log.Write("drive " + d.Name + ": " + ex.Message); }
            }
            // The .NET facts (OS version, bitness, machine name, runtime, processor count) are
            // always present. Each WMI part carries its own available flag, so one failing query
            // does not hide the rest.
            return new JObject
            {
                ["os"] = new JObject
                {
                    ["version"] = Environment.OSVersion.VersionString, ["is64Bit"] = Environment.Is64BitOperatingSystem, ["machine"] = Environment.MachineName,
                    ["clr"] = Environment.Version.ToString(), ["details"] = Wmi("Win32_OperatingSystem", "Caption", "Version", "BuildNumber", "OSArchitecture"),
                },
                ["cpu"] = new JObject
                {
                    ["logicalProcessors"] = Environment.ProcessorCount,
                    ["details"] = Wmi("Win32_Processor", "Name", "NumberOfCores", "NumberOfLogicalProcessors", "MaxClockSpeed"),
                },
                ["memory"] = Wmi("Win32_OperatingSystem", "TotalVisibleMemorySize", "FreePhysicalMemory"),
                ["gpu"] = Wmi("Win32_VideoController", "Name", "AdapterRAM", "DriverVersion", "VideoModeDescription"),
                ["disks"] = disks,
            };
        }

        /// <summary>One WMI class as {available, items}; where the system has no WMI (Mono throws
        /// NotImplementedException) the part answers available=false with the reason.</summary>
        private static JObject Wmi(string className, params string[] props)
        {
            // Any exception, whatever its type, becomes available=false with the exception's type
            // name as the reason.
            try { return new JObject { ["available"] = true, ["items"] = QueryWmi(className, props) }; }
            catch (Exception ex) { return new JObject { ["available"] = false, ["reason"] = "本系统取不到（WMI 不可用：" + ex.GetType().Name + "）" }; }
        }

        /// <summary>
        /// Keeps the System.Management types out of Wmi's compiled body, so a failure to load them
        /// is raised by this call inside Wmi's try and not while Wmi itself is being compiled.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static JArray QueryWmi(string className, string[] props)
        {
            // Returns one object per WMI instance, holding exactly the requested properties. A
            // property with no value becomes JSON null.
            var items = new JArray();
            using (var searcher = new ManagementObjectSearcher("SELECT " + string.Join(",", props) + " FROM " + className))
            using (var results = searcher.Get())
                foreach (ManagementBaseObject mo in results)
                    using (mo)
                        items.Add(new JObject(props.Select(p => new JProperty(p, mo[p] == null ? JValue.CreateNull() : JToken.FromObject(mo[p])))));
            return items;
        }

        // ---- barcodes ----

        public JObject ScanBarcode(string path)
        {
            // Returns found=false when nothing decodes. It throws only when the file is missing or
            // cannot be read as an image.
            if (!File.Exists(path)) throw new InvalidOperationException("图片不存在：" + path);
            // A loading failure is turned into a message here, so the using block below disposes
            // only a bitmap that was actually created.
            Bitmap bitmap;
            try { bitmap = new Bitmap(path); }
            catch (Exception ex) { throw new InvalidOperationException("无法读取这张图片：" + ex.Message); }
            using (bitmap)
            {
                // AutoRotate and TryHarder spend more time so that rotated or poor-quality codes
                // can still be found.
                var reader = new BarcodeReader { AutoRotate = true };
                reader.Options.TryHarder = true;
                var result = reader.Decode(bitmap);
                return result == null
                    ? new JObject { ["found"] = false, ["message"] = "图片里没有识别到条码或二维码" }
                    : new JObject { ["found"] = true, ["text"] = result.Text, ["format"] = result.BarcodeFormat.ToString() };
            }
        }

        // ---- HTTP debugger ----

        public async Task<JObject> HttpRequestAsync(string method, string url, Dictionary<string, string> headers, string body)
        {
            // Only absolute http and https URLs are accepted. Other schemes are refused before any
            // request is made.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != "http" && uri.Scheme != "https"))
                throw new InvalidOperationException("只支持 http:// 或 https:// 地址：" + url);
            // An empty method means GET, and others are trimmed and uppercased, so " post" is sent
            // as POST.
            method = string.IsNullOrWhiteSpace(method) ? "GET" : method.Trim().ToUpperInvariant();
            // Each request gets its own 100-second limit, because the shared client never times
            // out by itself.
            using (var req = new HttpRequestMessage(new HttpMethod(method), uri))
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(100)))
            {
                // A body is attached only for methods other than GET and HEAD. It is sent as UTF-8
                // text.
                if (body != null && method != "GET" && method != "HEAD") req.Content = new StringContent(body, Encoding.UTF8);
                // A header the request refuses, such as Content-Type, is moved to the content
                // headers and replaces the default set by StringContent. Without a body, such
                // headers are dropped.
                foreach (var h in headers ?? new Dictionary<string, string>())
                    if (!req.Headers.TryAddWithoutValidation(h.Key, h.Value) && req.Content != null)
                    {
                        req.Content.Headers.Remove(h.Key);
                        req.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
                    }
                // The timing covers sending and reading the whole body.
                var watch = Stopwatch.StartNew();
                try
                {
                    // The response reports request and content headers together. A header with
                    // several values becomes one string joined by ", ".
                    using (var resp = await Http.SendAsync(req, cts.Token).ConfigureAwait(false))
                    {
                        var text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                        var head = new JObject();
                        foreach (var h in resp.Headers.Concat(resp.Content.Headers)) head[h.Key] = string.Join(", ", h.Value);
                        return new JObject
                        {
                            ["status"] = (int)resp.StatusCode, ["reason"] = resp.ReasonPhrase, ["headers"] = head,
                            ["body"] = text, ["ms"] = watch.ElapsedMilliseconds,
                        };
                    }
                }
                catch (OperationCanceledException) { throw new InvalidOperationException("请求超时（100 秒）：" + url); }
                catch (HttpRequestException ex) { throw new InvalidOperationException("请求失败：" + ex.GetBaseException().Message); }
            }
        }

        // ---- syncthing ----

        public JObject StartSyncthing()
        {
            // A syncthing already running is left alone and its state returned. The check and the
            // start that follows are separate steps, not one locked step.
            lock (_gate)
                if (_syncthing != null && !_syncthing.HasExited) return SyncthingState();
            // syncthing is looked for under tools/syncthing, then tools/, then on PATH.
            var program = FindProgram("syncthing", new[] { "syncthing" }, "syncthing")
                ?? throw new InvalidOperationException("没有找到 syncthing 程序：请把 syncthing 放到程序目录的 tools/syncthing 下，或放进 PATH");
            // Its home lives under the data folder and is created if missing.
            var home = Path.Combine(_dataDir, "syncthing");
            Directory.CreateDirectory(home);
            // A port is picked freshly at each start, so the GUI address changes between runs.
            var gui = "http://127.0.0.1:" + FreePort() + "/";
            // The GUI address is passed without the trailing slash. The slash form is kept for the
            // page.
            var psi = new ProcessStartInfo(program, "serve --home " + ShortcutService.Quote(home) + " --no-browser --gui-address=" + gui.TrimEnd('/'))
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = home,
            };
            // STMONITORED: no monitor process in front, so the child we hold is syncthing itself;
            // no self-upgrade, no default folder under the user's home.
            psi.EnvironmentVariables["STMONITORED"] = "1";
            // These two variables turn off self-upgrade and the default folder in the user's home;
            // STMONITORED is covered in the comment above.
            psi.EnvironmentVariables["STNOUPGRADE"] = "1";
            psi.EnvironmentVariables["STNODEFAULTFOLDER"] = "1";
            // If the start fails, the Process object is disposed before the error is thrown, so
            // nothing half-started is kept.
            var p = new Process { StartInfo = psi };
            try { p.Start(); }
            catch (Exception ex) { p.Dispose(); throw new InvalidOperationException("syncthing 启动失败：" + ex.Message); }
            // Its output is read and dropped, so a full pipe never holds it up.
            p.BeginOutputReadLine();
            // Both streams are read asynchronously and nothing is done with the lines.
            p.BeginErrorReadLine();
            Log.Write("syncthing started: pid " + p.Id + ", home " + home + ", GUI " + gui);
            // The process and its GUI URL are stored together, so status never pairs one run's
            // process with another run's URL.
            lock (_gate)
            {
                (_syncthing, _syncthingGui) = (p, gui);
                return SyncthingState();
            }
        }

        /// <summary>
        /// Takes the process out under the lock, then kills it outside the lock. It is harmless
        /// when nothing is running.
        /// </summary>
        public JObject StopSyncthing()
        {
            Process p;
            lock (_gate)
            {
                p = _syncthing;
                _syncthing = null;
            }
            if (p != null)
            {
                try
                {
                    // Waits at most five seconds after Kill. Errors are logged, and the process
                    // object is disposed either way.
                    if (!p.HasExited) { p.Kill(); p.WaitForExit(5000); }
                    Log.Write("syncthing stopped");
                }
                catch (Exception ex) { Log.Write("syncthing stop: " + ex.Message); }
                p.Dispose();
            }
            lock (_gate) return SyncthingState();
        }

        /// <summary>
        /// Callers hold _gate. An exitCode appears only when the held process exited on its own,
        /// because StopSyncthing clears the field.
        /// </summary>
        private JObject SyncthingState()
        {
            // With a process that has exited on its own, running is false, pid and guiUrl are
            // null, and exitCode is included.
            var p = _syncthing;
            bool running = p != null && !p.HasExited;
            var state = new JObject
            {
                ["running"] = running, ["pid"] = running ? p.Id : (int?)null, ["home"] = Path.Combine(_dataDir, "syncthing"), ["guiUrl"] = running ? _syncthingGui : null,
            };
            if (p != null && !running) state["exitCode"] = p.ExitCode;
            return state;
        }

        /// <summary>
        /// Binding port 0 lets the system choose a free loopback port, which is read back and
        /// released for syncthing to bind.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        // ---- speech (System.Speech) ----

        private SpeechSynthesizer Synth() => _speech ?? (_speech = new SpeechSynthesizer());

        /// <summary>
        /// Only enabled voices are listed. Culture may be null, and then the field is null too.
        /// </summary>
        public JArray GetVoices() => new JArray(Synth().GetInstalledVoices().Where(v => v.Enabled).Select(v => new JObject
        {
            ["name"] = v.VoiceInfo.Name, ["culture"] = v.VoiceInfo.Culture?.Name, ["gender"] = v.VoiceInfo.Gender.ToString(), ["description"] = v.VoiceInfo.Description,
        }));

        /// <summary>
        /// Anything still queued or being spoken is cancelled first, so each call replaces earlier
        /// speech.
        /// </summary>
        public JObject Speak(string text, string voice, int rate, int volume)
        {
            // The synthesizer is created on first use and kept for later calls.
            var synth = Synth();
            synth.SpeakAsyncCancelAll();
            if (!string.IsNullOrWhiteSpace(voice))
            {
                // An unknown voice name is reported as a message naming it.
                try { synth.SelectVoice(voice); }
                catch (ArgumentException) { throw new InvalidOperationException("没有这个语音：" + voice); }
            }
            // Rate is clamped to -10..10 and volume to 0..100; for example rate 15 becomes 10 and
            // volume -5 becomes 0.
            synth.Rate = Compat.Clamp(rate, -10, 10);
            synth.Volume = Compat.Clamp(volume, 0, 100);
            // Returns at once while speech plays. The reply reports the values the synthesizer
            // actually holds after clamping.
            synth.SpeakAsync(text);
            return new JObject { ["speaking"] = true, ["voice"] = synth.Voice?.Name, ["rate"] = synth.Rate, ["volume"] = synth.Volume, ["chars"] = text.Length };
        }

        /// <summary>
        /// Never creates a synthesizer. With none made yet, it answers wasSpeaking=false.
        /// </summary>
        public JObject StopSpeak()
        {
            // The state is read before cancelling, because cancelling changes it.
            bool wasSpeaking = _speech != null && _speech.State == SynthesizerState.Speaking;
            _speech?.SpeakAsyncCancelAll();
            return new JObject { ["stopped"] = true, ["wasSpeaking"] = wasSpeaking };
        }

        // ---- Ollama ----

        public async Task<JArray> OllamaModelsAsync(string baseUrl)
        {
            // Each entry's name is taken, else its model field. Entries with neither are left out,
            // and a reply without a models array gives an empty list.
            var doc = await OllamaAsync(baseUrl, "api/tags", null, TimeSpan.FromSeconds(15)).ConfigureAwait(false);
            return new JArray((doc["models"] as JArray ?? new JArray()).Select(m => (string)m["name"] ?? (string)m["model"]).Where(n => !string.IsNullOrEmpty(n)));
        }

        /// <summary>
        /// Sends an optional system message and one user message, with streaming off so the reply
        /// arrives as one JSON document.
        /// </summary>
        public async Task<JObject> OllamaChatAsync(string baseUrl, string model, string prompt, string system)
        {
            // An empty model is refused before any request, with a hint to load and pick one.
            if (string.IsNullOrWhiteSpace(model)) throw new InvalidOperationException("先读取模型并选择一个");
            var messages = new JArray();
            if (!string.IsNullOrWhiteSpace(system)) messages.Add(new JObject { ["role"] = "system", ["content"] = system });
            messages.Add(new JObject { ["role"] = "user", ["content"] = prompt });
            var watch = Stopwatch.StartNew();
            // The long ten-minute limit leaves room for slow local generation.
            var doc = await OllamaAsync(baseUrl, "api/chat", new JObject { ["model"] = model, ["messages"] = messages, ["stream"] = false }, TimeSpan.FromMinutes(10)).ConfigureAwait(false);
            // Missing fields fall back to the requested model and an empty reply.
            return new JObject { ["model"] = (string)doc["model"] ?? model, ["reply"] = (string)doc["message"]?["content"] ?? "", ["ms"] = watch.ElapsedMilliseconds };
        }

        /// <summary>
        /// Does a GET when body is null and a JSON POST otherwise. Every failure is turned into a
        /// message-bearing exception.
        /// </summary>
        private static async Task<JObject> OllamaAsync(string baseUrl, string route, JObject body, TimeSpan timeout)
        {
            if (!Uri.TryCreate((baseUrl ?? "").TrimEnd('/') + "/", UriKind.Absolute, out var root)) throw new InvalidOperationException("Ollama 地址不对：" + baseUrl);
            var url = new Uri(root, route);
            try
            {
                using (var cts = new CancellationTokenSource(timeout))
                using (var resp = body == null ? await Http.GetAsync(url, cts.Token).ConfigureAwait(false)
                    : await Http.PostAsync(url, new StringContent(body.ToString(), Encoding.UTF8, "application/json"), cts.Token).ConfigureAwait(false))
                {
                    var text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    JObject doc = null;
                    // A body that is not JSON leaves doc null. The error path then shows the raw
                    // text.
                    try { doc = JObject.Parse(text); } catch { }
                    // For a failed status, the error field of a JSON body is shown when there is
                    // one, else the whole body text.
                    if (!resp.IsSuccessStatusCode) throw new InvalidOperationException("Ollama 出错（" + (int)resp.StatusCode + "）：" + ((string)doc?["error"] ?? text));
                    return doc ?? throw new InvalidOperationException("Ollama 的回答不是 JSON");
                }
            }
            catch (OperationCanceledException) { throw new InvalidOperationException("Ollama 没有及时回答：" + url); }
            catch (HttpRequestException ex) { throw new InvalidOperationException("连不上 Ollama（" + root + "），请确认已经运行 ollama serve：" + ex.GetBaseException().Message); }
        }

        // ---- helpers ----

        /// <summary>A program beside the exe (tools/&lt;folder&gt;/ or tools/, any of the names), else
        /// pathName on PATH; null when neither has it.</summary>
        private static string FindProgram(string folder, string[] names, string pathName)
        {
            // The order searched is tools/folder with each name, then tools/ with each name, then
            // each PATH directory with pathName. The first existing file wins.
            var ext = IsWindows ? ".exe" : "";
            var tools = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tools");
            var beside = new[] { Path.Combine(tools, folder), tools }.SelectMany(d => names.Select(n => Path.Combine(d, n + ext)));
            // Quotes and spaces around PATH entries are trimmed, and empty entries or entries with
            // invalid characters are skipped, so Path.Combine never throws on them.
            var onPath = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator).Select(d => d.Trim().Trim('"'))
                .Where(d => d.Length > 0 && d.IndexOfAny(Path.GetInvalidPathChars()) < 0).Select(d => Path.Combine(d, pathName + ext));
            return beside.Concat(onPath).FirstOrDefault(File.Exists);
        }

        /// <summary>
        /// Runs the program to completion on the thread pool and returns its exit code and both
        /// outputs, decoded as UTF-8.
        /// </summary>
        private static Task<(int code, string output, string error)> RunAsync(string program, string args, string workDir) => Task.Run(() =>
        {
            var psi = new ProcessStartInfo(program, args)
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8, WorkingDirectory = workDir,
            };
            using (var p = Process.Start(psi))
            {
                // Standard error is drained asynchronously while standard output is read, so the
                // child cannot stall on a full pipe while the other is being read.
                var errorTask = p.StandardError.ReadToEndAsync();
                var output = p.StandardOutput.ReadToEnd();
                // Waits for exit only after standard output has ended, then collects the standard
                // error read by then.
                p.WaitForExit();
                return (p.ExitCode, output, errorTask.Result);
            }
        });

        /// <summary>
        /// StopLan and StopSyncthing log their own errors. Speech errors are caught and logged
        /// here, so disposing always completes.
        /// </summary>
        public void Dispose()
        {
            StopLan();
            StopSyncthing();
            try
            {
                _speech?.SpeakAsyncCancelAll();
                _speech?.Dispose();
            }
            catch (Exception ex) { Log.Write("speech dispose: " + ex.Message); }
            // The field is cleared, so a later Synth call would create a fresh synthesizer.
            _speech = null;
        }
    }
}
