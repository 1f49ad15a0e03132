/*
 * Queries every configured manifest URL in parallel and returns the first response that parses
 * into a usable update entry and is not older than the installed version. Each URL runs through
 * CheckOneAsync, which downloads and validates one manifest. CheckAsync races those tasks with
 * Task.WhenAny and records a readable reason for each source it rejects. The shared attempts list
 * ends up in either the success result or UpdateCheckException, so callers can always show why
 * sources were skipped. All requests share one static HttpClient.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace TinyShell
{
    internal static class UpdateChecker
    {
        /// <summary>
        /// One client serves every request, so the 12-second timeout and User-Agent header apply to
        /// all sources and concurrent checks reuse its connections.
        /// </summary>
        private static readonly HttpClient Http = CreateClient();
        private const string WindowsPlatform = "windows-x64";

        private static HttpClient CreateClient()
        {
            return new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(12),
                DefaultRequestHeaders = { { "User-Agent", "TinyShell/update-check" } }
            };
        }

        /// <summary>
        /// Single-source overload that goes through the same validation and error reporting as the
        /// list form.
        /// </summary>
        public static Task<UpdateCheckResult> CheckAsync(string url, string localVersion = null)
        {
            return CheckAsync(new[] { url }, localVersion);
        }

        /// <summary>
        /// Returns as soon as any source yields an acceptable entry, so the winner is whichever
        /// valid source answers first, not the first in list order. If none qualifies, it throws
        /// UpdateCheckException with one message per rejected source.
        /// </summary>
        public static async Task<UpdateCheckResult> CheckAsync(IReadOnlyList<string> urls, string localVersion = null)
        {
            if (urls == null || urls.Count == 0) throw new ArgumentException("没有配置更新地址", nameof(urls));
            // An unparseable or null local version becomes null, which turns off the staleness
            // check below so any valid manifest is accepted.
            Version local = ParseVersion(localVersion);

            var attempts = new List<string>();
            // Maps each in-flight request to its URL so a finished task can be named when
            // reporting success or failure.
            var pending = new Dictionary<Task<UpdateInfo>, string>();
            foreach (var item in urls)
            {
                // Blank and null entries are skipped silently and leave no entry in attempts.
                string candidate = item?.Trim() ?? "";
                if (candidate.Length == 0) continue;
                if (!IsAllowedUrl(candidate, true))
                {
                    attempts.Add(DisplayUrl(candidate) + "：不是允许的 https 地址");
                    continue;
                }
                // Duplicates are compared after trimming and ignoring case, so the same source is
                // requested only once.
                if (pending.Values.Contains(candidate, StringComparer.OrdinalIgnoreCase)) continue;
                pending[CheckOneAsync(candidate)] = candidate;
            }
            // Every entry was blank or rejected, so the exception carries the rejection messages,
            // or an empty list when all were blank.
            if (pending.Count == 0) throw new UpdateCheckException(attempts);

            try
            {
                while (pending.Count > 0)
                {
                    // WhenAny completes with whichever task finishes first. Removing it from
                    // pending before inspecting it keeps the loop from seeing it again.
                    var finished = await Task.WhenAny(pending.Keys).ConfigureAwait(false);
                    string url = pending[finished];
                    pending.Remove(finished);
                    try
                    {
                        // Awaiting the completed task rethrows its fault here, so network and
                        // parse errors reach the catch below along with the explicit null check.
                        UpdateInfo info = await finished.ConfigureAwait(false);
                        if (info == null) throw new InvalidOperationException("清单缺少 version/url，或字段不合法");
                        if (local != null)
                        {
                            Version remote = ParseVersion(info.Version);
                            // Only strictly older versions are rejected. With local 1.2.0, a
                            // manifest at 1.1.9 is skipped and the loop waits for the next source,
                            // while 1.2.0 itself is accepted. A remote version that cannot be
                            // parsed is not compared and passes.
                            if (remote != null && remote < local)
                            {
                                attempts.Add(DisplayUrl(url) + "：清单版本 " + info.Version + " 低于当前 " + localVersion + "，已忽略");
                                Log.Write("update check source stale: " + url + ": " + info.Version + " < " + localVersion);
                                continue;
                            }
                        }

                        Log.Write("update check source ok: " + url);
                        // Requests still pending at this point are left running, and the finally
                        // block below handles them.
                        return new UpdateCheckResult(info, url, attempts);
                    }
                    catch (Exception ex)
                    {
                        attempts.Add(DisplayUrl(url) + "：" + Friendly(ex));
                        Log.Write("update check source failed: " + url + ": " + ex.GetType().Name + ": " + ex.Message);
                    }
                }
            }
            finally
            {
                // Requests left behind after an early return are not cancelled. Reading each one's
                // Exception once it finishes marks any fault as observed, so it is not raised
                // later as an unobserved task exception.
                foreach (var task in pending.Keys)
                    task.ContinueWith(t => { var _ = t.Exception; }, TaskScheduler.Default);
            }

            // Reached only after every source failed or was stale.
            throw new UpdateCheckException(attempts);
        }

        private static Version ParseVersion(string value)
        {
            // Version.TryParse needs at least major.minor, so a bare single number or an empty
            // string also yields null.
            return Version.TryParse(value, out Version parsed) ? parsed : null;
        }

        /// <summary>
        /// Fetches one manifest and returns null when its fields are missing or invalid, and the
        /// caller turns that null into a failure message. HTTP and JSON errors propagate as
        /// exceptions.
        /// </summary>
        private static async Task<UpdateInfo> CheckOneAsync(string url)
        {
            if (!IsAllowedUrl(url, allowLocalHttp: true))
                throw new InvalidOperationException("必须是 https，或本机 http://127.0.0.1 调试地址");

            string text = await Http.GetStringAsync(url).ConfigureAwait(false);
            var json = JObject.Parse(text);
            // A platforms entry for the Windows build takes precedence over the top-level fields.
            // Only notes falls back to the root object.
            var platform = json["platforms"]?[WindowsPlatform] as JObject;
            string version, downloadUrl, notes, sha256;
            long? size;
            JArray mirrors;
            if (platform != null)
            {
                version = platform.Value<string>("version");
                downloadUrl = platform.Value<string>("url");
                notes = platform.Value<string>("notes") ?? json.Value<string>("notes");
                sha256 = platform.Value<string>("sha256");
                size = platform.Value<long?>("size");
                mirrors = platform["downloadUrls"] as JArray;
            }
            else
            {
                version = json.Value<string>("version");
                downloadUrl = json.Value<string>("url");
                notes = json.Value<string>("notes");
                sha256 = json.Value<string>("sha256");
                size = json.Value<long?>("size");
                mirrors = json["downloadUrls"] as JArray;
            }
            // Version and url are required. A sha256, when present, must be 64 lowercase hex
            // characters after trimming and lowercasing, and a size, when present, must be
            // positive. An entry from the platforms block must carry both sha256 and size, whereas
            // a flat manifest may omit them.
            if (string.IsNullOrWhiteSpace(version) || string.IsNullOrWhiteSpace(downloadUrl)) return null;
            if (!IsAllowedUrl(downloadUrl, true)) return null;
            sha256 = string.IsNullOrWhiteSpace(sha256) ? null : sha256.Trim().ToLowerInvariant();
            if (sha256 != null && !IsSha256(sha256)) return null;
            if (platform != null && sha256 == null) return null;
            if (size.HasValue && size.Value <= 0) return null;
            if (platform != null && !size.HasValue) return null;

            // Mirror entries are trimmed, invalid ones are logged and dropped, and
            // case-insensitive duplicates are removed. The primary url is appended last unless a
            // mirror already matches it, so listed mirrors come before it.
            var downloadUrls = new List<string>();
            if (mirrors != null)
            {
                foreach (var item in mirrors)
                {
                    string candidate = item?.ToString().Trim() ?? "";
                    if (candidate.Length == 0) continue;
                    if (!IsAllowedUrl(candidate, true))
                    {
                        Log.Write("update manifest ignored invalid download url: " + candidate);
                        continue;
                    }
                    if (!downloadUrls.Contains(candidate, StringComparer.OrdinalIgnoreCase))
                        downloadUrls.Add(candidate);
                }
            }
            string primaryUrl = downloadUrl.Trim();
            if (!downloadUrls.Contains(primaryUrl, StringComparer.OrdinalIgnoreCase))
                downloadUrls.Add(primaryUrl);
            if (downloadUrls.Count == 0) downloadUrls.Add(primaryUrl);

            // The returned list always contains at least the primary url.
            return new UpdateInfo(version.Trim(), primaryUrl, notes, sha256, size, downloadUrls);
        }

        /// <summary>
        /// The comparison is strict: equal versions, or either side unparseable, return false.
        /// </summary>
        public static bool IsNewer(string remote, string local)
        {
            if (!Version.TryParse(remote, out Version r)) return false;
            if (!Version.TryParse(local, out Version l)) return false;
            return r > l;
        }

        public static bool IsAllowedUrl(string url, bool allowLocalHttp)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri)) return false;
            if (uri.Scheme == Uri.UriSchemeHttps) return true;
            return allowLocalHttp && uri.Scheme == Uri.UriSchemeHttp
                && (uri.Host == "127.0.0.1" || uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Builds a shortened form for messages: the host, the port only when it differs from the
        /// scheme default, and the path, without scheme or query string. Unparseable input is
        /// returned unchanged.
        /// </summary>
        private static string DisplayUrl(string url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri u)) return url;
            return (u.IsDefaultPort ? u.Host : u.Host + ":" + u.Port) + u.AbsolutePath;
        }

        /// <summary>
        /// No cancellation token is passed, so a TaskCanceledException here comes from the client's
        /// 12-second timeout.
        /// </summary>
        private static string Friendly(Exception ex)
        {
            if (ex is TaskCanceledException) return "请求超时";
            if (ex is HttpRequestException httpEx) return "网络错误：" + Detail(httpEx);
            if (ex is WebException webEx) return "网络错误：" + Detail(webEx);
            return ex.Message;
        }

        /// <summary>
        /// Uses the inner exception's message when it has text, falling back to the outer message.
        /// </summary>
        private static string Detail(Exception ex)
        {
            string inner = ex.InnerException?.Message;
            return string.IsNullOrWhiteSpace(inner) ? ex.Message : inner;
        }

        /// <summary>
        /// Expects input already lowercased, so uppercase hex digits fail.
        /// </summary>
        private static bool IsSha256(string value)
        {
            return value.Length == 64 && value.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'));
        }

        public sealed record UpdateInfo(string Version, string Url, string Notes, string Sha256, long? Size, IReadOnlyList<string> DownloadUrls);
        /// <summary>
        /// Attempts lists the sources rejected before SourceUrl won, and may be empty.
        /// </summary>
        public sealed record UpdateCheckResult(UpdateInfo Info, string SourceUrl, IReadOnlyList<string> Attempts);
        /// <summary>
        /// Thrown when no source qualifies. Message lists every attempt on its own line, while
        /// ShortMessage gives only the count.
        /// </summary>
        public sealed class UpdateCheckException : Exception
        {
            public UpdateCheckException(IReadOnlyList<string> attempts) : base(BuildMessage(attempts)) { Attempts = attempts; }
            public IReadOnlyList<string> Attempts { get; }
            public string ShortMessage => $"所有 {Attempts.Count} 个更新源均不可用";
            private static string BuildMessage(IReadOnlyList<string> attempts)
            {
                return attempts.Count == 0 ? "更新检查失败：没有可用的更新地址。" : "更新检查失败，已尝试以下地址：\n\n" + string.Join("\n", attempts);
            }
        }
    }
}
