/*
 * Manages the tab lifecycle of the shell window: it opens catalog tools and ad hoc web addresses
 * as tabs, gives each its own WebView2 control under a named profile, closes tabs, and keeps the
 * tab bar and window title in step. Opening runs OpenTool, then CreateToolTabAsync, then
 * CreateView and CreateTabViewAsync, then EnsureCoreAsync, and every per-tab event handler is
 * wired before the first navigation. A dropped file goes through OnFileDrop to a tool taken from
 * the active tab, from a card under the cursor, or from a dialog, and then reaches the page.
 * Permission requests check site rules, then global rules, then prompt the user, and each decision
 * is added to a capped audit list that is saved with the UI state. _tabs, _active and _splitTab
 * are shared by all of these paths.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Media;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TinyShell
{
    /// <summary>
    /// 工作壳：顶部一排标签页。每个工具是一个内嵌 WebView2 标签。
    /// 可关闭的标签、活动指示、图标、未读徽标；下面保留小壳自己的文件委派、权限和应用门户能力。
    /// </summary>
    internal sealed partial class ShellWindow : Form
    {
        /// <summary>
        /// Ignores the main tab and any non-closable tab; for other tabs it disposes the view and
        /// moves selection so that some tab stays shown when one is left.
        /// </summary>
        private void CloseTab(Tab tab)
        {
            if (!tab.Closable || tab.Kind == TabKind.Main) return;

            // The index is read before removal so the neighbour that slides into the freed slot
            // gets selected: closing index 2 of 4 selects the new index 2 (formerly 3), and
            // closing index 3 of 4 clamps to 2.
            int index = _tabs.IndexOf(tab);
            _tabs.Remove(tab);
            // The split reference is dropped first so that a closed split tab can never be
            // reselected in the branches below.
            if (ReferenceEquals(_splitTab, tab))
            {
                _splitTab = null;
            }

            if (tab.View != null)
            {
                // The view leaves the host before it is disposed; a failure is only logged, so the
                // tab bookkeeping below still finishes.
                try { _host.Controls.Remove(tab.View); tab.View.Dispose(); }
                catch (Exception e) { Log.Write("dispose tab failed: " + e.Message); }
            }

            if (ReferenceEquals(_active, tab))
            {
                _active = null;
                // When the active tab closes and a split partner remains, the partner is taken out
                // of split mode and shown as the only view.
                if (_splitTab != null)
                {
                    Tab split = _splitTab;
                    _splitTab = null;
                    SelectTab(split);
                }
                else
                {
                    // With no tabs left, nothing is selected and _active stays null.
                    Tab next = _tabs.Count == 0
                        ? null
                        : _tabs[Math.Min(index, _tabs.Count - 1)];
                    if (next != null) SelectTab(next);
                }
            }
            else if (_splitTab == null)
            {
                // A background tab was closed with no split showing, so only a relayout is needed;
                // if the closed tab was the split partner, _splitTab has just been cleared and
                // this collapses the split view.
                LayoutViews();
            }

            RefreshTabBar();
            Log.Write("tab closed: " + tab.Id);
        }

        private void RefreshTabBar()
        {
            // Tab strip items are projected in _tabs order; the active id marks the highlighted
            // tab and is null when no tab is active.
            List<TabStripItem> items = _tabs.Select(t => new TabStripItem
            {
                Id = t.Id,
                Title = t.Title,
                Icon = t.Icon,
                Closable = t.Closable,
                Accent = t.Accent,
                Unread = t.Unread
            }).ToList();
            _tabBar.SetTabs(items, _active?.Id);
            PerformLayout();
        }

        private void UpdateWindowTitle()
        {
            // While the intro view exists, the title shows the starting suffix whatever tab is
            // active.
            if (_introView != null)
            {
                Text = _config.DisplayTitle + " · 启动中";
                return;
            }

            // The main tab, or no tab, shows only the display title; any other tab shows its title
            // in front of the display title.
            Text = _active == null || _active.Kind == TabKind.Main
                ? _config.DisplayTitle
                : _active.Title + " · " + _config.DisplayTitle;
        }

        /// <summary>重命名标签。custom=true 表示用户手动命名，之后标题变化不再覆盖。</summary>
        private void SetTabTitle(Tab tab, string title, bool custom)
        {
            // title must be non-null; text that is blank after trimming is ignored, and longer
            // titles are cut to 90 characters.
            string clean = title.Trim();
            if (clean.Length == 0) return;
            if (clean.Length > 90) clean = clean.Substring(0, 90);
            // Returning early here avoids redundant tab bar refreshes when nothing changes.
            if (tab.Title == clean && custom == tab.TitleCustom) return;
            tab.Title = clean;
            // The custom flag is sticky: once a tab has a user title, a later call with
            // custom=false cannot clear it.
            tab.TitleCustom = tab.TitleCustom || custom;
            RefreshTabBar();
            if (ReferenceEquals(tab, _active)) UpdateWindowTitle();
        }

        /// <summary>
        /// Opens or reuses a tab for a tool, optionally beside the active tab and optionally
        /// handing it a file.
        /// </summary>
        private void OpenTool(ToolDefinition tool,
                              string profile = null,
                              string filePath = null,
                              bool split = false)
        {
            RememberRecent(tool.Id);
            // The profile falls back from the explicit argument to the tool's partition and then
            // to its id, so by default a tool gets a session of its own.
            string effectiveProfile = SafeProfile(profile ?? tool.Partition ?? tool.Id);
            // Tabs are matched by tool id plus profile, ignoring case, so the same tool under a
            // different profile gets a second tab.
            Tab existing = _tabs.FirstOrDefault(t =>
                t.Tool?.Id == tool.Id &&
                t.Kind != TabKind.Main &&
                string.Equals(t.Profile, effectiveProfile, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                // 同一工具和同一会话只保留一个标签；重复打开就切换，避免相互卡住。
                if (split && _active != null && _active.Kind != TabKind.Main && !ReferenceEquals(_active, existing))
                {
                    ShowSplit(_active, existing);
                    if (!string.IsNullOrWhiteSpace(filePath)) _ = AttachFileToTabAsync(existing, filePath);
                }
                else
                {
                    SelectTab(existing);
                    if (!string.IsNullOrWhiteSpace(filePath)) _ = AttachFileToTabAsync(existing, filePath);
                }
                return;
            }
            // A new tab is created without awaiting; in split mode it is not selected, so it opens
            // next to the current tab.
            _ = CreateToolTabAsync(tool,
                select: !split,
                profile: effectiveProfile,
                filePath: filePath,
                split: split);
        }

        /// <summary>
        /// Opens the tool in a separate window that shares the WebView2 environment and the bridge
        /// script, and throws if the environment is not ready yet.
        /// </summary>
        private void OpenDetached(ToolDefinition tool)
        {
            if (_environment == null)
            {
                throw new InvalidOperationException("WebView2 环境还没有准备好");
            }
            // Detached windows always use the tool's default profile, never a session override.
            string profile = SafeProfile(tool.Partition ?? tool.Id);
            var window = new DetachedToolWindow(
                _environment,
                tool,
                _webRoot,
                profile,
                LoadBridgeScript());
            // Windows stay in _detached until they close; the FormClosed handler removes them.
            window.FormClosed += (_, _) => _detached.Remove(window);
            _detached.Add(window);
            window.Show(this);
        }

        /// <summary>
        /// Keeps a most-recent-first list of up to 12 tool ids, without duplicates and ignoring
        /// case, and saves it on every call: opening b with [a, b, c] gives [b, a, c].
        /// </summary>
        private void RememberRecent(string toolId)
        {
            if (string.IsNullOrWhiteSpace(toolId)) return;
            List<string> recent = _ui.RecentToolIds ?? (_ui.RecentToolIds = new List<string>());
            recent.RemoveAll(id => string.Equals(id, toolId, StringComparison.OrdinalIgnoreCase));
            recent.Insert(0, toolId);
            if (recent.Count > 12) recent.RemoveRange(12, recent.Count - 12);
            _uiStore.Save(_ui);
        }

        private async Task<Tab> CreateToolTabAsync(ToolDefinition tool,
                                                   bool select = true,
                                                   string profile = null,
                                                   string filePath = null,
                                                   bool split = false)
        {
            // Only a profile other than the tool's default adds a suffix, so a tool "notes" opened
            // with profile "work" gets the id tool-notes-work and a session title.
            string effectiveProfile = SafeProfile(profile ?? tool.Partition ?? tool.Id);
            string defaultProfile = SafeProfile(tool.Partition ?? tool.Id);
            var tab = new Tab
            {
                Id = "tool-" + tool.Id + (effectiveProfile == defaultProfile ? "" : "-" + effectiveProfile),
                Title = effectiveProfile == defaultProfile ? tool.Name : tool.Name + " · 会话",
                Kind = tool.IsOnline ? TabKind.Online : TabKind.Local,
                Tool = tool,
                Closable = true,
                Profile = effectiveProfile,
                Icon = LoadToolIcon(tool),
                Accent = ParseColor(tool.Color ?? ToolCatalog.ColorFor(tool.Name)),
                PendingFile = filePath
            };
            _tabs.Add(tab);

            // A split needs an active non-main tab; the new tab then becomes the split partner
            // without being selected, and layout waits until its core exists.
            bool canSplit = split && _active != null && _active.Kind != TabKind.Main;
            if (canSplit)
            {
                _splitTab = tab;
                RefreshTabBar();
            }
            else if (select || split)
            {
                SelectTab(tab);
            }
            else
            {
                RefreshTabBar();
            }

            // The view is attached before initialization; if initialization fails, CoreWebView2
            // stays null and the tab remains without content.
            WebView2 view = CreateView(tab);
            await CreateTabViewAsync(tab, view);
            if (view.CoreWebView2 == null) return tab;
            if (canSplit) LayoutViews();

            string url = null;
            if (tool.IsOnline)
            {
                url = tool.Url;
            }
            else
            {
                // Local tools are resolved under _webRoot and loaded through a file URI.
                string full = Path.Combine(_webRoot, tool.Path);
                if (File.Exists(full))
                {
                    url = new Uri(full).AbsoluteUri;
                }
                else
                {
                    Log.Write("local tool missing: " + full);
                    // A missing local page shows an inline error page instead of navigating.
                    view.CoreWebView2.NavigateToString(
                        ErrorPage("页面不存在", "找不到本地页面：" + full));
                    return tab;
                }
            }
            // The file itself is handed over later, by the NavigationCompleted handler wired in
            // EnsureCoreAsync, through PendingFile.
            if (!string.IsNullOrWhiteSpace(filePath)) Log.Write("pending file for " + tool.Id + ": " + filePath);
            view.CoreWebView2.Navigate(url);
            Log.Write("tab open: " + tool.Id + " -> " + url);
            return tab;
        }

        /// <summary>
        /// Delivers a file to a tab's page in two ways: it fills file inputs through DevTools
        /// protocol calls and raises a page event. A tab whose core is still being made keeps the
        /// file as pending for its first navigation; a file that no longer exists is skipped.
        /// </summary>
        private async Task AttachFileToTabAsync(Tab tab, string filePath)
        {
            CoreWebView2 core = tab.View?.CoreWebView2;
            if (core == null) { tab.PendingFile = filePath; return; }
            string full = Path.GetFullPath(filePath);
            if (!File.Exists(full))
            {
                Log.Write("file handoff missing: " + full);
                return;
            }

            // This fixed wait gives single-page apps time to render their upload controls before
            // they are searched.
            await Task.Delay(700);
            bool filled = false;
            try
            {
                // A depth of -1 fetches the whole DOM tree so that the query below has node ids
                // for the full document.
                string doc = await core.CallDevToolsProtocolMethodAsync("DOM.getDocument", "{\"depth\":-1}");
                // A missing root node id reads as 0, which skips the search.
                int root = JObject.Parse(doc)["root"]?["nodeId"]?.ToObject<int>() ?? 0;
                if (root > 0)
                {
                    string query = await core.CallDevToolsProtocolMethodAsync(
                        "DOM.querySelectorAll",
                        JsonConvert.SerializeObject(new { nodeId = root, selector = "input[type=file]" }));
                    int[] nodes = JObject.Parse(query)["nodeIds"]?.ToObject<int[]>() ?? Array.Empty<int>();
                    // At most the first three file inputs are filled; each is tried on its own,
                    // and any single success counts as filled.
                    foreach (int node in nodes.Take(3))
                    {
                        try
                        {
                            await core.CallDevToolsProtocolMethodAsync(
                                "DOM.setFileInputFiles",
                                JsonConvert.SerializeObject(new { files = new[] { full }, nodeId = node }));
                            filled = true;
                        }
                        catch (Exception e)
                        {
                            Log.Write("set file input failed: " + e.Message);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Write("file handoff CDP failed: " + e.Message);
            }

            try
            {
                // Path, name and directory are always published, whatever the DevTools outcome;
                // the serialized JSON is also a valid JavaScript object literal.
                string detail = JsonConvert.SerializeObject(new
                {
                    path = full,
                    name = Path.GetFileName(full),
                    directory = Path.GetDirectoryName(full) ?? ""
                });
                // Pages without a file input can read window.__tinyshellFile or listen for the
                // tinyshell-file event.
                await core.ExecuteScriptAsync(
                    "window.__tinyshellFile=" + detail + ";" +
                    "window.dispatchEvent(new CustomEvent('tinyshell-file',{detail:" + detail + "}));");
            }
            catch (Exception e)
            {
                Log.Write("file handoff event failed: " + e.Message);
            }

            ShowBalloon(filled
                ? "已把文件送进当前工具的上传框：" + Path.GetFileName(full)
                : "文件已交给小壳：" + Path.GetFileName(full) + "。页面没有上传框，路径已复制。", 5000);
            // When no input was filled, the path is put on the clipboard; clipboard errors are
            // swallowed so the handoff still gets logged.
            if (!filled)
            {
                try { Clipboard.SetText(full); } catch { }
            }
            Log.Write($"file handoff: {tab.Id} <- {full} filled={filled}");
        }

        /// <summary>
        /// Starts the ad hoc tab without awaiting it and discards the resulting tab.
        /// </summary>
        private void OpenUrlTab(string url, string title, string profile)
        {
            _ = OpenUrlTabAsync(url, title, profile);
        }

        /// <summary>
        /// The same handlers go on the form, the tab host and the tab bar; DragOver reuses the
        /// enter handler so the effect is worked out again while the cursor moves.
        /// </summary>
        private void EnableDragAndDrop()
        {
            AllowDrop = true;
            _host.AllowDrop = true;
            _tabBar.AllowDrop = true;
            foreach (Control c in new Control[] { this, _host, _tabBar })
            {
                c.DragEnter += OnFileDragEnter;
                c.DragOver += OnFileDragEnter;
                c.DragDrop += OnFileDrop;
            }
        }

        private static void OnFileDragEnter(object sender, DragEventArgs e)
        {
            // Only file-list drops get the Copy effect; any other data is refused with None.
            e.Effect = e.Data?.GetDataPresent(DataFormats.FileDrop) == true
                ? DragDropEffects.Copy
                : DragDropEffects.None;
        }

        /// <summary>
        /// This is async void, so every failure is caught and logged here rather than escaping into
        /// the UI thread.
        /// </summary>
        private async void OnFileDrop(object sender, DragEventArgs e)
        {
            try
            {
                string[] files = e.Data?.GetData(DataFormats.FileDrop) as string[];
                if (files == null || files.Length == 0) return;
                // Only the first dropped file is used, and it must be an existing file; a
                // directory fails File.Exists and is ignored.
                string file = files[0];
                if (!File.Exists(file)) return;

                ToolDefinition tool = _active?.Tool;
                // On the main tab, the page is asked which element carrying data-tool-id lies
                // under the cursor.
                if (tool == null && _active?.Kind == TabKind.Main && _active.View?.CoreWebView2 != null)
                {
                    // The screen cursor position is converted to the view's client coordinates for
                    // elementFromPoint.
                    Point p = _active.View.PointToClient(Cursor.Position);
                    string raw = await _active.View.CoreWebView2.ExecuteScriptAsync(
                        "(()=>{var el=document.elementFromPoint(" + p.X + "," + p.Y + ");" +
                        "var card=el&&el.closest('[data-tool-id]');return card?card.dataset.toolId:''})()");
                    string id = null;
                    // ExecuteScriptAsync returns a JSON-encoded result, so the id is deserialized;
                    // a parse failure or an empty string leaves the tool unresolved.
                    try { id = JsonConvert.DeserializeObject<string>(raw); } catch { }
                    if (!string.IsNullOrWhiteSpace(id))
                    {
                        tool = _catalog.Tools.FirstOrDefault(t =>
                            string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase));
                    }
                }

                if (tool == null)
                {
                    // With no tool resolved, the user is asked to pick one.
                    ChooseToolForFile(file);
                    return;
                }
                // The active tab's own tool keeps its session, so the file goes to that tab.
                OpenTool(tool, ReferenceEquals(tool, _active?.Tool) ? _active.Profile : null, file);
            }
            catch (Exception ex) { Log.Write("file drop failed: " + ex.Message); }
        }

        /// <summary>
        /// Shows a modal picker over DisplayTools and opens the chosen tool with the file; an empty
        /// catalog only shows a balloon.
        /// </summary>
        private void ChooseToolForFile(string filePath)
        {
            var items = _catalog.DisplayTools;
            if (items.Count == 0)
            {
                ShowBalloon("还没有可用的工具卡片，先添加一张卡片再拖文件。", 5000);
                return;
            }
            using (var form = new Form
            {
                Text = "用哪个工具打开文件",
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent,
                MaximizeBox = false,
                MinimizeBox = false,
                ShowInTaskbar = false,
                ClientSize = new Size(430, 170),
                BackColor = Color.FromArgb(18, 21, 27),
                ForeColor = Color.FromArgb(233, 237, 245),
                Font = new Font("Microsoft YaHei UI", 9f)
            })
            {
                var hint = new Label
                {
                    Text = "文件：" + Path.GetFileName(filePath) + "\n把文件交给你选中的工具页",
                    AutoSize = false,
                    Location = new Point(20, 16),
                    Size = new Size(390, 44),
                    ForeColor = Color.FromArgb(154, 164, 181)
                };
                var picker = new ComboBox
                {
                    DropDownStyle = ComboBoxStyle.DropDownList,
                    Location = new Point(20, 66),
                    Width = 390,
                    BackColor = Color.FromArgb(12, 15, 20),
                    ForeColor = Color.FromArgb(233, 237, 245)
                };
                // Entries are added in the same order as items, so the selected index maps
                // straight to a tool.
                foreach (ToolDefinition item in items)
                {
                    picker.Items.Add(item.Name + (item.IsOnline ? "  · 在线" : "  · 本地"));
                }
                // The first entry is preselected, so confirming always names a tool.
                picker.SelectedIndex = 0;
                var open = new Button
                {
                    Text = "打开",
                    DialogResult = DialogResult.OK,
                    Location = new Point(254, 118),
                    Size = new Size(76, 30),
                    FlatStyle = FlatStyle.Flat,
                    BackColor = Color.FromArgb(47, 107, 255),
                    ForeColor = Color.White
                };
                open.FlatAppearance.BorderSize = 0;
                var cancel = new Button
                {
                    Text = "取消",
                    DialogResult = DialogResult.Cancel,
                    Location = new Point(338, 118),
                    Size = new Size(76, 30),
                    FlatStyle = FlatStyle.Flat,
                    BackColor = Color.FromArgb(34, 39, 48),
                    ForeColor = Color.FromArgb(200, 208, 220)
                };
                cancel.FlatAppearance.BorderColor = Color.FromArgb(52, 59, 72);
                form.Controls.AddRange(new Control[] { hint, picker, open, cancel });
                form.AcceptButton = open;
                form.CancelButton = cancel;
                // Cancel, Escape or closing the dialog returns without opening anything.
                if (form.ShowDialog(this) != DialogResult.OK) return;
                int index = picker.SelectedIndex;
                if (index >= 0 && index < items.Count)
                {
                    OpenTool(items[index], null, filePath);
                }
            }
        }

        private async Task<Tab> OpenUrlTabAsync(string url, string title, string profile, bool select = true)
        {
            // Only absolute http and https addresses are accepted; anything else is logged and
            // gives null.
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri) ||
                (uri.Scheme != "http" && uri.Scheme != "https"))
            {
                Log.Write("invalid url: " + url);
                return null;
            }

            // Ad hoc tabs get sequential ids such as web-1 and web-2 and no Tool, so OpenTool
            // never reuses them and they get no tool patch and no online caching.
            var tab = new Tab
            {
                Id = "web-" + ++_adHocSeq,
                Title = string.IsNullOrWhiteSpace(title) ? uri.Host : title.Trim(),
                Kind = TabKind.Online,
                Tool = null,
                Closable = true,
                Profile = SafeProfile(profile ?? "default"),
                Accent = ParseColor(ToolCatalog.ColorFor(uri.Host))
            };
            _tabs.Add(tab);
            if (select) SelectTab(tab);
            RefreshTabBar();
            WebView2 view = CreateView(tab);
            await CreateTabViewAsync(tab, view);
            if (view.CoreWebView2 == null) return tab;
            view.CoreWebView2.Navigate(uri.AbsoluteUri);
            Log.Write("tab open (ad hoc): " + uri.AbsoluteUri);
            return tab;
        }

        /// <summary>
        /// Initialization errors are logged here, not rethrown; the error page appears only if the
        /// core came up before the failure.
        /// </summary>
        private async Task CreateTabViewAsync(Tab tab, WebView2 view)
        {
            try
            {
                await EnsureCoreAsync(tab, view);
            }
            catch (Exception e)
            {
                Log.Write("webview init failed: " + e);
                if (view.CoreWebView2 != null)
                {
                    view.CoreWebView2.NavigateToString(
                        ErrorPage("网页内核启动失败", e.Message));
                }
            }
        }

        /// <summary>
        /// Creates a hidden view that fills the host and links it to the tab before initialization,
        /// so other code can find it.
        /// </summary>
        private WebView2 CreateView(Tab tab)
        {
            var view = new WebView2
            {
                Dock = DockStyle.Fill,
                Visible = false,
                AllowExternalDrop = false,
                DefaultBackgroundColor = BackColor
            };
            _host.Controls.Add(view);
            tab.View = view;
            // If the tab was selected before its view existed, the view is shown at once.
            if (ReferenceEquals(_active, tab))
            {
                view.Visible = true;
                view.BringToFront();
            }
            return view;
        }

        /// <summary>
        /// 按标签的会话 profile 初始化网页内核。
        /// 不同 profile 的标签各自登录、读写各自的 localStorage，不会相互覆盖。
        /// </summary>
        private async Task EnsureCoreAsync(Tab tab, WebView2 view)
        {
            // Initialization needs the shared environment and throws until it exists.
            if (_environment == null)
                throw new InvalidOperationException("WebView2 环境还没有准备好");

            // 每个会话 profile 有自己的 localStorage 和用户数据目录；会话之间互不覆盖。
            string profile = SafeProfile(tab.Profile);
            Exception last = null;
            // Up to 8 attempts: a busy data folder waits 1.5 seconds and retries the same profile;
            // any other error falls back to the default profile within the same attempt. If that
            // fallback is also busy, it waits and the next attempt tries the named profile again;
            // a fallback failure of any other kind is rethrown at once.
            for (int attempt = 1; attempt <= 8; attempt++)
            {
                try
                {
                    CoreWebView2ControllerOptions options =
                        _environment.CreateCoreWebView2ControllerOptions();
                    options.ProfileName = profile;
                    await view.EnsureCoreWebView2Async(_environment, options);
                    Log.Write("profile ready: " + profile);
                    last = null;
                    break;
                }
                catch (Exception e)
                {
                    last = e;
                    if (IsWebViewFolderBusy(e))
                    {
                        // 数据目录被占用时稍等后用同一 profile 重试。
                        Log.Write($"profile {profile} busy ({attempt}/8), retrying: {e.Message}");
                        await Task.Delay(1500);
                        continue;
                    }

                    Log.Write("profile " + profile + " failed, fallback to default: " + e.Message);
                    try
                    {
                        await view.EnsureCoreWebView2Async(_environment);
                        last = null;
                        break;
                    }
                    catch (Exception e2)
                    {
                        last = e2;
                        if (!IsWebViewFolderBusy(e2)) throw;
                        Log.Write($"default profile busy ({attempt}/8), retrying: {e2.Message}");
                        await Task.Delay(1500);
                    }
                }
            }
            // After 8 busy attempts (about 12 seconds of waiting), the last exception is thrown to
            // the caller.
            if (last != null) throw last;

            CoreWebView2 core = view.CoreWebView2;
            // Settings can only be applied once the core exists; a configured user agent then
            // overrides the default.
            ApplySettings(tab, core.Settings);

            if (!string.IsNullOrWhiteSpace(_config.UserAgent))
            {
                core.Settings.UserAgent = _config.UserAgent;
            }

            core.WebMessageReceived += (_, e) => OnWebMessageReceived(e, tab);
            core.NavigationStarting += (_, e) => OnNavigationStarting(tab, e);
            core.NavigationCompleted += async (_, e) =>
            {
                if (!e.IsSuccess) return;
                // PendingFile is cleared before awaiting, so a later navigation cannot hand the
                // same file over twice.
                if (!string.IsNullOrWhiteSpace(tab.PendingFile))
                {
                    string file = tab.PendingFile;
                    tab.PendingFile = null;
                    // 首次打开会话页时稍等 SPA 初始化，再把文件交给它的上传控件。
                    await AttachFileToTabAsync(tab, file);
                }
                // Every successful navigation of a catalog online tool starts a cache update
                // without awaiting it.
                if (tab.Kind == TabKind.Online && tab.Tool != null)
                {
                    _ = TryScheduleOfflineCache(tab);
                }
            };
            core.NewWindowRequested += (_, e) => OnNewWindowRequested(tab, e);
            core.DownloadStarting += (_, e) => OnDownloadStarting(tab, e);
            core.PermissionRequested += (_, e) => OnPermissionRequested(tab, e);
            core.DocumentTitleChanged += (_, _) =>
            {
                // Main tab titles are never changed; user-set titles are kept.
                if (tab.Kind == TabKind.Main) return;
                string title = core.DocumentTitle?.Trim();
                if (!tab.TitleCustom && !string.IsNullOrWhiteSpace(title))
                {
                    SetTabTitle(tab, title, custom: false);
                }
                // Unread counts apply only to online tabs: they reset to 0 while the tab is active
                // or the split partner, and otherwise come from the page title.
                if (tab.Kind != TabKind.Online) return;
                bool visible = ReferenceEquals(_active, tab) || ReferenceEquals(_splitTab, tab);
                int unread = visible ? 0 : ParseUnread(title);
                if (unread == tab.Unread) return;
                tab.Unread = unread;
                RefreshTabBar();
            };
            core.ProcessFailed += (_, e) =>
                Log.Write($"process failed ({tab.Id}): {e.ProcessFailedKind}");

            // 桥接脚本最先注入文档。
            await core.AddScriptToExecuteOnDocumentCreatedAsync(LoadBridgeScript());

            // 工具专属补丁
            if (tab.Tool != null)
            {
                string patch = Injection.Build(tab.Tool);
                if (patch != null)
                {
                    // A failed tool patch is only logged and does not stop the tab from loading.
                    try { await core.AddScriptToExecuteOnDocumentCreatedAsync(patch); }
                    catch (Exception e) { Log.Write("inject failed: " + tab.Tool.Id + ": " + e.Message); }
                }
            }
            // The tool's zoom overrides the configured zoom and is clamped to the range 0.5 to
            // 3.0.
            view.ZoomFactor = Compat.Clamp(tab.Tool?.Zoom ?? _config.Zoom, 0.5, 3.0);

            // If the tab became active while it was initializing, it is shown now and the window
            // title is refreshed.
            if (ReferenceEquals(_active, tab))
            {
                view.Visible = true;
                view.BringToFront();
                UpdateWindowTitle();
            }
        }

        /// <summary>
        /// Online tabs always get the default context menus and browser shortcut keys; local tabs
        /// get them only in dev mode, or for context menus, by configuration. Developer tools
        /// follow dev mode, configuration or a per-tool flag.
        /// </summary>
        private void ApplySettings(Tab tab, CoreWebView2Settings settings)
        {
            bool online = tab.Kind == TabKind.Online;
            settings.AreDefaultContextMenusEnabled =
                online || _options.Dev || _config.ContextMenu;
            settings.AreDevToolsEnabled =
                _options.Dev || _config.DevTools || (tab.Tool?.DevTools == true);
            settings.IsStatusBarEnabled = false;
            settings.IsSwipeNavigationEnabled = false;
            settings.IsZoomControlEnabled = false;
            settings.AreBrowserAcceleratorKeysEnabled = _options.Dev || online;
            // 不让浏览器弹出自己的密码保存和自动填充。
            settings.IsGeneralAutofillEnabled = false;
            settings.IsPasswordAutosaveEnabled = false;
            settings.IsBuiltInErrorPageEnabled = false;
        }

        /// <summary>
        /// Uses the configured folder or falls back to downloads under the data directory; if
        /// creating the folder fails, this is logged and the path is still returned.
        /// </summary>
        private string DownloadDir()
        {
            string configured = _ui.DownloadDir;
            string dir = string.IsNullOrWhiteSpace(configured)
                ? Path.Combine(_dataDir, "downloads")
                : configured;
            try { Directory.CreateDirectory(dir); }
            catch (Exception e) { Log.Write("download dir failed: " + e.Message); }
            return dir;
        }

        /// <summary>
        /// Numbering starts at 2: if report.pdf exists the result is report (2).pdf, then report
        /// (3).pdf; a blank name becomes download.bin.
        /// </summary>
        private static string UniqueDestination(string dir, string fileName)
        {
            Directory.CreateDirectory(dir);
            fileName = string.IsNullOrWhiteSpace(fileName) ? "download.bin" : fileName;
            string destination = Path.Combine(dir, fileName);
            string stem = Path.GetFileNameWithoutExtension(fileName);
            string ext = Path.GetExtension(fileName);
            int n = 2;
            while (File.Exists(destination))
            {
                destination = Path.Combine(dir, stem + " (" + n++ + ")" + ext);
            }
            return destination;
        }

        /// <summary>
        /// Precedence is a valid site rule, then a global saved rule, then ask; source records
        /// whether a site rule or the global rule decided.
        /// </summary>
        private void OnPermissionRequested(Tab tab, CoreWebView2PermissionRequestedEventArgs e)
        {
            string key = PermissionKey(e.PermissionKind);
            string host = PermissionHost(e.Uri);
            string sitePolicy = SitePermissionPolicy(host, key);
            string policy = sitePolicy ??
                (_ui.Permissions.TryGetValue(key, out string saved) ? saved : "ask");
            string source = sitePolicy == null ? "global" : "site:" + host;
            if (string.Equals(policy, "allow", StringComparison.OrdinalIgnoreCase))
            {
                e.State = CoreWebView2PermissionState.Allow;
                e.Handled = true;
                RecordPermissionAudit(host, key, policy, "allow", source);
                return;
            }
            if (string.Equals(policy, "deny", StringComparison.OrdinalIgnoreCase))
            {
                e.State = CoreWebView2PermissionState.Deny;
                e.Handled = true;
                RecordPermissionAudit(host, key, policy, "deny", source);
                return;
            }

            // An ask decision covers this single request only and is not saved; No is the default
            // button.
            string name = tab.Tool?.Name ?? tab.Title;
            string what = PermissionLabel(key);
            string site = e.Uri ?? "";
            // Long addresses are cut to 120 characters plus an ellipsis to keep the dialog
            // readable.
            if (site.Length > 120) site = site.Substring(0, 120) + "…";
            bool allowed = MessageBox.Show(
                this,
                "“" + name + "”请求" + what + "权限。\n\n" + site + "\n\n允许这一次？",
                "小壳 · 权限请求",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question,
                MessageBoxDefaultButton.Button2) == DialogResult.Yes;
            e.State = allowed ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
            e.Handled = true;
            // Prompted decisions are logged with the policy ask and the user's answer as the
            // result.
            RecordPermissionAudit(host, key, "ask", allowed ? "allow" : "deny", source);
        }

        /// <summary>
        /// Returns the lowercase host, or an empty string for a blank or unparsable address, which
        /// turns site rules off for that request.
        /// </summary>
        private static string PermissionHost(string uri)
        {
            if (string.IsNullOrWhiteSpace(uri)) return "";
            try
            {
                Uri u = new Uri(uri);
                return u.Host.ToLowerInvariant();
            }
            catch { return ""; }
        }

        /// <summary>
        /// The first matching pattern in dictionary order that holds a valid value for this key
        /// wins; null entries and invalid values are skipped. A site rule of ask also overrides a
        /// global allow or deny.
        /// </summary>
        private string SitePermissionPolicy(string host, string key)
        {
            if (string.IsNullOrWhiteSpace(host)) return null;
            foreach (KeyValuePair<string, Dictionary<string, string>> pair in _ui.SitePermissions)
            {
                if (!HostMatches(host, pair.Key) || pair.Value == null) continue;
                if (pair.Value.TryGetValue(key, out string policy))
                {
                    policy = policy.Trim().ToLowerInvariant();
                    if (policy == "allow" || policy == "deny" || policy == "ask") return policy;
                }
            }
            return null;
        }

        /// <summary>
        /// A pattern like *.example.com keeps the suffix .example.com, so it matches a.example.com
        /// and a.b.example.com but not example.com itself; other patterns must match exactly,
        /// ignoring case.
        /// </summary>
        private static bool HostMatches(string host, string pattern)
        {
            pattern = NormalizePermissionHost(pattern);
            if (pattern.Length == 0) return false;
            if (pattern.StartsWith("*.", StringComparison.Ordinal))
            {
                string suffix = pattern.Substring(1);
                return host.EndsWith(suffix, StringComparison.OrdinalIgnoreCase);
            }
            return string.Equals(host, pattern, StringComparison.OrdinalIgnoreCase);
        }

        private static string NormalizePermissionHost(string value)
        {
            string text = (value ?? "").Trim().ToLowerInvariant();
            if (text.Length == 0) return "";
            if (text.Contains("://"))
            {
                try { return new Uri(text).Host.ToLowerInvariant(); }
                catch { }
            }
            int slash = text.IndexOf('/');
            if (slash >= 0) text = text.Substring(0, slash);
            return text.Trim().TrimEnd('.');
        }

        /// <summary>
        /// Adds entries newest first, stamped with local time, keeps the 60 most recent, and saves
        /// the UI state on every decision.
        /// </summary>
        private void RecordPermissionAudit(string host,
                                           string key,
                                           string policy,
                                           string result,
                                           string source)
        {
            if (_ui.PermissionAudit == null) _ui.PermissionAudit = new List<PermissionAuditEntry>();
            _ui.PermissionAudit.Insert(0, new PermissionAuditEntry
            {
                At = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                Host = host,
                Key = key,
                Policy = policy,
                Result = result,
                Source = source
            });
            if (_ui.PermissionAudit.Count > 60)
            {
                _ui.PermissionAudit.RemoveRange(60, _ui.PermissionAudit.Count - 60);
            }
            _uiStore.Save(_ui);
        }
    }
}
