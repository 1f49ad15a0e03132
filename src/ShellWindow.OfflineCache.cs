/*
 * Saves a readable offline copy of the page open in a tool tab. TryScheduleOfflineCache waits
 * briefly and confirms the tab is still on the same address. It then runs Readability inside the
 * page and writes the article as index.html plus a meta.json description into one folder per tool.
 * Any exception is logged, not passed to the caller.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TinyShell {
    internal sealed partial class ShellWindow : Form {
        private sealed record SavedTabs(int Schema, List<SavedTab> Tabs, int ActiveIndex);

        /// <summary>
        /// Mutable per-tab state. A null Tool, or a View without CoreWebView2, makes the offline
        /// cache below return without doing any work.
        /// </summary>
        private sealed class Tab {
            public string Id = "";
            public TabKind Kind;
            public ToolDefinition Tool;
            public string Title = "";
            public bool TitleCustom;
            public bool Closable = true;
            public WebView2 View;
            public Image Icon;
            public string PendingFile;
            public string Profile = "home";
            public Color Accent = Color.FromArgb(79, 155, 255);
            public int Unread;
        }

        private sealed record WindowBounds(int X, int Y, int W, int H, bool Maximized);

        private async Task TryScheduleOfflineCache(Tab tab) {
            try {
                ToolDefinition tool = tab.Tool;
                if (tool == null || tab.View?.CoreWebView2 == null) return;
                string currentUrl = tab.View.CoreWebView2.Source ?? "";
                // Only addresses starting with "http" (http and https) are cached, so file, about
                // and data pages are skipped.
                if (!currentUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return;
                // The 900 ms pause lets the page settle. If the tab navigated away or lost its
                // view meanwhile, the next check drops the stale request.
                await Task.Delay(900);
                if (tab.View?.CoreWebView2 == null || !string.Equals(tab.View.CoreWebView2.Source, currentUrl, StringComparison.OrdinalIgnoreCase)) return;

                // The Readability library text is prepended so the closing function can call
                // window.Readability. It parses a clone, leaving the live document untouched, and
                // returns ok false with an error message on failure.
                string script = LoadReadabilityScript() + @"
(function () {
  try {
    if (!window.Readability) return { ok: false, error: ""Readability 没有加载"" };
    var article = new window.Readability(document.cloneNode(true), {
      charThreshold: 0, keepClasses: false
    }).parse();
    if (!article || !article.content) return { ok: false, error: ""这个页面没有可读正文"" };
    return {
      ok: true,
      title: article.title || document.title || """",
      byline: article.byline || """",
      content: article.content,
      url: location.href
    };
  } catch (e) {
    return { ok: false, error: String((e && e.message) || e) };
  }
})()";
                string result = await tab.View.CoreWebView2.ExecuteScriptAsync(script);
                JObject obj = ParseScriptObject(result);
                // A null parse result, or an ok that is false or missing, ends the attempt
                // quietly.
                if (obj == null || !(obj["ok"]?.ToObject<bool>() ?? false)) return;
                string html = obj["content"]?.ToString() ?? "";
                if (html.Length < 20) return;

                // One folder per tool, so each save overwrites that tool's previous files.
                string dir = Path.Combine(OfflineCacheRoot, SafeFileName(tool.Id));
                Directory.CreateDirectory(dir);
                string title = (obj["title"]?.ToString() ?? tab.Title).Trim();
                string sourceUrl = obj["url"]?.ToString() ?? currentUrl;
                string page = BuildOfflineHtml(title, sourceUrl, obj["byline"]?.ToString() ?? "", html);
                File.WriteAllText(Path.Combine(dir, "index.html"), page, new UTF8Encoding(false));
                JObject meta = new JObject();
                meta["id"] = tool.Id;
                meta["name"] = tool.Name;
                meta["title"] = title;
                meta["url"] = sourceUrl;
                meta["at"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
                // Measured on disk after writing, so this counts encoded UTF-8 bytes, not
                // characters.
                meta["bytes"] = new FileInfo(Path.Combine(dir, "index.html")).Length;
                File.WriteAllText(Path.Combine(dir, "meta.json"), meta.ToString(Formatting.None), new UTF8Encoding(false));
                Log.Write("offline cache: " + tool.Id);
            } catch (Exception e) { Log.Write("offline cache failed: " + e.Message); }
        }
    }
}
