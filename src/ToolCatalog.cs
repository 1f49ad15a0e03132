/*
 * Reads the tool catalog from a given path or from tools.json beside the exe, and falls back to
 * the copy embedded in the assembly when no file exists. Validate then normalizes or drops every
 * tool and space before the catalog is used. Tools without an icon borrow one by id from the
 * embedded catalog, and AppendEmbeddedTools copies chosen embedded tools in and saves. Save writes
 * through a temporary file and records the written path in SourcePath. OrderedTools and
 * DisplayTools fix the on-screen order, which ToClientArray turns into the JSON array for the
 * front end; the package types at the end are plain serialization records.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TinyShell
{
    /// <summary>
    /// 内置工具目录 —— tools.json。一行一个工具，换网址只改这里。
    /// Load 可以传入别的文件路径，单独加载一份目录。
    /// </summary>
    public sealed class ToolCatalog
    {
        /// <summary>
        /// Both lists start empty, but JSON can still set them to null, which is why Validate and
        /// ValidateSpaces substitute an empty list when reading them.
        /// </summary>
        public List<ToolDefinition> Tools { get; set; } = new List<ToolDefinition>();
        public List<ToolSpace> Spaces { get; set; } = new List<ToolSpace>();
        public string Title { get; set; }

        /// <summary>加载时实际读到的那份文件的完整路径，保存默认写回它。</summary>
        [JsonIgnore] public string SourcePath { get; private set; } = "";

        // ---------- 加载 ----------

        // exe 里内置的那份工具列表；磁盘有 tools.json 就不读这份内置的。
        private const string EmbeddedResource = "TinyShell.tools.json";
        /// <summary>
        /// The parsed and validated embedded catalog is built once and reused by every later icon
        /// fill. It stays null while the resource is missing, so each call retries.
        /// </summary>
        private static ToolCatalog _embeddedDefaults;

        /// <summary>
        /// 加载工具目录。没有 tools.json 就退回 exe 里内置的那一份，不再长出一份。
        /// </summary>
        public static ToolCatalog Load(string path)
        {
            // A blank path means the default file beside the exe; any other path is made absolute
            // first, so SourcePath always holds a full path.
            var explicitPath = !string.IsNullOrWhiteSpace(path) ? Path.GetFullPath(path) : null;
            var filePath = explicitPath ?? Path.Combine(ShellPaths.ExeDir, "tools.json");

            string json;
            string source;
            if (File.Exists(filePath))
            {
                json = File.ReadAllText(filePath);
                source = filePath;
            }
            else
            {
                // Only this fallback throws when the resource is absent. The literal "(内置)" stored
                // in source is the marker the other methods compare against to tell that no disk
                // file is backing the catalog.
                using (var s = typeof(ToolCatalog).Assembly.GetManifestResourceStream(EmbeddedResource)
                               ?? throw new InvalidOperationException("没有找到 tools.json，exe 里也没有内置工具列表。"))
                using (var r = new StreamReader(s))
                {
                    json    = r.ReadToEnd();
                    source  = "(内置)";
                    Log.Write("tools.json 不存在，使用内置列表：" + filePath);
                }
            }

            ToolCatalog catalog;
            try
            {
                // A JSON body of "null" deserializes to null and is reported as an empty list.
                // Parse errors are rewrapped with the file name of filePath, even when the text came
                // from the embedded resource.
                catalog = JsonConvert.DeserializeObject<ToolCatalog>(json, AppConfig.JsonSettings)
                    ?? throw new InvalidOperationException("工具列表是空的");
            }
            catch (JsonException e)
            {
                throw new InvalidOperationException(Path.GetFileName(filePath) + " 格式有误：" + e.Message, e);
            }

            catalog.SourcePath = source;
            // Validate runs before the icon fill, so whitespace-only icons are already null and
            // tool ids are already cleaned when they are matched against the embedded ids.
            catalog.Validate();
            catalog.ApplyEmbeddedIconDefaults();
            Log.Write($"tools loaded: {catalog.Tools.Count} 个，来源 {source}");
            return catalog;
        }

        /// <summary>
        /// 老版本生成的 tools.json 没有 icon。
        /// 缺 icon 的工具用 exe 内置的同 id 图标补上。
        /// 这只影响显示，不改工具里其他用户内容。
        /// </summary>
        void ApplyEmbeddedIconDefaults()
        {
            // A catalog that was itself loaded from the embedded resource already has those icons,
            // so there is nothing to fill.
            if (SourcePath == "(内置)") return;
            try
            {
                if (_embeddedDefaults == null)
                {
                    using (var s = typeof(ToolCatalog).Assembly.GetManifestResourceStream(EmbeddedResource))
                    {
                        if (s == null) return;
                        using (var r = new StreamReader(s))
                        {
                            var built = JsonConvert.DeserializeObject<ToolCatalog>(r.ReadToEnd(), AppConfig.JsonSettings);
                            if (built == null) return;
                            built.Validate();
                            _embeddedDefaults = built;
                        }
                    }
                }

                // Only embedded tools that have an icon are indexed. Ids are compared
                // case-insensitively, and when ids repeat the first tool wins, so a local tool
                // "Calc" picks up the icon of embedded "calc".
                var iconById = _embeddedDefaults.Tools
                    .Where(tool => !string.IsNullOrWhiteSpace(tool.Icon))
                    .GroupBy(tool => tool.Id, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(group => group.Key, group => group.First().Icon, StringComparer.OrdinalIgnoreCase);

                foreach (var tool in Tools.Where(tool => string.IsNullOrWhiteSpace(tool.Icon)))
                {
                    if (iconById.TryGetValue(tool.Id, out var icon))
                        tool.Icon = icon;
                }
            }
            catch (Exception e)
            {
                // Any failure here is logged and swallowed, so a broken embedded resource never
                // stops Load from returning the catalog.
                Log.Write("embedded icon defaults failed: " + e.Message);
            }
        }

        /// <summary>
        /// 把内置列表里指定 id、本地还没有的工具补进来，并保存到 savePath。
        /// 有补进来的才保存，返回是否有改动。
        /// </summary>
        public bool AppendEmbeddedTools(IEnumerable<string> ids, string savePath)
        {
            // Appending is refused when no disk file backs the catalog or no save path is given;
            // the result false means nothing was written.
            if (SourcePath == "(内置)" || string.IsNullOrWhiteSpace(savePath)) return false;
            try
            {
                using (var s = typeof(ToolCatalog).Assembly.GetManifestResourceStream(EmbeddedResource))
                {
                    if (s == null) return false;
                    using (var r = new StreamReader(s))
                    {
                        var built = JsonConvert.DeserializeObject<ToolCatalog>(r.ReadToEnd(), AppConfig.JsonSettings);
                        if (built == null) return false;
                        built.Validate();

                        var wanted = new HashSet<string>(ids, StringComparer.OrdinalIgnoreCase);
                        var existing = new HashSet<string>(Tools.Select(t => t.Id), StringComparer.OrdinalIgnoreCase);
                        var changed = false;
                        // Only wanted ids that are not already present are added. Each one is
                        // copied by a JSON round trip with the same settings, and existing is
                        // updated after every add so an id is never appended twice.
                        foreach (var tool in built.Tools.Where(t => wanted.Contains(t.Id)))
                        {
                            if (existing.Contains(tool.Id)) continue;
                            var clone = JsonConvert.DeserializeObject<ToolDefinition>(
                                JsonConvert.SerializeObject(tool, AppConfig.JsonSettings), AppConfig.JsonSettings);
                            if (clone == null) continue;
                            Tools.Add(clone);
                            existing.Add(clone.Id);
                            changed = true;
                        }

                        // The file is saved only when at least one tool was added. If Save throws,
                        // the catch block returns false.
                        if (changed)
                        {
                            Save(savePath);
                            Log.Write("embedded lab tools appended: " + string.Join(",", ids));
                        }
                        return changed;
                    }
                }
            }
            catch (Exception e)
            {
                Log.Write("append embedded tools failed: " + e.Message);
                return false;
            }
        }

        /// <summary>深拷贝一份原始配置目录，供设置面板编辑；保存时再走 Validate。</summary>
        public ToolCatalog Clone()
        {
            // SourcePath is JsonIgnore, so the copy comes back with an empty SourcePath. The copy
            // is not validated here.
            var json = JsonConvert.SerializeObject(this, AppConfig.JsonSettings);
            return JsonConvert.DeserializeObject<ToolCatalog>(json, AppConfig.JsonSettings) ?? new ToolCatalog();
        }

        // ---------- 保存 ----------

        /// <summary>
        /// 原子落盘：先写 .tmp 再替换，杜绝写一半被读到的情形。
        /// </summary>
        public void Save(string path)
        {
            var full = Path.GetFullPath(path);
            var dir = Path.GetDirectoryName(full);
            // Missing parent folders are created. A bare file name has no directory part and skips
            // this step.
            if (!string.IsNullOrWhiteSpace(dir)) Directory.CreateDirectory(dir);
            var json = JsonConvert.SerializeObject(this, AppConfig.JsonSettings);
            var tmp = full + ".tmp";
            // The file is written as UTF-8 without a byte-order mark. An existing file is swapped
            // in place with File.Replace, with no backup kept. If that raises IOException, the
            // temp file is copied over the target and then removed.
            File.WriteAllText(tmp, json, new UTF8Encoding(false));
            if (File.Exists(full))
            {
                try { File.Replace(tmp, full, null); }
                catch (IOException) { File.Copy(tmp, full, true); TryDelete(tmp); }
            }
            else
            {
                File.Move(tmp, full);
            }
            // After a save, SourcePath points at the written file, which replaces the "(内置)"
            // marker for a catalog that started from the embedded list.
            SourcePath = full;
            Log.Write("tools saved: " + full);
        }

        // ---------- 归一化 ----------

        /// <summary>字段兜底。进程不信任 tools.json 的任何字段，name/location 必须过这里。</summary>
        public void Validate()
        {
            var ids   = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var clean = new List<ToolDefinition>();
            foreach (var t in Tools ?? new List<ToolDefinition>())
            {
                if (t == null) continue;
                // The id keeps only ASCII letters, digits, '_' and '-'. When nothing is left, the
                // id becomes "tool" plus the count of tools kept so far plus one; for example,
                // after two kept tools it becomes "tool3". Later tools whose id repeats one
                // already taken, ignoring case, are dropped.
                t.Id = Regex.Replace((t.Id ?? "").Trim(), "[^A-Za-z0-9_-]", "");
                if (t.Id.Length == 0) t.Id = "tool" + (clean.Count + 1);
                if (!ids.Add(t.Id)) { Log.Write("工具 id 重复，已跳过：" + t.Id); continue; }
                t.Name = (t.Name ?? "").Trim();
                if (t.Name.Length == 0) t.Name = t.Id;
                // Names are cut to 40 characters, descriptions to 160, and groups to 20, and each
                // is trimmed again after the cut. Group text also has runs of whitespace collapsed
                // to one space, matching how space names are cleaned.
                if (t.Name.Length > 40) t.Name = t.Name.Substring(0, 40).Trim();
                t.Description = (t.Description ?? "").Trim();
                if (t.Description.Length > 160) t.Description = t.Description.Substring(0, 160).Trim();
                t.Icon = string.IsNullOrWhiteSpace(t.Icon) ? null : t.Icon.Trim();
                t.Group = string.IsNullOrWhiteSpace(t.Group) ? null : Regex.Replace(t.Group.Trim(), @"\s+", " ");
                if (t.Group != null && t.Group.Length > 20) t.Group = t.Group.Substring(0, 20).Trim();
                // Color must be exactly '#' followed by six hex digits; for example, "#4f9bff" is
                // kept and "red" or "#FFF" become null.
                if (!string.IsNullOrWhiteSpace(t.Color) && !Regex.IsMatch(t.Color, @"^#[0-9A-Fa-f]{6}$")) t.Color = null;
                if (!string.IsNullOrWhiteSpace(t.Partition))
                {
                    t.Partition = Regex.Replace(t.Partition.Trim(), "[^A-Za-z0-9_-]", "");
                    if (t.Partition.Length == 0) t.Partition = null;
                }
                // url 和 path 二选一：url 优先，只接受 http/https；path 不允许 ..
                if (!string.IsNullOrWhiteSpace(t.Url))
                {
                    // A url wins over a path. It must be an absolute http or https URI, is stored
                    // in Uri's normalized AbsoluteUri form, and clears any path. A bad url drops
                    // the whole tool instead of falling back to the path.
                    if (
                        !Uri.TryCreate(t.Url, UriKind.Absolute, out var uri)
                        || (uri.Scheme != "http" && uri.Scheme != "https")
                    )
                    {
                        Log.Write("工具 " + t.Id + " 的 url 不合法，已跳过");
                        continue;
                    }
                    t.Url = uri.AbsoluteUri;
                    t.Path = null;
                }
                else if (!string.IsNullOrWhiteSpace(t.Path))
                {
                    // Backslashes become '/' and leading slashes are removed, so "\\pages\\a.html"
                    // becomes "pages/a.html". Any ".." anywhere in the path drops the tool.
                    t.Path = t.Path.Replace('\\', '/').TrimStart('/');
                    if (t.Path.Contains(".."))
                    {
                        Log.Write("工具 " + t.Id + " 的 path 不允许包含 ..，已跳过");
                        continue;
                    }
                }
                else
                {
                    Log.Write("工具 " + t.Id + " 既没有 url 也没有 path，已跳过");
                    continue;
                }
                // Zoom is kept only inside 0.5 to 2.0 through Compat.Clamp, and an unset zoom
                // stays null.
                if (t.Zoom.HasValue) t.Zoom = Compat.Clamp(t.Zoom.Value, 0.5, 2.0);
                clean.Add(t);
            }
            Tools = clean;
            // Spaces are checked after Tools has been replaced, because migration reads the
            // cleaned tool groups.
            ValidateSpaces();
        }

        void ValidateSpaces()
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            var clean = new List<ToolSpace>();
            foreach (var s in Spaces ?? new List<ToolSpace>())
            {
                if (s == null) continue;
                // Space names are collapsed and capped to 20 characters in the same way as tool
                // groups. Empty names are dropped, and so are repeats after the first, using a
                // case-sensitive comparison.
                var name = Regex.Replace((s.Name ?? "").Trim(), @"\s+", " ");
                if (name.Length == 0) continue;
                if (name.Length > 20) name = name.Substring(0, 20).Trim();
                if (!names.Add(name)) continue;
                s.Name = name;
                var id = Regex.Replace((s.Id ?? "").Trim(), "[^A-Za-z0-9_-]", "");
                // An id cleaned down to nothing becomes "space" plus its position among the kept
                // spaces, counting from one.
                s.Id = id.Length == 0 ? "space" + (clean.Count + 1) : id;
                if (!string.IsNullOrWhiteSpace(s.Color) && !Regex.IsMatch(s.Color, @"^#[0-9A-Fa-f]{6}$")) s.Color = null;
                clean.Add(s);
            }

            // 旧配置只有工具上的 group 字符串。迁移时把它升级成显式空间，避免空间只能依赖工具先存在。
            foreach (var g in Tools.Select(t => t.Group ?? "").Where(g => g.Length > 0).Distinct(StringComparer.Ordinal))
            {
                // A group that already matches a space name gets no new space. The others get one
                // with a generated id that avoids all ids kept so far.
                if (!names.Add(g)) continue;
                clean.Add(new ToolSpace { Id = NewSpaceId(g, clean), Name = g, Color = null });
            }
            Spaces = clean;
        }

        public static string NewSpaceId(string name, IEnumerable<ToolSpace> existing)
        {
            var used  = new HashSet<string>(existing.Select(s => s.Id), StringComparer.OrdinalIgnoreCase);
            // The name is lowercased, each run of characters outside a-z and 0-9 becomes '-', and
            // the ends are trimmed. For example, "My Tools!" becomes "my-tools", and a name made
            // only of Chinese characters becomes "space". The result is capped at 24 characters
            // before any suffix.
            var basic = Regex.Replace(name.ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
            if (basic.Length == 0) basic = "space";
            if (basic.Length > 24) basic = basic.Substring(0, 24);
            var id = basic;
            int number = 2;
            while (!used.Add(id)) id = basic + "-" + number++;
            return id;
        }

        /// <summary>
        /// 按展示顺序排好的工具。
        /// 置顶的排在前面，各自组内保持 tools.json 里的原顺序。
        /// </summary>
        [JsonIgnore] public IReadOnlyList<ToolDefinition> OrderedTools =>
            Tools.Select((t, i) => (Tool: t, Index: i))
                 .OrderBy(x => x.Tool.Pinned ? 0 : 1).ThenBy(x => x.Index)
                 .Select(x => x.Tool).ToList();

        /// <summary>
        /// Online tools come first, then offline ones, each keeping the OrderedTools order. For
        /// example, the tools A, B (pinned) and C are ordered B, A, C; if B is offline, they are
        /// shown as A, C, B.
        /// </summary>
        [JsonIgnore] public IReadOnlyList<ToolDefinition> DisplayTools =>
            OrderedTools.Where(tool => tool.IsOnline).Concat(OrderedTools.Where(tool => !tool.IsOnline)).ToList();

        // ---------- 发给前端 ----------

        /// <summary>
        /// 下发给前端渲染用的完整数组：按展示顺序，每个工具的图标由 iconProvider 给出。
        /// </summary>
        public JArray ToClientArray(Func<ToolDefinition, string> iconProvider)
        {
            var arr = new JArray();
            foreach (var t in DisplayTools)
            {
                arr.Add(new JObject
                {
                    ["id"]          = t.Id,
                    ["name"]        = t.Name,
                    ["description"] = t.Description ?? "",
                    ["kind"]        = t.Kind,
                    ["badge"]       = t.EffectiveBadge,
                    // 只有 tools.json 里写了 color 才用它，没写按名字算出来（ColorFor）。
                    ["color"]       = t.Color ?? ColorFor(t.Name),
                    ["colorValue"]  = t.Color ?? "",
                    ["icon"]        = iconProvider(t),
                    ["iconRaw"]     = t.Icon ?? "",
                    ["location"]    = t.Url ?? t.Path ?? "",
                    ["pinned"]      = t.Pinned,
                    ["group"]       = t.Group ?? "",
                    ["zoom"]        = t.Zoom ?? 0,
                    ["inject"]      = t.Inject != null,
                    // 内联注入：内容直接发给前端。
                    ["injectCss"]   = t.Inject?.Css ?? "",
                    ["injectJs"]    = t.Inject?.Js ?? "",
                    ["injectRunAt"] = string.IsNullOrWhiteSpace(t.Inject?.RunAt) ? "ready" : t.Inject.RunAt,
                });
            }
            return arr;
        }

        /// <summary>按名字算出固定的颜色。</summary>
        public static string ColorFor(string name)
        {
            var palette = new[] { "#4F9BFF", "#3DBE8B", "#E8A33D", "#B07CFF", "#E46A6A", "#3FB6C8", "#C98A4B", "#7C8AA5" };
            int hash = 0;
            // This is a 31-multiplier string hash kept non-negative by the mask. For example, "ab"
            // gives 97, then 97*31+98 = 3105, and 3105 % 8 = 1, which picks "#3DBE8B". The same
            // name always gets the same color.
            foreach (char ch in name) hash = (hash * 31 + ch) & 0x7fffffff;
            return palette[hash % palette.Length];
        }

        static void TryDelete(string path)
        {
            // A delete failure is ignored, so cleaning up the temp file never breaks a save that
            // otherwise succeeded.
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }
    }

    /// <summary>工具包文件格式。</summary>
    public sealed class ToolPackageManifest
    {
        public int Schema { get; set; } = 1;
        public string Name { get; set; } = "我的工具包";
        public string Version { get; set; } = "1.0";
        public string Author { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// CreatedAt is set to local time when the object is constructed, and a value in the JSON
        /// replaces it during deserialization.
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.Now;

        /// <summary>和 tools.json 的工具条目同结构。</summary>
        public List<ToolDefinition> Tools { get; set; } = new List<ToolDefinition>();
    }

    /// <summary>
    /// 已订阅的包源，指向一个 http 地址。
    /// </summary>
    public sealed class ToolPackageSource
    {
        public string Url { get; set; } = "";
        public string Name { get; set; } = "";
        public DateTime LastSyncAt { get; set; }
        /// <summary>
        /// LastCount and LastError record the outcome of the most recent sync of this source.
        /// </summary>
        public int LastCount { get; set; }                  // 上次读到几个工具
        public string LastError { get; set; }               // 上次同步失败的原因
    }

    /// <summary>本机的订阅源状态，和 tools.json 分开放。</summary>
    public sealed class ToolPackageState
    {
        public int Schema { get; set; } = 1;
        public List<ToolPackageSource> Sources { get; set; } = new List<ToolPackageSource>();
    }
}
