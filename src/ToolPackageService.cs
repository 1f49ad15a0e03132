/*
 * Packs tool cards into a ZIP that holds package.json and an icons folder, and reads such packages
 * back from a local file or an http(s) download. Export clones each card and embeds its resolved
 * local icon. It writes to a temp file before moving it into place. Import extracts to a temp
 * folder, cleans up names and ids, and copies icons under the data folder's toolpackages
 * directory. URL imports are saved to a temp file and passed through the file import, then
 * recorded in toolpackages.json, which LoadState and SaveState read and rewrite whole.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace TinyShell
{
    internal sealed class ToolPackageService
    {
        /// <summary>
        /// One client is shared by every instance and call, with the 45-second timeout set in
        /// CreateClient.
        /// </summary>
        private static readonly HttpClient Http = CreateClient();
        private readonly string _dataDir;
        private readonly string _statePath;
        /// <summary>
        /// Imported icons land here, and Import writes card Icon values relative to the data
        /// folder, so they start with toolpackages/.
        /// </summary>
        private readonly string _packageRoot;

        public ToolPackageService(string dataDir)
        {
            _dataDir = dataDir;
            _statePath = Path.Combine(dataDir, "toolpackages.json");
            _packageRoot = Path.Combine(dataDir, "toolpackages");
        }

        public string StatePath { get { return _statePath; } }

        /// <summary>
        /// Never throws: a missing, empty or unreadable state file yields a fresh state, and parse
        /// failures are only logged.
        /// </summary>
        public ToolPackageState LoadState()
        {
            try
            {
                if (!File.Exists(_statePath)) return new ToolPackageState();
                var state = JsonConvert.DeserializeObject<ToolPackageState>(File.ReadAllText(_statePath), AppConfig.JsonSettings);
                return state ?? new ToolPackageState();
            }
            catch (Exception ex)
            {
                Log.Write("tool packages state load failed: " + ex.Message);
                return new ToolPackageState();
            }
        }

        /// <summary>
        /// Overwrites the whole file with the given state; unlike LoadState, I/O errors reach the
        /// caller.
        /// </summary>
        public void SaveState(ToolPackageState state)
        {
            string dir = Path.GetDirectoryName(_statePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(_statePath, JsonConvert.SerializeObject(state, AppConfig.JsonSettings));
        }

        /// <summary>
        /// Returns the full output path. resolveIcon receives the original card and may return null
        /// or a path that doesn't exist; in that case no icon is embedded.
        /// </summary>
        public string Export(IEnumerable<ToolDefinition> tools, string outputPath, string packageName, Func<ToolDefinition, string> resolveIcon)
        {
            var list = tools.ToList();
            if (list.Count == 0) throw new InvalidOperationException("没有可导出的卡片");
            var manifest = new ToolPackageManifest
            {
                Name = string.IsNullOrWhiteSpace(packageName) ? "我的工具包" : packageName.Trim(),
                CreatedAt = DateTime.Now,
                Tools = new List<ToolDefinition>()
            };

            // The archive is built under a unique temp name first, so a failed export leaves
            // nothing at outputPath.
            string tmp = Path.Combine(Path.GetTempPath(), "tinytools-" + Guid.NewGuid().ToString("N") + ".zip");
            try
            {
                // Disposing the archive also closes the FileStream, which must happen before
                // File.Move below.
                using (var zip = new ZipArchive(new FileStream(tmp, FileMode.CreateNew), ZipArchiveMode.Create))
                {
                    // Keyed by entry file name, so cards whose ids clean up alike share one icon
                    // entry: ids "a b" and "a-b" with PNG icons both map to icons/a-b.png, and the
                    // first file wins.
                    var usedIcons = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var source in list)
                    {
                        // Edits go to a copy, so the caller's cards keep their own Partition and
                        // Icon.
                        var tool = DeepClone(source);
                        tool.Partition = string.IsNullOrWhiteSpace(tool.Partition) ? tool.Id : tool.Partition;
                        string icon = resolveIcon(source) ?? "";
                        if (!string.IsNullOrWhiteSpace(icon) && File.Exists(icon))
                        {
                            string ext = Path.GetExtension(icon);
                            if (string.IsNullOrWhiteSpace(ext)) ext = ".png";
                            string name = SafeFile(tool.Id) + ext.ToLowerInvariant();
                            if (!usedIcons.ContainsKey(name))
                            {
                                usedIcons[name] = icon;
                                var entry = zip.CreateEntry("icons/" + name, CompressionLevel.Optimal);
                                using (var output = entry.Open())
                                using (var input = File.OpenRead(icon)) input.CopyTo(output);
                            }
                            tool.Icon = "icons/" + name;
                        }
                        else if (tool.Icon != null && !tool.Icon.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                        {
                            // With no embedded file, only icons beginning with http are kept; any
                            // other value names nothing inside the package, so it is cleared.
                            tool.Icon = null;
                        }
                        manifest.Tools.Add(tool);
                    }
                    // The manifest is written last, after every icon entry, as UTF-8 without a
                    // byte order mark.
                    var manifestEntry = zip.CreateEntry("package.json", CompressionLevel.Optimal);
                    using (var writer = new StreamWriter(manifestEntry.Open(), new UTF8Encoding(false)))
                    {
                        writer.Write(JsonConvert.SerializeObject(manifest, AppConfig.JsonSettings));
                    }
                }

                string final = Path.GetFullPath(outputPath);
                Directory.CreateDirectory(Path.GetDirectoryName(final));
                // File.Move on .NET Framework fails when the destination exists, so an earlier
                // file is removed first.
                if (File.Exists(final)) File.Delete(final);
                File.Move(tmp, final);
                Log.Write(string.Format("tool package exported: {0} ({1} tools)", final, list.Count));
                return final;
            }
            finally
            {
                // After a successful move the temp file is gone and this does nothing; on failure
                // it removes the partial archive.
                TryDelete(tmp);
            }
        }

        /// <summary>
        /// Returns the parsed manifest, cleaned copies of its cards and the resolved path. Accepts
        /// a ZIP package or a bare package.json; nothing about the cards is persisted here.
        /// </summary>
        public (ToolPackageManifest, List<ToolDefinition>, string) Import(string path, bool copyIds)
        {
            string full = Path.GetFullPath(path);
            if (!File.Exists(full)) throw new InvalidOperationException("工具包不存在：" + full);

            string tempDir = null;
            ToolPackageManifest manifest;
            // A read that fails after extracting leaves its folder in tempDir; it is removed here,
            // since the finally below is not reached.
            try { manifest = ReadManifest(full, out tempDir); }
            catch { if (!string.IsNullOrEmpty(tempDir)) TryDeleteDir(tempDir); throw; }
            // The hash covers the path string, not the file contents, so re-importing the same
            // path reuses one icon folder: name "My Tools" gives a folder like My-Tools- followed
            // by 8 hex characters.
            string sourceHash = ShortHash(full);
            string packageDir = SafeFile(manifest.Name) + "-" + sourceHash;
            var imported = new List<ToolDefinition>();
            try
            {
                foreach (var item in manifest.Tools)
                {
                    var tool = DeepClone(item);
                    tool.Name = (tool.Name ?? "").Trim();
                    if (tool.Name.Length == 0) tool.Name = "未命名工具";
                    if (tool.Name.Length > 40) tool.Name = tool.Name.Substring(0, 40);
                    // The Id falls back to the cleaned name when the given id has no usable
                    // characters: id "!!!" with name "Notes" becomes Notes. A name with none
                    // either, such as 计算器, gives tool, which the merge renames on a clash.
                    tool.Id = SafeId(tool.Id);
                    if (string.IsNullOrWhiteSpace(tool.Id)) tool.Id = SafeId(tool.Name);
                    if (tool.Id.Length == 0) tool.Id = "tool";
                    // Partition always follows the final Id and ignores any partition in the
                    // package.
                    tool.Partition = tool.Id;
                    // Only icons from an extracted ZIP are relocated; for a bare JSON manifest
                    // tempDir is null, and an icons/ value is left as it is.
                    if (tool.Icon != null && tool.Icon.StartsWith("icons/", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(tempDir))
                    {
                        // The icon must stay inside the extraction folder: icons/../x counts as missing.
                        string src = Path.GetFullPath(Path.Combine(tempDir, tool.Icon.Replace('/', Path.DirectorySeparatorChar)));
                        if (src.StartsWith(Path.GetFullPath(tempDir) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) && File.Exists(src))
                        {
                            string iconDir = Path.Combine(_packageRoot, packageDir, "icons");
                            Directory.CreateDirectory(iconDir);
                            string dest = Path.Combine(iconDir, Path.GetFileName(src));
                            // Overwrites a same-named icon from an earlier import into the same
                            // folder.
                            File.Copy(src, dest, true);
                            tool.Icon = "toolpackages/" + packageDir + "/icons/" + Path.GetFileName(src);
                        }
                        else tool.Icon = null;
                    }
                    imported.Add(tool);
                }
                return (manifest, imported, full);
            }
            finally
            {
                // Removes the extraction folder whether or not the loop succeeded.
                if (!string.IsNullOrEmpty(tempDir)) TryDeleteDir(tempDir);
            }
        }

        /// <summary>
        /// Downloads the package, writes it to a temp file and delegates to Import. The source is
        /// remembered only when the import succeeds, with no error text.
        /// </summary>
        public async Task<(ToolPackageManifest, List<ToolDefinition>, string)> ImportUrlAsync(string url, bool copyIds)
        {
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                throw new InvalidOperationException("订阅地址必须是 http 或 https");

            using (var response = await Http.GetAsync(uri).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                byte[] bytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                // The size limit is 8 × 1024 × 1024 = 8,388,608 bytes, checked after the whole
                // body has been read.
                if (bytes.Length == 0) throw new InvalidOperationException("工具包是空文件");
                if (bytes.Length > 8 * 1024 * 1024) throw new InvalidOperationException("工具包超过 8 MB");
                // A ZIP file begins with the bytes 0x50 0x4B. This choice only sets the temp
                // file's extension, because ReadManifest checks the bytes again.
                bool zip = bytes.Length >= 2 && bytes[0] == 0x50 && bytes[1] == 0x4b;
                string tmp = Path.Combine(Path.GetTempPath(), "tinytools-" + Guid.NewGuid().ToString("N") + (zip ? ".tinytools" : ".json"));
                try
                {
                    File.WriteAllBytes(tmp, bytes);
                    var result = Import(tmp, copyIds);
                    RememberSource(url, result.Item1, result.Item2.Count, null);
                    return result;
                }
                finally
                {
                    TryDelete(tmp);
                }
            }
        }

        /// <summary>
        /// Reloads state, then updates or adds the entry whose URL matches case-insensitively, then
        /// saves; the whole file is rewritten on every call.
        /// </summary>
        public void RememberSource(string url, ToolPackageManifest manifest, int count, string error)
        {
            var state = LoadState();
            var source = state.Sources.FirstOrDefault(s => string.Equals(s.Url, url, StringComparison.OrdinalIgnoreCase));
            if (source == null)
            {
                source = new ToolPackageSource { Url = url };
                state.Sources.Add(source);
            }
            source.Name = manifest.Name;
            source.LastSyncAt = DateTime.Now;
            source.LastCount = count;
            source.LastError = error;
            SaveState(state);
        }

        /// <summary>
        /// Reads from disk on each call, so the list reflects the latest RememberSource.
        /// </summary>
        public List<ToolPackageSource> Sources()
        {
            return LoadState().Sources;
        }

        /// <summary>
        /// For a ZIP, tempDir receives the extraction folder and the caller must delete it. For
        /// plain JSON it stays null and the bytes are decoded as UTF-8.
        /// </summary>
        private ToolPackageManifest ReadManifest(string path, out string tempDir)
        {
            tempDir = null;
            var bytes = File.ReadAllBytes(path);
            bool zip = bytes.Length >= 2 && bytes[0] == 0x50 && bytes[1] == 0x4b;
            if (!zip)
            {
                return ParseManifest(Encoding.UTF8.GetString(bytes));
            }
            tempDir = Path.Combine(Path.GetTempPath(), "tinytools-read-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tempDir);
            // The trailing separator keeps a sibling folder such as tinytools-read-abcX from
            // passing the prefix test meant for tinytools-read-abc.
            string expectedBase = Path.GetFullPath(tempDir) + Path.DirectorySeparatorChar;
            using (var archive = ZipFile.OpenRead(path))
            {
                foreach (var entry in archive.Entries)
                {
                    // Each entry resolves to a full path that must stay under the extraction
                    // folder; a name like ../x.txt resolves to the parent and aborts the whole
                    // read.
                    string dest = Path.GetFullPath(Path.Combine(tempDir, entry.FullName));
                    if (!dest.StartsWith(expectedBase, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("工具包里有越界路径：" + entry.FullName);
                    // Names ending in / are folder entries and have no content to extract.
                    if (entry.FullName.EndsWith("/", StringComparison.Ordinal)) continue;
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    entry.ExtractToFile(dest, true);
                }
            }
            string manifestPath = Path.Combine(tempDir, "package.json");
            if (!File.Exists(manifestPath)) throw new InvalidOperationException("工具包里没有 package.json");
            return ParseManifest(File.ReadAllText(manifestPath));
        }

        /// <summary>
        /// JSON syntax errors become InvalidOperationException, so callers see one exception type.
        /// A null manifest or one without cards is rejected too.
        /// </summary>
        private static ToolPackageManifest ParseManifest(string json)
        {
            try
            {
                var manifest = JsonConvert.DeserializeObject<ToolPackageManifest>(json, AppConfig.JsonSettings);
                if (manifest == null) throw new InvalidOperationException("工具包清单无法识别");
                if (manifest.Tools == null) manifest.Tools = new List<ToolDefinition>();
                if (manifest.Tools.Count == 0) throw new InvalidOperationException("工具包里没有卡片");
                return manifest;
            }
            catch (JsonException ex)
            {
                throw new InvalidOperationException("工具包 JSON 格式不正确：" + ex.Message);
            }
        }

        /// <summary>
        /// Round-trips through JSON with the app settings, so only members those settings serialise
        /// reach the copy.
        /// </summary>
        private static ToolDefinition DeepClone(ToolDefinition tool)
        {
            return JsonConvert.DeserializeObject<ToolDefinition>(JsonConvert.SerializeObject(tool, AppConfig.JsonSettings), AppConfig.JsonSettings);
        }

        /// <summary>
        /// Replaces every character outside A–Z, a–z, 0–9, _ and - with -, trims dashes and caps
        /// the length at 48: "My Tool!" becomes My-Tool. Returns "" when nothing remains.
        /// </summary>
        private static string SafeId(string value)
        {
            string safe = Regex.Replace(value ?? "", "[^A-Za-z0-9_-]", "-").Trim('-');
            if (safe.Length == 0) return "";
            return safe.Length > 48 ? safe.Substring(0, 48) : safe;
        }

        /// <summary>
        /// Uses the same filtering as SafeId, but caps the length at 32 and falls back to package,
        /// so the result is never empty.
        /// </summary>
        private static string SafeFile(string value)
        {
            string safe = Regex.Replace(value ?? "", "[^A-Za-z0-9_-]", "-").Trim('-');
            if (safe.Length == 0) safe = "package";
            return safe.Length > 32 ? safe.Substring(0, 32) : safe;
        }

        /// <summary>
        /// BitConverter yields dash-separated uppercase hex of the 32-byte digest; removing the
        /// dashes and keeping the first 8 characters gives the first 4 bytes as lowercase hex.
        /// </summary>
        private static string ShortHash(string value)
        {
            using (var sha = SHA256.Create())
            {
                byte[] bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(value));
                return BitConverter.ToString(bytes).Replace("-", "").Substring(0, 8).ToLowerInvariant();
            }
        }

        private static HttpClient CreateClient()
        {
            var client = new HttpClient { Timeout = TimeSpan.FromSeconds(45) };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("TinyShell/1.8.0");
            return client;
        }

        /// <summary>
        /// Cleanup is best-effort: any failure is swallowed so it can't hide the exception from the
        /// surrounding try.
        /// </summary>
        private static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }

        private static void TryDeleteDir(string path)
        {
            try { if (Directory.Exists(path)) Directory.Delete(path, true); } catch { }
        }
    }
}
