/*
 * Takes over WebView2 downloads, navigation, pop-ups and permission names for the shell's tabs.
 * Downloads go straight into the configured folder under a unique name and are tracked in a
 * bounded, newest-first `_downloads` list that the download centre reads and edits only through
 * callbacks. The same event handlers decide per tab kind whether a URL stays in the tab, opens a
 * new tab or goes to the system browser. The helpers turn tool icons into paths, data URIs or
 * cached 36x36 bitmaps, probe tool sites in parallel, inject the reader-mode and find-bar scripts,
 * answer bridge calls with JSON messages and save the open tabs to disk.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json.Linq;

namespace TinyShell
{
    sealed partial class ShellWindow
    {
        // ===== WebView2 事件 ===================================================
        private void OnDownloadStarting(Tab tab, CoreWebView2DownloadStartingEventArgs e)
        {
            // With no operation the handler returns before touching the event args, so WebView2
            // handles this download in its usual way.
            var operation = e.DownloadOperation;
            if (operation == null) return;

            // 完全掌握下载：保存到配置目录（不弹另存为框），文件名同名自动加序号避免覆盖
            var dir = DownloadDir();
            // The path WebView2 suggests is used first. If it is blank, the name comes from the
            // unescaped URL path, so ".../files/my%20report.pdf" gives "my report.pdf". A
            // malformed URL leaves `suggested` as it was.
            var suggested = e.ResultFilePath;
            if (string.IsNullOrWhiteSpace(suggested))
            {
                try { suggested = Uri.UnescapeDataString(new Uri(operation.Uri).AbsolutePath); }
                catch { /* ignore */ }
            }
            // GetFileName drops any folder part, and null becomes "". UniqueDestination then gets
            // the download folder plus a bare file name.
            var name = Path.GetFileName(suggested ?? "");
            var target = UniqueDestination(dir, name);

            // Marking the event handled and setting ResultFilePath saves the file to the unique
            // target with no save-as dialog.
            e.Handled = true;
            e.ResultFilePath = target;

            // The Id is "dl-" plus the first 10 hex digits of a GUID, and the cancel callback
            // finds entries by it. The live operation is kept so its state can be read and the
            // download cancelled later.
            var entry = new DownloadEntry
            {
                Id = "dl-" + Guid.NewGuid().ToString("N").Substring(0, 10),
                FilePath = target,
                Url = operation.Uri ?? "",
                ToolName = tab.Tool?.Name ?? "网页",
                StartedAt = DateTime.Now,
                Operation = operation
            };
            // Newest entries go first and the list holds at most 200. At 201 entries,
            // RemoveRange(200, 1) drops the oldest, which then no longer shows in the centre and
            // can't be cancelled from it.
            _downloads.Insert(0, entry);
            if (_downloads.Count > 200) _downloads.RemoveRange(200, _downloads.Count - 200);

            // State is read inside try because reading it can throw. A failed read is logged as
            // "unknown". Only the "Completed" state raises a balloon.
            operation.StateChanged += (_, _) =>
            {
                string state;
                try { state = operation.State.ToString(); } catch { state = "unknown"; }
                Log.Write("download " + state + ": " + target);
                if (state == "Completed") ShowBalloon("下载完成：" + Path.GetFileName(target), 5000);
                RefreshDownloads();
            };
            // Every progress change refreshes the centre, so RefreshDownloads must stay cheap and
            // must work when no centre is open.
            operation.BytesReceivedChanged += (_, _) => RefreshDownloads();

            Log.Write("download start: " + operation.Uri + " -> " + target);
            ShowBalloon("开始下载：" + Path.GetFileName(target), 5000);
            RefreshDownloads();
        }

        /// <summary>
        /// Does nothing after the shell is disposed or while no download centre is open, which lets
        /// download events call it at any time.
        /// </summary>
        private void RefreshDownloads()
        {
            if (IsDisposed) return;
            if (_downloadForm != null && !_downloadForm.IsDisposed) _downloadForm.RefreshList();
        }

        private void OpenDownloadCenter()
        {
            // Only one centre exists at a time. It is built on first use, and FormClosed clears
            // the field so the next call builds a new one. The snapshot callback returns a copy of
            // `_downloads`, so the form never walks the live list while events change it.
            if (_downloadForm == null || _downloadForm.IsDisposed)
            {
                _downloadForm = new DownloadCenterForm(
                    snapshot: () => _downloads.ToList(),
                    downloadDir: () => DownloadDir(),
                    openFile: ShellOpenPath,
                    openFolder: ShellOpenFolder,
                    cancel: id =>
                    {
                        // An unknown id gives null, and the null-conditional call then skips the
                        // cancel. Cancel errors are only logged.
                        var d = _downloads.FirstOrDefault(x => x.Id == id);
                        try { d?.Operation?.Cancel(); } catch (Exception ex) { Log.Write("cancel download: " + ex.Message); }
                        RefreshDownloads();
                    },
                    clear: () =>
                    {
                        // Removes every entry that is not in progress, including entries without
                        // an operation and entries whose state can't be read. Running downloads
                        // stay.
                        _downloads.RemoveAll(d =>
                        {
                            try { return d.Operation == null || d.Operation.State != CoreWebView2DownloadState.InProgress; }
                            catch { return true; }
                        });
                        RefreshDownloads();
                    });
                _downloadForm.FormClosed += (_, _) => _downloadForm = null;
            }
            // Shown with the shell as owner. RefreshList runs afterwards because a reused form may
            // hold stale data.
            _downloadForm.Show(this);
            _downloadForm.RefreshList();
        }

        private static void ShellOpenPath(string path)
        {
            // With UseShellExecute the file opens in whatever app Windows links to it. Failures
            // are logged, not thrown.
            try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
            catch (Exception ex) { Log.Write("open download failed: " + ex.Message); }
        }

        private static void ShellOpenFolder(string path)
        {
            try
            {
                // The path is wrapped in quotes so a folder name with spaces reaches explorer.exe
                // as one argument.
                Process.Start(new ProcessStartInfo("explorer.exe", "\"" + path + "\"") { UseShellExecute = true });
            }
            catch (Exception ex) { Log.Write("open download dir failed: " + ex.Message); }
        }

        private void OnNavigationStarting(Tab tab, CoreWebView2NavigationStartingEventArgs e)
        {
            // Allowed URLs load in the tab. Any other URL is cancelled here and passed to
            // Shell.OpenExternal.
            if (IsAllowedNavigation(tab, e.Uri)) return;
            e.Cancel = true;
            Log.Write("blocked navigation (" + tab.Kind + "): " + e.Uri);
            Shell.OpenExternal(e.Uri);
        }

        private bool IsAllowedNavigation(Tab tab, string url)
        {
            Uri uri;
            // Relative or unparsable URLs are refused.
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri)) return false;
            switch (uri.Scheme)
            {
                case "about":
                case "data":
                case "blob":
                    return true;
                case "https":
                case "http":
                case "mailto": // 在线标签可跳站外（广告等），目标会交给系统浏览器
                    return tab.Kind != TabKind.Local && tab.Kind != TabKind.Home;
                case "file":
                    if (tab.Kind == TabKind.Online) return false;
                    return IsUnderWebRoot(uri);
                case "edge":
                case "chrome":
                case "devtools":
                    return _options.Dev || _config.DevTools;
                default:
                    return false;
            }
        }

        private bool IsUnderWebRoot(Uri uri)
        {
            try
            {
                var root = Path.GetFullPath(_webRoot);
                var file = Path.GetFullPath(uri.LocalPath);
                // Adding the separator stops C:\web2 from matching root C:\web. The match ignores
                // case, like Windows paths. Any exception counts as outside the root.
                return file.Equals(root, StringComparison.OrdinalIgnoreCase)
                       || file.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        // 在线工具自己会弹的窗（广告等）不再拉起原生浏览器窗口：
        // 在 TinyShell 里开一个新标签承载，这样不会出现"点广告冒出一个窗口"
        private void OnNewWindowRequested(Tab tab, CoreWebView2NewWindowRequestedEventArgs e)
        {
            // Handled is always set, so WebView2 never opens its own window. The request becomes
            // either a new tab or a system-browser launch.
            e.Handled = true;
            Uri uri;
            // Only http or https pop-ups from Online tabs become new tabs, and they use the
            // opener's Profile. Pop-ups from Local or Home tabs, and other schemes, go to the
            // system browser.
            var inTab = tab.Kind == TabKind.Online
                        && Uri.TryCreate(e.Uri, UriKind.Absolute, out uri)
                        && (uri.Scheme == "http" || uri.Scheme == "https");
            if (inTab)
            {
                Log.Write("popup -> new tab: " + e.Uri);
                OpenUrlTab(e.Uri, null, tab.Profile);
            }
            else
            {
                Log.Write("new window external: " + e.Uri);
                Shell.OpenExternal(e.Uri);
            }
        }

        // ===== 工具卡片图标 ====================================================
        private string ResolveIconPath(ToolDefinition tool)
        {
            // Uses the shell's current `_catalog`.
            return ResolveIconPath(tool, _catalog);
        }

        private string ResolveIconPath(ToolDefinition tool, ToolCatalog catalog)
        {
            // Gives back an existing local file path or null. Remote http(s) icons give null here
            // because they are used as URLs. A rooted path is returned only if the file exists.
            if (string.IsNullOrWhiteSpace(tool.Icon)) return null;
            var icon = tool.Icon.Trim();
            if (icon.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                icon.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return null; // 远程图标走纯 HTML 卡片，这里不处理
            if (Path.IsPathRooted(icon))
                return File.Exists(icon) ? icon : null;

            // A relative icon is looked up in the catalog file's folder, then the web root, then
            // the exe folder, and the first hit wins. The catalog folder is skipped when
            // SourcePath equals the "(内置)" marker, and empty folders are skipped.
            var catalogDir = catalog.SourcePath != "(内置)" ? Path.GetDirectoryName(catalog.SourcePath) : null;
            foreach (var dir in new[] { catalogDir, _webRoot, ShellPaths.ExeDir })
            {
                if (string.IsNullOrEmpty(dir)) continue;
                var candidate = Path.Combine(dir, icon);
                if (File.Exists(candidate)) return candidate;
            }
            return null;
        }

        private string IconDataUri(ToolDefinition tool)
        {
            // Any icon starting with "http" is returned unchanged for use directly as an image
            // source.
            if (!string.IsNullOrWhiteSpace(tool.Icon) && tool.Icon.Trim().StartsWith("http", StringComparison.OrdinalIgnoreCase))
                return tool.Icon.Trim();
            var path = ResolveIconPath(tool);
            if (path == null) return null;
            try
            {
                // Files over 512 × 1024 = 524288 bytes give null instead of a data URI. The MIME
                // type comes from the lowercased extension, so "logo.SVG" gives image/svg+xml and
                // any unknown extension falls back to image/png.
                var bytes = File.ReadAllBytes(path);
                if (bytes.Length > 512 * 1024) return null;
                var ext = Path.GetExtension(path).ToLowerInvariant();
                var mime = ext == ".jpg" || ext == ".jpeg" ? "image/jpeg"
                    : ext == ".webp" ? "image/webp"
                    : ext == ".gif" ? "image/gif"
                    : ext == ".svg" ? "image/svg+xml"
                    : "image/png";
                return "data:" + mime + ";base64," + Convert.ToBase64String(bytes);
            }
            catch (Exception ex) { Log.Write("icon read failed: " + ex.Message); return null; }
        }

        // 标签头小图标：本地图片缩放到 36x36，失败时返回 null
        private Image LoadToolIcon(ToolDefinition tool)
        {
            var path = ResolveIconPath(tool);
            if (path == null) return null;

            Image cached;
            // The cache is keyed by resolved path, so tools sharing one image share one bitmap.
            // Failures are not cached, so a broken file is retried on every call.
            if (_iconCache.TryGetValue(path, out cached)) return cached;

            try
            {
                // The image is drawn into a new 36x36 bitmap while its stream is still open.
                // Keeping that copy lets the stream and the source image both be disposed. The
                // image is stretched to the square, so its aspect ratio is not kept.
                using (var stream = File.OpenRead(path))
                using (var img = Image.FromStream(stream))
                {
                    var result = new Bitmap(36, 36);
                    using (var g = Graphics.FromImage(result))
                    {
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                        g.DrawImage(img, new Rectangle(0, 0, 36, 36));
                    }
                    // The cached bitmap is shared by every caller, so callers must not dispose it.
                    _iconCache[path] = result;
                    return result;
                }
            }
            catch (Exception ex)
            {
                Log.Write("tab icon failed: " + ex.Message);
                return null;
            }
        }

        private static Image CopyIcon(Icon icon)
        {
            if (icon == null) return null;
            // Scales the icon's bitmap to 36x36, or gives null for a null icon or any failure.
            try { using (var bitmap = icon.ToBitmap()) return new Bitmap(bitmap, new Size(36, 36)); }
            catch { return null; }
        }

        private static Color ParseColor(string value)
        {
            // Blank or unparsable values fall back to RGB(79, 155, 255). ColorTranslator accepts
            // "#RRGGBB" and named colours.
            if (string.IsNullOrWhiteSpace(value)) return Color.FromArgb(79, 155, 255);
            try { return ColorTranslator.FromHtml(value); }
            catch { return Color.FromArgb(79, 155, 255); }
        }

        private static string SafeProfile(string value)
        {
            // Each character outside A–Z, a–z, 0–9, "_" and "-" becomes "_", and leading and
            // trailing "_" are trimmed. An empty result becomes "default", and the result is cut
            // to 40 characters. For example, "Work Profile!" becomes "Work_Profile_", which trims
            // to "Work_Profile".
            var safe = Regex.Replace(value ?? "", @"[^A-Za-z0-9_-]", "_").Trim('_');
            if (safe.Length == 0) safe = "default";
            return safe.Length > 40 ? safe.Substring(0, 40) : safe;
        }

        // ===== 权限 ============================================================
        private static string PermissionKey(CoreWebView2PermissionKind kind)
        {
            // Switches on the enum's name. Any kind not listed maps to "other", which
            // PermissionLabel shows with its generic label.
            switch (kind.ToString())
            {
                case "Camera": return "camera";
                case "Microphone": return "microphone";
                case "Geolocation": return "geolocation";
                case "Notifications": return "notifications";
                case "ClipboardRead": return "clipboard";
                case "OtherSensors": return "sensors";
                default: return "other";
            }
        }

        private static string PermissionLabel(string key)
        {
            switch (key)
            {
                case "camera": return "摄像头";
                case "microphone": return "麦克风";
                case "geolocation": return "定位";
                case "notifications": return "通知";
                case "clipboard": return "读取剪贴板";
                case "sensors": return "传感器";
                default: return "网页";
            }
        }

        // ===== bridge ==========================================================
        private void Reply(Tab tab, long id, object result, string error)
        {
            // Nothing is sent until the tab's WebView2 is ready. The message is {id, ok, error,
            // result}, and ok is true exactly when error is null. A JToken result is sent as it
            // is, and any other object goes through JToken.FromObject. For example, Reply(tab, 7,
            // null, "x") posts {"id":7,"ok":false,"error":"x","result":null}.
            var webView = tab.View?.CoreWebView2;
            if (webView == null) return;
            var response = new JObject
            {
                ["id"] = id,
                ["ok"] = error == null,
                ["error"] = error == null ? JValue.CreateNull() : new JValue(error),
                ["result"] = result == null ? JValue.CreateNull() : (result as JToken ?? JToken.FromObject(result))
            };
            var json = response.ToString(Newtonsoft.Json.Formatting.None);
            try { webView.PostWebMessageAsJson(json); }
            catch (Exception ex) { Log.Write("bridge reply failed: " + ex.Message); }
        }

        private static string ArgString(JArray args, int index)
        {
            // Gives null when the index is missing or the token is not a string. A number 5, for
            // example, gives null, not "5".
            if (args == null || args.Count <= index) return null;
            return args[index].Type == JTokenType.String ? args[index].ToString() : null;
        }

        // ===== 健康检查 =========================================================
        private static HttpClient CreateHealthClient()
        {
            // Redirects are followed, so a 3xx chain reports the final status. Cookies are off. A
            // request slower than 10 seconds throws, and ProbeToolAsync reports that as down.
            var client = new HttpClient(new HttpClientHandler
            {
                AllowAutoRedirect = true,
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
                UseCookies = false
            })
            {
                Timeout = TimeSpan.FromSeconds(10)
            };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("TinyShell/1.8.0");
            client.DefaultRequestHeaders.Accept.ParseAdd("text/html,application/xhtml+xml");
            return client;
        }

        private async Task<List<Dictionary<string, object>>> CheckToolStatusesAsync(IReadOnlyList<ToolDefinition> tools)
        {
            // At most four probes run at once. Task.WhenAll returns results in the same order as
            // `tools`. The semaphore is disposed only after every probe finishes, because WhenAll
            // is awaited inside the using block.
            using (var gate = new SemaphoreSlim(4))
            {
                var results = await Task.WhenAll(tools.Select(async tool =>
                {
                    await gate.WaitAsync().ConfigureAwait(false);
                    try { return await ProbeToolAsync(tool).ConfigureAwait(false); }
                    finally { gate.Release(); }
                })).ConfigureAwait(false);
                return results.ToList();
            }
        }

        // 先发一次 HEAD，收到 405/501/403 再用 GET 重试一次。
        // 401/403 算"需要登录"。
        private static async Task<Dictionary<string, object>> ProbeToolAsync(ToolDefinition tool)
        {
            // Codes 200–399 mean "ok", 401 and 403 mean "auth", and anything else means "down".
            // For example, HEAD 405 followed by GET 200 gives ok, and a 404 gives down with its
            // reason phrase. The ms value covers both attempts.
            var started = Stopwatch.StartNew();
            var url = tool.Url;
            try
            {
                HttpResponseMessage response = await ProbeOnceAsync(url, HttpMethod.Head).ConfigureAwait(false);
                if (response.StatusCode == HttpStatusCode.MethodNotAllowed
                    || response.StatusCode == HttpStatusCode.NotImplemented
                    || response.StatusCode == HttpStatusCode.Forbidden)
                {
                    // The first response is disposed before the retry so only one response is held
                    // at a time.
                    response.Dispose();
                    response = await ProbeOnceAsync(url, HttpMethod.Get).ConfigureAwait(false);
                }

                using (response)
                {
                    var code = (int)response.StatusCode;
                    string status;
                    if (code >= 200 && code < 400) status = "ok";
                    else status = code == 401 || code == 403 ? "auth" : "down";

                    return new Dictionary<string, object>
                    {
                        ["id"] = tool.Id,
                        ["status"] = status,
                        ["code"] = code,
                        ["ms"] = (int)started.ElapsedMilliseconds,
                        ["error"] = status == "down" ? (response.ReasonPhrase ?? "") : ""
                    };
                }
            }
            catch (Exception ex)
            {
                // Network failures such as DNS errors or timeouts give code 0. The error text
                // prefers the inner exception's message, shortened by TrimError.
                return new Dictionary<string, object>
                {
                    ["id"] = tool.Id,
                    ["status"] = "down",
                    ["code"] = 0,
                    ["ms"] = (int)started.ElapsedMilliseconds,
                    ["error"] = TrimError(ex.InnerException?.Message ?? ex.Message)
                };
            }
        }

        private static async Task<HttpResponseMessage> ProbeOnceAsync(string url, HttpMethod method)
        {
            using (var request = new HttpRequestMessage(method, url))
            {
                // ResponseHeadersRead makes SendAsync return once the headers arrive, without
                // reading the body. The caller owns the response and disposes it.
                return await HealthClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead)
                    .ConfigureAwait(false);
            }
        }

        private static string TrimError(string message)
        {
            var text = message.Trim();
            // A message longer than 120 characters keeps its first 120 plus "…". A 200-character
            // message, for example, becomes 121 characters.
            return text.Length > 120 ? text.Substring(0, 120) + "…" : text;
        }

        // ===== 阅读模式（Readability.js）=========================================
        private async Task<Dictionary<string, object>> ToggleReaderAsync(Tab tab)
        {
            var webView = tab.View?.CoreWebView2;
            if (webView == null) throw new InvalidOperationException("当前标签还没有准备好");
            // Needs a ready view and an Online tab. Each failure throws an
            // InvalidOperationException carrying text for the user.
            if (tab.Kind != TabKind.Online) throw new InvalidOperationException("阅读模式只适用于在线工具");

            // The Readability source is placed ahead of the function so window.Readability exists
            // in the same run. When the window flag is set, the page reloads to restore itself and
            // reports off. Otherwise a clone of the document is parsed, so Readability never
            // changes the live DOM, and the body is replaced by the styled article. A reload
            // clears the flag, since it lives on window.
            var script = LoadReadabilityScript() + @"
(function () {
  try {
    if (window.__tinyReaderOn) {
      window.__tinyReaderOn = false;
      location.reload();
      return { ok: true, on: false };
    }
    if (!window.Readability) {
      return { ok: false, error: ""Readability 没有加载"" };
    }

    var article = new window.Readability(document.cloneNode(true), {
      charThreshold: 0,
      keepClasses: false
    }).parse();
    if (!article || !article.content) {
      return { ok: false, error: ""这个页面没有找到可读正文"" };
    }

    var style = document.createElement(""style"");
    style.setAttribute(""data-tinyshell"", ""reader"");
    style.textContent = `
      html, body { background: #0c0f13 !important; color: #dbe2ea !important; }
      body { margin: 0 !important; }
      #tinyshell-reader {
        max-width: 760px; margin: 0 auto; padding: 64px 28px 96px;
        color: #dbe2ea;
        font: 18px/1.85 ""Segoe UI"", ""Microsoft YaHei UI"", ""PingFang SC"", sans-serif;
      }
      #tinyshell-reader header { margin-bottom: 34px; padding-bottom: 24px; border-bottom: 1px solid #27313b; }
      #tinyshell-reader h1 { margin: 0; color: #f2f5f8; font-size: 34px; line-height: 1.28; letter-spacing: -.02em; }
      #tinyshell-reader .tinyshell-byline { margin-top: 12px; color: #7f8b99; font: 12px/1.5 ""Cascadia Mono"", Consolas, monospace; }
      #tinyshell-reader .tinyshell-reader-body { font-size: 18px; }
      #tinyshell-reader .tinyshell-reader-body h2 { margin: 2.1em 0 .7em; color: #f2f5f8; font-size: 24px; line-height: 1.35; }
      #tinyshell-reader .tinyshell-reader-body h3 { margin: 1.7em 0 .5em; color: #e6edf3; font-size: 20px; }
      #tinyshell-reader .tinyshell-reader-body p { margin: 0 0 1.15em; }
      #tinyshell-reader .tinyshell-reader-body a { color: #5eead4; text-decoration: none; border-bottom: 1px solid rgba(94, 234, 212, .35); }
      #tinyshell-reader .tinyshell-reader-body img { max-width: 100%; height: auto; border-radius: 6px; }
      #tinyshell-reader .tinyshell-reader-body blockquote { margin: 1.6em 0; padding: 2px 0 2px 18px; border-left: 2px solid #2dd4bf; color: #9aa6b4; }
      #tinyshell-reader .tinyshell-reader-body pre { overflow: auto; padding: 14px 16px; border: 1px solid #26303a; border-radius: 8px; background: #11161c; font: 13px/1.6 ""Cascadia Mono"", Consolas, monospace; }
      #tinyshell-reader .tinyshell-reader-body code { color: #b7f7ec; font-family: ""Cascadia Mono"", Consolas, monospace; }
      #tinyshell-reader .tinyshell-reader-body li { margin-bottom: .45em; }
      @media (max-width: 640px) {
        #tinyshell-reader { padding: 38px 20px 70px; font-size: 17px; }
        #tinyshell-reader h1 { font-size: 27px; }
      }
    `;
    document.head.appendChild(style);

    var main = document.createElement(""main"");
    main.id = ""tinyshell-reader"";
    var header = document.createElement(""header"");
    var h1 = document.createElement(""h1"");
    h1.textContent = article.title || document.title || ""未命名页面"";
    header.appendChild(h1);
    if (article.byline) {
      var byline = document.createElement(""div"");
      byline.className = ""tinyshell-byline"";
      byline.textContent = article.byline;
      header.appendChild(byline);
    }
    main.appendChild(header);

    var body = document.createElement(""div"");
    body.className = ""tinyshell-reader-body"";
    body.innerHTML = article.content;
    main.appendChild(body);

    document.body.innerHTML = """";
    document.body.appendChild(main);
    document.body.setAttribute(""data-tinyshell-reader"", ""on"");
    window.__tinyReaderOn = true;
    window.scrollTo(0, 0);

    return {
      ok: true,
      on: true,
      title: article.title || document.title || """",
      chars: (article.textContent || """").length
    };
  } catch (e) {
    return { ok: false, error: String((e && e.message) || e) };
  }
})()";

            // ExecuteScriptAsync returns the result as JSON, and "null" means the script gave no
            // value. ConfigureAwait(true) keeps the rest of the method on the UI thread.
            var raw = await webView.ExecuteScriptAsync(script).ConfigureAwait(true);
            if (string.IsNullOrWhiteSpace(raw) || raw == "null")
                throw new InvalidOperationException("阅读模式没有返回结果，请刷新页面后重试");

            var value = JToken.Parse(raw);
            // A result that comes back as a JSON string is parsed a second time to reach the
            // object inside.
            if (value.Type == JTokenType.String) value = JToken.Parse(value.ToString());
            var obj = value as JObject;
            if (obj == null) throw new InvalidOperationException("阅读模式返回了无法识别的结果");
            // Any result without ok set to true throws, using the script's error text or a default
            // message.
            if (obj["ok"]?.ToObject<bool>() != true)
                throw new InvalidOperationException(obj["error"]?.ToString() ?? "这个页面没有找到可读正文");

            // A missing on, title or chars value becomes false, "" or 0.
            var on = obj["on"]?.ToObject<bool>() ?? false;
            Log.Write("reader toggle: " + tab.Tool?.Id + " on=" + on);
            return new Dictionary<string, object>
            {
                ["on"] = on,
                ["title"] = obj["title"]?.ToString() ?? "",
                ["chars"] = obj["chars"]?.ToObject<int>() ?? 0
            };
        }

        // ===== 页内查找（FindBar 组件）============================================
        private async Task<Dictionary<string, object>> OpenFindAsync(Tab tab)
        {
            var webView = tab.View?.CoreWebView2;
            if (webView == null) throw new InvalidOperationException("当前标签还没有准备好");

            // Home tabs get no find bar. Instead the element with id "q" is focused and its text
            // selected.
            if (tab.Kind == TabKind.Home)
            {
                await webView.ExecuteScriptAsync(
                    "(function(){var q=document.getElementById('q');if(q){q.focus();q.select();}}());").ConfigureAwait(true);
                return new Dictionary<string, object> { ["ok"] = true, ["home"] = true };
            }

            var raw = await webView.ExecuteScriptAsync(LoadFindBarScript()).ConfigureAwait(true);
            // The find-bar script's result arrives as a JSON string. Trim('"') only strips the
            // outer quotes and leaves escapes in place. A null result gives "".
            var state = raw == null ? "" : raw.Trim('"');
            return new Dictionary<string, object> { ["ok"] = true, ["state"] = state };
        }

        // 从 assets/ 加载并缓存组件内容（不存在则抛错）
        private string LoadFindBarScript()
        {
            // The script is read once per window and then reused. A missing file throws on every
            // call, because nothing is cached until a read succeeds.
            if (_findBarScript != null) return _findBarScript;
            var path = Path.Combine(_webRoot, "assets", "FindBar.js");
            if (!File.Exists(path)) throw new InvalidOperationException("缺少页内查找组件 assets/FindBar.js");
            _findBarScript = File.ReadAllText(path);
            return _findBarScript;
        }

        private string LoadReadabilityScript()
        {
            // Same load-once cache as the find-bar script. Reader mode can't work until the file
            // exists.
            if (_readabilityScript != null) return _readabilityScript;
            var path = Path.Combine(_webRoot, "assets", "Readability.js");
            if (!File.Exists(path))
                throw new InvalidOperationException("缺少阅读模式组件 assets/Readability.js");
            _readabilityScript = File.ReadAllText(path);
            return _readabilityScript;
        }

        private static bool? ArgBool(JArray args, int index)
        {
            // Returns null when the value is missing or not a boolean, so callers can tell
            // "absent" from false.
            if (args == null || args.Count <= index || args[index].Type != JTokenType.Boolean) return null;
            return args[index].Value<bool>();
        }

        private static JObject ArgObject(JArray args, int index)
        {
            // Returns the argument only when it is a JSON object, otherwise null.
            if (args != null && args.Count > index && args[index] is JObject obj) return obj;
            return null;
        }

        // ===== 自建页面 ========================================================
        private void ShowUrlPrompt(string initialUrl = null)
        {
            using (var dlg = new UrlPrompt(initialUrl))
            {
                // Cancelling opens nothing. An accepted URL opens in the "default" profile.
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                OpenUrlTab(dlg.Url, null, "default");
            }
        }

        private static string LoadBridgeScript()
        {
            // The bridge script is an embedded resource. If it is missing, a stub that only
            // defines window.tiny is returned.
            using (var stream = typeof(ShellWindow).Assembly.GetManifestResourceStream(BridgeResourceName))
            {
                if (stream == null) return "window.tiny=window.tiny||{};"; // 不该发生
                using (var reader = new StreamReader(stream)) return reader.ReadToEnd();
            }
        }

        private static string ErrorPage(string title, string detail)
        {
            // Title and detail are XML-escaped before they replace the placeholders, so any markup
            // in them shows as text.
            var safeTitle = System.Security.SecurityElement.Escape(title) ?? "";
            var safeDetail = System.Security.SecurityElement.Escape(detail) ?? "";
            return @"<!doctype html><html lang=""zh-CN""><head><meta charset=""utf-8"">
<style>
  body { margin:0; height:100vh; display:grid; place-items:center; background:#0f1115;
         color:#e9edf5; font:14px/1.7 ""Microsoft YaHei UI"",sans-serif; }
  .box { max-width:560px; padding:28px 32px; border:1px solid #2a303a; border-radius:14px;
          background:#161a20; box-shadow:0 18px 40px rgba(0,0,0,.45); }
  h1 { font-size:17px; margin:0 0 10px; }
  p { color:#9aa4b5; margin:0; word-break:break-all; }
</style></head><body><div class=""box""><h1>__TITLE__</h1>
<p>__DETAIL__</p></div></body></html>"
                .Replace("__TITLE__", safeTitle).Replace("__DETAIL__", safeDetail);
        }

        // ===== 状态与清理 =======================================================
        private void SaveTabsState()
        {
            // Nothing is saved while a workspace is loading, so restoring tabs can't overwrite the
            // saved file with a partial list. Nothing is saved when RememberTabs is off either.
            if (_loadingWorkspace) return;
            if (!_config.RememberTabs) return;
            try
            {
                var tabs = new List<SavedTab>();
                var active = -1;
                // Home tabs are skipped. `active` is an index into the saved list, so an earlier
                // Home tab doesn't shift it. If the active tab is Home, or no tab is active,
                // `active` stays -1.
                foreach (var t in _tabs)
                {
                    if (t.Kind == TabKind.Home) continue;
                    if (t == _active) active = tabs.Count;
                    string url = null;
                    // Only Online tabs store a URL, and only an http or https one. Other tabs are
                    // restored from their Kind and Tool id.
                    if (t.Kind == TabKind.Online) // 只存 http/https 地址
                    {
                        try
                        {
                            var src = t.View?.CoreWebView2?.Source ?? "";
                            if (src.Length > 0 && (src.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || src.StartsWith("https://", StringComparison.OrdinalIgnoreCase))) url = src;
                        }
                        catch { }
                    }
                    tabs.Add(new SavedTab(t.Kind.ToString(), t.Tool?.Id, url, t.Title, t.Profile));
                }
                // Writes format version 1. The folder is created first and the whole file is
                // replaced. Any failure is logged and the previous file may remain.
                var state = new SavedTabs(1, tabs, active);
                Directory.CreateDirectory(Path.GetDirectoryName(_tabsStatePath));
                File.WriteAllText(_tabsStatePath, Newtonsoft.Json.JsonConvert.SerializeObject(
                    state, AppConfig.JsonSettings));
            }
            catch (Exception ex) { Log.Write("save tabs failed: " + ex.Message); }
        }
    }
}
