/*
 * Implements the shell window's commands and lifecycle: backup and restore through file dialogs
 * and BackupService, switching to portable mode by copying settings next to the EXE, exporting a
 * card as a single-page EXE, and keeping open tabs in step with catalog edits. The window
 * registers the global hotkey once its handle exists, toggles between the tray and the foreground,
 * and queues IPC open requests in _pendingOpenId and _pendingOpenFile until it has started. Local
 * pages are hot-reloaded by a FileSystemWatcher whose events are sent to the UI thread and
 * debounced by a 300 ms timer. Update checks compare versions, download a package and start an
 * apply script before exiting. Dialog-driven methods return a JObject whose canceled flag tells
 * the caller whether anything happened.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TinyShell
{
    sealed partial class ShellWindow : Form
    {
        sealed record SavedTab(string Kind, string ToolId, string Url, string Title, string Profile = null);

        JObject BackupNow()
        {
            // A three-way prompt: Yes backs up including web login profiles, No backs up without
            // them, and Cancel stops before any file dialog appears.
            var result = MessageBox.Show(this,
                "备份会保存工具卡片、工作区和设置。\n\n是否同时包含网页登录态？\n包含登录态体积会明显变大，恢复后需要重启小壳。",
                "一键备份",
                MessageBoxButtons.YesNoCancel,
                MessageBoxIcon.Question);
            if (result == DialogResult.Cancel) return new JObject { ["canceled"] = true };
            var includeProfiles = result == DialogResult.Yes;

            using var dialog = new SaveFileDialog
            {
                Title = "保存小壳备份",
                Filter = "小壳备份 (*.tinyshell-backup.zip)|*.tinyshell-backup.zip",
                DefaultExt = "zip",
                AddExtension = true,
                OverwritePrompt = true,
                FileName = "小壳备份-" + DateTime.Now.ToString("yyyyMMdd-HHmm") + ".tinyshell-backup.zip",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)
            };
            // Both cancel paths return the same canceled shape, so the caller never gets a path or
            // size for a backup that was not written.
            if (dialog.ShowDialog(this) != DialogResult.OK) return new JObject { ["canceled"] = true };
            // The version text is passed so the archive records which build made it;
            // includeProfiles comes straight from the first prompt.
            var info = BackupService.Create(_dataDir, _appId, Program.VersionText(), dialog.FileName, includeProfiles);
            return new JObject
            {
                ["canceled"] = false,
                ["path"] = info.Path,
                ["size"] = info.Size,
                ["files"] = info.Files,
                ["includesProfiles"] = info.IncludesProfiles
            };
        }

        JObject RestoreNow()
        {
            using var dialog = new OpenFileDialog
            {
                Title = "选择小壳备份",
                Filter = "小壳备份 (*.tinyshell-backup.zip;*.zip)|*.tinyshell-backup.zip;*.zip|所有文件 (*.*)|*.*"
            };
            if (dialog.ShowDialog(this) != DialogResult.OK) return new JObject { ["canceled"] = true };
            // Nothing is restored until the user has picked a file and confirmed the overwrite;
            // either refusal returns canceled with data untouched.
            if (MessageBox.Show(this,
                "恢复会覆盖当前工具卡片、工作区和设置。\n当前数据不会自动另存，确定继续吗？",
                "恢复备份",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning) != DialogResult.Yes) return new JObject { ["canceled"] = true };
            var result = BackupService.Restore(dialog.FileName, _dataDir, _appId);
            // The catalog and UI settings are re-read from disk right after the restore, so the
            // in-memory state matches the restored files before the home page is refreshed.
            _catalog = ToolCatalog.Load(_toolsSavePath);
            _ui = _uiStore.Load();
            RefreshHomeAfterSync();
            return new JObject
            {
                ["canceled"] = false,
                ["files"] = result.Files,
                ["skipped"] = result.Skipped,
                ["warnings"] = JArray.FromObject(result.Warnings),
                ["restart"] = result.IncludesProfiles,
                ["tools"] = _catalog.ToClientArray(IconDataUri)
            };
        }

        JObject EnablePortable()
        {
            // Already portable: nothing is copied, and the current data root is reported back.
            if (ShellPaths.Portable)
                return new JObject { ["already"] = true, ["dataDir"] = ShellPaths.DataRoot };
            // The flag file and the data folder both live beside the executable, under
            // data/apps/<appId>, the same layout the copy below targets.
            var flag = Path.Combine(ShellPaths.ExeDir, "portable.flag");
            var dataRoot = Path.Combine(ShellPaths.ExeDir, "data");
            var target = Path.Combine(dataRoot, "apps", _appId);
            Directory.CreateDirectory(target);
            File.WriteAllText(flag, "TinyShell portable mode" + Environment.NewLine);
            var copied = 0;
            // The catalog is saved from a clone rather than copied as a file, so it is written
            // even when tools.json does not yet exist in the old data directory.
            _catalog.Clone().Save(Path.Combine(target, "tools.json"));
            copied++;
            // Missing settings files are skipped silently. copied counts tools.json plus each file
            // found, so if only window.json and ui.json exist the result is 3.
            foreach (var f in new[] { "window.json", "tabs.json", "intro.json", "workspaces.json", "toolpackages.json", "sync-config.json", "sync-secret.bin", "sync-state.json", "ui.json" })
            {
                var source = Path.Combine(_dataDir, f);
                if (File.Exists(source)) { File.Copy(source, Path.Combine(target, f), true); copied++; }
            }
            Log.Write("portable mode enabled: " + dataRoot);
            return new JObject
            {
                ["enabled"] = true,
                ["flag"] = flag,
                ["dataDir"] = dataRoot,
                ["copied"] = copied,
                ["restart"] = true
            };
        }

        void ReloadHomePage()
        {
            // Only the first Home tab is reloaded. Reload errors are swallowed, because a view
            // whose core is not ready simply has nothing to reload.
            var home = _tabs.FirstOrDefault(t => t.Kind == TabKind.Home);
            try { home?.View?.CoreWebView2?.Reload(); } catch { }
        }

        /// <summary>导出某张卡片为单页 EXE（弹导出选项框、另存位置）。</summary>
        JObject ExportSingleExe(ToolDefinition tool)
        {
            // A card needs either a URL or a local page path; with neither there is nothing to
            // package, so the method throws before any dialog opens.
            if (string.IsNullOrWhiteSpace(tool.Url) && string.IsNullOrWhiteSpace(tool.Path))
                throw new InvalidOperationException("这张卡片没有可导出的网址或本地页面");
            using var opts = new ExportOptionsForm(tool.Name, 1100, 800);
            if (opts.ShowDialog(this) != DialogResult.OK) return new JObject { ["canceled"] = true };

            using var dialog = new SaveFileDialog
            {
                Title = "导出单页 EXE",
                Filter = "Windows 可执行文件 (*.exe)|*.exe",
                DefaultExt = "exe",
                AddExtension = true,
                OverwritePrompt = true,
                FileName = SafeFileName(tool.Name) + ".exe",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)
            };
            if (dialog.ShowDialog(this) != DialogResult.OK) return new JObject { ["canceled"] = true };

            SinglePagePayload payload;
            // Online cards embed only their URL. Local cards embed their whole page directory as a
            // bundle plus the entry file name, with Url left empty.
            if (tool.IsOnline)
            {
                payload = new SinglePagePayload { Url = tool.Url, Title = tool.Name, Width = 1100, Height = 800 };
            }
            else
            {
                var full = Path.GetFullPath(Path.Combine(_webRoot, tool.Path));
                var root = Path.GetFullPath(_webRoot);
                // Appending the separator makes the prefix check exact. With root C:\app\web, a
                // path resolving to C:\app\web2\x.html or C:\app\secret.html (from
                // "..\secret.html") is refused, and only files under web\ pass.
                if (!full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("本地页面不在网页目录内，不能导出");
                if (!File.Exists(full)) throw new InvalidOperationException("本地页面文件不存在：" + full);
                var dir = Path.GetDirectoryName(full);
                payload = new SinglePagePayload
                {
                    Url = "",
                    Entry = Path.GetFileName(full),
                    Bundle = SinglePageStore.BuildBundle(dir),
                    Title = tool.Name,
                    Width = 1100,
                    Height = 800
                };
            }
            // The options are applied last, so choices in the options dialog override the 1100×800
            // defaults and the card title set above.
            opts.Apply(payload);
            // The hash returned by Build is passed back to the caller as sha256 together with the
            // chosen path.
            var hash = SinglePageStore.Build(payload, dialog.FileName);
            return new JObject
            {
                ["canceled"] = false,
                ["path"] = dialog.FileName,
                ["sha256"] = hash
            };
        }

        static string SafeFileName(string value)
        {
            // Characters Windows forbids in file names become underscores, and trailing dots are
            // stripped. For example "a/b:c." becomes "a_b_c".
            var s = Regex.Replace(value ?? "", "[\\\\/:*?\"<>|]", "_").Trim().TrimEnd('.');
            // A name that is blank or reduced to nothing falls back to a fixed default rather than
            // producing ".exe".
            if (s.Length == 0) s = "单页";
            // The result is capped at 60 characters and trimmed again, so a cut that ends on a
            // space leaves no trailing blank.
            return s.Length <= 60 ? s : s.Substring(0, 60).Trim();
        }

        static string ToolText(JObject input, string key)
        {
            var token = input[key];
            // Missing keys and non-string tokens (numbers, nulls, objects) all read as an empty
            // string, so callers only need to test for empty.
            if (token == null || token.Type != JTokenType.String) return "";
            return token.ToString().Trim();
        }

        static string NewToolId(string name, ToolCatalog catalog)
        {
            // Only ASCII letters, digits, '_' and '-' survive, so a name written entirely in
            // Chinese reduces to the empty string and becomes "tool".
            var baseId = Regex.Replace(name, "[^A-Za-z0-9_-]", "");
            if (baseId.Length == 0) baseId = "tool";
            if (baseId.Length > 40) baseId = baseId.Substring(0, 40);
            var id = baseId;
            var n = 2;
            // Collisions are checked case-insensitively and resolved with a numeric suffix
            // starting at 2. If "tool" and "Tool2" are taken, the result is "tool3".
            while (catalog.Tools.Any(t => string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase)))
            {
                id = baseId + n;
                n++;
            }
            return id;
        }

        void CanonicalizeIcons(ToolCatalog catalog)
        {
            foreach (var tool in catalog.Tools)
            {
                // Blank icons, web URLs and absolute paths are left as they are; only relative
                // icon paths are resolved.
                if (string.IsNullOrWhiteSpace(tool.Icon)
                    || tool.Icon.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                    || Path.IsPathRooted(tool.Icon)) continue;
                var resolved = ResolveIconPath(tool, catalog);
                // When resolution yields null, the original relative value is kept rather than
                // cleared.
                if (resolved != null) tool.Icon = resolved;
            }
        }

        void SyncTabsAfterEdit(ToolDefinition updated, string oldUrl, string oldPath, bool created)
        {
            // Iterates over a copy, so the loop is unaffected if CloseTab changes _tabs.
            foreach (var tab in _tabs.ToList())
            {
                if (tab.Tool == null || !string.Equals(tab.Tool.Id, updated.Id, StringComparison.OrdinalIgnoreCase)) continue;
                // A changed URL or local path means the open page shows the old target, so the tab
                // is closed instead of being updated in place.
                if (oldUrl != updated.Url || oldPath != updated.Path)
                {
                    CloseTab(tab);
                }
                else
                {
                    tab.Tool = updated;
                    // A title the user renamed by hand is kept; only tabs still showing the tool's
                    // name follow the new name.
                    if (!tab.TitleCustom) tab.Title = updated.Name;
                    // With no explicit color, the accent is derived from the tool name, matching
                    // how the catalog colors cards.
                    tab.Accent = ParseColor(updated.Color ?? ToolCatalog.ColorFor(updated.Name));
                    tab.Icon = LoadToolIcon(updated);
                }
            }
            // For a newly created tool the tab bar is not redrawn here; the window title is
            // updated in both cases.
            if (!created) RefreshTabBar();
            UpdateWindowTitle();
        }

        void CloseToolTabs(IEnumerable<string> ids)
        {
            // Ids are matched case-insensitively, consistent with how tool ids are compared
            // everywhere else in the file.
            var set = new HashSet<string>(ids, StringComparer.OrdinalIgnoreCase);
            foreach (var tab in _tabs.ToList())
            {
                if (tab.Tool != null && set.Contains(tab.Tool.Id)) CloseTab(tab);
            }
            UpdateWindowTitle();
        }

        void CloseAllToolTabs()
        {
            foreach (var tab in _tabs.ToList())
            {
                // Every tab except Home is closed, including tabs with no Tool attached.
                if (tab.Kind != TabKind.Home) CloseTab(tab);
            }
            UpdateWindowTitle();
        }

        void ReloadTools()
        {
            try
            {
                // On failure the previous _catalog stays in place, because the assignment only
                // happens once loading succeeds.
                _catalog = LoadToolsFromStore();
                var home = _tabs.FirstOrDefault(t => t.Kind == TabKind.Home);
                home?.View?.CoreWebView2?.Reload();
                _tray?.ShowBalloonTip(2500, _config.DisplayTitle, "工具列表已重新加载，共 " + _catalog.Tools.Count + " 个。", ToolTipIcon.Info);
            }
            catch (Exception exception)
            {
                Log.Write("reload tools failed: " + exception);
                MessageBox.Show(this, "工具列表加载失败：\n" + exception.Message, _config.DisplayTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        void EditToolsFile()
        {
            var path = _toolsSavePath;
            try
            {
                // The catalog is written first when the file is missing, so the editor always
                // opens an existing file.
                if (!File.Exists(path)) _catalog.Save(path);
                Process.Start(new ProcessStartInfo("notepad.exe", "\"" + path + "\"") { UseShellExecute = true });
            }
            catch (Exception exception)
            {
                Log.Write("edit tools failed: " + exception.Message);
                // If Notepad cannot be started, the folder holding the file is opened instead, so
                // the user can still reach it.
                OpenFolder(Path.GetDirectoryName(path));
            }
        }

        void UpdateTrayToggleText()
        {
            if (_trayToggleItem == null) return;
            _trayToggleItem.Text = Visible ? "隐藏窗口" : "显示窗口";
        }

        void ToggleStartup()
        {
            if (Startup.IsEnabled(_appId)) Startup.Disable(_appId);
            else Startup.Enable(_appId, StartupCommand());
            // The check mark is set from a fresh IsEnabled read rather than by flipping it, so it
            // shows the real state even if Enable or Disable did not take.
            if (_trayStartupItem != null) _trayStartupItem.Checked = Startup.IsEnabled(_appId);
        }

        static void OpenFolder(string path)
        {
            try { Process.Start(new ProcessStartInfo("explorer.exe", "\"" + path + "\"") { UseShellExecute = true }); }
            catch (Exception exception) { Log.Write("open folder failed: " + exception.Message); }
        }

        void ShowAbout()
        {
            var urls = _config.ResolveUpdateUrls();
            // Reads "未配置" with no sources. With two sources and AutoUpdate on, it reads "自动下载，2
            // 个源".
            var updateText = urls.Count == 0 ? "未配置" : (_config.AutoUpdate ? "自动下载" : "手动下载") + "，" + urls.Count + " 个源";
            var text = _config.DisplayTitle
                + "\n\n版本：" + Program.VersionText()
                + "\n" + string.Format("工具数量：{0}\n", _catalog.Tools.Count)
                + "工具列表：" + _catalog.SourcePath
                + "\n更新检查：" + updateText
                + "\n网页目录：" + _webRoot
                + "\n数据目录：" + _dataDir
                + "\n日志文件：" + Log.FilePath
                + "\n\n小壳工作台 TinyShell · MIT License";
            MessageBox.Show(this, text, "关于", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>让原生标题栏跟随窗口背景主题（深色背景配深色标题栏）。</summary>
        void ApplyTitleBarTheme()
        {
            try
            {
                var c = BackColor;
                // Rec. 601 luma decides darkness. A background of (30,30,30) gives 30 < 128, so
                // dark = 1; white gives 255, so dark = 0.
                int dark = (0.299 * c.R + 0.587 * c.G + 0.114 * c.B) < 128 ? 1 : 0;
                // A nonzero HRESULT from the current dark-mode attribute triggers a second call
                // with the legacy attribute id.
                if (DwmSetWindowAttribute(Handle, DwmwaUseImmersiveDarkMode, ref dark, sizeof(int)) != 0)
                    DwmSetWindowAttribute(Handle, DwmwaUseImmersiveDarkModeLegacy, ref dark, sizeof(int));
            }
            catch (Exception exception) { Log.Write("titlebar theme failed: " + exception.Message); }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            ApplyTitleBarTheme();
            // The hotkey is registered only once; if the handle is recreated later, this early
            // return skips re-registration.
            if (_hotkey != null) return;
            _hotkey = Hotkey.TryParse(_config.Hotkey);
            if (_hotkey == null) return;
            // A failed registration only shows a tray warning and clears _hotkey, so the app keeps
            // running without the hotkey.
            if (!_hotkey.Register(Handle))
            {
                _tray?.ShowBalloonTip(3000, _config.DisplayTitle, "热键 " + _hotkey.Text + " 被其他程序占用，已跳过。", ToolTipIcon.Warning);
                _hotkey = null;
                return;
            }
            Log.Write("hotkey registered: " + _hotkey.Text);
        }

        protected override void WndProc(ref Message m)
        {
            // Only WM_HOTKEY messages carrying hotkey id 1 toggle the window; everything else
            // falls through to the base handler.
            if (m.Msg == WmHotkey && m.WParam.ToInt32() == Hotkey.Id)
            {
                ToggleVisibility();
                return;
            }
            base.WndProc(ref m);
        }

        void ToggleVisibility()
        {
            // A minimized window counts as hidden, so the hotkey restores it instead of hiding it.
            if (Visible && WindowState != FormWindowState.Minimized) Hide();
            else ShowFromHidden();
        }

        void ShowFromHidden()
        {
            if (!Visible) Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            // Turning TopMost on and then back to its old value lifts the window above others
            // without leaving it pinned on top.
            var topmost = TopMost;
            TopMost = true;
            TopMost = topmost;
            Activate();
            SetForegroundWindow(Handle);
        }

        void OnShowRequested()
        {
            try
            {
                // IPC callbacks arrive off the UI thread, so showing is posted with BeginInvoke;
                // before the handle exists the request is dropped.
                if (IsHandleCreated) BeginInvoke(new Action(ShowFromHidden));
            }
            catch (Exception exception) { Log.Write("ipc show failed: " + exception.Message); }
        }

        void OnOpenRequested(string toolId)
        {
            try
            {
                // Until the window has started and has a handle, only the last requested id is
                // kept in _pendingOpenId; earlier queued requests are overwritten.
                if (!_started || !IsHandleCreated)
                {
                    _pendingOpenId = toolId;
                    Log.Write("ipc open queued: " + toolId);
                }
                else
                {
                    BeginInvoke(new Action(() =>
                    {
                        ShowFromHidden();
                        // The tool is looked up when the posted action runs, not when the request
                        // arrives, so it sees the catalog as it is at that moment.
                        var tool = _catalog.Tools.FirstOrDefault(t => string.Equals(t.Id, toolId, StringComparison.OrdinalIgnoreCase));
                        if (tool == null) { Log.Write("ipc open: 找不到工具 " + toolId); return; }
                        OpenTool(tool, null, null, false);
                        Log.Write("ipc open: " + toolId);
                    }));
                }
            }
            catch (Exception exception) { Log.Write("ipc open failed: " + exception.Message); }
        }

        void OnOpenFileRequested(string toolId, string filePath)
        {
            try
            {
                if (!_started || !IsHandleCreated)
                {
                    // A blank tool id is queued as null, so the pending file is later handled
                    // without a preset tool.
                    _pendingOpenId = string.IsNullOrWhiteSpace(toolId) ? null : toolId;
                    _pendingOpenFile = filePath;
                    Log.Write("ipc open-file queued: " + toolId + " / " + filePath);
                    return;
                }
                BeginInvoke(new Action(() =>
                {
                    ShowFromHidden();
                    var tool = string.IsNullOrWhiteSpace(toolId) ? null : _catalog.Tools.FirstOrDefault(t => string.Equals(t.Id, toolId, StringComparison.OrdinalIgnoreCase));
                    if (tool != null)
                    {
                        OpenTool(tool, null, filePath, false);
                    }
                    else
                    {
                        // With no tool id, or an id not in the catalog, the user is asked which
                        // tool should open the file.
                        ChooseToolForFile(filePath);
                    }
                    Log.Write("ipc open-file: " + filePath);
                }));
            }
            catch (Exception exception) { Log.Write("ipc open-file failed: " + exception.Message); }
        }

        string BuildShortcutArguments(ToolDefinition tool)
        {
            var parts = new List<string>();
            // Blank options are left out entirely; set ones are made absolute and quoted, so the
            // shortcut works from any working directory.
            void Append(string flag, string value)
            {
                if (string.IsNullOrWhiteSpace(value)) return;
                parts.Add(flag);
                parts.Add(ShortcutService.Quote(Path.GetFullPath(value)));
            }
            Append("--app", _options.AppDir);
            Append("--config", _options.ConfigPath);
            Append("--tools", _options.ToolsPath);
            // --open and the tool id always come last. For example: --app "C:\x\apps" --open
            // notes.
            parts.Add("--open");
            parts.Add(tool.Id);
            return string.Join(" ", parts);
        }

        void OnFormClosing(object sender, FormClosingEventArgs e)
        {
            // Shutdown, Task Manager and Application.Exit closes always really exit and are never
            // turned into hide-to-tray.
            var forced = e.CloseReason == CloseReason.WindowsShutDown
                || e.CloseReason == CloseReason.TaskManagerClosing
                || e.CloseReason == CloseReason.ApplicationExitCall;
            Log.Write("closing: reason=" + e.CloseReason + " reallyExit=" + _reallyExit + " forced=" + forced
                + " hideOnClose=" + _config.HideOnClose + " trayVisible=" + (_tray?.Visible));
            // Tabs are saved before deciding whether to hide, so the tab state is stored on every
            // close attempt.
            SaveTabsState();
            // Hiding to the tray requires the tray icon to be visible; otherwise there would be no
            // way to bring the window back.
            if (!_reallyExit && !forced && _config.HideOnClose && _tray != null && _tray.Visible)
            {
                e.Cancel = true;
                SaveWindowState();
                Hide();
                // The tray hint balloon is shown only the first time the window is hidden this
                // way.
                if (!_trayHintShown)
                {
                    _trayHintShown = true;
                    _tray.ShowBalloonTip(3000, _config.DisplayTitle, "已缩到托盘，双击托盘图标或按热键可以再打开。", ToolTipIcon.Info);
                }
                return;
            }
            SaveWindowState();
        }

        void Cleanup()
        {
            // Each step is independent and guarded, so one failing disposal does not stop the
            // others or the final log line.
            try { _hotkey?.Unregister(Handle); }
            catch { }
            _watcher?.Dispose();
            _reloadTimer?.Dispose();
            _lab.Dispose();
            foreach (var tab in _tabs)
            {
                try { tab.View?.Dispose(); }
                catch { }
            }
            if (_tray != null)
            {
                // The tray icon is hidden before disposal so it leaves the notification area at
                // once.
                _tray.Visible = false;
                _tray.Dispose();
            }
            Log.Write("shell window closed");
        }

        void StartHotReload()
        {
            // Hot reload is set up only when the web root exists at this point; a folder created
            // later is not watched.
            if (!Directory.Exists(_webRoot)) return;
            _reloadTimer = new Timer { Interval = 300 };
            _reloadTimer.Tick += (_, _) =>
            {
                // The timer is one-shot: it stops itself and then reloads once.
                _reloadTimer.Stop();
                ReloadLocalViews();
                Log.Write("hot reload");
            };
            _watcher = new FileSystemWatcher(_webRoot)
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.DirectoryName,
                EnableRaisingEvents = true
            };
            // Watcher events arrive on worker threads, and all four kinds funnel into the same
            // debounced request.
            _watcher.Changed += (_, _) => RequestReload();
            _watcher.Created += (_, _) => RequestReload();
            _watcher.Deleted += (_, _) => RequestReload();
            _watcher.Renamed += (_, _) => RequestReload();
            Log.Write("hot reload watching: " + _webRoot);
        }

        void RequestReload()
        {
            try
            {
                // Events before the handle exists are ignored, and exceptions are swallowed, since
                // BeginInvoke can throw while the window is closing.
                if (!IsHandleCreated) return;
                BeginInvoke(new Action(ScheduleReload));
            }
            catch { }
        }

        void ScheduleReload()
        {
            if (_reloadTimer == null) return;
            // Restarting the timer on every event makes a burst collapse. Three saves 100 ms apart
            // produce one reload 300 ms after the last save.
            _reloadTimer.Stop();
            _reloadTimer.Start();
        }

        void ReloadLocalViews()
        {
            foreach (var tab in _tabs)
            {
                // Online tabs are skipped because their content does not come from the watched
                // folder.
                if (tab.Kind == TabKind.Online) continue;
                try { tab.View?.CoreWebView2?.Reload(); }
                catch { }
            }
        }

        async System.Threading.Tasks.Task CheckForUpdatesAsync(bool manual)
        {
            var urls = _config.ResolveUpdateUrls();
            if (urls.Count == 0)
            {
                // With no sources, only a manual check tells the user; automatic checks return
                // silently.
                if (manual) MessageBox.Show(this, "未配置更新源。放一个 update.url 文件到 EXE 同目录皆可。", _config.DisplayTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            var local = Program.VersionText();
            try
            {
                var info = (await UpdateChecker.CheckAsync(urls, local)).Info;
                // newer is true only when the remote version is newer than the local one.
                var newer = UpdateChecker.IsNewer(info.Version, local);
                // A package is downloaded only with AutoUpdate on and a package named in the
                // update info; otherwise the user is sent to the download page.
                var hasPackage = _config.AutoUpdate && !string.IsNullOrWhiteSpace(info.Sha256);
                _lab.RaiseEvent("update", "检查更新", "", "本次 " + Program.VersionText() + " / 云端 " + (info.Version ?? "-") + (newer ? "（发现新版本）" : "（已是最新）"));
                if (!newer)
                {
                    if (manual)
                        MessageBox.Show(this, "已是最新版本。\n本次 " + Program.VersionText() + "　云端 " + (info.Version ?? "-"), _config.DisplayTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                if (!hasPackage)
                {
                    var lines = new List<string>();
                    lines.Add("发现新版本 " + (info.Version ?? "?") + "（本地 " + (local ?? "?") + "）。");
                    if (!string.IsNullOrWhiteSpace(info.Notes)) lines.Add(info.Notes);
                    lines.Add("打开更新页面？");
                    if (MessageBox.Show(this, string.Join("\n\n", lines), _config.DisplayTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                        Process.Start(new ProcessStartInfo(info.Url) { UseShellExecute = true });
                    return;
                }
                // The tab snapshot is captured before the download awaits, and is used later to
                // decide whether the split layout needs saving.
                var snapshot = _tabs.Select(t => new SavedTab(t.Kind.ToString().ToLowerInvariant(), t.Tool?.Id, t.View?.CoreWebView2?.Source, t.Title, t.Profile)).ToList();
                var tempBase = Path.Combine(Path.GetTempPath(), "TinyShell-update-" + DateTime.Now.ToString("yyyyMMddHHmmss"));
                var downloaded = await UpdateService.DownloadAsync(info, tempBase);
                // In no-restart mode, under a debugger, or when the command line has an argument
                // ending in TinyShell.dll, the update is downloaded but never applied.
                if (_options.NoRestart || Debugger.IsAttached || Environment.GetCommandLineArgs().Any(a => a.EndsWith("TinyShell.dll", StringComparison.OrdinalIgnoreCase)))
                {
                    MessageBox.Show(this, "已下载更新 " + Path.GetFileName(downloaded) + "，当前为调试/无重启模式。\n临时EXE：" + downloaded, _config.DisplayTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // The apply script receives this process id and the relaunch arguments, so it can
                // continue after this process exits and start the app again with the same --app,
                // --config and --tools.
                UpdateService.ApplyAndRestart(downloaded, RelaunchArguments(), _dataDir);
                Log.Write("updating now: " + info.Version + " new=" + downloaded + " data=" + _dataDir);
                var result = MessageBox.Show(this,
                    "新版 " + (info.Version ?? "?") + " 已下载。\n\n点“是”立即重启并应用。\n点“否”保持当前窗口不重启；若更新脚本已经启动，下一次退出小壳时会应用。",
                    _config.DisplayTitle,
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question);
                if (result != DialogResult.Yes)
                {
                    Log.Write("update restart declined after download: " + Path.GetFileName(downloaded) + "; flushing pending update in " + _dataDir);
                    return;
                }
                // The split name is saved when a split tab existed at check time or is open now,
                // before tabs are saved and the app exits.
                if (snapshot.Any(t => string.Equals(t.Kind, "split", StringComparison.OrdinalIgnoreCase)) || _splitTab != null)
                    SaveSplitName(true);
                SaveTabsState();
                // _reallyExit makes OnFormClosing skip hide-to-tray, so Application.Exit actually
                // ends the process and the script can proceed.
                _reallyExit = true;
                Application.Exit();
            }
            catch (Exception exception)
            {
                var hint = exception is HttpRequestException ? "\n\n通常因网络问题，稍后重试检查更新即可。" : "";
                Log.Write("update failed: " + exception);
                _lab.RaiseEvent("update", "升级失败", "", exception.Message);
                // Network errors on automatic checks are only logged and raised as an event;
                // manual checks and all other errors also show a dialog.
                if (manual || exception is not HttpRequestException)
                    MessageBox.Show(this, "升级失败：" + exception.Message + hint, _config.DisplayTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        string[] RelaunchArguments()
        {
            var parts = new List<string>();
            // Arguments are made absolute but not quoted here, since each one is its own array
            // element; --open is never included.
            if (!string.IsNullOrWhiteSpace(_options.AppDir)) { parts.Add("--app"); parts.Add(Path.GetFullPath(_options.AppDir)); }
            if (!string.IsNullOrWhiteSpace(_options.ConfigPath)) { parts.Add("--config"); parts.Add(Path.GetFullPath(_options.ConfigPath)); }
            if (!string.IsNullOrWhiteSpace(_options.ToolsPath)) { parts.Add("--tools"); parts.Add(Path.GetFullPath(_options.ToolsPath)); }
            return parts.ToArray();
        }

        string StartupCommand()
        {
            // Only --config is carried into the startup command; --app and --tools are not.
            var exe = "\"" + Application.ExecutablePath + "\"";
            if (!string.IsNullOrWhiteSpace(_options.ConfigPath))
                return exe + " --config \"" + Path.GetFullPath(_options.ConfigPath) + "\"";
            return exe;
        }

        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            // Layout can run before the controls are built, so it waits until both exist.
            if (_tabBar == null || _host == null) return;
            var tabHeight = _tabBar.Height;
            _tabBar.Bounds = new Rectangle(0, 0, ClientSize.Width, tabHeight);
            // The host fills what the tab bar leaves. For an 800×600 client area and a 36 px bar,
            // the host is at (0,36) and 800×564, never negative in height.
            _host.Bounds = new Rectangle(0, tabHeight, ClientSize.Width, Math.Max(0, ClientSize.Height - tabHeight));
            if (_splitTab != null) LayoutViews();
        }

        Icon LoadWindowIcon()
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(_config.Icon))
                {
                    // A relative icon path is resolved against the EXE folder, not the working
                    // directory.
                    var path = Path.IsPathRooted(_config.Icon) ? _config.Icon : Path.Combine(ShellPaths.ExeDir, _config.Icon);
                    if (File.Exists(path)) return new Icon(path);
                    Log.Write("icon missing: " + path);
                }
                var fromExe = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
                if (fromExe != null) return fromExe;
            }
            catch (Exception exception) { Log.Write("icon load failed: " + exception.Message); }
            // The stock application icon is the last fallback, so the method never returns null.
            return SystemIcons.Application;
        }

        /// <summary>浏览器外层未读标记。</summary>
        static readonly Regex UnreadHead = new Regex(@"^\s*[\(\[]\s*(\d{1,3})\s*\+?\s*[\)\]]", RegexOptions.Compiled);
        /// <summary>
        /// Pairs with UnreadHead: matches a 1–3 digit count in brackets or parentheses, optionally
        /// followed by '+', at the end of a title, such as "Mail (5)" or "Inbox [99+]".
        /// </summary>
        static readonly Regex UnreadTail = new Regex(@"[\(\[]\s*(\d{1,3})\s*\+?\s*[\)\]]\s*$", RegexOptions.Compiled);
        /// <summary>
        /// Permission kinds named here; anything not covered falls under "other".
        /// </summary>
        static readonly string[] KnownPermissions = { "camera", "microphone", "clipboard", "notifications", "geolocation", "sensors", "other" };
        static readonly HttpClient HealthClient = CreateHealthClient();
    }

}
