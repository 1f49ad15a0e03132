/*
 * The main part of the shell window: its fields, the constructor that builds the window from
 * app.json, and the start sequence that runs once the window is shown (WebView2 environment,
 * intro overlay, Home tab, saved tabs, hot reload, pending IPC requests, background update check).
 * It also holds tab selection and the split layout, the tray menu, clipboard capture, window and
 * split state, and the tab bar control that the other pieces fill through SetTabs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;

namespace TinyShell
{
    /// <summary>标签类型。Main 是 Home 的旧名字，都指首页标签。</summary>
    internal enum TabKind
    {
        Home,
        Online,
        Local,
        Main = Home
    }

    internal sealed partial class ShellWindow : Form
    {
        private const string BridgeResourceName = "TinyShell.bridge.js";
        private const int WmHotkey = 0x0312;
        internal const int DwmwaUseImmersiveDarkMode = 20;
        private const int DwmwaUseImmersiveDarkModeLegacy = 19;

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        private readonly AppConfig _config;
        private readonly LaunchOptions _options;
        private readonly string _appId;
        private readonly string _dataDir;
        private readonly string _webRoot;
        private readonly string _toolsSavePath;
        private readonly string _userToolsPath;
        private readonly string _tabsStatePath;
        private readonly bool _canResetTools;
        private ToolCatalog _catalog;
        private UiSettings _ui;
        private readonly UiSettingsStore _uiStore;
        private readonly IntroStore _introStore;
        private readonly SyncService _sync;
        private readonly WorkspaceStore _workspaces;
        private readonly ToolPackageService _packages;
        private readonly DiscoveryCatalog _discovery;
        private readonly LabService _lab;

        private readonly List<Tab> _tabs = new List<Tab>();
        private Tab _active;
        private Tab _splitTab;
        private readonly Panel _host;
        private readonly TabStrip _tabBar;
        private NotifyIcon _tray;
        private ToolStripMenuItem _trayToggleItem;
        private ToolStripMenuItem _trayStartupItem;
        private CoreWebView2Environment _environment;
        private WebView2 _introView;
        private readonly List<DetachedToolWindow> _detached = new List<DetachedToolWindow>();
        private readonly List<DownloadEntry> _downloads = new List<DownloadEntry>();
        private DownloadCenterForm _downloadForm;
        private readonly Dictionary<string, Image> _iconCache = new Dictionary<string, Image>(StringComparer.OrdinalIgnoreCase);
        private string _findBarScript;
        private string _readabilityScript;
        private int _adHocSeq;
        private Hotkey _hotkey;
        private FileSystemWatcher _watcher;
        private Timer _reloadTimer;
        private bool _reallyExit;
        private bool _trayHintShown;
        private bool _started;
        private bool _loadingWorkspace;
        private bool _updateBusy;
        private string _pendingOpenId;
        private string _pendingOpenFile;

        public ShellWindow(AppConfig config, LaunchOptions options, string appId, SingleInstance instance)
        {
            _config = config;
            _options = options;
            _appId = appId;
            _dataDir = ShellPaths.AppData(appId);
            Directory.CreateDirectory(_dataDir);
            _webRoot = ShellPaths.ResolveWebRoot(config, options).Root;
            // Without --tools the cards live in the data folder and can be reset to the built-in
            // list; with --tools that file is edited in place.
            _userToolsPath = Path.Combine(_dataDir, "tools.json");
            _canResetTools = string.IsNullOrWhiteSpace(options.ToolsPath);
            _toolsSavePath = _canResetTools ? _userToolsPath : Path.GetFullPath(options.ToolsPath);
            _tabsStatePath = Path.Combine(_dataDir, "tabs.json");
            _uiStore = new UiSettingsStore(_dataDir);
            _ui = _uiStore.Load();
            _introStore = new IntroStore(_dataDir);
            _sync = new SyncService(_dataDir);
            _workspaces = new WorkspaceStore(_dataDir);
            _packages = new ToolPackageService(_dataDir);
            _discovery = DiscoveryCatalog.Load(_webRoot);
            _lab = new LabService(_dataDir);
            _catalog = LoadToolsFromStore();
            _pendingOpenId = options.OpenToolId;
            _pendingOpenFile = options.OpenFile;

            Text = config.DisplayTitle;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(config.Width, config.Height);
            MinimumSize = new Size(config.MinWidth, config.MinHeight);
            if (!config.Resizable)
            {
                FormBorderStyle = FormBorderStyle.FixedSingle;
                MaximizeBox = false;
            }
            TopMost = config.AlwaysOnTop;
            BackColor = ParseColor("#" + config.BackgroundColor.TrimStart('#').Substring(0, 6));
            Icon = LoadWindowIcon();
            RestoreWindowState();

            _tabBar = new TabStrip();
            _tabBar.TabSelected += id => SelectTab(_tabs.FirstOrDefault(t => t.Id == id));
            _tabBar.TabClosed += id =>
            {
                Tab tab = _tabs.FirstOrDefault(t => t.Id == id);
                if (tab != null) CloseTab(tab);
            };
            _host = new Panel { BackColor = BackColor };
            Controls.Add(_host);
            Controls.Add(_tabBar);
            if (config.AutoStart && !Startup.IsEnabled(appId)) Startup.Enable(appId, StartupCommand());
            if (config.Tray) BuildTray();
            EnableDragAndDrop();

            FormClosing += OnFormClosing;
            FormClosed += (_, _) => Cleanup();
            Shown += async (_, _) => await StartAsync();
            Activated += (_, _) => CaptureClipboardUrl();
            VisibleChanged += (_, _) => UpdateTrayToggleText();
            if (instance != null)
            {
                instance.ShowRequested += OnShowRequested;
                instance.OpenRequested += OnOpenRequested;
                instance.OpenFileRequested += OnOpenFileRequested;
            }
        }

        /// <summary>窗口第一次显示后启动网页内核、首页和上次的标签。</summary>
        private async Task StartAsync()
        {
            if (_environment != null) return;
            try
            {
                // BackupService treats the webview folder as the login profiles.
                _environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(_dataDir, "webview"));
            }
            catch (Exception e)
            {
                Log.Write("webview environment failed: " + e);
                MessageBox.Show(this, "网页内核启动失败：\n" + e.Message + "\n\n日志：" + Log.FilePath, _config.DisplayTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            if (_introStore.ShouldShow()) _ = ShowIntroAsync(false);

            var home = new Tab
            {
                Id = "home",
                Title = "首页",
                Kind = TabKind.Home,
                Closable = false,
                Icon = CopyIcon(Icon)
            };
            _tabs.Add(home);
            SelectTab(home);
            WebView2 view = CreateView(home);
            await CreateTabViewAsync(home, view);
            string entry = Path.Combine(_webRoot, _config.Entry);
            if (view.CoreWebView2 != null)
            {
                if (File.Exists(entry)) view.CoreWebView2.Navigate(new Uri(entry).AbsoluteUri);
                else view.CoreWebView2.NavigateToString(ErrorPage("首页不存在", "找不到首页：" + entry));
            }

            if (_config.RememberTabs) await RestoreTabsAsync();
            StartHotReload();
            _started = true;
            Log.Write("shell started: " + _appId);

            // Requests that arrived before the start (command line or IPC) run now.
            string openId = _pendingOpenId, openFile = _pendingOpenFile;
            _pendingOpenId = null;
            _pendingOpenFile = null;
            if (!string.IsNullOrWhiteSpace(openFile)) OnOpenFileRequested(openId, openFile);
            else if (!string.IsNullOrWhiteSpace(openId)) OnOpenRequested(openId);
            await CheckUpdatesAsync(false);
        }

        /// <summary>开场动画：盖在整个窗口上的一层页面，放完自动移除。</summary>
        private async Task ShowIntroAsync(bool preview)
        {
            string page = Path.Combine(_webRoot, "intro.html");
            if (_introView != null || _environment == null || !File.Exists(page)) return;
            var view = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = BackColor };
            _introView = view;
            Controls.Add(view);
            view.BringToFront();
            UpdateWindowTitle();
            try
            {
                await view.EnsureCoreWebView2Async(_environment);
                view.CoreWebView2.Navigate(new Uri(page).AbsoluteUri + (_introStore.Settings.Muted ? "?muted=1" : ""));
                // A preview does not count as a showing.
                if (!preview) _introStore.MarkShown();
                await Task.Delay(2600);
            }
            catch (Exception e) { Log.Write("intro failed: " + e.Message); }
            Controls.Remove(view);
            view.Dispose();
            _introView = null;
            UpdateWindowTitle();
        }

        private ToolCatalog LoadToolsFromStore()
        {
            // --tools wins; otherwise the data folder's tools.json, else the list beside the exe
            // or the built-in one.
            if (!_canResetTools) return ToolCatalog.Load(_toolsSavePath);
            return ToolCatalog.Load(File.Exists(_userToolsPath) ? _userToolsPath : null);
        }

        private void SelectTab(Tab tab)
        {
            if (tab == null) return;
            // Picking a tab other than the shown pair leaves split mode.
            if (!ReferenceEquals(tab, _active)) _splitTab = null;
            _active = tab;
            tab.Unread = 0;
            LayoutViews();
            RefreshTabBar();
            UpdateWindowTitle();
            if (_started) SaveTabsState();
        }

        private void ShowSplit(Tab active, Tab partner)
        {
            _active = active;
            _splitTab = partner;
            partner.Unread = 0;
            LayoutViews();
            RefreshTabBar();
            UpdateWindowTitle();
        }

        /// <summary>活动标签铺满；分屏时活动标签在左，伙伴在右，各占一半。</summary>
        private void LayoutViews()
        {
            bool split = _splitTab != null && _active != null && !ReferenceEquals(_splitTab, _active);
            int half = _host.ClientSize.Width / 2;
            foreach (Tab t in _tabs)
            {
                if (t.View == null) continue;
                bool left = ReferenceEquals(t, _active);
                bool right = split && ReferenceEquals(t, _splitTab);
                t.View.Visible = left || right;
                if (!left && !right) continue;
                t.View.Dock = split ? DockStyle.None : DockStyle.Fill;
                if (split)
                {
                    t.View.Bounds = left
                        ? new Rectangle(0, 0, half - 1, _host.ClientSize.Height)
                        : new Rectangle(half + 1, 0, _host.ClientSize.Width - half - 1, _host.ClientSize.Height);
                }
                t.View.BringToFront();
            }
        }

        private void ShowHome()
        {
            SelectTab(_tabs.FirstOrDefault(t => t.Kind == TabKind.Home));
        }

        private void ShowBalloon(string text, int ms)
        {
            Log.Write("balloon: " + text);
            if (_tray != null && _tray.Visible) _tray.ShowBalloonTip(ms, _config.DisplayTitle, text, ToolTipIcon.Info);
        }

        /// <summary>WebView2 数据目录被另一个进程占用（共享冲突 / 状态无效 / 忙）。</summary>
        private static bool IsWebViewFolderBusy(Exception e)
        {
            for (Exception x = e; x != null; x = x.InnerException)
            {
                uint hr = (uint)x.HResult;
                if (hr == 0x80070020 || hr == 0x8007139F || hr == 0x800700AA) return true;
            }
            return false;
        }

        private void BuildTray()
        {
            var menu = new ContextMenuStrip();
            _trayToggleItem = new ToolStripMenuItem("隐藏窗口", null, (_, _) => ToggleVisibility());
            _trayStartupItem = new ToolStripMenuItem("开机启动", null, (_, _) => ToggleStartup()) { Checked = Startup.IsEnabled(_appId) };
            menu.Items.Add(_trayToggleItem);
            menu.Items.Add(_trayStartupItem);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("重新加载工具列表", null, (_, _) => ReloadTools());
            menu.Items.Add("编辑工具列表文件", null, (_, _) => EditToolsFile());
            menu.Items.Add("下载中心", null, (_, _) => OpenDownloadCenter());
            menu.Items.Add("检查更新", null, async (_, _) => await CheckUpdatesAsync(true));
            menu.Items.Add("关于", null, (_, _) => ShowAbout());
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("退出", null, (_, _) =>
            {
                _reallyExit = true;
                Close();
            });
            menu.Opening += (_, _) => UpdateTrayToggleText();
            string tip = _config.DisplayTitle;
            _tray = new NotifyIcon
            {
                Icon = Icon,
                Text = tip.Length > 63 ? tip.Substring(0, 63) : tip,
                ContextMenuStrip = menu,
                Visible = true
            };
            _tray.DoubleClick += (_, _) => ShowFromHidden();
        }

        /// <summary>窗口激活时看一眼剪贴板：新的 http(s) 地址就问要不要打开。</summary>
        private void CaptureClipboardUrl()
        {
            if (!_started || !_ui.ClipboardCapture) return;
            string text;
            try { text = Clipboard.ContainsText() ? Clipboard.GetText().Trim() : null; }
            catch { return; }
            if (string.IsNullOrEmpty(text) || text == _ui.LastClipboardUrl) return;
            if (!Uri.TryCreate(text, UriKind.Absolute, out Uri uri) || (uri.Scheme != "http" && uri.Scheme != "https")) return;
            _ui.LastClipboardUrl = text;
            _uiStore.Save(_ui);
            Log.Write("clipboard url: " + text);
            BeginInvoke(new Action(() => ShowUrlPrompt(text)));
        }

        private void RestoreWindowState()
        {
            string path = Path.Combine(_dataDir, "window.json");
            if (!_config.RememberWindow || !File.Exists(path)) return;
            try
            {
                var b = JsonConvert.DeserializeObject<WindowBounds>(File.ReadAllText(path), AppConfig.JsonSettings);
                if (b == null || b.W <= 0 || b.H <= 0) return;
                StartPosition = FormStartPosition.Manual;
                Bounds = new Rectangle(b.X, b.Y, b.W, b.H);
                if (b.Maximized) WindowState = FormWindowState.Maximized;
            }
            catch (Exception e) { Log.Write("load window state failed: " + e.Message); }
        }

        private void SaveWindowState()
        {
            if (!_config.RememberWindow) return;
            try
            {
                // A maximized or minimized window keeps the bounds it will return to.
                Rectangle b = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
                File.WriteAllText(Path.Combine(_dataDir, "window.json"), JsonConvert.SerializeObject(
                    new WindowBounds(b.X, b.Y, b.Width, b.Height, WindowState == FormWindowState.Maximized), AppConfig.JsonSettings));
            }
            catch (Exception e) { Log.Write("save window state failed: " + e.Message); }
        }

        /// <summary>记住分屏伙伴（更新重启后恢复）；keep=false 清掉记录。</summary>
        private void SaveSplitName(bool keep)
        {
            string path = Path.Combine(_dataDir, "split.txt");
            try
            {
                if (keep && _splitTab != null) File.WriteAllText(path, _splitTab.Id);
                else if (File.Exists(path)) File.Delete(path);
            }
            catch (Exception e) { Log.Write("save split failed: " + e.Message); }
        }

        private async Task RestoreTabsAsync()
        {
            if (!File.Exists(_tabsStatePath)) return;
            SavedTabs saved;
            try { saved = JsonConvert.DeserializeObject<SavedTabs>(File.ReadAllText(_tabsStatePath), AppConfig.JsonSettings); }
            catch (Exception e) { Log.Write("load tabs failed: " + e.Message); return; }
            if (saved?.Tabs == null) return;
            var opened = new List<Tab>();
            _loadingWorkspace = true;
            try
            {
                foreach (SavedTab s in saved.Tabs) opened.Add(await ReopenTabAsync(s.Kind, s.ToolId, s.Url, s.Title, s.Profile));
            }
            finally { _loadingWorkspace = false; }
            Tab active = saved.ActiveIndex >= 0 && saved.ActiveIndex < opened.Count ? opened[saved.ActiveIndex] : null;
            SelectTab(active ?? _tabs.First());
            // The split pair kept by an update restart comes back beside the active tab.
            string splitPath = Path.Combine(_dataDir, "split.txt");
            string partnerId = File.Exists(splitPath) ? File.ReadAllText(splitPath).Trim() : null;
            Tab partner = partnerId == null ? null : _tabs.FirstOrDefault(t => t.Id == partnerId);
            if (partner != null && active != null && !ReferenceEquals(partner, active)) ShowSplit(active, partner);
            SaveSplitName(false);
            Log.Write("tabs restored: " + opened.Count(t => t != null));
        }

        /// <summary>按保存的记录重新打开一个标签：目录里的工具走它的会话，其余在线地址开临时标签。</summary>
        private async Task<Tab> ReopenTabAsync(string kind, string toolId, string url, string title, string profile)
        {
            ToolDefinition tool = string.IsNullOrWhiteSpace(toolId)
                ? null
                : _catalog.Tools.FirstOrDefault(t => string.Equals(t.Id, toolId, StringComparison.OrdinalIgnoreCase));
            if (tool != null)
            {
                Tab tab = await CreateToolTabAsync(tool, profile: profile);
                // An online tool comes back on the address it was showing.
                if (tool.IsOnline && !string.IsNullOrWhiteSpace(url) && url != tool.Url) tab.View?.CoreWebView2?.Navigate(url);
                return tab;
            }
            if (string.Equals(kind, "Online", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(url))
                return await OpenUrlTabAsync(url, title, profile);
            return null;
        }
    }

    internal sealed class TabStripItem
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public Image Icon { get; set; }
        public bool Closable { get; set; }
        public Color Accent { get; set; }
        public int Unread { get; set; }
    }

    /// <summary>顶部标签条：点标签切换，点 × 关闭。</summary>
    internal sealed class TabStrip : Control
    {
        private List<TabStripItem> _items = new List<TabStripItem>();
        private string _activeId;

        public event Action<string> TabSelected;
        public event Action<string> TabClosed;

        public TabStrip()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            Height = 36;
            BackColor = Color.FromArgb(14, 17, 22);
            ForeColor = Color.FromArgb(233, 237, 245);
            Font = new Font("Microsoft YaHei UI", 9f);
        }

        public void SetTabs(IReadOnlyList<TabStripItem> items, string activeId)
        {
            _items = items.ToList();
            _activeId = activeId;
            Invalidate();
        }

        private Rectangle TabBounds(int index)
        {
            int width = Math.Max(90, Math.Min(200, (Width - 8) / Math.Max(1, _items.Count)));
            return new Rectangle(4 + index * width, 4, width - 4, Height - 4);
        }

        private static Rectangle CloseBounds(Rectangle tab) => new Rectangle(tab.Right - 22, tab.Top + (tab.Height - 16) / 2, 16, 16);

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            for (int i = 0; i < _items.Count; i++)
            {
                TabStripItem item = _items[i];
                Rectangle r = TabBounds(i);
                bool active = item.Id == _activeId;
                using (var fill = new SolidBrush(active ? Color.FromArgb(30, 35, 44) : Color.FromArgb(20, 24, 30)))
                    e.Graphics.FillRectangle(fill, r);
                if (active)
                    using (var accent = new SolidBrush(item.Accent)) e.Graphics.FillRectangle(accent, r.Left, r.Bottom - 2, r.Width, 2);
                int x = r.Left + 8;
                if (item.Icon != null)
                {
                    e.Graphics.DrawImage(item.Icon, new Rectangle(x, r.Top + (r.Height - 18) / 2, 18, 18));
                    x += 24;
                }
                int right = r.Right - (item.Closable ? 24 : 6);
                // 未读徽标：标题右侧的红底数字。
                if (item.Unread > 0)
                {
                    string count = item.Unread.ToString();
                    int w = TextRenderer.MeasureText(count, Font).Width + 4;
                    var badge = new Rectangle(right - w, r.Top + (r.Height - 16) / 2, w, 16);
                    using (var red = new SolidBrush(Color.FromArgb(229, 72, 77))) e.Graphics.FillRectangle(red, badge);
                    TextRenderer.DrawText(e.Graphics, count, Font, badge, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                    right = badge.Left - 4;
                }
                var text = new Rectangle(x, r.Top, right - x, r.Height);
                TextRenderer.DrawText(e.Graphics, item.Title, Font, text, active ? ForeColor : Color.FromArgb(154, 164, 181),
                    TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
                if (item.Closable)
                    TextRenderer.DrawText(e.Graphics, "×", Font, CloseBounds(r), Color.FromArgb(154, 164, 181),
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            for (int i = 0; i < _items.Count; i++)
            {
                Rectangle r = TabBounds(i);
                if (!r.Contains(e.Location)) continue;
                if (_items[i].Closable && (CloseBounds(r).Contains(e.Location) || e.Button == MouseButtons.Middle)) TabClosed?.Invoke(_items[i].Id);
                else TabSelected?.Invoke(_items[i].Id);
                return;
            }
        }
    }
}
