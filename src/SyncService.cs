using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TinyShell
{
    public sealed class SyncService
    {
        private const string ConfigFile = "sync-config.json";

        private const string SecretFile = "sync-secret.bin";

        private const string StateFile = "sync-state.json";

        private const string EntropyText = "TinyShell.Sync.v1";

        private const int TombstoneDays = 30;

        private const int MaxAttempts = 3;

        private readonly string _dataDir;

        public SyncService(string dataDir)
        {
            _dataDir = dataDir;
            Directory.CreateDirectory(_dataDir);
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        }

        private string ConfigPath
        {
            get { return Path.Combine(_dataDir, ConfigFile); }
        }

        private string SecretPath
        {
            get { return Path.Combine(_dataDir, SecretFile); }
        }

        private string StatePath
        {
            get { return Path.Combine(_dataDir, StateFile); }
        }

        /// <summary>界面用的配置（不含密码）。</summary>
        public SyncConfigView GetConfigView()
        {
            SyncConfig config = LoadConfig();
            SyncSecret secret = ReadSecret();
            return new SyncConfigView
            {
                Url = config.Url ?? "",
                UserName = string.IsNullOrWhiteSpace(config.UserName) ? secret?.UserName ?? "" : config.UserName,
                HasPassword = !string.IsNullOrEmpty(secret?.Password),
                LastSyncAt = LoadState().LastSyncAt,
            };
        }

        public SyncConfigView SaveConfig(string url, string userName, string password)
        {
            url = (url ?? "").Trim();
            if (!IsAllowedUrl(url)) throw new InvalidOperationException("WebDAV 地址必须是 https，或本机 http://127.0.0.1 / localhost");
            SyncConfig config = LoadConfig();
            config.Url = url;
            config.UserName = (userName ?? "").Trim();
            if (!string.IsNullOrEmpty(password))
            {
                SaveSecret(config.UserName, password);
            }
            else
            {
                SyncSecret secret = ReadSecret();
                if (secret != null && !string.Equals(secret.UserName, config.UserName, StringComparison.Ordinal))
                {
                    SaveSecret(config.UserName, secret.Password);
                }
            }
            SaveConfigFile(config);
            Log.Write("sync config saved: " + config.Url);
            return GetConfigView();
        }

        /// <summary>把本地工具库和 WebDAV 上的同步文件合并；远端有 ETag 时写入带 If-Match 乐观锁。</summary>
        public async Task<SyncOutcome> SyncAsync(ToolCatalog catalog, string toolsPath)
        {
            SyncConfig config = LoadConfig();
            if (!IsAllowedUrl(config.Url ?? "")) throw new InvalidOperationException("还没有配置 WebDAV 同步地址");
            if (string.IsNullOrWhiteSpace(toolsPath)) throw new InvalidOperationException("当前工具库没有可写入的路径");
            SyncSecret secret = ReadSecret();
            SyncState state = LoadState();
            bool firstSync = state.Tools.Count == 0;
            string stamp = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            catalog.Validate();
            using (HttpClient http = CreateHttpClient(config, secret))
            {
                for (int attempt = 1; attempt <= MaxAttempts; attempt++)
                {
                    RemoteDocument remote = await GetRemoteAsync(http, config.Url);
                    SyncPackage localPackage = BuildLocalPackage(catalog, state, stamp);
                    MergeResult merged = Merge(localPackage, remote?.Package, firstSync, catalog, state.LastSyncAt);
                    HttpStatusCode putStatus = await PutRemoteAsync(http, config.Url, merged.Package, remote?.ETag);
                    if (putStatus == HttpStatusCode.PreconditionFailed)
                    {
                        Log.Write("sync conflict (412), retrying: " + attempt.ToString());
                        await Task.Delay(150);
                        continue;
                    }
                    if ((int)putStatus < 200 || (int)putStatus >= 300) throw new InvalidOperationException("WebDAV 写入失败（" + ((int)putStatus).ToString() + "）");
                    catalog.Tools = merged.Tools;
                    catalog.Validate();
                    catalog.Save(toolsPath);
                    state.Tools = merged.State;
                    state.LastSyncAt = stamp;
                    SaveState(state);
                    string mergedHistoryId = SaveHistory(merged.Package, "merged");
                    if (remote?.Package != null) SaveHistory(remote.Package, "remote");
                    SyncOutcome outcome = new SyncOutcome
                    {
                        Added = merged.Added,
                        Updated = merged.Updated,
                        Deleted = merged.Deleted,
                        Total = catalog.Tools.Count,
                        Conflicts = merged.Conflicts,
                        ConflictIds = merged.ConflictIds,
                        HistoryId = mergedHistoryId,
                        LastSyncAt = stamp,
                    };
                    Log.Write(string.Format("sync done: +{0} ~{1} -{2} total={3}", outcome.Added, outcome.Updated, outcome.Deleted, outcome.Total));
                    return outcome;
                }
                throw new InvalidOperationException("同步冲突重试 3 次仍失败，请稍后再试");
            }
        }

        private string HistoryDir
        {
            get { return Path.Combine(_dataDir, "sync-history"); }
        }

        private string HistoryIndexPath
        {
            get { return Path.Combine(_dataDir, "sync-history.json"); }
        }

        public List<SyncHistoryEntry> History()
        {
            try
            {
                if (!File.Exists(HistoryIndexPath)) return new List<SyncHistoryEntry>();
                return JsonConvert.DeserializeObject<List<SyncHistoryEntry>>(File.ReadAllText(HistoryIndexPath), AppConfig.JsonSettings) ?? new List<SyncHistoryEntry>();
            }
            catch (Exception ex)
            {
                Log.Write("sync history load failed: " + ex.Message);
                return new List<SyncHistoryEntry>();
            }
        }

        private string SaveHistory(SyncPackage package, string kind)
        {
            string dir = HistoryDir;
            Directory.CreateDirectory(dir);
            string id = "sh-" + DateTime.Now.ToString("yyMMddHHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 4);
            File.WriteAllText(Path.Combine(dir, id + ".json"), JsonConvert.SerializeObject(package, AppConfig.JsonSettings));
            List<SyncHistoryEntry> list = History();
            list.Insert(0, new SyncHistoryEntry
            {
                Id = id,
                At = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                Kind = kind,
                Count = package.Tools.Count(t => t["deleted"]?.ToObject<bool>() != true),
                DeviceId = package.DeviceId,
            });
            if (list.Count > 20)
            {
                foreach (SyncHistoryEntry old in list.Skip(20))
                {
                    try { File.Delete(Path.Combine(dir, old.Id + ".json")); } catch { }
                }
                list = list.Take(20).ToList();
            }
            SaveHistoryIndex(list);
            return id;
        }

        private void SaveHistoryIndex(List<SyncHistoryEntry> list)
        {
            string tmp = HistoryIndexPath + ".tmp";
            File.WriteAllText(tmp, JsonConvert.SerializeObject(list, AppConfig.JsonSettings));
            if (File.Exists(HistoryIndexPath)) File.Delete(HistoryIndexPath);
            File.Move(tmp, HistoryIndexPath);
        }

        public JObject HistoryView()
        {
            List<SyncHistoryEntry> list = History();
            return new JObject
            {
                ["items"] = JArray.FromObject(list.Select(item => new Dictionary<string, object>
                {
                    ["id"] = item.Id,
                    ["at"] = item.At,
                    ["kind"] = item.Kind,
                    ["count"] = item.Count,
                }).ToList()),
            };
        }

        /// <summary>按快照 id 用历史快照覆盖本地工具库。</summary>
        public JObject RestoreHistory(string id, ToolCatalog catalog, string toolsPath)
        {
            if (string.IsNullOrWhiteSpace(id)) throw new InvalidOperationException("缺少历史快照 id");
            string path = Path.Combine(HistoryDir, id + ".json");
            if (!File.Exists(path)) throw new InvalidOperationException("这条同步快照已经被清理");
            SyncPackage package = JsonConvert.DeserializeObject<SyncPackage>(File.ReadAllText(path), AppConfig.JsonSettings);
            if (package == null) throw new InvalidOperationException("同步快照读取失败");
            var tools = package.Tools
                .Where(entry => !IsDeleted(entry))
                .Select(ToTool)
                .Where(tool => tool != null)
                .ToList();
            catalog.Tools = tools;
            catalog.Validate();
            catalog.Save(toolsPath);
            return new JObject { ["restored"] = tools.Count, ["id"] = id };
        }

        private static HttpClient CreateHttpClient(SyncConfig config, SyncSecret secret)
        {
            HttpClientHandler handler = new HttpClientHandler
            {
                PreAuthenticate = true,
                Credentials = secret == null || string.IsNullOrEmpty(secret.UserName)
                    ? null
                    : new NetworkCredential(secret.UserName, secret.Password),
            };
            HttpClient http = new HttpClient(handler);
            http.Timeout = TimeSpan.FromSeconds(20);
            http.DefaultRequestHeaders.UserAgent.ParseAdd("TinyShell/1.4.1");
            return http;
        }

        private static async Task<RemoteDocument> GetRemoteAsync(HttpClient http, string url)
        {
            using (HttpResponseMessage response = await http.GetAsync(url))
            {
                if (response.StatusCode == HttpStatusCode.NotFound) return null;
                if (response.StatusCode == HttpStatusCode.Unauthorized) throw new InvalidOperationException("WebDAV 认证失败（401），请检查用户名和密码");
                if (response.StatusCode == HttpStatusCode.Forbidden) throw new InvalidOperationException("WebDAV 拒绝访问（403），请检查目录权限");
                if (!response.IsSuccessStatusCode) throw new InvalidOperationException("WebDAV 读取失败（" + ((int)response.StatusCode).ToString() + "）");
                string body = await response.Content.ReadAsStringAsync();
                if (string.IsNullOrWhiteSpace(body)) throw new InvalidOperationException("远端同步文件是空的");
                SyncPackage package;
                try
                {
                    package = JsonConvert.DeserializeObject<SyncPackage>(body, AppConfig.JsonSettings) ?? throw new JsonException("空内容");
                }
                catch (JsonException ex)
                {
                    throw new InvalidOperationException("远端同步文件格式有误：" + ex.Message, ex);
                }
                return new RemoteDocument { Package = package, ETag = response.Headers.ETag?.Tag };
            }
        }

        private static async Task<HttpStatusCode> PutRemoteAsync(HttpClient http, string url, SyncPackage package, string etag)
        {
            string json = JsonConvert.SerializeObject(package, AppConfig.JsonSettings);
            using (StringContent content = new StringContent(json, new UTF8Encoding(false), "application/json"))
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Put, url) { Content = content })
            {
                if (!string.IsNullOrWhiteSpace(etag)) request.Headers.TryAddWithoutValidation("If-Match", etag);
                using (HttpResponseMessage response = await http.SendAsync(request))
                {
                    return response.StatusCode;
                }
            }
        }

        private SyncPackage BuildLocalPackage(ToolCatalog catalog, SyncState state, string stamp)
        {
            List<JObject> tools = new List<JObject>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ToolDefinition tool in catalog.Tools)
            {
                JObject entry = JObject.Parse(JsonConvert.SerializeObject(tool, AppConfig.JsonSettings));
                // 图标是本机绝对路径，同步过去别的机器也打不开，不带走。
                if (!string.IsNullOrWhiteSpace(tool.Icon) && Path.IsPathRooted(tool.Icon)) entry.Remove("icon");
                string id = tool.Id;
                string hash = Hash(entry);
                ToolState meta;
                if (!state.Tools.TryGetValue(id, out meta))
                {
                    meta = new ToolState { UpdatedAt = stamp };
                    state.Tools[id] = meta;
                }
                else if (!string.Equals(meta.Hash, hash, StringComparison.Ordinal) || meta.Deleted)
                {
                    meta.UpdatedAt = stamp;
                }
                meta.Hash = hash;
                meta.Deleted = false;
                seen.Add(id);
                entry["updatedAt"] = meta.UpdatedAt;
                entry["deleted"] = false;
                tools.Add(entry);
            }
            foreach (KeyValuePair<string, ToolState> pair in state.Tools.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase))
            {
                if (seen.Contains(pair.Key)) continue;
                if (!pair.Value.Deleted)
                {
                    pair.Value.Deleted = true;
                    pair.Value.Hash = "";
                    pair.Value.UpdatedAt = stamp;
                }
                tools.Add(new JObject { ["id"] = pair.Key, ["updatedAt"] = pair.Value.UpdatedAt, ["deleted"] = true });
            }
            return new SyncPackage { Schema = 2, DeviceId = state.DeviceId, UpdatedAt = stamp, Tools = tools };
        }

        private MergeResult Merge(SyncPackage local, SyncPackage remote, bool firstSync, ToolCatalog original, string lastSyncAt)
        {
            Dictionary<string, JObject> localMap = ToMap(local.Tools);
            Dictionary<string, JObject> remoteMap = remote == null ? new Dictionary<string, JObject>() : ToMap(remote.Tools);
            List<string> ids = localMap.Keys.Concat(remoteMap.Keys).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            List<JObject> itemsForSave = new List<JObject>();
            Dictionary<string, JObject> chosenById = new Dictionary<string, JObject>(StringComparer.OrdinalIgnoreCase);
            List<string> conflictIds = new List<string>();
            DateTime? lastSync = string.IsNullOrWhiteSpace(lastSyncAt) ? (DateTime?)null : ParseTime(lastSyncAt);
            foreach (string id in ids)
            {
                JObject localEntry;
                JObject remoteEntry;
                localMap.TryGetValue(id, out localEntry);
                remoteMap.TryGetValue(id, out remoteEntry);
                // 两边都在最近一次同步之后改过这条记录、内容又不同：记进冲突清单。
                if (!firstSync && lastSync != null && localEntry != null && remoteEntry != null
                    && ParseTime(EntryTime(localEntry)) > lastSync.Value
                    && ParseTime(EntryTime(remoteEntry)) > lastSync.Value
                    && !string.Equals(Hash(localEntry), Hash(remoteEntry), StringComparison.Ordinal))
                {
                    conflictIds.Add(id);
                }
                // 第一次同步时两边都有的以远端为准，之后较新的一边胜出。
                JObject winner;
                if (remoteEntry == null) winner = localEntry;
                else if (localEntry == null) winner = remoteEntry;
                else if (firstSync) winner = remoteEntry;
                else winner = CompareTime(remoteEntry, localEntry) > 0 ? remoteEntry : localEntry;
                if (winner != null)
                {
                    chosenById[id] = winner;
                    itemsForSave.Add(winner);
                }
            }
            var originalIds = new HashSet<string>(original.Tools.Select(t => t.Id), StringComparer.OrdinalIgnoreCase);
            List<ToolDefinition> finalTools = new List<ToolDefinition>();
            Dictionary<string, ToolState> finalState = new Dictionary<string, ToolState>(StringComparer.OrdinalIgnoreCase);
            // 本机原有的顺序尽量保持。
            foreach (ToolDefinition tool in original.Tools)
            {
                JObject entry;
                if (!chosenById.TryGetValue(tool.Id, out entry) || IsDeleted(entry)) continue;
                ToolDefinition live = ToTool(entry);
                if (live == null) continue;
                // 对方那条不带图标路径；本机这边有图标就继续用本机的。
                if (live.Icon == null && tool.Icon != null) live.Icon = tool.Icon;
                finalTools.Add(live);
            }
            // 别处新加的工具追加在后面。
            foreach (KeyValuePair<string, JObject> pair in chosenById)
            {
                if (originalIds.Contains(pair.Key) || IsDeleted(pair.Value)) continue;
                ToolDefinition live = ToTool(pair.Value);
                if (live != null) finalTools.Add(live);
            }
            int added = 0;
            int updated = 0;
            int deleted = 0;
            foreach (KeyValuePair<string, JObject> pair in chosenById)
            {
                if (IsDeleted(pair.Value))
                {
                    if (originalIds.Contains(pair.Key)) deleted++;
                    continue;
                }
                if (!originalIds.Contains(pair.Key)) { added++; continue; }
                JObject before;
                if (!remoteMap.TryGetValue(pair.Key, out before) || IsDeleted(before)) { added++; continue; }
                if (!SameContent(pair.Value, before)) updated++;
            }
            foreach (KeyValuePair<string, JObject> pair in chosenById)
            {
                JObject entry = pair.Value;
                if (IsDeleted(entry))
                {
                    finalState[pair.Key] = new ToolState { Hash = "", Deleted = true, UpdatedAt = EntryTime(entry) };
                    continue;
                }
                ToolDefinition tool = ToTool(entry);
                if (tool == null) continue;
                JObject refObj = JObject.Parse(JsonConvert.SerializeObject(tool, AppConfig.JsonSettings));
                finalState[pair.Key] = new ToolState { Hash = Hash(refObj), Deleted = false, UpdatedAt = EntryTime(entry) };
            }
            // 墓碑保留足够久，免得设备之间传得太慢就把删除丢了。
            DateTime stale = DateTime.UtcNow.AddDays(-TombstoneDays);
            foreach (string id in finalState.Where(p => p.Value.Deleted).Select(p => p.Key).ToList())
            {
                DateTime at;
                if (!DateTime.TryParse(finalState[id].UpdatedAt, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out at) || at < stale)
                {
                    finalState.Remove(id);
                }
            }
            SyncPackage package = new SyncPackage
            {
                Schema = 2,
                DeviceId = local.DeviceId,
                UpdatedAt = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                Tools = itemsForSave,
            };
            return new MergeResult { Package = package, Tools = finalTools, State = finalState, Added = added, Updated = updated, Deleted = deleted, Conflicts = conflictIds.Count, ConflictIds = conflictIds };
        }

        private static ToolDefinition ToTool(JObject entry)
        {
            JObject copy = (JObject)entry.DeepClone();
            copy.Remove("updatedAt");
            copy.Remove("deleted");
            try
            {
                return JsonConvert.DeserializeObject<ToolDefinition>(copy.ToString(Formatting.None), AppConfig.JsonSettings);
            }
            catch
            {
                return null;
            }
        }

        private static bool IsDeleted(JObject entry)
        {
            return entry["deleted"]?.Type == JTokenType.Boolean && entry["deleted"].Value<bool>();
        }

        private static bool SameContent(JObject a, JObject b)
        {
            ToolDefinition left = ToTool(a);
            ToolDefinition right = ToTool(b);
            if (left == null || right == null) return false;
            left.Id = (left.Id ?? "").Trim();
            right.Id = (right.Id ?? "").Trim();
            left.Name = (left.Name ?? "").Trim();
            right.Name = (right.Name ?? "").Trim();
            left.Description = (left.Description ?? "").Trim();
            right.Description = (right.Description ?? "").Trim();
            return string.Equals(
                JsonConvert.SerializeObject(left, AppConfig.JsonSettings),
                JsonConvert.SerializeObject(right, AppConfig.JsonSettings),
                StringComparison.Ordinal);
        }

        private static string EntryTime(JObject entry)
        {
            string raw = entry["updatedAt"]?.ToString();
            return string.IsNullOrWhiteSpace(raw) ? DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) : raw;
        }

        private static int CompareTime(JObject a, JObject b)
        {
            DateTime left = ParseTime(EntryTime(a));
            DateTime right = ParseTime(EntryTime(b));
            return left.CompareTo(right);
        }

        private static DateTime ParseTime(string value)
        {
            DateTime parsed;
            if (!DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out parsed)) return DateTime.MinValue;
            return parsed.ToUniversalTime();
        }

        private static Dictionary<string, JObject> ToMap(List<JObject> tools)
        {
            Dictionary<string, JObject> map = new Dictionary<string, JObject>(StringComparer.OrdinalIgnoreCase);
            if (tools == null) return map;
            foreach (JObject tool in tools)
            {
                string id = tool["id"]?.ToString();
                if (string.IsNullOrWhiteSpace(id)) continue;
                map[id] = tool;
            }
            return map;
        }

        private static string Hash(JObject value)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] bytes = Encoding.UTF8.GetBytes(value.ToString(Formatting.None));
                return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
            }
        }

        private SyncState LoadState()
        {
            try
            {
                if (!File.Exists(StatePath)) return new SyncState();
                SyncState state = JsonConvert.DeserializeObject<SyncState>(File.ReadAllText(StatePath), AppConfig.JsonSettings) ?? new SyncState();
                // The camelCase settings write the ids as keys in camelCase ("SyncCard" → "syncCard"), and
                // the loaded dictionary lost its comparer: ids match ignoring case again.
                state.Tools = new Dictionary<string, ToolState>(state.Tools ?? new Dictionary<string, ToolState>(), StringComparer.OrdinalIgnoreCase);
                return state;
            }
            catch (Exception ex)
            {
                Log.Write("sync state broken, starting fresh: " + ex.Message);
                return new SyncState();
            }
        }

        private void SaveState(SyncState state)
        {
            WriteJson(StatePath, state);
        }

        private SyncConfig LoadConfig()
        {
            try
            {
                if (!File.Exists(ConfigPath)) return new SyncConfig();
                return JsonConvert.DeserializeObject<SyncConfig>(File.ReadAllText(ConfigPath), AppConfig.JsonSettings) ?? new SyncConfig();
            }
            catch (Exception ex)
            {
                Log.Write("sync config broken: " + ex.Message);
                return new SyncConfig();
            }
        }

        private void SaveConfigFile(SyncConfig config)
        {
            WriteJson(ConfigPath, config);
        }

        private SyncSecret ReadSecret()
        {
            try
            {
                if (!File.Exists(SecretPath)) return null;
                byte[] entropy = Encoding.UTF8.GetBytes(EntropyText);
                byte[] protectedBytes = File.ReadAllBytes(SecretPath);
                byte[] plain = ProtectedData.Unprotect(protectedBytes, entropy, DataProtectionScope.CurrentUser);
                return JsonConvert.DeserializeObject<SyncSecret>(Encoding.UTF8.GetString(plain), AppConfig.JsonSettings);
            }
            catch (Exception ex)
            {
                Log.Write("sync secret unreadable: " + ex.Message);
                return null;
            }
        }

        private void SaveSecret(string userName, string password)
        {
            SyncSecret secret = new SyncSecret { UserName = userName ?? "", Password = password ?? "" };
            string json = JsonConvert.SerializeObject(secret, AppConfig.JsonSettings);
            byte[] entropy = Encoding.UTF8.GetBytes(EntropyText);
            byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), entropy, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(SecretPath, data);
        }

        private static void WriteJson(string path, object value)
        {
            string json = JsonConvert.SerializeObject(value, AppConfig.JsonSettings);
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, json, new UTF8Encoding(false));
            if (File.Exists(path))
            {
                File.Replace(tmp, path, null);
            }
            else
            {
                File.Move(tmp, path);
            }
        }

        private static bool IsAllowedUrl(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;
            Uri uri;
            if (!Uri.TryCreate(value.Trim(), UriKind.Absolute, out uri)) return false;
            if (uri.Scheme == Uri.UriSchemeHttps) return true;
            if (uri.Scheme != Uri.UriSchemeHttp) return false;
            return string.Equals(uri.Host, "127.0.0.1", StringComparison.OrdinalIgnoreCase)
                || string.Equals(uri.Host, "localhost", StringComparison.OrdinalIgnoreCase);
        }

        private sealed class RemoteDocument
        {
            public SyncPackage Package;

            public string ETag;
        }

        private sealed class MergeResult
        {
            public int Added;

            public int Updated;

            public int Deleted;

            public int Conflicts;

            public SyncPackage Package = new SyncPackage();

            public List<ToolDefinition> Tools = new List<ToolDefinition>();

            public Dictionary<string, ToolState> State = new Dictionary<string, ToolState>(StringComparer.OrdinalIgnoreCase);

            public List<string> ConflictIds = new List<string>();
        }

        private sealed class SyncConfig
        {
            public string Url { get; set; }

            public string UserName { get; set; }

            public string LastSyncAt { get; set; }
        }

        private sealed class SyncSecret
        {
            public string UserName { get; set; } = "";

            public string Password { get; set; } = "";
        }

        private sealed class SyncState
        {
            public string LastSyncAt { get; set; }

            public string DeviceId { get; set; } = Guid.NewGuid().ToString("N");

            public Dictionary<string, ToolState> Tools { get; set; } = new Dictionary<string, ToolState>(StringComparer.OrdinalIgnoreCase);
        }

        private sealed class ToolState
        {
            public bool Deleted { get; set; }

            public string Hash { get; set; } = "";

            public string UpdatedAt { get; set; } = "";
        }
    }
}
