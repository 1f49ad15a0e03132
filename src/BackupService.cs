/*
 * Packs the run-data directory into a zip and unpacks such a zip back into it. Create gathers
 * files with Walk, skipping cache and log folders and, unless profiles are requested, the
 * top-level webview folder. It writes a manifest.json entry and then every file under a data/
 * prefix into a temporary file, which replaces the output only after the archive is closed.
 * Restore requires that manifest, refuses a backup whose non-blank AppId differs from the current
 * one, and extracts only data/ entries whose resolved path stays under the data root. In both
 * directions a single unreadable or locked file is skipped rather than treated as fatal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Newtonsoft.Json;

namespace TinyShell
{
    /// <summary>backup.zip 里随包走的清单。</summary>
    public sealed class BackupManifest
    {
        public int Schema { get; set; } = 1;
        public string AppId { get; set; } = "";
        public string AppVersion { get; set; } = "";
        /// <summary>
        /// Local time at construction, so it records when Create built the manifest.
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.Now;
        public bool IncludesProfiles { get; set; }
        public bool Portable { get; set; }
    }

    public sealed class BackupResult
    {
        public string Path { get; set; } = "";
        public long Size { get; set; }
        public int Files { get; set; }
        public bool IncludesProfiles { get; set; }
    }

    public sealed class RestoreResult
    {
        public int Files { get; set; }
        public int Skipped { get; set; }
        public bool IncludesProfiles { get; set; }
        public List<string> Warnings { get; set; } = new List<string>();
    }

    /// <summary>
    /// 备份：运行数据目录 → backup.zip。
    /// 会排除浏览器缓存、日志这类体积大又不含有用状态的东西。
    /// 恢复：backup.zip → 运行数据目录。只写我们认识的路径，不会解开到意外位置。
    /// </summary>
    internal static class BackupService
    {
        /// <summary>这些目录体积大、不含有用状态，备份时一律跳过。</summary>
        private static readonly string[] SkipDirectories = new[]
        {
            "Cache", "Code Cache", "GPUCache", "GrShaderCache", "ShaderCache",
            "DawnCache", "DawnGraphiteCache", "DawnWebGPUCache", "Service Worker",
            "logs", "Crashpad"
        };

        public static BackupResult Create(string appData, string appId, string appVersion,
            string outputPath, bool includeProfiles)
        {
            var output = Path.GetFullPath(outputPath);
            Directory.CreateDirectory(Path.GetDirectoryName(output));

            // The archive is written to "<output>.tmp" first, so an existing backup at output is
            // replaced only by a fully written archive. A leftover tmp file from an earlier run is
            // deleted first so that FileMode.CreateNew can succeed.
            var tmp = output + ".tmp";
            var result = new BackupResult { Path = output, IncludesProfiles = includeProfiles };
            try
            {
                if (File.Exists(tmp)) File.Delete(tmp);
                using (var zip = new ZipArchive(new FileStream(tmp, FileMode.CreateNew), ZipArchiveMode.Create))
                {
                    var manifest = new BackupManifest
                    {
                        AppId = appId,
                        AppVersion = appVersion,
                        IncludesProfiles = includeProfiles,
                        Portable = ShellPaths.Portable,
                    };
                    // The manifest is the first entry, written as UTF-8 without a byte-order mark
                    // using the shared camelCase settings, and Restore finds it by this exact
                    // name.
                    using (var writer = new StreamWriter(zip.CreateEntry("manifest.json", CompressionLevel.Optimal).Open(), new System.Text.UTF8Encoding(false)))
                        writer.Write(JsonConvert.SerializeObject(manifest, AppConfig.JsonSettings));

                    foreach (var file in EnumerateFiles(appData, includeProfiles))
                    {
                        var rel = GetRelative(appData, file);
                        // Files under a top-level logs folder are also dropped here, by their
                        // relative path.
                        if (rel.StartsWith("logs" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) continue;
                        try
                        {
                            // Larger files are left out silently: they are neither counted nor
                            // logged.
                            if (new FileInfo(file).Length > 120L * 1024 * 1024) continue;  // 单文件不超过 120MB
                            // Entry names use forward slashes under data/, the shape Restore
                            // expects; for example webview\Default\Cookies becomes
                            // data/webview/Default/Cookies.
                            var entryName = "data/" + rel.Replace('\\', '/');
                            // The file is opened before its entry is made, so a locked file leaves
                            // no empty entry for Restore to write over the real one.
                            using (var src = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                            using (var dst = zip.CreateEntry(entryName, CompressionLevel.Optimal).Open())
                            {
                                src.CopyTo(dst);
                                result.Files++;
                            }
                        }
                        catch (Exception ex)
                        {
                            // WebView2 会锁住正在写的文件；跳过单个文件不应拖垮整个备份。
                            Log.Write("backup skip " + rel + ": " + ex.Message);
                        }
                    }
                }

                // This runs after the using block, so the zip is fully written and closed before
                // the move. The finally then has a tmp file to remove only if something failed
                // before the move.
                if (File.Exists(output)) File.Delete(output);
                File.Move(tmp, output);
                result.Size = new FileInfo(output).Length;
                Log.Write($"backup created: {output} ({result.Files} files, {result.Size} bytes)");
                return result;
            }
            finally { TryDelete(tmp); }
        }

        public static RestoreResult Restore(string archivePath, string appData, string appId)
        {
            var archive = Path.GetFullPath(archivePath);
            if (!File.Exists(archive)) throw new InvalidOperationException("备份包不存在：" + archive);

            var result = new RestoreResult();
            using (var zip = ZipFile.OpenRead(archive))
            {
                BackupManifest manifest = null;
                var manifestEntry = zip.GetEntry("manifest.json");
                // A missing manifest entry leaves manifest null, and the restore stops at the next
                // check.
                if (manifestEntry != null) using (var reader = new StreamReader(manifestEntry.Open(), System.Text.Encoding.UTF8))
                    manifest = JsonConvert.DeserializeObject<BackupManifest>(reader.ReadToEnd(), AppConfig.JsonSettings);
                if (manifest == null) throw new InvalidOperationException("备份包里缺少 manifest.json");
                // A blank AppId in the manifest matches any app; otherwise the two ids are
                // compared ignoring case.
                if (!string.IsNullOrWhiteSpace(manifest.AppId) &&
                    !string.Equals(manifest.AppId, appId, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("这个备份属于「" + manifest.AppId + "」，当前应用是「" + appId + "」，不能直接恢复。");

                result.IncludesProfiles = manifest.IncludesProfiles;

                var root = Path.GetFullPath(appData);
                // The trailing separator makes the containment check below reject sibling folders
                // that merely share the root's name as a prefix, such as a target under C:\data
                // when the root is C:\d.
                var prefix = root + Path.DirectorySeparatorChar;

                foreach (var entry in zip.Entries)
                {
                    // Directory entries and anything outside data/, manifest.json included, are
                    // never extracted.
                    if (entry.FullName.EndsWith("/", StringComparison.Ordinal)) continue;
                    if (!entry.FullName.StartsWith("data/", StringComparison.OrdinalIgnoreCase)) continue;
                    var relative = entry.FullName.Substring("data/".Length).Replace('/', Path.DirectorySeparatorChar);
                    // Names containing ".." are skipped before resolving. The full-path check that
                    // follows also skips any target that still lands outside the root, for example
                    // a rooted name, which Path.Combine returns unchanged.
                    if (relative.Length == 0 || relative.Contains("..")) continue;
                    var target = Path.GetFullPath(Path.Combine(appData, relative));
                    if (!target.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
                    try
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        // Existing files are overwritten, while files in appData that the backup
                        // does not contain are left in place.
                        entry.ExtractToFile(target, true);
                        result.Files++;
                    }
                    catch (Exception ex)
                    {
                        // 正在被占用的文件（例如刚关掉的 webview）写不进去不算致命错误。
                        result.Skipped++;
                        // Every failure counts toward Skipped, but only the first six failures get
                        // a message in Warnings.
                        if (result.Warnings.Count < 6)
                            result.Warnings.Add(relative + "：" + ex.Message);
                    }
                }
                Log.Write($"backup restored: {archive} ({result.Files} files, {result.Skipped} skipped)");
                return result;
            }
        }

        // ---- helpers ----

        private static IEnumerable<string> EnumerateFiles(string root, bool includeProfiles)
        {
            var list = new List<string>();
            Walk(root, root, list, includeProfiles);
            return list;
        }

        /// <summary>
        /// Recursively collects file paths into files. An exception logs a message and abandons the
        /// rest of that one directory, including its remaining subfolders, but keeps what was
        /// already collected and the other branches.
        /// </summary>
        private static void Walk(string root, string dir, List<string> files, bool includeProfiles)
        {
            if (!Directory.Exists(dir)) return;
            try
            {
                foreach (var file in Directory.EnumerateFiles(dir))
                {
                    if (!includeProfiles && IsProfileFile(root, file)) continue;
                    if (IsInSkipDirectory(root, file)) continue;
                    files.Add(file);
                }
                foreach (var sub in Directory.EnumerateDirectories(dir))
                {
                    var name = Path.GetFileName(sub);
                    // Skip-folder names match at any depth, ignoring case. The webview folder is
                    // skipped only when it sits directly under root, so a deeper folder named
                    // webview is still walked.
                    if (SkipDirectories.Contains(name, StringComparer.OrdinalIgnoreCase)) continue;
                    if (!includeProfiles && string.Equals(name, "webview", StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(Path.GetFullPath(dir), Path.GetFullPath(root), StringComparison.OrdinalIgnoreCase))
                        continue;
                    Walk(root, sub, files, includeProfiles);
                }
            }
            catch (Exception ex)
            {
                Log.Write("backup walk skip " + dir + ": " + ex.Message);
            }
        }

        /// <summary>浏览器本体数据：Cookies / Local Storage / 登录态（运行数据目录下的 webview）。</summary>
        private static bool IsProfileFile(string root, string file)
        {
            var rel = GetRelative(root, file);
            return rel.StartsWith("webview" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsInSkipDirectory(string root, string file)
        {
            var rel = GetRelative(root, file);
            return rel.Split(Path.DirectorySeparatorChar).Any(part => SkipDirectories.Contains(part, StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns the path relative to root, compared ignoring case; for a file outside root it
        /// falls back to the bare file name.
        /// </summary>
        private static string GetRelative(string root, string file)
        {
            var rootFull = Path.GetFullPath(root) + Path.DirectorySeparatorChar;
            var fileFull = Path.GetFullPath(file);
            return fileFull.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase)
                ? fileFull.Substring(rootFull.Length)
                : Path.GetFileName(file);
        }

        private static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }
    }
}
