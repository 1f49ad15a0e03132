/*
 * Handles requests that a tab's page posts through WebView2. Each request is a JSON object
 * carrying an id, a method name and an args array. The method name picks one case in a switch,
 * which runs the matching shell action and leaves its answer in result. Many cases that change
 * settings, cards or sync state first check the calling tab's Kind and throw unless it is the Home
 * tab. A few others refuse only Online tabs. Any exception in parsing or in a case, including an
 * unrecognised method name, is logged and sent back through Reply with a null result, the
 * exception message and the request's id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TinyShell
{
    internal sealed partial class ShellWindow : Form
    {
        /// <summary>
        /// Because the handler is async void, no caller can observe a failure. The try/catch around
        /// the whole body turns every exception, including ones after an await, into an error Reply
        /// on the same tab.
        /// </summary>
        private async void OnWebMessageReceived(CoreWebView2WebMessageReceivedEventArgs e, Tab tab)
        {
            // Declared outside the try so the catch can still answer with the request's id. It
            // stays 0 when parsing fails before the id is read.
            long id = 0;
            try
            {
                // A postMessage(JSON.stringify(obj)) arrives as a JSON string token. For example,
                // "{\"id\":1}" arrives as a string, and the next line takes its inner text and
                // parses it a second time into the object.
                var msg = JToken.Parse(e.WebMessageAsJson);
                // 兼容两种写法：postMessage(obj) 和 postMessage(JSON.stringify(obj))
                if (msg.Type == JTokenType.String) msg = JToken.Parse(msg.ToString());
                // Any other shape after that step, such as an array or a number, is rejected here,
                // and the reply carries id 0.
                var req = msg as JObject ?? throw new InvalidOperationException("消息必须是 JSON 对象");
                // A missing id gives 0. A non-numeric id makes ToObject throw, which also replies
                // with id 0.
                id = req["id"]?.ToObject<long>() ?? 0;
                // A method that is absent or is not a JSON string becomes "", which no case
                // matches, so it ends in the default case's error.
                var method = req["method"]?.Type == JTokenType.String ? req["method"].ToString() : string.Empty;
                // args is null when it is missing or is not an array. The later args?.Count > n
                // checks compare a null count as false, so optional arguments then fall back to
                // their defaults.
                var args = req["args"] as JArray;

                // Cases that only act, such as minimize, reload or closeTab, never set result, so
                // their success reply carries null.
                object result = null;
                switch (method)
                {
                    case "setTitle": // 重命名当前标签
                        {
                            var title = ArgString(args, 0);
                            if (string.IsNullOrWhiteSpace(title)) throw new InvalidOperationException("setTitle 需要一个非空字符串");
                            // On the Home tab a valid title is accepted but ignored, and the reply
                            // still reports success.
                            if (tab.Kind != TabKind.Home) SetTabTitle(tab, title, true);
                        }
                        break;
                    case "getVersion":
                        result = Program.VersionText();
                        break;
                    case "getConfig":
                        result = new Dictionary<string, object>
                        {
                            ["name"] = _config.Name,
                            ["title"] = _config.DisplayTitle,
                            ["version"] = Program.VersionText(),
                            ["dev"] = _options.Dev,
                            ["webRoot"] = _webRoot,
                            ["dataDir"] = _dataDir,
                            ["toolsFile"] = _catalog.SourcePath,
                            ["toolsSource"] = _catalog.SourcePath == "(内置)" ? "内置工具列表"
                                : _catalog.SourcePath == _userToolsPath || string.Equals(Path.GetFileName(_catalog.SourcePath), "tools.json", StringComparison.OrdinalIgnoreCase) ? "本机工具库"
                                : Path.GetFileName(_catalog.SourcePath),
                            ["toolsSavePath"] = _toolsSavePath,
                            ["canResetTools"] = _canResetTools,
                            ["updateConfigured"] = _config.ResolveUpdateUrls().Count > 0,
                            ["autoUpdate"] = _config.AutoUpdate,
                            ["toolCount"] = _catalog.Tools.Count,
                            ["activeTool"] = tab.Tool?.Id,
                        };
                        break;
                    case "getSyncConfig":
                        result = _sync.GetConfigView();
                        break;
                    case "getIntroSettings":
                        result = _introStore.ToView();
                        break;
                    case "saveIntroSettings":
                        // Cases with this Home check throw for every other tab kind, so pages
                        // opened in tool tabs get an error reply instead of changing shell
                        // settings.
                        if (tab.Kind != TabKind.Home) throw new InvalidOperationException("只允许在首页修改开启动画设置");
                        // The first argument defaults to "daily". The second defaults to true when
                        // it is missing.
                        result = _introStore.Save(ArgString(args, 0) ?? "daily", (args?.Count > 1 ? args[1]?.ToObject<bool>() : null) ?? true);
                        break;
                    case "previewIntro":
                        if (tab.Kind != TabKind.Home) throw new InvalidOperationException("只允许在首页预览开启动画");
                        // Not awaited, so the reply with started=true goes back while the intro is
                        // still running.
                        ShowIntroAsync(true);
                        result = new JObject { ["started"] = true };
                        break;
                    case "saveSyncConfig":
                        if (tab.Kind != TabKind.Home) throw new InvalidOperationException("只允许在首页修改同步设置");
                        result = _sync.SaveConfig(ArgString(args, 0), ArgString(args, 1), ArgString(args, 2));
                        break;
                    case "syncNow":
                        if (tab.Kind != TabKind.Home) throw new InvalidOperationException("只允许在首页触发同步");
                        // Syncing is refused whenever _canResetTools is false. The error text ties
                        // that case to a tool list given with --tools.
                        if (!_canResetTools) throw new InvalidOperationException("当前使用 --tools 指定的外部工具列表，不能在这里同步");
                        var outcome = await _sync.SyncAsync(_catalog, _toolsSavePath);
                        // The sync writes to _toolsSavePath, so the catalog is reloaded from that
                        // file. Later calls and the returned tools array then reflect the merged
                        // list rather than the pre-sync one.
                        _catalog = ToolCatalog.Load(_toolsSavePath);
                        RefreshHomeAfterSync();
                        result = new Dictionary<string, object>
                        {
                            ["added"] = outcome.Added, ["updated"] = outcome.Updated, ["deleted"] = outcome.Deleted,
                            ["total"] = outcome.Total, ["conflicts"] = outcome.Conflicts,
                            ["conflictIds"] = JArray.FromObject(outcome.ConflictIds),
                            ["historyId"] = outcome.HistoryId, ["lastSyncAt"] = outcome.LastSyncAt,
                            ["tools"] = _catalog.ToClientArray(IconDataUri),
                        };
                        break;
                    case "listSyncHistory":
                        result = _sync.HistoryView();
                        break;
                    case "restoreSyncHistory":
                        if (tab.Kind != TabKind.Home) throw new InvalidOperationException("只允许在首页恢复同步快照");
                        if (!_canResetTools) throw new InvalidOperationException("当前使用 --tools 指定的外部工具列表，不能恢复同步快照");
                        {
                            var historyId = ArgString(args, 0);
                            if (string.IsNullOrWhiteSpace(historyId)) throw new InvalidOperationException("restoreSyncHistory 需要一个快照 id");
                            // Restoring also rewrites _toolsSavePath, so the same reload and home
                            // refresh as syncNow follow.
                            result = _sync.RestoreHistory(historyId, _catalog, _toolsSavePath);
                            _catalog = ToolCatalog.Load(_toolsSavePath);
                            RefreshHomeAfterSync();
                            // The fresh tools array is attached only when RestoreHistory returned
                            // a JObject. Any other result is passed through unchanged.
                            if (result is JObject restoreResult)
                                restoreResult["tools"] = _catalog.ToClientArray(IconDataUri);
                        }
                        break;
                    case "exportExe":
                        {
                            if (tab.Kind != TabKind.Home) throw new InvalidOperationException("只允许在首页导出 EXE");
                            var toolId = ArgString(args, 0);
                            if (string.IsNullOrWhiteSpace(toolId)) throw new InvalidOperationException("exportExe 需要一个工具 id");
                            // Ids are matched ignoring case, and FirstOrDefault means that when
                            // two ids differ only in case, the earlier one in catalog order wins.
                            // The same lookup is repeated by the other cases that take a tool id.
                            var tool = _catalog.Tools.FirstOrDefault(t => string.Equals(t.Id, toolId, StringComparison.OrdinalIgnoreCase));
                            if (tool == null) throw new InvalidOperationException("没有这个工具：" + toolId);
                            result = ExportSingleExe(tool);
                        }
                        break;
                    case "listTools":
                        result = _catalog.ToClientArray(IconDataUri);
                        break;
                    case "listStore":
                        result = StoreView();
                        break;
                    case "installStoreItem":
                        {
                            var installId = ArgString(args, 0);
                            if (string.IsNullOrWhiteSpace(installId)) throw new InvalidOperationException("installStoreItem 需要一个 id");
                            result = InstallStoreItem(installId);
                        }
                        break;
                    case "listScenes":
                        result = SceneView();
                        break;
                    case "openScene":
                        {
                            var sceneId = ArgString(args, 0);
                            if (string.IsNullOrWhiteSpace(sceneId)) throw new InvalidOperationException("openScene 需要一个 id");
                            result = OpenScene(sceneId);
                        }
                        break;
                    case "checkTools":
                        {
                            if (tab.Kind != TabKind.Home) throw new InvalidOperationException("只允许在首页检查工具状态");
                            // A missing or empty id list means every online tool is checked.
                            // Non-online tools are never checked, even when their ids are listed.
                            // For example, ["A"] matches an online tool with id "a".
                            var ids = (args?.Count > 0 ? args[0]?.ToObject<string[]>() : null) ?? Array.Empty<string>();
                            var wanted = new HashSet<string>(ids, StringComparer.OrdinalIgnoreCase);
                            var statusTargets = _catalog.Tools.Where(t => t.IsOnline && (wanted.Count == 0 || wanted.Contains(t.Id))).ToList();
                            result = await CheckToolStatusesAsync(statusTargets);
                        }
                        break;
                    case "getUnread":
                        result = GetUnreadState();
                        break;
                    case "toggleReader":
                        result = await ToggleReaderAsync(tab);
                        break;
                    case "findInPage":
                        result = await OpenFindAsync(tab);
                        break;
                    case "commandPalette":
                        ShowHome();
                        var homeTab = _tabs.FirstOrDefault(t => t.Kind == TabKind.Home);
                        // If the Home view has no CoreWebView2 yet, the script is skipped, yet the
                        // reply is still true. The script itself checks for window.tinyPalette, so
                        // a page without it does nothing.
                        if (homeTab?.View?.CoreWebView2 != null)
                            await homeTab.View.CoreWebView2.ExecuteScriptAsync("window.tinyPalette && window.tinyPalette.open();");
                        result = true;
                        break;
                    case "labInfo":
                        result = _lab.GetStatus();
                        break;
                    case "labPickFolder":
                        using (var fbd = new FolderBrowserDialog { Description = "选择要共享给手机的文件夹", ShowNewFolderButton = false })
                        {
                            var initial = ArgString(args, 0);
                            // The suggested starting folder is used only if it exists on disk.
                            // Cancelling the dialog replies null.
                            if (!string.IsNullOrWhiteSpace(initial) && Directory.Exists(initial)) fbd.SelectedPath = initial;
                            result = fbd.ShowDialog(this) == DialogResult.OK ? fbd.SelectedPath : null;
                        }
                        break;
                    case "labPickFile":
                        // The first argument, when given, replaces the default filter string.
                        // Cancelling replies null.
                        using (var ofd = new OpenFileDialog { Title = "选择音频或图片", Filter = ArgString(args, 0) ?? "音频|*.wav;*.mp3;*.m4a;*.ogg;*.flac|所有文件|*.*" })
                            result = ofd.ShowDialog(this) == DialogResult.OK ? ofd.FileName : null;
                        break;
                    case "labLanStart":
                        {
                            // Unlike the Home-only cases, this one refuses only Online tabs, so
                            // other tab kinds may start sharing too.
                            if (tab.Kind == TabKind.Online) throw new InvalidOperationException("只允许在首页或本地页面共享文件夹");
                            var folder = ArgString(args, 0);
                            if (string.IsNullOrWhiteSpace(folder)) throw new InvalidOperationException("先选择一个文件夹");
                            // The second argument defaults to 8765 when it is missing.
                            result = _lab.StartLan(folder, (args?.Count > 1 ? args[1]?.ToObject<int>() : null) ?? 8765);
                        }
                        break;
                    case "labLanStop":
                        result = _lab.StopLan();
                        break;
                    case "labWhisper":
                        {
                            var path = ArgString(args, 0);
                            if (string.IsNullOrWhiteSpace(path)) throw new InvalidOperationException("先选择一个音频文件");
                            result = await _lab.TranscribeAsync(path);
                        }
                        break;
                    case "labHardware":
                        result = _lab.GetHardware();
                        break;
                    case "labScan":
                        {
                            var path = ArgString(args, 0);
                            if (string.IsNullOrWhiteSpace(path)) throw new InvalidOperationException("先选择一张图片");
                            result = _lab.ScanBarcode(path);
                        }
                        break;
                    case "labHttp":
                        {
                            if (tab.Kind == TabKind.Online) throw new InvalidOperationException("只允许在首页或本地页面发送调试请求");
                            var httpMethod = ArgString(args, 0) ?? "GET";
                            var url = ArgString(args, 1);
                            if (string.IsNullOrWhiteSpace(url)) throw new InvalidOperationException("填写请求地址");
                            Dictionary<string, string> headers = null;
                            // Headers are built only when the third argument is a JSON object;
                            // otherwise null is passed. Each value goes through ToString, so a
                            // nested object or array arrives as its JSON text.
                            if (ArgObject(args, 2) is JObject headersObj)
                            {
                                headers = new Dictionary<string, string>();
                                foreach (var h in headersObj.Properties()) headers[h.Name] = h.Value.ToString();
                            }
                            // The fourth argument is passed through as is and may be null.
                            result = await _lab.HttpRequestAsync(httpMethod, url, headers, ArgString(args, 3));
                        }
                        break;
                    case "labSyncthingStatus":
                        result = _lab.GetStatus()["syncthing"];
                        break;
                    case "labSyncthingStart":
                        result = _lab.StartSyncthing();
                        break;
                    case "labSyncthingStop":
                        result = _lab.StopSyncthing();
                        break;
                    case "labVoices":
                        result = _lab.GetVoices();
                        break;
                    case "labSpeak":
                        {
                            var text = ArgString(args, 0);
                            if (string.IsNullOrWhiteSpace(text)) throw new InvalidOperationException("输入要朗读的文字");
                            // The second argument may be null. The third and fourth default to 0
                            // and 80 when they are missing.
                            result = _lab.Speak(text, ArgString(args, 1), (args?.Count > 2 ? args[2]?.ToObject<int>() : null) ?? 0, (args?.Count > 3 ? args[3]?.ToObject<int>() : null) ?? 80);
                        }
                        break;
                    case "labStopSpeak":
                        result = _lab.StopSpeak();
                        break;
                    case "labOllamaModels":
                        // Without a base URL this goes to the local default Ollama port.
                        result = await _lab.OllamaModelsAsync(ArgString(args, 0) ?? "http://127.0.0.1:11434");
                        break;
                    case "labOllamaChat":
                        {
                            var baseUrl = ArgString(args, 0) ?? "http://127.0.0.1:11434";
                            // The model defaults to an empty string, while an empty prompt is
                            // rejected on the next lines.
                            var model = ArgString(args, 1) ?? "";
                            var prompt = ArgString(args, 2);
                            if (string.IsNullOrWhiteSpace(prompt)) throw new InvalidOperationException("输入对话内容");
                            result = await _lab.OllamaChatAsync(baseUrl, model, prompt, ArgString(args, 3));
                        }
                        break;
                    case "saveTool":
                        if (tab.Kind != TabKind.Home) throw new InvalidOperationException("只允许在首页编辑卡片");
                        var toolData = ArgObject(args, 0) ?? throw new InvalidOperationException("saveTool 需要一个工具对象");
                        result = SaveTool(toolData);
                        break;
                    case "probeUrl":
                        if (tab.Kind != TabKind.Home) throw new InvalidOperationException("只允许在首页识别网页信息");
                        var probeUrl = ArgString(args, 0);
                        if (string.IsNullOrWhiteSpace(probeUrl)) throw new InvalidOperationException("probeUrl 需要一个网页地址");
                        result = await ProbeToolUrlAsync(probeUrl);
                        break;
                    case "toolQr":
                        if (tab.Kind != TabKind.Home) throw new InvalidOperationException("只允许在首页生成工具二维码");
                        var qrId = ArgString(args, 0);
                        if (string.IsNullOrWhiteSpace(qrId)) throw new InvalidOperationException("toolQr 需要一个工具 id");
                        result = ToolQr(qrId);
                        break;
                    case "shareQr":
                        if (tab.Kind != TabKind.Home) throw new InvalidOperationException("只允许在首页生成分享二维码");
                        var shareId = ArgString(args, 0);
                        if (string.IsNullOrWhiteSpace(shareId)) throw new InvalidOperationException("shareQr 需要一个工具 id");
                        result = ShareQr(shareId);
                        break;
                    case "deleteTool":
                        if (tab.Kind != TabKind.Home) throw new InvalidOperationException("只允许在首页编辑卡片");
                        var delId = ArgString(args, 0);
                        if (string.IsNullOrWhiteSpace(delId)) throw new InvalidOperationException("deleteTool 需要一个工具 id");
                        result = DeleteTool(delId);
                        break;
                    case "resetTools":
                        if (tab.Kind != TabKind.Home) throw new InvalidOperationException("只允许在首页编辑卡片");
                        result = ResetTools();
                        break;
                    case "checkUpdate":
                        _ = CheckUpdatesAsync(true);
                        result = new Dictionary<string, object> { ["started"] = true };
                        break;
                    case "setPinned":
                        if (tab.Kind != TabKind.Home) throw new InvalidOperationException("只允许在首页置顶卡片");
                        var pinnedId = ArgString(args, 0);
                        if (string.IsNullOrWhiteSpace(pinnedId)) throw new InvalidOperationException("setPinned 需要一个工具 id");
                        // A missing flag counts as false, so a call with only an id unpins the
                        // card.
                        result = SetPinned(pinnedId, (args?.Count > 1 ? args[1]?.ToObject<bool>() : null) ?? false);
                        break;
                    case "setToolGroup":
                        if (tab.Kind != TabKind.Home) throw new InvalidOperationException("只允许在首页设置分组");
                        var groupId = ArgString(args, 0);
                        if (string.IsNullOrWhiteSpace(groupId)) throw new InvalidOperationException("setToolGroup 需要一个工具 id");
                        // A missing group name is passed as "".
                        result = SetToolGroup(groupId, ArgString(args, 1) ?? "");
                        break;
                    case "listSpaces":
                        result = ListSpaces();
                        break;
                    case "saveSpace":
                        if (tab.Kind != TabKind.Home) throw new InvalidOperationException("只允许在首页管理空间");
                        {
                            var space = ArgObject(args, 0) ?? throw new InvalidOperationException("saveSpace 需要一个空间对象");
                            result = SaveSpace(space);
                        }
                        break;
                    case "deleteSpace":
                        if (tab.Kind != TabKind.Home) throw new InvalidOperationException("只允许在首页管理空间");
                        result = DeleteSpace(ArgString(args, 0) ?? "");
                        break;
                    case "reorderSpaces":
                        if (tab.Kind != TabKind.Home) throw new InvalidOperationException("只允许在首页调整空间顺序");
                        // A missing order is passed as an empty array.
                        result = ReorderSpaces((args?.Count > 0 ? args[0]?.ToObject<string[]>() : null) ?? Array.Empty<string>());
                        break;
                    case "reorderTools":
                        if (tab.Kind != TabKind.Home) throw new InvalidOperationException("只允许在首页调整卡片顺序");
                        var order = (args?.Count > 0 ? args[0]?.ToObject<string[]>() : null) ?? Array.Empty<string>();
                        result = ReorderTools(order);
                        break;
                    case "toolShortcut":
                        {
                            // The index is 1-based and must be between 1 and 9 and no larger than
                            // the catalog count. With 5 tools, 3 opens Tools[2], while 7 or a
                            // missing index (0) throws.
                            var idx = (args?.Count > 0 ? args[0]?.ToObject<int>() : null) ?? 0;
                            if (idx < 1 || idx > 9 || idx > _catalog.Tools.Count) throw new InvalidOperationException("没有第 " + idx + " 个工具");
                            OpenTool(_catalog.Tools[idx - 1]);
                            result = true;
                        }
                        break;
                    case "homeShortcut":
                        ShowHome();
                        result = true;
                        break;
                    case "openTool":
                        {
                            var toolId = ArgString(args, 0);
                            if (string.IsNullOrWhiteSpace(toolId)) throw new InvalidOperationException("openTool 需要一个工具 id");
                            var target = _catalog.Tools.FirstOrDefault(t => string.Equals(t.Id, toolId, StringComparison.OrdinalIgnoreCase));
                            if (target == null) throw new InvalidOperationException("没有这个工具：" + toolId);
                            // `== true` turns a missing or null third argument into false, so only
                            // an explicit true opens a new window.
                            var newWindow = (args?.Count > 2 ? args[2]?.ToObject<bool>() : null) == true;
                            OpenTool(target, ArgString(args, 1), null, newWindow);
                        }
                        result = true;
                        break;
                    case "openDetached":
                        {
                            var detachId = ArgString(args, 0);
                            if (string.IsNullOrWhiteSpace(detachId)) throw new InvalidOperationException("openDetached 需要一个工具 id");
                            var detachTool = _catalog.Tools.FirstOrDefault(t => string.Equals(t.Id, detachId, StringComparison.OrdinalIgnoreCase));
                            if (detachTool == null) throw new InvalidOperationException("没有这个工具：" + detachId);
                            OpenDetached(detachTool);
                        }
                        result = true;
                        break;
                    case "openDownloadCenter":
                        OpenDownloadCenter();
                        result = true;
                        break;
                    case "newToolSession":
                        {
                            var toolId = ArgString(args, 0);
                            if (string.IsNullOrWhiteSpace(toolId)) throw new InvalidOperationException("newToolSession 需要一个工具 id");
                            var tool = _catalog.Tools.FirstOrDefault(t => string.Equals(t.Id, toolId, StringComparison.OrdinalIgnoreCase));
                            if (tool == null) throw new InvalidOperationException("没有这个工具：" + toolId);
                            var baseProfile = SafeProfile(tool.Partition ?? tool.Id);
                            var profile = baseProfile;
                            // Picks the first suffix from "-s2" to "-s99" that no open tab of the
                            // same tool uses. The loop's first pass always replaces baseProfile,
                            // so the bare base profile is never chosen. If "notes-s2" is open,
                            // "notes-s3" is picked. If every suffix is taken, the loop ends
                            // holding "-s99".
                            for (int i = 2; i < 100; i++)
                            {
                                profile = SafeProfile(baseProfile + "-s" + i);
                                var inUse = _tabs.Any(t => t.Tool?.Id == tool.Id && string.Equals(t.Profile, profile, StringComparison.OrdinalIgnoreCase));
                                if (!inUse) break;
                            }
                            OpenTool(tool, profile);
                            result = new Dictionary<string, object> { ["profile"] = profile, ["tool"] = tool.Id };
                        }
                        break;
                    case "getFeatureState":
                        result = FeatureState();
                        break;
                    case "getPermissions":
                        result = PermissionView();
                        break;
                    case "setPermissions":
                        if (tab.Kind != TabKind.Home) throw new InvalidOperationException("只允许在首页修改权限策略");
                        var permData = ArgObject(args, 0) ?? throw new InvalidOperationException("setPermissions 需要一个权限对象");
                        result = SavePermissions(permData);
                        break;
                    case "setClipboardCapture":
                        var captureArg = ArgBool(args, 0);
                        // ArgBool yields null for a missing or non-boolean argument, which is
                        // rejected here rather than read as false.
                        if (captureArg == null) throw new InvalidOperationException("setClipboardCapture 需要布尔值");
                        _ui.ClipboardCapture = captureArg.Value;
                        // Saved right away, so the setting persists, and the reply is the
                        // refreshed feature state.
                        _uiStore.Save(_ui);
                        result = FeatureState();
                        break;
                    case "listWorkspaces":
                        result = WorkspaceView();
                        break;
                    case "saveWorkspace":
                        {
                            var workspaceName = ArgString(args, 0);
                            if (string.IsNullOrWhiteSpace(workspaceName)) throw new InvalidOperationException("工作区需要一个名字");
                            result = SaveWorkspace(workspaceName);
                        }
                        break;
                    case "openWorkspace":
                        {
                            var workspaceId = ArgString(args, 0);
                            if (string.IsNullOrWhiteSpace(workspaceId)) throw new InvalidOperationException("openWorkspace 需要一个 id");
                            result = await OpenWorkspaceAsync(workspaceId);
                        }
                        break;
                    case "deleteWorkspace":
                        {
                            var workspaceId = ArgString(args, 0);
                            if (string.IsNullOrWhiteSpace(workspaceId)) throw new InvalidOperationException("deleteWorkspace 需要一个 id");
                            result = DeleteWorkspace(workspaceId);
                        }
                        break;
                    case "importToolPackage":
                        result = ImportToolPackageDialog();
                        break;
                    case "importToolPackageUrl":
                        {
                            var url = ArgString(args, 0);
                            if (string.IsNullOrWhiteSpace(url)) throw new InvalidOperationException("请填写工具包地址");
                            var imported = await _packages.ImportUrlAsync(url, false);
                            // The two parts of the import result go to MergeImported, labelled as
                            // a network package.
                            result = MergeImported(imported.Item1, imported.Item2, "网络工具包");
                        }
                        break;
                    case "exportToolPackage":
                        result = ExportToolPackageDialog(ArgString(args, 0));
                        break;
                    case "listToolPackageSources":
                        result = _packages.Sources();
                        break;
                    case "syncToolPackages":
                        result = await SyncToolPackagesAsync();
                        break;
                    case "listOfflineCache":
                        result = ListOfflineCache();
                        break;
                    case "openOfflineCache":
                        if (tab.Kind != TabKind.Home) throw new InvalidOperationException("只允许在首页打开离线副本");
                        var cacheId = ArgString(args, 0);
                        if (string.IsNullOrWhiteSpace(cacheId)) throw new InvalidOperationException("openOfflineCache 需要一个工具 id");
                        result = OpenOfflineCache(cacheId);
                        break;
                    case "saveOffline":
                        result = await SaveOfflineAsync(tab);
                        break;
                    case "backupData":
                        result = BackupNow();
                        break;
                    case "restoreBackup":
                        result = RestoreNow();
                        break;
                    case "enablePortable":
                        result = EnablePortable();
                        break;
                    case "registerOpenWith":
                        {
                            if (tab.Kind != TabKind.Home) throw new InvalidOperationException("只允许在首页注册打开方式");
                            var openToolId = ArgString(args, 0);
                            var exts = ArgString(args, 1);
                            if (string.IsNullOrWhiteSpace(openToolId) || string.IsNullOrWhiteSpace(exts)) throw new InvalidOperationException("需要工具 id 和扩展名");
                            var openTool = _catalog.Tools.FirstOrDefault(t => string.Equals(t.Id, openToolId, StringComparison.OrdinalIgnoreCase));
                            if (openTool == null) throw new InvalidOperationException("没有这个工具：" + openToolId);
                            // The extension text is split on spaces, commas and semicolons, with
                            // empty pieces dropped. "png, .JPG;txt" gives png, .JPG and txt, and
                            // Register then normalises them. RelaunchArguments puts this shell's
                            // launch arguments into the registered open command. The reply's count
                            // covers only the extensions that pass Register's filter.
                            var count = OpenWithService.Register(_appId, openTool.Id, openTool.Name, exts.Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries), RelaunchArguments());
                            result = new Dictionary<string, object> { ["extensions"] = count };
                        }
                        break;
                    case "prompt":
                        // Missing arguments become a generic title and empty strings. A cancelled
                        // dialog replies null, so the page can tell it apart from an empty answer.
                        result = PromptForm.Ask(this, ArgString(args, 0) ?? "输入", ArgString(args, 1) ?? "", ArgString(args, 2) ?? "");
                        break;
                    case "pickFileForTool":
                        {
                            var toolId = ArgString(args, 0);
                            var target = _catalog.Tools.FirstOrDefault(t => string.Equals(t.Id, toolId, StringComparison.OrdinalIgnoreCase));
                            if (target == null) throw new InvalidOperationException("没有这个工具：" + toolId);
                            using var ofd = new OpenFileDialog { Title = "选择要交给这个工具的文件" };
                            // Cancelling replies {canceled:true} instead of an error. This break
                            // leaves the switch, so the success log and Reply below still run, and
                            // the using declaration disposes the dialog.
                            if (ofd.ShowDialog(this) != DialogResult.OK) { result = new Dictionary<string, object> { ["canceled"] = true }; break; }
                            OpenTool(target, null, ofd.FileName);
                            result = new Dictionary<string, object> { ["path"] = ofd.FileName };
                        }
                        break;
                    case "createShortcut":
                        {
                            if (tab.Kind != TabKind.Home) throw new InvalidOperationException("只允许在首页创建快捷方式");
                            var scToolId = ArgString(args, 0);
                            if (string.IsNullOrWhiteSpace(scToolId)) throw new InvalidOperationException("createShortcut 需要一个工具 id");
                            var scTool = _catalog.Tools.FirstOrDefault(t => string.Equals(t.Id, scToolId, StringComparison.OrdinalIgnoreCase));
                            if (scTool == null) throw new InvalidOperationException("没有这个工具：" + scToolId);
                            var path = ShortcutService.Create(scTool, ResolveIconPath(scTool), _dataDir, BuildShortcutArguments(scTool));
                            result = new Dictionary<string, object> { ["path"] = path };
                        }
                        break;
                    case "openUrl":             // 在新标签打开网址
                        {
                            var url = ArgString(args, 0);
                            if (url == null) throw new InvalidOperationException("openUrl 需要一个链接");
                            // Only absolute http and https URLs pass. A relative path or a file:
                            // or javascript: link throws.
                            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != "http" && uri.Scheme != "https"))
                                throw new InvalidOperationException("只支持 http/https 链接");
                            // The new tab gets the calling tab's profile rather than a default
                            // one.
                            OpenUrlTab(url, ArgString(args, 1), tab.Profile);
                            result = true;
                        }
                        break;
                    case "getTool":             // 当前标签对应的卡片信息
                        result = new Dictionary<string, object>
                        {
                            ["id"] = tab.Tool?.Id ?? (tab.Kind == TabKind.Home ? "home" : tab.Id),
                            ["name"] = tab.Tool?.Name ?? tab.Title,
                            ["kind"] = tab.Kind == TabKind.Home ? "home" : (tab.Tool?.Kind ?? "online"),
                            ["badge"] = tab.Tool?.EffectiveBadge,
                        };
                        break;
                    case "openUrlDialog":       // 显示应用内网址输入条
                        ShowUrlPrompt();
                        result = true;
                        break;
                    case "closeTab":
                        // A non-closable tab is left open, yet the reply still reports success
                        // with null.
                        if (tab.Closable) CloseTab(tab);
                        break;
                    case "openExternal":        // 用系统浏览器打开
                        {
                            var url = ArgString(args, 0);
                            if (url == null) throw new InvalidOperationException("openExternal 需要一个链接");
                            // OpenExternal returning false becomes an error naming the link.
                            if (!Shell.OpenExternal(url)) throw new InvalidOperationException("这个链接不被允许：" + url);
                            result = true;
                        }
                        break;
                    case "minimize":
                        WindowState = FormWindowState.Minimized;
                        break;
                    case "toggleMaximize":
                        // Only maximising checks Resizable; minimize above has no such check.
                        if (!_config.Resizable) throw new InvalidOperationException("窗口在 app.json 里被设为不可缩放");
                        WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
                        break;
                    case "setAlwaysOnTop":
                        var top = ArgBool(args, 0);
                        if (top == null) throw new InvalidOperationException("setAlwaysOnTop 需要一个布尔值");
                        // A missing or non-boolean argument is rejected instead of clearing
                        // TopMost.
                        TopMost = top.Value;
                        break;
                    case "reload":
                        tab.View?.CoreWebView2?.Reload();
                        break;
                    case "quit":
                        // The flag is set before Close() runs, so it is already true during
                        // closing.
                        _reallyExit = true;
                        Close();
                        break;
                    default:
                        throw new InvalidOperationException("未知方法：" + method);
                }

                // Only successful calls are logged here; failures are logged by the catch with the
                // id.
                Log.Write("bridge[" + tab.Id + "]: " + method);
                // The reply echoes the request id, so the page can match the answer to its pending
                // call.
                Reply(tab, id, result, null);
            }
            catch (Exception ex)
            {
                Log.Write("bridge error[" + tab.Id + "] #" + id + ": " + ex.Message);
                // Only the exception's Message goes back to the page; the full text stays out of
                // the reply.
                Reply(tab, id, null, ex.Message);
            }
        }
    }
}
