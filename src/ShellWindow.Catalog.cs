/*
 * Card-catalog editing and settings endpoints for the window. Every catalog change follows the
 * same pattern: clone `_catalog`, change the clone, save it to `_toolsSavePath`, then reload
 * `_catalog` from that file. Any validation that throws before the save leaves both the live
 * catalog and the file untouched. The methods return JSON objects holding the fresh client card
 * array, plus the space summary from `BuildSpaces` when spaces can change. Permission methods edit
 * the `_ui` dictionaries and persist them through `_uiStore`. `FeatureState` and `StoreView` only
 * read state and build summaries.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZXing;
using ZXing.Common;
using ZXing.QrCode;

namespace TinyShell
{
    sealed partial class ShellWindow : Form
    {
        /// <summary>校验输入并保存一张卡片（新建或编辑），保存到工具列表文件后返回最新卡片列表。</summary>
        JObject SaveTool(JObject input)
        {
            // `ToolText` supplies the raw field; the name must be 1 to 40 characters, so a blank
            // name is rejected before anything else is checked.
            var name = ToolText(input, "name");
            if (name.Length == 0) throw new InvalidOperationException("卡片名称不能为空");
            if (name.Length > 40) throw new InvalidOperationException("卡片名称不能超过 40 个字符");

            // Kind is lowercased first, so "Online" or "LOCAL" pass; anything else fails here
            // before any catalog work.
            var kind = ToolText(input, "kind").ToLowerInvariant();
            if (kind != "online" && kind != "local") throw new InvalidOperationException("卡片类型必须是在线网站或本地页面");
            var location = ToolText(input, "location");
            if (location.Length == 0) throw new InvalidOperationException("链接或本地路径不能为空");

            var id = ToolText(input, "id");
            // All edits go to this clone, so a throw anywhere below discards them and the current
            // catalog stays as it was.
            var working = _catalog.Clone();
            // A missing or whitespace-only id means a new card is being created.
            var creating = string.IsNullOrWhiteSpace(id);
            ToolDefinition tool;
            if (creating)
            {
                // The new id is derived from the name against the working copy. Partition starts
                // equal to the id, so each new card gets its own partition.
                id = NewToolId(name, working);
                tool = new ToolDefinition { Id = id, Name = name, Partition = id };
                working.Tools.Add(tool);
            }
            else
            {
                // Ids match case-insensitively. The found object lives in the clone, so the
                // assignments below change only the working copy.
                tool = working.Tools.FirstOrDefault(t => string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase))
                    ?? throw new InvalidOperationException("要编辑的卡片不存在，可能已被删除");
            }

            // The previous Url and Path are captured before they are overwritten, so
            // `SyncTabsAfterEdit` can tell whether an open tab's address changed.
            var oldUrl = tool.Url;
            var oldPath = tool.Path;
            tool.Name = name;
            tool.Description = ToolText(input, "description");
            // The description is checked after it is assigned, which is harmless because the
            // assignment only touched the clone.
            if (tool.Description.Length > 160) throw new InvalidOperationException("说明不能超过 160 个字符");
            var icon = ToolText(input, "icon");
            // Empty icon and color inputs are stored as null rather than as empty strings.
            tool.Icon = icon.Length == 0 ? null : icon;
            var color = ToolText(input, "color");
            // The color must be '#' followed by exactly six hex digits: "#4f9bff" passes, while
            // "#fff" or "4F9BFF" throw.
            if (color.Length > 0 && !Regex.IsMatch(color, @"^#[0-9A-Fa-f]{6}$"))
                throw new InvalidOperationException("颜色必须是 #RRGGBB 格式");
            tool.Color = color.Length == 0 ? null : color;

            var zoomText = ToolText(input, "zoom");
            if (zoomText.Length == 0) tool.Zoom = null;
            else
            {
                double z;
                // Invariant-culture parsing means "1.25" parses on every system locale, while
                // "1,25" fails.
                if (!double.TryParse(zoomText, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out z))
                    throw new InvalidOperationException("缩放需要填 0.5 到 2 之间的数字");
                // The range is checked before rounding, so 0.499 and 2.004 are both rejected.
                // Accepted values keep two decimals, for example 1.234 becomes 1.23.
                if (z < 0.5 || z > 2.0) throw new InvalidOperationException("缩放范围是 0.5 到 2.0");
                tool.Zoom = Math.Round(z, 2);
            }
            var injectCss = ToolText(input, "injectCss");
            var injectJs = ToolText(input, "injectJs");
            // When both inject fields are empty, any earlier injection is cleared entirely.
            if (injectCss.Length == 0 && injectJs.Length == 0) tool.Inject = null;
            else
            {
                // The limit applies to the combined length: 200000 CSS characters plus 70000 JS
                // characters (270000) is rejected.
                if (injectCss.Length + injectJs.Length > Injection.MaxLength) throw new InvalidOperationException("注入内容不能超过 " + Injection.MaxLength + " 个字符");
                // Only "start" (any case) selects start; an empty or unknown value falls back to
                // "ready".
                var runAt = ToolText(input, "injectRunAt");
                tool.Inject = new ToolInjection
                {
                    Css = injectCss.Length == 0 ? null : injectCss,
                    Js = injectJs.Length == 0 ? null : injectJs,
                    RunAt = string.Equals(runAt, "start", StringComparison.OrdinalIgnoreCase) ? "start" : "ready"
                };
            }

            if (kind == "online")
            {
                Uri uri;
                if (!Uri.TryCreate(location, UriKind.Absolute, out uri) ||
                    (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                    throw new InvalidOperationException("在线网站必须填 http:// 或 https:// 地址");
                // Only one location field stays set, so switching a card between online and local
                // clears the other field.
                tool.Url = uri.AbsoluteUri;
                tool.Path = null;
            }
            else
            {
                // Backslashes become forward slashes and leading slashes are dropped, so
                // "\pages\a.html" becomes "pages/a.html". The rooted check uses the raw input, and
                // any ".." substring is refused, even inside a file name like "a..b.html".
                var local = location.Replace('\\', '/').TrimStart('/');
                if (Path.IsPathRooted(location) || local.IndexOf("..", StringComparison.Ordinal) >= 0)
                    throw new InvalidOperationException("本地页面必须使用网页目录内的相对路径");
                // The normalized path must name an existing file under `_webRoot`. Only the
                // relative form is stored.
                if (!File.Exists(Path.Combine(_webRoot, local)))
                    throw new InvalidOperationException("本地页面不存在：" + local);
                tool.Path = local;
                tool.Url = null;
            }
            // Partition is filled in for edited cards that lack one, using the card id just as new
            // cards do.
            if (string.IsNullOrWhiteSpace(tool.Partition)) tool.Partition = tool.Id;
            // The space is only touched when the field is present. An empty value removes the card
            // from its group, and a missing field keeps the current group. A name not yet among
            // the spaces (exact, case-sensitive match) gets a new space entry.
            if (input["space"] != null)
            {
                var spaceName = ToolText(input, "space");
                if (spaceName.Length > 20) throw new InvalidOperationException("空间名称不能超过 20 个字符");
                tool.Group = spaceName.Length == 0 ? null : spaceName;
                if (spaceName.Length > 0 && !working.Spaces.Any(s => string.Equals(s.Name, spaceName, StringComparison.Ordinal)))
                    working.Spaces.Add(new ToolSpace { Id = ToolCatalog.NewSpaceId(spaceName, working.Spaces), Name = spaceName });
            }
            // Icons are normalized and the whole working catalog is validated before anything is
            // written.
            CanonicalizeIcons(working);
            working.Validate();

            // The card is looked up again after validation. If it is no longer in the catalog, the
            // save is abandoned with an error.
            var savedCheck = working.Tools.FirstOrDefault(t => string.Equals(t.Id, tool.Id, StringComparison.OrdinalIgnoreCase));
            if (savedCheck == null) throw new InvalidOperationException("卡片校验失败，请检查地址或名称");
            working.Save(_toolsSavePath);
            // Reloading from the saved file makes the returned card and list reflect exactly what
            // was stored.
            _catalog = ToolCatalog.Load(_toolsSavePath);
            var saved = _catalog.Tools.First(t => string.Equals(t.Id, savedCheck.Id, StringComparison.OrdinalIgnoreCase));
            // Open tabs are synced with the reloaded card, using the old address or path and
            // whether the card is new.
            SyncTabsAfterEdit(saved, oldUrl, oldPath, creating);
            Log.Write("tool saved: " + saved.Id + " / " + saved.Name + " / " + saved.Kind);
            // 返回完整卡片列表，前端直接换上
            return new JObject
            {
                ["created"] = creating,
                ["id"] = saved.Id,
                ["tools"] = _catalog.ToClientArray(IconDataUri)
            };
        }

        /// <summary>把卡片钉到空间顶部，或取消置顶。</summary>
        JObject SetPinned(string toolId, bool pinned)
        {
            // Pinning skips validation and only flips the flag on the clone before the
            // save-and-reload cycle.
            var working = _catalog.Clone();
            var tool = working.Tools.FirstOrDefault(t => string.Equals(t.Id, toolId, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException("要置顶的卡片不存在");
            tool.Pinned = pinned;
            working.Save(_toolsSavePath);
            _catalog = ToolCatalog.Load(_toolsSavePath);
            Log.Write("tool pinned: " + tool.Id + " = " + pinned);
            return new JObject { ["tools"] = _catalog.ToClientArray(IconDataUri) };
        }

        /// <summary>把一张卡片放进某个分组，空字符串表示移出分组。</summary>
        JObject SetToolGroup(string toolId, string group)
        {
            // Runs of whitespace collapse to single spaces, so "  Work   Tools " becomes "Work
            // Tools". The 20-character limit applies after collapsing. Unlike `SaveTool`, no space
            // entry is created for a new group name.
            var trimmed = Regex.Replace((group ?? "").Trim(), @"\s+", " ");
            if (trimmed.Length > 20) throw new InvalidOperationException("分组名称不能超过 20 个字符");
            var working = _catalog.Clone();
            var tool = working.Tools.FirstOrDefault(t => string.Equals(t.Id, toolId, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException("要设置分组的卡片不存在");
            tool.Group = trimmed.Length == 0 ? null : trimmed;
            working.Save(_toolsSavePath);
            _catalog = ToolCatalog.Load(_toolsSavePath);
            Log.Write("tool group: " + tool.Id + " = " + trimmed);
            return new JObject { ["tools"] = _catalog.ToClientArray(IconDataUri) };
        }

        /// <summary>
        /// Spaces are listed in catalog order. Each count is the number of cards whose `Group`
        /// equals the space name exactly (ordinal), and a missing color is sent as an empty string.
        /// </summary>
        JArray BuildSpaces()
        {
            var arr = new JArray();
            foreach (var space in _catalog.Spaces)
            {
                var count = _catalog.Tools.Count(t => string.Equals(t.Group, space.Name, StringComparison.Ordinal));
                arr.Add(new JObject
                {
                    ["id"] = space.Id, ["name"] = space.Name, ["color"] = space.Color ?? "", ["count"] = count
                });
            }
            return arr;
        }

        /// <summary>
        /// "loose" counts cards with a null or blank group. A card whose group names no existing
        /// space appears in neither this count nor any space count.
        /// </summary>
        JObject ListSpaces() => new JObject
        {
            ["spaces"] = BuildSpaces(),
            ["loose"] = _catalog.Tools.Count(t => string.IsNullOrWhiteSpace(t.Group))
        };

        JObject SaveSpace(JObject input)
        {
            var name = ToolText(input, "name");
            if (name.Length == 0) throw new InvalidOperationException("空间名称不能为空");
            if (name.Length > 20) throw new InvalidOperationException("空间名称不能超过 20 个字符");
            var oldName = ToolText(input, "oldName");
            var color = ToolText(input, "color");
            if (color.Length > 0 && !Regex.IsMatch(color, @"^#[0-9A-Fa-f]{6}$"))
                throw new InvalidOperationException("颜色必须是 #RRGGBB 格式");

            var working = _catalog.Clone();
            // The target is found by `oldName` first and then by the new name. Saving an existing
            // name without `oldName` therefore updates that space instead of adding a duplicate.
            var target = working.Spaces.FirstOrDefault(s => string.Equals(s.Name, oldName, StringComparison.Ordinal))
                ?? working.Spaces.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.Ordinal));
            // Another space with the new name is a conflict. The target itself is excluded, so
            // re-saving a space under its own name is allowed.
            if (working.Spaces.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.Ordinal) && !ReferenceEquals(s, target)) != null)
                throw new InvalidOperationException("已经有同名空间");
            if (target == null)
            {
                // With no matching space, a new one is appended, with its id derived from the name
                // against the existing spaces.
                working.Spaces.Add(new ToolSpace { Id = ToolCatalog.NewSpaceId(name, working.Spaces), Name = name, Color = color.Length == 0 ? null : color });
            }
            else
            {
                var previous = target.Name;
                target.Name = name;
                target.Color = color.Length == 0 ? null : color;
                // On a rename, every card whose group matched the old name exactly is moved to the
                // new name, which keeps the space counts intact.
                if (!string.Equals(previous, name, StringComparison.Ordinal))
                {
                    foreach (var t in working.Tools)
                        if (string.Equals(t.Group, previous, StringComparison.Ordinal)) t.Group = name;
                }
            }
            working.Validate();
            working.Save(_toolsSavePath);
            _catalog = ToolCatalog.Load(_toolsSavePath);
            Log.Write("space saved: " + oldName + " -> " + name);
            return new JObject
            {
                ["tools"] = _catalog.ToClientArray(IconDataUri),
                ["spaces"] = BuildSpaces(),
                ["loose"] = _catalog.Tools.Count(t => string.IsNullOrWhiteSpace(t.Group))
            };
        }

        JObject DeleteSpace(string name)
        {
            // Deleting a space also ungroups its cards, which makes them loose. Unlike
            // `DeleteTool`, no tabs are closed.
            if (string.IsNullOrWhiteSpace(name)) throw new InvalidOperationException("deleteSpace 需要一个空间名称");
            var working = _catalog.Clone();
            var space = working.Spaces.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.Ordinal))
                ?? throw new InvalidOperationException("空间不存在，可能已被删除");
            working.Spaces.Remove(space);
            foreach (var t in working.Tools)
                if (string.Equals(t.Group, name, StringComparison.Ordinal)) t.Group = null;
            working.Save(_toolsSavePath);
            _catalog = ToolCatalog.Load(_toolsSavePath);
            Log.Write("space deleted: " + name);
            return new JObject
            {
                ["tools"] = _catalog.ToClientArray(IconDataUri),
                ["spaces"] = BuildSpaces(),
                ["loose"] = _catalog.Tools.Count(t => string.IsNullOrWhiteSpace(t.Group))
            };
        }

        /// <summary>
        /// Listed names come first in the given order. Null, unknown and repeated names are
        /// skipped, and unlisted spaces follow in their previous order. With spaces A,B,C and names
        /// ["C","X","A"], the result is C,A,B.
        /// </summary>
        JObject ReorderSpaces(string[] names)
        {
            if (names.Length == 0) throw new InvalidOperationException("reorderSpaces 需要空间名称列表");
            var working = _catalog.Clone();
            var byName = working.Spaces.ToDictionary(s => s.Name, StringComparer.Ordinal);
            var ordered = new List<ToolSpace>();
            foreach (var name in names)
            {
                if (name == null) continue;
                ToolSpace space;
                if (byName.TryGetValue(name, out space) && !ordered.Contains(space)) ordered.Add(space);
            }
            foreach (var space in working.Spaces)
                if (!ordered.Contains(space)) ordered.Add(space);
            working.Spaces = ordered;
            working.Save(_toolsSavePath);
            _catalog = ToolCatalog.Load(_toolsSavePath);
            return new JObject { ["spaces"] = BuildSpaces() };
        }

        /// <summary>
        /// Only the slots already occupied by the listed cards are rewritten, and every other card
        /// stays where it was. With cards A,B,C,D and ids ["D","B"], the slots are 1 and 3; D moves
        /// to 1 and B to 3, giving A,D,C,B.
        /// </summary>
        JObject ReorderTools(string[] ids)
        {
            if (ids.Length == 0) throw new InvalidOperationException("reorderTools 需要卡片 id 列表");
            var working = _catalog.Clone();
            var byId = working.Tools.ToDictionary(t => t.Id, StringComparer.OrdinalIgnoreCase);
            var ordered = working.Tools.ToList();
            // Slot indexes are collected in ascending list order. They are filled in the order the
            // ids are given.
            var positions = Enumerable.Range(0, ordered.Count)
                .Where(i => ids.Any(id => string.Equals(id, ordered[i].Id, StringComparison.OrdinalIgnoreCase)))
                .ToList();
            int next = 0;
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var id in ids)
            {
                // A repeated id is ignored, so each card lands in only one slot. The loop stops
                // once every collected slot is filled.
                if (!seen.Add(id)) continue;
                if (next >= positions.Count) break;
                ToolDefinition tool;
                if (!byId.TryGetValue(id, out tool)) continue;
                ordered[positions[next]] = tool;
                next++;
            }
            working.Tools = ordered;
            working.Save(_toolsSavePath);
            _catalog = ToolCatalog.Load(_toolsSavePath);
            Log.Write("tools reordered: " + ids.Length + " ids");
            return new JObject { ["tools"] = _catalog.ToClientArray(IconDataUri) };
        }

        /// <summary>从工具列表移除一张卡片，并关闭它已打开的标签页。</summary>
        JObject DeleteTool(string toolId)
        {
            var working = _catalog.Clone();
            var tool = working.Tools.FirstOrDefault(t => string.Equals(t.Id, toolId, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException("要删除的卡片不存在");
            // The card is removed and saved first. Its open tabs are closed afterwards, using the
            // id taken from the removed object.
            working.Tools.Remove(tool);
            working.Save(_toolsSavePath);
            _catalog = ToolCatalog.Load(_toolsSavePath);
            CloseToolTabs(new[] { tool.Id });
            Log.Write("tool deleted: " + tool.Id);
            return new JObject { ["tools"] = _catalog.ToClientArray(IconDataUri) };
        }

        /// <summary>一键恢复默认工具列表。--tools 指定的列表视为外部文件，不允许恢复。</summary>
        JObject ResetTools()
        {
            // The user tool file is deleted before `Load(null)` builds the default catalog. All
            // tool tabs are then closed, because their cards may no longer exist.
            if (!_canResetTools) throw new InvalidOperationException("当前使用 --tools 指定的外部工具列表，不能在这里恢复默认");
            if (File.Exists(_userToolsPath)) File.Delete(_userToolsPath);
            _catalog = ToolCatalog.Load(null);
            CloseAllToolTabs();
            Log.Write("tools reset to built-in list");
            return new JObject { ["tools"] = _catalog.ToClientArray(IconDataUri) };
        }

        /// <summary>卡片同步后关闭所有工具标签页，回到主页并刷新窗口标题。</summary>
        void RefreshHomeAfterSync()
        {
            CloseAllToolTabs();
            UpdateWindowTitle();
        }

        /// <summary>
        /// Each known permission shows its global policy. A missing or unrecognized value is
        /// reported as "ask".
        /// </summary>
        JObject PermissionView()
        {
            var view = new JObject();
            foreach (var key in KnownPermissions)
            {
                string v;
                var policy = _ui.Permissions.TryGetValue(key, out v) ? v : "ask";
                if (policy != "allow" && policy != "deny") policy = "ask";
                view[key] = policy;
            }
            var sites = new List<Dictionary<string, object>>();
            // Site rules are listed by host, sorted case-insensitively, with one row per host and
            // key. Null maps, unknown keys and invalid policies are left out.
            foreach (var host in _ui.SitePermissions.Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase))
            {
                var map = _ui.SitePermissions[host];
                if (map == null) continue;
                foreach (var key in KnownPermissions)
                {
                    string policy;
                    if (!map.TryGetValue(key, out policy)) continue;
                    if (policy != "allow" && policy != "deny" && policy != "ask") continue;
                    sites.Add(new Dictionary<string, object> { ["host"] = host, ["key"] = key, ["policy"] = policy });
                }
            }
            view["sites"] = JArray.FromObject(sites);
            // Only the first twelve audit entries are returned, in stored order. A null audit list
            // yields an empty array.
            view["audit"] = JArray.FromObject((_ui.PermissionAudit ?? new List<PermissionAuditEntry>())
                .Take(12)
                .Select(a => new Dictionary<string, object> { ["at"] = a.At, ["host"] = a.Host, ["key"] = a.Key, ["policy"] = a.Policy, ["result"] = a.Result, ["source"] = a.Source })
                .ToList());
            return view;
        }

        JObject SavePermissions(JObject input)
        {
            // Every policy is checked before any is applied, so a bad one changes nothing.
            var policies = new Dictionary<string, string>();
            foreach (var key in KnownPermissions)
            {
                // A key that is absent or JSON null keeps its current global policy. Any other
                // value is trimmed and lowercased, then must be ask, allow or deny.
                var token = input[key];
                if (token == null || token.Type == JTokenType.Null) continue;
                var policy = token.ToString().Trim().ToLowerInvariant();
                if (policy != "ask" && policy != "allow" && policy != "deny")
                    throw new InvalidOperationException("权限策略只能是 ask、allow 或 deny");
                policies[key] = policy;
            }
            foreach (var pair in policies) _ui.Permissions[pair.Key] = pair.Value;
            // The audit list is emptied only when `clearAudit` is present and true.
            if (input["clearAudit"]?.ToObject<bool>() ?? false) _ui.PermissionAudit.Clear();
            // When a sites array is sent, it replaces the whole site map. Entries that are not
            // objects, have an empty normalized host, an unknown key or an invalid policy are
            // skipped without error. For a repeated host and key, the later entry wins.
            var sites = input["sites"] as JArray;
            if (sites != null)
            {
                var next = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
                foreach (var item in sites)
                {
                    var obj = item as JObject;
                    if (obj == null) continue;
                    var host = NormalizePermissionHost(obj["host"]?.ToString());
                    var key = (obj["key"]?.ToString() ?? "").Trim().ToLowerInvariant();
                    var policy = (obj["policy"]?.ToString() ?? "").Trim().ToLowerInvariant();
                    if (host.Length == 0 || !KnownPermissions.Contains(key)) continue;
                    if (policy != "ask" && policy != "allow" && policy != "deny") continue;
                    Dictionary<string, string> map;
                    if (!next.TryGetValue(host, out map)) { map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); next[host] = map; }
                    map[key] = policy;
                }
                _ui.SitePermissions = next;
            }
            // The settings are persisted, and the returned view is rebuilt from the same `_ui`
            // state.
            _uiStore.Save(_ui);
            return PermissionView();
        }

        /// <summary>
        /// `canPortable` is always the inverse of `ShellPaths.Portable`. `activeTool` is null when
        /// no tab is active, and `recent` falls back to an empty list.
        /// </summary>
        Dictionary<string, object> FeatureState()
        {
            return new Dictionary<string, object>
            {
                ["clipboardCapture"] = _ui.ClipboardCapture,
                ["portable"] = ShellPaths.Portable,
                ["dataDir"] = _dataDir,
                ["canPortable"] = !ShellPaths.Portable,
                ["workspaces"] = _workspaces.Load().Count,
                ["packageSources"] = _packages.Sources().Count,
                ["activeTool"] = _active?.Tool?.Id,
                ["recent"] = _ui.RecentToolIds ?? new List<string>(),
                ["downloads"] = _downloads.Count,
                ["downloadDir"] = DownloadDir()
            };
        }

        JObject StoreView()
        {
            // Cards are keyed by id case-insensitively, so a store item is marked installed when a
            // catalog card shares its id in any letter case.
            var installed = _catalog.Tools.ToDictionary(t => t.Id, StringComparer.OrdinalIgnoreCase);
            var list = new List<Dictionary<string, object>>();
            foreach (var d in _discovery.Items)
                list.Add(new Dictionary<string, object>
                {
                    ["id"] = d.Id, ["name"] = d.Name, ["description"] = d.Description ?? "",
                    ["url"] = d.Url ?? "", ["category"] = d.Category ?? "其他",
                    ["color"] = d.Color ?? "#4F9BFF", ["tags"] = d.Tags,
                    ["installed"] = installed.ContainsKey(d.Id)
                });
            // Categories fall back to "其他" when missing. They are de-duplicated
            // case-insensitively, keeping the first spelling seen, then sorted.
            return new JObject
            {
                ["items"] = JArray.FromObject(list),
                ["categories"] = JArray.FromObject(_discovery.Items
                    .Select(i => i.Category ?? "其他").Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(i => i, StringComparer.OrdinalIgnoreCase).ToList())
            };
        }
    }
}
