/*
 * Bridge endpoints for offline copies, workspaces, tool packages, the discovery store and scenes,
 * page probing for the card editor, QR images and unread counts. Catalog changes follow the
 * clone-save-reload pattern of ShellWindow.Catalog.cs. Offline copies live in one folder per tool
 * under OfflineCacheRoot (index.html plus meta.json), workspaces in WorkspaceStore, package sources
 * in ToolPackageService. Methods return JObject or JArray values for the page; refusals throw
 * InvalidOperationException with a message for the user.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZXing;
using ZXing.QrCode;

namespace TinyShell
{
    sealed partial class ShellWindow : Form
    {
        // ===== 离线副本 =========================================================
        string OfflineCacheRoot => Path.Combine(_dataDir, "offline");

        static JObject ParseScriptObject(string raw)
        {
            // ExecuteScriptAsync answers JSON: an object, "null", or a string holding the object's
            // JSON. Anything that is not an object in the end gives null.
            if (string.IsNullOrWhiteSpace(raw)) return null;
            try
            {
                var value = JToken.Parse(raw);
                if (value.Type == JTokenType.String) value = JToken.Parse(value.ToString());
                return value as JObject;
            }
            catch (Exception) { return null; }
        }

        static string BuildOfflineHtml(string title, string url, string byline, string html)
        {
            // Title, byline and address are escaped; the article html from Readability goes in as
            // it is. The page is built by concatenation so no placeholder can be injected.
            string Esc(string s) => System.Security.SecurityElement.Escape(s ?? "") ?? "";
            var head = string.IsNullOrWhiteSpace(title) ? "离线副本" : title.Trim();
            return @"<!doctype html><html lang=""zh-CN""><head><meta charset=""utf-8"">
<meta name=""viewport"" content=""width=device-width,initial-scale=1""><title>" + Esc(head) + @"</title>
<style>
  body { margin:0; background:#0f1115; color:#e9edf5; font:17px/1.85 ""Microsoft YaHei UI"",""Segoe UI"",sans-serif; }
  main { max-width:760px; margin:0 auto; padding:56px 28px 96px; }
  header { margin-bottom:30px; padding-bottom:20px; border-bottom:1px solid #2a303a; }
  h1 { margin:0; font-size:30px; line-height:1.3; color:#f2f5f8; }
  .meta { margin-top:10px; color:#9aa4b5; font-size:12px; word-break:break-all; }
  a { color:#5eead4; }
  img { max-width:100%; height:auto; border-radius:6px; }
  pre { overflow:auto; padding:14px 16px; border:1px solid #2a303a; border-radius:8px; background:#161a20; }
  blockquote { margin:1.5em 0; padding-left:16px; border-left:2px solid #2dd4bf; color:#9aa4b5; }
</style></head><body><main><header><h1>" + Esc(head) + "</h1>"
                + (string.IsNullOrWhiteSpace(byline) ? "" : "<div class=\"meta\">" + Esc(byline.Trim()) + "</div>")
                + "<div class=\"meta\">离线副本 · 来源：<a href=\"" + Esc(url) + "\">" + Esc(url) + "</a></div></header>\n"
                + "<article>" + (html ?? "") + "</article></main></body></html>";
        }

        JArray ListOfflineCache()
        {
            // One meta.json per tool folder; unreadable ones are skipped, newest save first.
            var items = new List<(DateTime At, JObject Meta)>();
            if (Directory.Exists(OfflineCacheRoot))
            {
                foreach (var dir in Directory.GetDirectories(OfflineCacheRoot))
                {
                    var metaPath = Path.Combine(dir, "meta.json");
                    try
                    {
                        if (File.Exists(metaPath) && JToken.Parse(File.ReadAllText(metaPath)) is JObject meta)
                            items.Add((File.GetLastWriteTime(metaPath), meta));
                    }
                    catch (Exception ex) { Log.Write("offline meta unreadable: " + metaPath + ": " + ex.Message); }
                }
            }
            return new JArray(items.OrderByDescending(x => x.At).Select(x => x.Meta).ToArray());
        }

        JObject OpenOfflineCache(string toolId)
        {
            var dir = Path.Combine(OfflineCacheRoot, SafeFileName(toolId));
            var page = Path.Combine(dir, "index.html");
            if (!File.Exists(page)) throw new InvalidOperationException("这个工具还没有离线副本");
            var html = File.ReadAllText(page);
            var tool = _catalog.Tools.FirstOrDefault(t => string.Equals(t.Id, toolId, StringComparison.OrdinalIgnoreCase));
            // A Local tab without a Tool: Local tabs only load file pages under the web root, so
            // the saved page is shown with NavigateToString, and its links go to the system
            // browser. No Tool keeps OpenTool from mistaking it for the live tool's tab.
            var tab = new Tab
            {
                Id = "offline-" + ++_adHocSeq,
                Title = "离线 · " + (tool?.Name ?? toolId),
                Kind = TabKind.Local,
                Closable = true,
                Profile = "default",
                Icon = tool == null ? null : LoadToolIcon(tool),
                Accent = ParseColor(tool?.Color ?? ToolCatalog.ColorFor(tool?.Name ?? toolId))
            };
            _tabs.Add(tab);
            SelectTab(tab);
            RefreshTabBar();
            _ = ShowAsync();
            Log.Write("offline open: " + toolId);
            return new JObject { ["opened"] = true, ["id"] = toolId, ["tab"] = tab.Id, ["path"] = page };

            async Task ShowAsync()
            {
                var view = CreateView(tab);
                await CreateTabViewAsync(tab, view);
                view.CoreWebView2?.NavigateToString(html);
            }
        }

        async Task<JObject> SaveOfflineAsync(Tab tab)
        {
            // The TryScheduleOfflineCache work done now for this tab; a fresh meta.json is its result.
            if (tab.Kind != TabKind.Online || tab.Tool == null) throw new InvalidOperationException("只有在线工具的标签可以保存离线副本");
            if (tab.View?.CoreWebView2 == null) throw new InvalidOperationException("当前标签还没有准备好");
            var meta = Path.Combine(OfflineCacheRoot, SafeFileName(tab.Tool.Id), "meta.json");
            var before = File.Exists(meta) ? File.GetLastWriteTimeUtc(meta) : DateTime.MinValue;
            await TryScheduleOfflineCache(tab);
            if (!File.Exists(meta) || File.GetLastWriteTimeUtc(meta) == before)
                throw new InvalidOperationException("页面没有返回可读正文，请刷新页面后重试");
            return JObject.Parse(File.ReadAllText(meta));
        }

        // ===== 工作区 ===========================================================
        JArray WorkspaceView()
        {
            var list = new JArray();
            foreach (var w in _workspaces.Load())
                list.Add(new JObject
                {
                    ["id"] = w.Id, ["name"] = w.Name, ["createdAt"] = w.CreatedAt.ToString("yyyy-MM-dd HH:mm"),
                    ["tabCount"] = w.TabCount, ["tabs"] = JArray.FromObject(w.Tabs.Select(t => t.Title ?? "").ToList())
                });
            return list;
        }

        JArray SaveWorkspace(string name)
        {
            name = name.Trim();
            var open = _tabs.Where(t => t.Kind != TabKind.Home).ToList();
            // WorkspaceStore drops workspaces without tabs, so an empty one is refused here.
            if (open.Count == 0) throw new InvalidOperationException("没有打开的工具标签，不能保存工作区");
            var tabs = open.Select(t =>
            {
                // Online tabs keep their current http(s) address, like SaveTabsState.
                var src = t.Kind == TabKind.Online ? t.View?.CoreWebView2?.Source ?? "" : "";
                var http = src.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || src.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
                return new WorkspaceTab { ToolId = t.Tool?.Id, Url = http ? src : null, Title = t.Title, Kind = t.Kind.ToString(), Profile = t.Profile };
            }).ToList();
            var items = _workspaces.Load();
            // A workspace with the same name is replaced in place and keeps its id.
            var snapshot = items.FirstOrDefault(w => string.Equals(w.Name, name, StringComparison.Ordinal));
            if (snapshot == null)
            {
                snapshot = new WorkspaceSnapshot { Id = WorkspaceStore.NewId(), Name = name };
                items.Add(snapshot);
            }
            snapshot.CreatedAt = DateTime.Now;
            snapshot.Tabs = tabs;
            // Saved from the home page the active tab is not in the list; the first tab is used.
            snapshot.ActiveIndex = Math.Max(0, open.IndexOf(_active));
            _workspaces.Save(items);
            Log.Write("workspace saved: " + snapshot.Id + " / " + name + " (" + tabs.Count + " tabs)");
            return WorkspaceView();
        }

        async Task<object> OpenWorkspaceAsync(string id)
        {
            var snapshot = _workspaces.Load().FirstOrDefault(w => string.Equals(w.Id, id, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException("工作区不存在，可能已被删除");
            CloseAllToolTabs();
            var opened = new List<Tab>();
            // The flag keeps SaveTabsState from writing a partial list while tabs come back.
            _loadingWorkspace = true;
            try
            {
                foreach (var t in snapshot.Tabs)
                    opened.Add(await ReopenTabAsync(t.Kind, t.ToolId, t.Url, t.Title, t.Profile));
            }
            finally { _loadingWorkspace = false; }
            var active = snapshot.ActiveIndex >= 0 && snapshot.ActiveIndex < opened.Count ? opened[snapshot.ActiveIndex] : null;
            if (active != null && _tabs.Contains(active)) SelectTab(active);
            SaveTabsState();
            Log.Write("workspace opened: " + snapshot.Id + " (" + opened.Count(t => t != null) + "/" + opened.Count + ")");
            return new JObject
            {
                ["id"] = snapshot.Id, ["name"] = snapshot.Name,
                ["opened"] = opened.Count(t => t != null), ["missing"] = opened.Count(t => t == null)
            };
        }

        JArray DeleteWorkspace(string id)
        {
            var items = _workspaces.Load();
            if (items.RemoveAll(w => string.Equals(w.Id, id, StringComparison.OrdinalIgnoreCase)) == 0)
                throw new InvalidOperationException("工作区不存在，可能已被删除");
            _workspaces.Save(items);
            Log.Write("workspace deleted: " + id);
            return WorkspaceView();
        }

        // ===== 工具包 ===========================================================
        JObject ImportToolPackageDialog()
        {
            using var dialog = new OpenFileDialog
            {
                Title = "导入工具包",
                Filter = "小壳工具包 (*.tinytools;*.zip;*.json)|*.tinytools;*.zip;*.json|所有文件 (*.*)|*.*"
            };
            if (dialog.ShowDialog(this) != DialogResult.OK) return new JObject { ["canceled"] = true };
            var imported = _packages.Import(dialog.FileName, false);
            var result = MergeImported(imported.Item1, imported.Item2, "本地工具包");
            result["canceled"] = false;
            return result;
        }

        JObject ExportToolPackageDialog(string toolId)
        {
            // One card when an id is given, otherwise the whole catalog.
            var single = !string.IsNullOrWhiteSpace(toolId);
            var tools = single
                ? new List<ToolDefinition> { _catalog.Tools.FirstOrDefault(t => string.Equals(t.Id, toolId, StringComparison.OrdinalIgnoreCase)) ?? throw new InvalidOperationException("没有这个工具：" + toolId) }
                : _catalog.Tools.ToList();
            var packageName = single ? tools[0].Name : "我的工具包";
            using var dialog = new SaveFileDialog
            {
                Title = "导出工具包",
                Filter = "小壳工具包 (*.tinytools)|*.tinytools",
                DefaultExt = "tinytools",
                AddExtension = true,
                OverwritePrompt = true,
                FileName = SafeFileName(packageName) + ".tinytools",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)
            };
            if (dialog.ShowDialog(this) != DialogResult.OK) return new JObject { ["canceled"] = true };
            var path = _packages.Export(tools, dialog.FileName, packageName, ResolveIconPath);
            return new JObject { ["canceled"] = false, ["path"] = path, ["count"] = tools.Count };
        }

        JObject MergeImported(ToolPackageManifest manifest, List<ToolDefinition> tools, string label)
        {
            // Cards are compared by address: a clean url, or a local path.
            string Address(ToolDefinition t) => !string.IsNullOrWhiteSpace(t.Url)
                ? (Uri.TryCreate(t.Url.Trim(), UriKind.Absolute, out var u) ? u.AbsoluteUri : t.Url.Trim())
                : (t.Path ?? "").Replace('\\', '/').TrimStart('/');
            var working = _catalog.Clone();
            var added = new List<ToolDefinition>();
            int updated = 0;
            foreach (var tool in tools)
            {
                // Icons copied by the package service are relative to the data folder; absolute
                // paths let ResolveIconPath find them wherever the tools file lives.
                if (tool.Icon != null && tool.Icon.StartsWith("toolpackages/", StringComparison.OrdinalIgnoreCase))
                    tool.Icon = Path.Combine(_dataDir, tool.Icon.Replace('/', Path.DirectorySeparatorChar));
                // The same id, or one renamed from it on an id clash by an earlier import, at the
                // same address: the card is updated in place. Its id, session, group and pin stay as
                // the user has them.
                var index = working.Tools.FindIndex(t => t.Id.StartsWith(tool.Id, StringComparison.OrdinalIgnoreCase) && string.Equals(Address(t), Address(tool), StringComparison.OrdinalIgnoreCase));
                if (index >= 0)
                {
                    var old = working.Tools[index];
                    tool.Id = old.Id;
                    tool.Partition = old.Partition;
                    tool.Group = old.Group;
                    tool.Pinned = old.Pinned;
                    working.Tools[index] = tool;
                    updated++;
                    continue;
                }
                // Same id but another address: the incoming card gets a new id and session, so
                // the user's card is not overwritten.
                if (working.Tools.Any(t => string.Equals(t.Id, tool.Id, StringComparison.OrdinalIgnoreCase)))
                {
                    tool.Id = NewToolId(tool.Id, working);
                    tool.Partition = tool.Id;
                }
                working.Tools.Add(tool);
                added.Add(tool);
            }
            working.Validate();
            // Only the cards Validate keeps count as added.
            var landed = added.Count(working.Tools.Contains);
            working.Save(_toolsSavePath);
            _catalog = ToolCatalog.Load(_toolsSavePath);
            Log.Write("tool package merged (" + label + "): " + manifest.Name + " +" + landed + " ~" + updated);
            return new JObject
            {
                ["name"] = manifest.Name,
                ["label"] = label,
                ["added"] = landed,
                ["updated"] = updated,
                ["tools"] = _catalog.ToClientArray(IconDataUri)
            };
        }

        async Task<object> SyncToolPackagesAsync()
        {
            // Every remembered source is imported again; a failure is recorded on that source and
            // the rest still run.
            int merged = 0, failed = 0;
            foreach (var source in _packages.Sources())
            {
                try
                {
                    var imported = await _packages.ImportUrlAsync(source.Url, false);
                    MergeImported(imported.Item1, imported.Item2, "订阅同步");
                    merged++;
                }
                catch (Exception ex)
                {
                    failed++;
                    Log.Write("tool package sync failed: " + source.Url + ": " + ex.Message);
                    _packages.RememberSource(source.Url, new ToolPackageManifest { Name = source.Name }, 0, ex.Message);
                }
            }
            return new JObject
            {
                ["sources"] = JArray.FromObject(_packages.Sources()),
                ["merged"] = merged,
                ["failed"] = failed,
                ["tools"] = _catalog.ToClientArray(IconDataUri)
            };
        }

        // ===== 发现：精选与场景 ==================================================
        JObject InstallStoreItem(string id)
        {
            var item = _discovery.Items.FirstOrDefault(i => string.Equals(i.Id, id, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException("没有这个精选项目：" + id);
            if (!Uri.TryCreate(item.Url ?? "", UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                throw new InvalidOperationException("这个精选项目没有可用的网址");
            var working = _catalog.Clone();
            // The store id is kept unless a card already has it; then a numbered id is used.
            var toolId = NewToolId(item.Id, working);
            working.Tools.Add(new ToolDefinition
            {
                Id = toolId, Name = item.Name, Description = item.Description, Url = uri.AbsoluteUri,
                Color = item.Color, Icon = item.Icon, Partition = toolId
            });
            working.Validate();
            working.Save(_toolsSavePath);
            _catalog = ToolCatalog.Load(_toolsSavePath);
            Log.Write("store item installed: " + item.Id + " -> " + toolId);
            return new JObject
            {
                ["installed"] = true,
                ["id"] = toolId,
                ["tools"] = _catalog.ToClientArray(IconDataUri),
                ["store"] = StoreView()
            };
        }

        JArray SceneView()
        {
            // Each scene lists the cards it finds in the catalog and the ids it does not.
            var list = new JArray();
            foreach (var scene in _discovery.Scenes)
            {
                var tools = new JArray();
                var missing = new JArray();
                foreach (var toolId in scene.ToolIds)
                {
                    var tool = _catalog.Tools.FirstOrDefault(t => string.Equals(t.Id, toolId, StringComparison.OrdinalIgnoreCase));
                    if (tool == null) missing.Add(toolId);
                    else tools.Add(new JObject { ["id"] = tool.Id, ["name"] = tool.Name });
                }
                list.Add(new JObject
                {
                    ["id"] = scene.Id, ["name"] = scene.Name, ["description"] = scene.Description ?? "",
                    ["color"] = scene.Color ?? "#4F9BFF", ["tools"] = tools, ["missing"] = missing
                });
            }
            return list;
        }

        JObject OpenScene(string id)
        {
            var scene = _discovery.Scenes.FirstOrDefault(s => string.Equals(s.Id, id, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException("没有这个场景：" + id);
            var opened = new JArray();
            var missing = new JArray();
            foreach (var toolId in scene.ToolIds)
            {
                var tool = _catalog.Tools.FirstOrDefault(t => string.Equals(t.Id, toolId, StringComparison.OrdinalIgnoreCase));
                if (tool == null) { missing.Add(toolId); continue; }
                OpenTool(tool);
                opened.Add(tool.Id);
            }
            Log.Write("scene opened: " + scene.Id + " (" + opened.Count + " tools, " + missing.Count + " missing)");
            return new JObject { ["opened"] = opened, ["missing"] = missing };
        }

        // ===== 卡片编辑器：读取网页信息 ===========================================
        async Task<JObject> ProbeToolUrlAsync(string url)
        {
            if (!Uri.TryCreate((url ?? "").Trim(), UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                throw new InvalidOperationException("只支持 http:// 或 https:// 地址");
            string html;
            Uri final;
            try
            {
                using (var response = await HealthClient.GetAsync(uri))
                {
                    if (!response.IsSuccessStatusCode)
                        throw new InvalidOperationException("网页返回 " + (int)response.StatusCode + " " + response.ReasonPhrase);
                    // Redirects are followed, so the final address is the one the card should use.
                    final = response.RequestMessage?.RequestUri ?? uri;
                    html = await response.Content.ReadAsStringAsync();
                }
            }
            catch (HttpRequestException ex) { throw new InvalidOperationException("打不开这个地址：" + (ex.InnerException?.Message ?? ex.Message)); }
            catch (TaskCanceledException) { throw new InvalidOperationException("打开这个地址超时"); }

            string Clean(string s) => Regex.Replace(WebUtility.HtmlDecode(s ?? ""), @"\s+", " ").Trim();
            string Attr(Dictionary<string, string> map, string key) => map.TryGetValue(key, out var v) ? v : "";
            var tags = Regex.Matches(html, @"<(meta|link)\b[^>]*>", RegexOptions.IgnoreCase).Cast<Match>()
                .Select(m => (Tag: m.Groups[1].Value.ToLowerInvariant(), Attrs: TagAttributes(m.Value))).ToList();
            // A meta tag matches by name or property, so both description and og:description work.
            string Meta(params string[] keys) => tags
                .Where(t => t.Tag == "meta" && (keys.Contains(Attr(t.Attrs, "name").ToLowerInvariant()) || keys.Contains(Attr(t.Attrs, "property").ToLowerInvariant())))
                .Select(t => Clean(Attr(t.Attrs, "content"))).FirstOrDefault(v => v.Length > 0) ?? "";

            var titleMatch = Regex.Match(html, @"<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            var title = titleMatch.Success ? Clean(titleMatch.Groups[1].Value) : "";
            if (title.Length == 0) title = Meta("og:title");
            var description = Meta("description", "og:description");
            // The first link whose rel holds icon (also "shortcut icon") or apple-touch-icon,
            // resolved against the page address; /favicon.ico otherwise.
            var iconHref = tags
                .Where(t => t.Tag == "link" && Attr(t.Attrs, "rel").ToLowerInvariant().Split(new[] { ' ', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries).Any(r => r == "icon" || r == "apple-touch-icon"))
                .Select(t => Attr(t.Attrs, "href")).FirstOrDefault(h => h.Length > 0);
            var icon = iconHref != null && Uri.TryCreate(final, iconHref, out var iconUri) ? iconUri.AbsoluteUri : new Uri(final, "/favicon.ico").AbsoluteUri;
            Log.Write("probe url: " + final.AbsoluteUri);
            return new JObject { ["url"] = final.AbsoluteUri, ["title"] = title, ["description"] = description, ["icon"] = icon };
        }

        static Dictionary<string, string> TagAttributes(string tag)
        {
            // Attribute values may be double-quoted, single-quoted or bare; the first one wins.
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (Match m in Regex.Matches(tag, @"([\w:-]+)\s*=\s*(?:""([^""]*)""|'([^']*)'|([^\s>]+))"))
            {
                if (map.ContainsKey(m.Groups[1].Value)) continue;
                var value = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Success ? m.Groups[3].Value : m.Groups[4].Value;
                map[m.Groups[1].Value] = WebUtility.HtmlDecode(value).Trim();
            }
            return map;
        }

        // ===== 二维码 ===========================================================
        JObject ToolQr(string id)
        {
            var tool = _catalog.Tools.FirstOrDefault(t => string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException("没有这个工具：" + id);
            if (!tool.IsOnline) throw new InvalidOperationException("本地页面没有可以分享的网址");
            return new JObject { ["image"] = QrDataUri(tool.Url), ["text"] = tool.Url };
        }

        JObject ShareQr(string id)
        {
            var tool = _catalog.Tools.FirstOrDefault(t => string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException("没有这个工具：" + id);
            // The card is encoded as a one-card tool package (package.json form), so a scanned
            // text can be imported as it is. Only web icons travel; local files would not.
            var card = new JObject { ["id"] = tool.Id, ["name"] = tool.Name };
            if (tool.IsOnline) card["url"] = tool.Url; else card["path"] = tool.Path;
            if (!string.IsNullOrWhiteSpace(tool.Description)) card["description"] = tool.Description;
            if (!string.IsNullOrWhiteSpace(tool.Color)) card["color"] = tool.Color;
            if (tool.Icon != null && tool.Icon.StartsWith("http", StringComparison.OrdinalIgnoreCase)) card["icon"] = tool.Icon;
            var text = new JObject { ["name"] = tool.Name, ["tools"] = new JArray(card) }.ToString(Formatting.None);
            return new JObject { ["image"] = QrDataUri(text), ["text"] = text };
        }

        static string QrDataUri(string text)
        {
            var writer = new BarcodeWriter
            {
                Format = BarcodeFormat.QR_CODE,
                Options = new QrCodeEncodingOptions { Width = 320, Height = 320, Margin = 1, CharacterSet = "UTF-8" }
            };
            using (var bitmap = writer.Write(text))
            using (var stream = new MemoryStream())
            {
                bitmap.Save(stream, ImageFormat.Png);
                return "data:image/png;base64," + Convert.ToBase64String(stream.ToArray());
            }
        }

        // ===== 未读 =============================================================
        JObject GetUnreadState()
        {
            // Unread is kept per online tab from its page title (DocumentTitleChanged).
            var online = _tabs.Where(t => t.Kind == TabKind.Online).ToList();
            var tabs = new JArray();
            foreach (var t in online)
                tabs.Add(new JObject { ["id"] = t.Id, ["toolId"] = t.Tool?.Id, ["title"] = t.Title, ["unread"] = t.Unread });
            return new JObject { ["tabs"] = tabs, ["total"] = online.Sum(t => t.Unread) };
        }

        static int ParseUnread(string title)
        {
            // "(5) Inbox", "Mail (5)" and "[99+] Inbox" give 5, 5 and 99; no count gives 0.
            if (string.IsNullOrWhiteSpace(title)) return 0;
            var m = UnreadHead.Match(title);
            if (!m.Success) m = UnreadTail.Match(title);
            return m.Success ? int.Parse(m.Groups[1].Value) : 0;
        }
    }
}
