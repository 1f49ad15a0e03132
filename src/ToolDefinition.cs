/*
 * One card of the tool catalog as tools.json, tool packages and sync packages store it. A card
 * points either at an online address (Url) or at a local page under the web root (Path); Kind,
 * IsOnline and EffectiveBadge are worked out from that and are not written back.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace TinyShell
{
    /// <summary>一张工具卡片：在线网址或网页目录里的本地页面。</summary>
    public sealed class ToolDefinition
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Description { get; set; }
        public string Url { get; set; }
        public string Path { get; set; }
        public string Icon { get; set; }
        public string Color { get; set; }
        public string Group { get; set; }
        /// <summary>WebView2 会话 profile；空时用卡片 id。</summary>
        public string Partition { get; set; }
        public bool Pinned { get; set; }
        public double? Zoom { get; set; }
        public ToolInjection Inject { get; set; }
        public bool DevTools { get; set; }

        [JsonIgnore] public bool IsOnline => !string.IsNullOrWhiteSpace(Url);
        [JsonIgnore] public string Kind => IsOnline ? "online" : "local";
        /// <summary>卡片角标：在线 / 本地。</summary>
        [JsonIgnore] public string EffectiveBadge => IsOnline ? "在线" : "本地";
    }

    /// <summary>卡片专属的 CSS / JS 注入；RunAt 为 start 或 ready。</summary>
    public sealed class ToolInjection
    {
        public string Css { get; set; }
        public string Js { get; set; }
        public string RunAt { get; set; }
    }

    /// <summary>首页上的一个空间（卡片分组）。</summary>
    public sealed class ToolSpace
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Color { get; set; }
    }
}
