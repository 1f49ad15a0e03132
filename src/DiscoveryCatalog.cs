/*
 * Loads the shell's bundled discovery data from the web root: curated items from store.json and
 * scene templates from scenes.json, both taken from a property named "items". ReadList returns an
 * empty list for a missing file, a missing property or any parse error, so Load does not fail on
 * bad data files. Load then fills in missing ids and names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace TinyShell
{
    /// <summary>
    /// 发现层数据：精选项目目录（store.json）和场景模板（scenes.json）。
    /// 它们是壳自带的数据，不碰用户工作台。
    /// </summary>
    public sealed class StoreItem
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Url { get; set; }
        public string Description { get; set; }
        public string Category { get; set; }
        public List<string> Tags { get; set; } = new List<string>();
        public string Color { get; set; }
        public string Icon { get; set; }
    }

    public sealed class SceneItem
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Description { get; set; }
        public List<string> ToolIds { get; set; } = new List<string>();
        public string Color { get; set; }
    }

    public sealed class DiscoveryCatalog
    {
        [JsonProperty("items")] public List<StoreItem> Items { get; set; } = new List<StoreItem>();
        [JsonProperty("scenes")] public List<SceneItem> Scenes { get; set; } = new List<SceneItem>();

        public static DiscoveryCatalog Load(string webRoot)
        {
            var catalog = new DiscoveryCatalog
            {
                Items = ReadList<StoreItem>(Path.Combine(webRoot, "store.json"), "items"),
                Scenes = ReadList<SceneItem>(Path.Combine(webRoot, "scenes.json"), "items"),
            };
            foreach (var item in catalog.Items)
            {
                // Items without an id get "store-" plus six hex characters of a new GUID, so such
                // ids differ between loads. Names fall back to the trimmed id.
                if (string.IsNullOrWhiteSpace(item.Id)) item.Id = "store-" + Guid.NewGuid().ToString("N").Substring(0, 6);
                item.Id = item.Id.Trim();
                item.Name = string.IsNullOrWhiteSpace(item.Name) ? item.Id : item.Name.Trim();
            }
            // Scenes get the same kind of id fallback with a "scene-" prefix, and ToolIds is
            // always non-null for callers.
            foreach (var scene in catalog.Scenes)
            {
                if (string.IsNullOrWhiteSpace(scene.Id)) scene.Id = "scene-" + Guid.NewGuid().ToString("N").Substring(0, 6);
                if (scene.ToolIds == null) scene.ToolIds = new List<string>();
            }
            return catalog;
        }

        private static List<T> ReadList<T>(string path, string property)
        {
            try
            {
                if (!File.Exists(path)) return new List<T>();
                var root = JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(path), AppConfig.JsonSettings);
                if (root == null || !root.TryGetValue(property, out var raw)) return new List<T>();
                // The property is first read as a loose object, then serialized again and
                // deserialized as List<T> so the typed camelCase mapping applies. A property that
                // is not a list ends in the catch and yields an empty list.
                return JsonConvert.DeserializeObject<List<T>>(JsonConvert.SerializeObject(raw), AppConfig.JsonSettings) ?? new List<T>();
            }
            catch (Exception ex)
            {
                Log.Write("discovery load failed: " + ex.Message);
                return new List<T>();
            }
        }
    }
}
