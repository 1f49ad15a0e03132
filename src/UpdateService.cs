/*
 * Downloads an update from an ordered list of sources, checks the file's size and SHA-256, then
 * writes and starts a hidden PowerShell script that replaces the running executable once this
 * process has exited. DownloadAsync tries each source in turn and hands it to DownloadOneAsync.
 * DownloadOneAsync streams the body to a .part file and renames it to the final name only after
 * both checks pass. DownloadAsync collects every failure into UpdateDownloadException.
 * ApplyAndRestart must run after a successful download and before the process exits, because the
 * script waits on this process id. The shared HttpClient is the only static state.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace TinyShell;

/// <summary>自更新：下载新版 → 校验 sha256 → 生成 PowerShell 辅助脚本 → 当前进程退出 → 脚本替换并重启。</summary>
internal static class UpdateService
{
    /// <summary>
    /// Thrown when no source produced a verified file. Attempts holds one line for each rejected or
    /// failed address, in the order they were tried.
    /// </summary>
    public sealed class UpdateDownloadException : Exception
    {
        public UpdateDownloadException(IReadOnlyList<string> attempts) : base(BuildMessage(attempts))
        {
            Attempts = attempts;
        }

        public IReadOnlyList<string> Attempts { get; }

        public string ShortMessage => $"所有 {Attempts.Count} 个下载地址均不可用";

        private static string BuildMessage(IReadOnlyList<string> attempts)
        {
            // The list is empty only when every source entry was blank, because blank entries are
            // skipped without being recorded.
            if (attempts.Count == 0) return "更新包下载失败：没有可用的下载地址。";
            return "更新包下载失败，已尝试以下地址：\n\n" + string.Join("\n", attempts);
        }
    }

    /// <summary>更新包下载进度。对话框在 UI 线程显示，这里只描述事实，不操作任何控件。</summary>
    public sealed record DownloadProgress(
        string Phase,
        int SourceIndex,
        int SourceCount,
        long Received,
        long? Total,
        string Url,
        string Message)
    {
        /// <summary>
        /// Example: Received 5,000,000 of a Total of 20,000,000 gives 25. A null or zero Total
        /// gives -1 so the caller can treat the size as unknown, and the clamp keeps the value
        /// within 0 to 100 if more bytes arrive than announced.
        /// </summary>
        public int Percent => Total is > 0 ? (int)Math.Min(100, Math.Max(0, Received * 100.0 / Total.Value)) : -1;
    }

    // 静态实例避免每次下载新建客户端；单次请求最长 3 分钟。
    private static readonly HttpClient Http = CreateClient();

    private static HttpClient CreateClient()
    {
        // A request that exceeds the timeout fails with TaskCanceledException, which FailureHint
        // and Friendly turn into the timeout messages.
        var client = new HttpClient { Timeout = TimeSpan.FromMinutes(3) };
        client.DefaultRequestHeaders.Add("User-Agent", "TinyShell/updater");
        return client;
    }

    /// <summary>
    /// Creates the folder on every call so the returned path can be written to at once;
    /// CreateDirectory does nothing when the folder already exists.
    /// </summary>
    public static string UpdateDir(string dataDir)
    {
        var dir = Path.Combine(dataDir, "updates");
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>下载到更新目录，校验 sha256（必填）。返回本地文件路径。</summary>
    public static async Task<string> DownloadAsync(UpdateChecker.UpdateInfo info, string dataDir, IProgress<DownloadProgress>? progress = null)
    {
        // A missing hash stops the update before any network access, so a file that cannot be
        // verified is never fetched.
        if (string.IsNullOrWhiteSpace(info.Sha256))
            throw new InvalidOperationException("更新清单缺少 sha256，已拒绝自动下载");

        // The mirror list wins, and the single Url is used only when the list is null or empty.
        var sources = info.DownloadUrls is { Count: > 0 }
            ? info.DownloadUrls
            : [info.Url];
        // Characters other than letters, digits, dot, underscore and hyphen become underscores so
        // the version cannot add path separators; for example "1.2/beta" becomes "1.2_beta".
        var version = Regex.Replace(info.Version, @"[^A-Za-z0-9._-]", "_");
        var dir = UpdateDir(dataDir);
        var target = Path.Combine(dir, $"TinyShell-{version}.exe");
        // All sources share one .part path and one final path, so a later source overwrites
        // whatever an earlier one left.
        var temp = target + ".part";
        var attempts = new List<string>();

        for (var index = 0; index < sources.Count; index++)
        {
            var url = (sources[index] ?? "").Trim();
            // Blank entries are skipped silently and are not counted as attempts.
            if (url.Length == 0) continue;
            // A rejected address is recorded as an attempt but never contacted.
            if (!UpdateChecker.IsAllowedUrl(url, true))
            {
                attempts.Add($"{DisplayUrl(url)}：不是允许的 https 地址");
                continue;
            }

            try
            {
                progress?.Report(new DownloadProgress("connecting", index + 1, sources.Count, 0, info.Size, url,
                    index == 0 ? "正在连接下载源" : "正在切换下载源"));
                // Returns only after the size and hash checks pass. Any exception, including a
                // failed check, goes to the catch below and the loop moves on to the next source.
                var result = await DownloadOneAsync(url, info, target, temp, progress, index + 1, sources.Count).ConfigureAwait(false);
                if (attempts.Count > 0)
                {
                    Log.Write($"update download succeeded after {attempts.Count} failures: {url}");
                }
                // Received is reported as the manifest size, or 0 when that size is unknown,
                // because the real byte count is not passed back.
                progress?.Report(new DownloadProgress("done", index + 1, sources.Count, info.Size ?? 0, info.Size, url, "下载完成，校验通过"));
                return result;
            }
            catch (Exception ex)
            {
                attempts.Add($"{DisplayUrl(url)}：{Friendly(ex)}");
                Log.Write($"update download source failed: {url}: {ex.GetType().Name}: {ex.Message}");
                // Removes the partial file left by the failed source before the next source is
                // tried.
                TryDelete(temp);
                progress?.Report(
                    new DownloadProgress("source-failed", index + 1, sources.Count, 0, info.Size, url, FailureHint(ex)));
            }
        }

        // Reached only when no source succeeded.
        throw new UpdateDownloadException(attempts);
    }

    /// <summary>
    /// The last two checks match the texts of the exceptions thrown by DownloadOneAsync: a hash
    /// failure mentions SHA-256 and both size errors contain the word for size.
    /// </summary>
    private static string FailureHint(Exception ex)
    {
        if (ex is TaskCanceledException) return "连接超时，切换下一个";
        if (ex is HttpRequestException) return "网络错误，切换下一个";
        if (ex is IOException) return "下载中断，切换下一个";
        if (ex.Message.Contains("SHA-256")) return "校验失败，切换下一个";
        if (ex.Message.Contains("大小")) return "大小不一致，切换下一个";
        return "下载失败，切换下一个";
    }

    private static async Task<string> DownloadOneAsync(string url, UpdateChecker.UpdateInfo info, string target, string temp,
        IProgress<DownloadProgress>? progress, int sourceIndex, int sourceCount)
    {
        // Clears any .part file left from an earlier run before this source starts.
        TryDelete(temp);
        // ResponseHeadersRead returns as soon as the headers arrive. This lets Content-Length be
        // checked before the body is read and lets the body stream to disk instead of being held
        // in memory.
        using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var total = response.Content.Headers.ContentLength;
        // This early check runs only when both the manifest size and Content-Length are known. If
        // either is missing, the size is checked against the file length after the download.
        if (info.Size.HasValue && total.HasValue && total.Value != info.Size.Value)
            throw new InvalidOperationException("下载大小与清单不一致");

        using (var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
        using (var output = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            var buffer = new byte[64 * 1024];
            var received = 0L;
            var lastReport = 0L;
            // The progress total uses the server's length first and the manifest size second. If
            // both are missing it is null, which makes Percent -1.
            var effectiveTotal = total ?? info.Size;
            progress?.Report(new DownloadProgress("download", sourceIndex, sourceCount, 0, effectiveTotal, url, "正在下载"));
            // The client's timeout ends at the headers, so each read gets it again: one timer,
            // restarted before every read, ends a mirror that stalls mid-body as a timeout and the
            // next source is tried.
            using var stall = new CancellationTokenSource();
            var stalled = Task.Delay(Timeout.Infinite, stall.Token);
            while (true)
            {
                stall.CancelAfter(Http.Timeout);
                var reading = input.ReadAsync(buffer, 0, buffer.Length);
                if (await Task.WhenAny(reading, stalled).ConfigureAwait(false) != reading)
                    throw new TaskCanceledException("下载停滞超时");
                var read = await reading.ConfigureAwait(false);
                if (read <= 0) break;
                await output.WriteAsync(buffer, 0, read).ConfigureAwait(false);
                received += read;
                // Reports at most once for each 64 KiB received; for example, 16 KiB reads give
                // one report every fourth read. The last partial stretch is not reported here, and
                // the verifying report follows instead.
                if (received - lastReport >= 64 * 1024)
                {
                    lastReport = received;
                    progress?.Report(new DownloadProgress("download", sourceIndex, sourceCount, received, effectiveTotal, url, "正在下载"));
                }
            }
        }

        progress?.Report(new DownloadProgress("verifying", sourceIndex, sourceCount, new FileInfo(temp).Length, new FileInfo(temp).Length, url, "正在校验 SHA-256"));
        var length = new FileInfo(temp).Length;
        // Second size check, against the bytes actually written. It also catches a server that
        // sent no Content-Length.
        if (info.Size.HasValue && length != info.Size.Value)
            throw new InvalidOperationException($"下载大小不匹配：期望 {info.Size.Value}，实际 {length}");

        var hash = Sha256File(temp);
        // Sha256File returns lowercase hex, so the comparison ignores case and an uppercase hash
        // in the manifest still matches.
        if (!string.Equals(hash, info.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("SHA-256 校验失败，已丢弃下载文件");

        // The final file is replaced only after both checks pass, so the target path never holds
        // an unchecked download.
        if (File.Exists(target)) File.Delete(target);
        File.Move(temp, target);
        Log.Write($"update downloaded: {target}, {length} bytes, sha256 ok");
        return target;
    }

    private static string DisplayUrl(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return url;
        return (uri.IsDefaultPort ? uri.Host : $"{uri.Host}:{uri.Port}") + uri.AbsolutePath;
    }

    private static string Friendly(Exception ex)
    {
        if (ex is TaskCanceledException) return "请求超时";
        if (ex is HttpRequestException) return $"网络错误：{Detail(ex)}";
        if (ex is WebException) return $"网络错误：{Detail(ex)}";
        if (ex is IOException) return $"网络中断：{Detail(ex)}";
        return ex.Message;
    }

    /// <summary>
    /// Uses the inner exception's message when it has text, otherwise the exception's own message.
    /// </summary>
    private static string Detail(Exception ex)
    {
        var inner = ex.InnerException?.Message;
        return string.IsNullOrWhiteSpace(inner) ? ex.Message : inner;
    }

    /// <summary>同一路径可写性探测：Program Files 等无权限目录返回 false。</summary>
    public static bool CanWriteExeDir()
    {
        // Tests by actually creating and deleting a uniquely named one-byte file. CreateNew with a
        // fresh GUID name never touches an existing file. Any failure, including a failed delete,
        // counts as not writable.
        try
        {
            var tmp = Path.Combine(ShellPaths.ExeDir, $".tinyshell-write-test-{Guid.NewGuid():N}");
            using (var fs = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                fs.WriteByte(0);
            }
            File.Delete(tmp);
            return true;
        }
        catch (Exception ex)
        {
            Log.Write("exe dir not writable: " + ex.Message);
            return false;
        }
    }

    /// <summary>生成辅助脚本并启动。脚本等本进程退出后替换 exe 并以原参数启动。</summary>
    public static void ApplyAndRestart(string downloadedExe, string[] relaunchArgs, string dataDir)
    {
        // Checked first so that nothing is written or started when the swap cannot succeed.
        if (!CanWriteExeDir())
            throw new InvalidOperationException("程序目录不可写，无法自动替换。请把 exe 放到用户目录，或手动下载新版。");

        var target = Application.ExecutablePath;
        var script = Path.Combine(Path.GetTempPath(), $"tinyshell-update-{Guid.NewGuid():N}.ps1");
        var helperLog = Path.Combine(UpdateDir(dataDir), "update-helper.log");
        // The backup sits beside the executable so the script can restore and relaunch the old
        // version if copying the new one fails.
        var backup = target + ".bak";

        // The arguments are joined into one string that the script passes to Start-Process, both
        // for the normal relaunch and for the rollback relaunch.
        var argLine = string.Join(" ", relaunchArgs.Select(QuoteArgument));
        var startLine = "Start-Process -FilePath $target -WorkingDirectory $wd";
        if (!string.IsNullOrWhiteSpace(argLine)) startLine += " -ArgumentList $argLine";

        // The current process id is written into the script so it waits until this process has
        // exited before it touches the executable.
        var content = BuildScript(target, downloadedExe, backup, helperLog, argLine, startLine, Process.GetCurrentProcess().Id);
        // Written as UTF-8 with a byte order mark so Windows PowerShell reads non-ASCII paths
        // correctly.
        File.WriteAllText(script, content, new System.Text.UTF8Encoding(true));

        // Uses Windows PowerShell under the system folder when it exists, otherwise relies on
        // powershell.exe being found on PATH.
        var powershell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe");
        if (!File.Exists(powershell)) powershell = "powershell.exe";

        var psi = new ProcessStartInfo
        {
            FileName = powershell,
            Arguments = $"-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"{script}\"",
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            WorkingDirectory = ShellPaths.ExeDir,
        };
        // The caller must exit after this returns, because the script keeps polling until this
        // process id has gone.
        Process.Start(psi);
        Log.Write($"update helper started: {script} -> {target}");
    }

    /// <summary>
    /// Each value is embedded as a single-quoted PowerShell literal through Ps, so a quote inside a
    /// path cannot end the string. The script waits for the process to exit and then pauses 5 s
    /// more. It backs up the current exe (20 tries, 300 ms apart), copies the new exe over it (30
    /// tries), then relaunches. On any error it logs the failure, restores the backup if one exists
    /// and relaunches it. In every case it deletes the downloaded file and the script itself.
    /// </summary>
    private static string BuildScript(string target, string newExe, string backup, string logFile, string argLine, string startLine, int pid)
    {
        var dir = Path.GetDirectoryName(target) ?? ShellPaths.ExeDir;
        var sb = new StringBuilder();
        // Stop turns cmdlet errors into terminating errors, so the catch block and its rollback
        // actually run.
        sb.AppendLine("$ErrorActionPreference = 'Stop'");
        sb.AppendLine($"$target = '{EscapeSingleQuotes(target)}'");
        sb.AppendLine($"$new = '{EscapeSingleQuotes(newExe)}'");
        sb.AppendLine($"$backup = '{EscapeSingleQuotes(backup)}'");
        sb.AppendLine($"$log = '{EscapeSingleQuotes(logFile)}'");
        sb.AppendLine($"$wd = '{EscapeSingleQuotes(dir)}'");
        sb.AppendLine($"$pidToWait = {pid}");
        sb.AppendLine($"$argLine = '{EscapeSingleQuotes(argLine)}'");
        sb.AppendLine("try {");
        sb.AppendLine("    while (Get-Process -Id $pidToWait -ErrorAction SilentlyContinue) {");
        sb.AppendLine("        Start-Sleep -Milliseconds 500");
        sb.AppendLine("    }");
        sb.AppendLine();
        sb.AppendLine("    Start-Sleep -Seconds 5");
        sb.AppendLine();
        sb.AppendLine("    for ($i = 0; $i -lt 20; $i++) {");
        sb.AppendLine("        try {");
        sb.AppendLine("            Copy-Item -LiteralPath $target -Destination $backup -Force");
        sb.AppendLine("            break");
        sb.AppendLine("        } catch {");
        // On the last try the error is rethrown so it reaches the outer catch instead of silently
        // going on.
        sb.AppendLine("            if ($i -eq 19) { throw }");
        sb.AppendLine("            Start-Sleep -Milliseconds 300");
        sb.AppendLine("        }");
        sb.AppendLine("    }");
        sb.AppendLine();
        sb.AppendLine("    for ($i = 0; $i -lt 30; $i++) {");
        sb.AppendLine("        try {");
        sb.AppendLine("            Copy-Item -LiteralPath $new -Destination $target -Force");
        sb.AppendLine("            break");
        sb.AppendLine("        } catch {");
        sb.AppendLine("            if ($i -eq 29) { throw }");
        sb.AppendLine("            Start-Sleep -Milliseconds 300");
        sb.AppendLine("        }");
        sb.AppendLine("    }");
        sb.AppendLine();
        sb.AppendLine($"    {startLine}");
        sb.AppendLine("    Add-Content -LiteralPath $log -Value ((Get-Date).ToString('s') + ' updated ' + $target)");
        sb.AppendLine("} catch {");
        sb.AppendLine("    Add-Content -LiteralPath $log -Value ((Get-Date).ToString('s') + ' update failed: ' + $_)");
        sb.AppendLine("    if (Test-Path -LiteralPath $backup) {");
        sb.AppendLine("        Copy-Item -LiteralPath $backup -Destination $target -Force");
        sb.AppendLine($"        {startLine}");
        sb.AppendLine("    }");
        sb.AppendLine("} finally {");
        sb.AppendLine("    Remove-Item -LiteralPath $new -Force -ErrorAction SilentlyContinue");
        sb.AppendLine("    Remove-Item -LiteralPath $PSCommandPath -Force -ErrorAction SilentlyContinue");
        sb.AppendLine("}");
        return sb.ToString();
    }

    /// <summary>
    /// Plain tokens stay unquoted. A token with whitespace or a double quote is wrapped in double
    /// quotes, with inner quotes escaped by a backslash, so my file becomes "my file". An empty
    /// value becomes "" so it still counts as an argument.
    /// </summary>
    private static string QuoteArgument(string value)
    {
        if (string.IsNullOrEmpty(value)) return "\"\"";
        if (!value.Any(char.IsWhiteSpace) && !value.Contains('"')) return value;
        return "\"" + value.Replace("\"", "\\\"") + "\"";
    }

    /// <summary>
    /// Doubles single quotes, which is how a quote is written inside a PowerShell single-quoted
    /// string; for example, it's becomes it''s.
    /// </summary>
    private static string EscapeSingleQuotes(string value) => value.Replace("'", "''");

    private static string Sha256File(string path)
    {
        using var sha = SHA256.Create();
        using var fs = File.OpenRead(path);
        // Produces 64 lowercase hex characters without dashes.
        return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
    }

    private static void TryDelete(string path)
    {
        // All errors are ignored; a leftover .part is deleted again or overwritten on the next
        // attempt.
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }
}
