/*
 * Decides where the shell reads its web app from and where it writes data. Data lives in a data
 * folder beside the exe when portable.flag is present there, otherwise under the user's local
 * application data. The web root is a --app folder, else an app folder beside the exe, else the
 * embedded zip unpacked into a cache folder named after its content hash, with older caches pruned
 * after each fresh unpack.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace TinyShell
{
    // Where code lives and where data lives.
    static class ShellPaths
    {
        private const string EmbeddedWebResource = "TinyShell.webapp.zip";

        // Not AppContext.BaseDirectory - single-file exes don't pin that to the exe location.
        public static string ExeDir
        {
            get
            {
                return Path.GetDirectoryName(Application.ExecutablePath) ?? AppContext.BaseDirectory;
            }
        }

        public static bool Portable
        {
            // The flag is checked on every access, so adding or removing it changes DataRoot and
            // AppData without a restart.
            get { return File.Exists(Path.Combine(ExeDir, "portable.flag")); }
        }

        public static string DataRoot
        {
            get
            {
                if (Portable) return Path.Combine(ExeDir, "data");
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TinyShell");
            }
        }

        public static string AppData(string appId)
        {
            // Yields DataRoot\apps\appId, giving each app id its own folder under whichever root
            // Portable picks.
            return Path.Combine(DataRoot, "apps", appId);
        }

        public static string Sanitize(string name)
        {
            // Null or blank names fall back to app; for example " a:b " trims to a:b and becomes
            // a_b, because a colon is an invalid file-name char.
            string trimmed = String.IsNullOrWhiteSpace(name) ? "app" : name.Trim();
            char[] invalid = Path.GetInvalidFileNameChars();
            string cleaned = new string(trimmed.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim();
            if (cleaned.Length == 0) cleaned = "app";
            // Caps the result at 40 chars, so a 50-char name keeps only its first 40.
            return cleaned.Length > 40 ? cleaned.Substring(0, 40) : cleaned;
        }

        // Returns (root, isDev). isDev = loose files next to the exe or via --app.
        public static (string Root, bool IsDev) ResolveWebRoot(AppConfig config, LaunchOptions options)
        {
            if (!String.IsNullOrWhiteSpace(options.AppDir))
            {
                string full = Path.GetFullPath(options.AppDir);
                if (!Directory.Exists(full))
                    throw new InvalidOperationException("--app 指定的目录不存在：" + full);
                return (full, true);
            }
            // An app folder beside the exe outranks the embedded package, so dropping loose files
            // there overrides it without rebuilding.
            string sibling = Path.Combine(ExeDir, "app");
            if (Directory.Exists(sibling))
                return (sibling, true);
            return (ExtractEmbeddedWebApp(), false);
        }

        private static string ExtractEmbeddedWebApp()
        {
            byte[] payload;
            using (Stream stream = typeof(ShellPaths).Assembly.GetManifestResourceStream(EmbeddedWebResource)
                                  ?? throw new InvalidOperationException("这个 exe 里没有内置网页包，exe 旁边也没有 app 目录。\n请用仓库里的 build.ps1 重新打包。"))
            {
                payload = ReadAll(stream);
            }
            // Twelve hex chars are the first six bytes of the digest, so the same package bytes
            // always map to the same folder name.
            string hash = Sha256Hex(payload).Substring(0, 12);
            string cacheDir = Path.Combine(DataRoot, "web");
            string target = Path.Combine(cacheDir, hash);

            // Identical hash → skip the whole extract and hit the same cache dir on every
            // launch.
            if (!Directory.Exists(target))
            {
                Directory.CreateDirectory(cacheDir);
                // The zip is written to a temp file because ExtractToDirectory takes a file path,
                // while work sits inside cacheDir so the later Move stays on one volume. Both carry
                // the process id, so two launches extracting at once never share them.
                int pid = System.Diagnostics.Process.GetCurrentProcess().Id;
                string temp = Path.Combine(Path.GetTempPath(), "tinyshell-" + hash + "-" + pid + ".zip");
                string work = Path.Combine(cacheDir, hash + "-" + pid + ".tmp");
                File.WriteAllBytes(temp, payload);
                // Clears a work folder left by an interrupted run, since ExtractToDirectory throws
                // when a file it would write already exists.
                if (Directory.Exists(work)) Directory.Delete(work, true);
                ZipFile.ExtractToDirectory(temp, work);
                try
                {
                    Directory.Move(work, target);
                }
                catch (IOException)
                {
                    // Another process won the race; use theirs.
                    if (Directory.Exists(work)) Directory.Delete(work, true);
                }
                finally
                {
                    TryDelete(temp);
                }
                // Runs only after a fresh extract, so ordinary relaunches never touch older
                // caches.
                CleanupOldCaches(cacheDir, hash);
            }
            Log.Write("embedded web root: " + target);
            return target;
        }

        // Read the whole resource into a buffer.
        private static byte[] ReadAll(Stream stream)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                stream.CopyTo(ms);
                return ms.ToArray();
            }
        }

        private static string Sha256Hex(byte[] bytes)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(bytes);
                return BitConverter.ToString(hash).Replace("-", String.Empty).ToLowerInvariant();
            }
        }

        // Keep the 3 most recent old caches; anything else is from a previous version.
        private static void CleanupOldCaches(string cacheDir, string current)
        {
            try
            {
                // The 12-char name filter skips the .tmp work folders; with five older caches, the
                // three newest by write time survive and two are deleted.
                IEnumerable<string> stale = Directory.EnumerateDirectories(cacheDir)
                    .Where(d => Path.GetFileName(d).Length == 12 && Path.GetFileName(d) != current)
                    .OrderByDescending(Directory.GetLastWriteTimeUtc)
                    .Skip(3)
                    .ToList();
                foreach (string dir in stale) TryDeleteDir(dir);
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed so that a locked or missing folder never stops
                // the launch.
                Log.Write("cache cleanup skipped: " + ex.Message);
            }
        }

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
