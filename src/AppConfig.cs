/*
 * Holds the shell's settings from app.json and turns them into values the rest of the shell can
 * rely on. Load reads the file, or uses defaults when the file is absent, deserializes it with the
 * shared JsonSettings and then always runs Validate. Validate trims, clamps and repairs fields in
 * place, and throws on an unusable entry path or hotkey. ResolveUpdateUrls builds the ordered list
 * of update sources from UpdateUrl and UpdateUrls. The backup and catalog code reuse JsonSettings,
 * so all JSON the shell reads or writes there uses camelCase names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace TinyShell
{
    /// <summary>app.json 里的壳配置；缺项用默认值，读完后统一校验。</summary>
    public sealed class AppConfig
    {
        /// <summary>
        /// Camel-case names map a key such as "minWidth" to MinWidth. Replace makes a list in the
        /// file overwrite the default list instead of adding to it. Ignoring nulls keeps property
        /// defaults, and DateParseHandling.None keeps date-like strings as plain strings.
        /// </summary>
        public static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            MissingMemberHandling = MissingMemberHandling.Ignore,
            NullValueHandling = NullValueHandling.Ignore,
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            DateParseHandling = DateParseHandling.None,
            Formatting = Formatting.Indented,
        };

        public string Name { get; set; } = "小壳";
        public string Title { get; set; } = "小壳工作台";
        public string Entry { get; set; } = "home.html";
        public int Width { get; set; } = 1040;
        public int Height { get; set; } = 720;
        public int MinWidth { get; set; } = 760;
        public int MinHeight { get; set; } = 520;
        public bool Resizable { get; set; } = true;
        public bool AlwaysOnTop { get; set; }
        public bool Tray { get; set; } = true;
        public bool HideOnClose { get; set; }
        public bool SingleInstance { get; set; } = true;
        public bool AutoStart { get; set; }
        public bool RememberWindow { get; set; } = true;
        public bool RememberTabs { get; set; } = true;
        public bool DevTools { get; set; }
        public bool ContextMenu { get; set; }
        public double Zoom { get; set; } = 1d;
        public string BackgroundColor { get; set; } = "#0A0C0F";
        public string Hotkey { get; set; }
        public string Icon { get; set; }
        public string UserAgent { get; set; }
        public string UpdateUrl { get; set; }
        public List<string> UpdateUrls { get; set; } = new List<string>();
        public bool AutoUpdate { get; set; } = true;

        public string DisplayTitle => !string.IsNullOrWhiteSpace(Title) ? Title.Trim() : Name;

        /// <summary>更新地址：主地址在前，去重；没配置备用地址时，为 github.io 地址补上官方镜像。</summary>
        public IReadOnlyList<string> ResolveUpdateUrls()
        {
            var urls = new List<string>();
            // Adds a trimmed, non-blank URL only once, comparing case-insensitively, so the
            // primary stays first even if UpdateUrls repeats it.
            void Add(string value)
            {
                if (string.IsNullOrWhiteSpace(value)) return;
                var url = value.Trim();
                if (!urls.Contains(url, StringComparer.OrdinalIgnoreCase)) urls.Add(url);
            }

            Add(UpdateUrl);
            // Counts every non-blank UpdateUrls entry, including one that Add drops as a
            // duplicate. If UpdateUrls holds only the primary again, extra is 1 and no mirrors are
            // added; mirrors appear only when no backup address is configured at all.
            var extra = 0;
            if (UpdateUrls != null)
            {
                foreach (var url in UpdateUrls)
                {
                    if (string.IsNullOrWhiteSpace(url)) continue;
                    extra++;
                    Add(url);
                }
            }
            if (extra == 0 && urls.Count > 0) AddOfficialMirrors(urls[0], urls);
            return urls;
        }

        /// <summary>
        /// Works only for an absolute URL whose host ends in .github.io and whose path has at least
        /// two segments. For a path /repo/dir/file.json, owner is the host part before .github.io,
        /// repo is "repo" and file is "dir/file.json". Two main-branch mirror URLs for that file,
        /// first jsDelivr and then raw.githubusercontent.com, are appended in that order.
        /// </summary>
        private static void AddOfficialMirrors(string primary, List<string> target)
        {
            if (!Uri.TryCreate(primary, UriKind.Absolute, out var uri)) return;
            if (!uri.Host.EndsWith(".github.io", StringComparison.OrdinalIgnoreCase)) return;
            var parts = uri.AbsolutePath.Trim('/').Split('/');
            if (parts.Length < 2) return;
            var owner = uri.Host.Substring(0, uri.Host.Length - ".github.io".Length);
            var repo = parts[0];
            var file = string.Join("/", parts.Skip(1));
            if (owner.Length == 0 || repo.Length == 0 || file.Length == 0) return;
            target.Add("https://cdn.jsdelivr.net/gh/" + owner + "/" + repo + "@main/" + file);
            target.Add("https://raw.githubusercontent.com/" + owner + "/" + repo + "/main/" + file);
        }

        public static AppConfig Load(string path)
        {
            // A blank path means app.json next to the executable; any other path is made absolute
            // against the current directory.
            var file = string.IsNullOrWhiteSpace(path)
                ? Path.Combine(ShellPaths.ExeDir, "app.json")
                : Path.GetFullPath(path);
            if (!File.Exists(file))
            {
                Log.Write("config missing, using defaults: " + file);
                return new AppConfig();
            }

            string text;
            try { text = File.ReadAllText(file); }
            catch (Exception ex) { throw new InvalidOperationException("读不到 " + file + "：" + ex.Message, ex); }

            AppConfig config;
            try { config = JsonConvert.DeserializeObject<AppConfig>(text, JsonSettings); }
            catch (JsonException ex) { throw new InvalidOperationException(Path.GetFileName(file) + " 格式有误：" + ex.Message, ex); }

            // An empty file or a literal JSON null deserializes to null, so defaults are used in
            // that case too, and they still pass through Validate.
            if (config == null) config = new AppConfig();
            config.Validate();
            Log.Write("config loaded: " + file);
            return config;
        }

        public void Validate()
        {
            if (string.IsNullOrWhiteSpace(Name)) Name = "小壳";
            Name = Name.Trim();
            UpdateUrl = string.IsNullOrWhiteSpace(UpdateUrl) ? null : UpdateUrl.Trim();
            if (UpdateUrls == null) UpdateUrls = new List<string>();
            // Keeps at most eight distinct, trimmed backup URLs in file order; blank entries are
            // dropped first, so they do not count toward the eight.
            UpdateUrls = UpdateUrls
                .Where(url => !string.IsNullOrWhiteSpace(url))
                .Select(url => url.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(8)
                .ToList();

            Width = Compat.Clamp(Width, 240, 8000);
            Height = Compat.Clamp(Height, 200, 8000);
            // Minimums are clamped against the size that was already clamped, so a MinWidth of
            // 1000 with a Width of 900 becomes 900. Width is at least 240, so the range 200..Width
            // is never empty.
            MinWidth = Compat.Clamp(MinWidth, 200, Width);
            MinHeight = Compat.Clamp(MinHeight, 160, Height);
            Zoom = Compat.Clamp(Zoom, 0.5, 3d);

            if (string.IsNullOrWhiteSpace(Entry)) Entry = "home.html";
            // Entry is kept as a relative path with forward slashes, so "\pages\a.html" becomes
            // "pages/a.html". Any "..", even one inside a file name, throws an exception instead
            // of being repaired.
            Entry = Entry.Replace('\\', '/').TrimStart('/');
            if (Entry.IndexOf("..", StringComparison.Ordinal) >= 0)
                throw new InvalidOperationException("entry 不允许包含 \"..\"：" + Entry);

            if (!IsHexColor(BackgroundColor)) BackgroundColor = "#0A0C0F";

            if (!string.IsNullOrWhiteSpace(Hotkey))
            {
                Hotkey = Hotkey.Trim();
                if (Hotkey.Length > 64) throw new InvalidOperationException("hotkey 太长");
            }
        }

        /// <summary>
        /// Accepts six or eight hex digits with an optional leading #, so "#0A0C0F" and "0A0C0FFF"
        /// pass, while "#FFF" fails and the default colour is used.
        /// </summary>
        private static bool IsHexColor(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;
            var hex = value.Trim();
            if (hex.StartsWith("#", StringComparison.Ordinal)) hex = hex.Substring(1);
            if (hex.Length != 6 && hex.Length != 8) return false;
            foreach (var c in hex)
                if (!Uri.IsHexDigit(c)) return false;
            return true;
        }
    }
}
