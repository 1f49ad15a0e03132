/*
 * Produces one self-contained JavaScript string from a tool's injected CSS and JS by filling
 * placeholders in a fixed template. It returns null when there is nothing to inject or the content
 * is too large. The resulting script adds the CSS as a style element and then runs the JS, either
 * at once or when the DOM is ready.
 */
using Newtonsoft.Json;

namespace TinyShell
{
    // 把工具定义里的页面注入（css/js）包装成一段 JavaScript，
    // 按 runAt 在脚本执行时或 DOMContentLoaded 时运行。
    public static class Injection
    {
        // css 与 js 合计的大小上限，超过则跳过注入。
        public const int MaxLength = 262144;

        /// <summary>
        /// The CSS goes in as a JSON string literal, so its quotes and newlines are escaped. The JS
        /// goes in verbatim inside a try, which catches runtime errors but not syntax errors. When
        /// neither head nor documentElement exists yet, the CSS waits for DOMContentLoaded, and a
        /// page that has already loaded runs everything at once.
        /// </summary>
        private const string Template =
@"(function () {
  var css = __CSS__;
  function __tinyApplyCss() {
    if (!css) return;
    var root = document.head || document.documentElement;
    if (!root) { document.addEventListener('DOMContentLoaded', __tinyApplyCss, { once: true }); return; }
    try {
      var style = document.createElement('style');
      style.setAttribute('data-tinyshell', 'inject');
      style.textContent = css;
      root.appendChild(style);
    } catch (e) { console.warn('[TinyShell] inject css failed:', e); }
  }
  function __tinyApplyJs() {
    if (!__HAS_JS__) return;
    try {
__JS__
    } catch (e) { console.warn('[TinyShell] inject js failed:', e); }
  }
  function __tinyRun() { __tinyApplyCss(); __tinyApplyJs(); }
  if (__AT_START__) { __tinyRun(); }
  else if (document.readyState === 'loading') document.addEventListener('DOMContentLoaded', __tinyRun, { once: true });
  else __tinyRun();
})();";

        // 生成单条脚本（css / js 共用同一份运行时辅助代码）；两者都为空时返回 null。
        public static string? Build(ToolDefinition tool)
        {
            var inject = tool.Inject;
            if (inject == null) return null;
            var css = Trim(inject.Css);
            var js = Trim(inject.Js);
            if (css == null && js == null) return null;
            // Counts trimmed lengths: 200000 characters of CSS plus 70000 of JS is 270000, which
            // exceeds 262144, so nothing is injected.
            if ((css?.Length ?? 0) + (js?.Length ?? 0) > MaxLength)
            {
                Log.Write($"inject skipped: {tool.Id} 的注入内容超过 {MaxLength} 字符");
                return null;
            }
            // Only "start", in any case, runs at once. Null, blank or "ready" wait for the DOM,
            // and any other value is logged and treated as ready.
            var atStart = string.Equals(inject.RunAt?.Trim(), "start", System.StringComparison.OrdinalIgnoreCase);
            if (!string.IsNullOrWhiteSpace(inject.RunAt) && !atStart && !string.Equals(inject.RunAt.Trim(), "ready", System.StringComparison.OrdinalIgnoreCase))
                Log.Write("inject runAt 无法识别（" + inject.RunAt + "），按 ready 处理：" + tool.Id);
            var script = Template
                .Replace("__CSS__", JsonConvert.SerializeObject(css ?? ""))
                .Replace("__HAS_JS__", js == null ? "false" : "true")
                .Replace("__JS__", js ?? "")
                .Replace("__AT_START__", atStart ? "true" : "false");
            Log.Write($"inject ready: {tool.Id} (css {css?.Length ?? 0} 字符, js {js?.Length ?? 0} 字符, {(atStart ? "start" : "ready")})");
            return script;
        }

        private static string? Trim(string? value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            return value.Trim();
        }
    }
}
