/*
 * Keeps the intro video preference in a JSON file under the data directory and answers whether to
 * play it now. The constructor loads settings at once. ShouldShow is checked at startup, and
 * MarkShown then records the showing. Save(mode, muted) applies user changes and returns the same
 * view that ToView builds. All methods share the one Settings object, and every write goes to
 * intro.json even when the values were read from intro-settings.json.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TinyShell
{
    internal sealed class IntroStore
    {
        public IntroSettings Settings { get; private set; } = new IntroSettings();
        private readonly string _path;
        private readonly string _legacyPath;

        public IntroStore(string dataDir)
        {
            _path = Path.Combine(dataDir, "intro.json");
            _legacyPath = Path.Combine(dataDir, "intro-settings.json");
            Load();
        }

        public void Load()
        {
            // intro.json wins when both files exist, so the older file is read only until the
            // first save creates the new one.
            string src = File.Exists(_path) ? _path : _legacyPath;
            if (!File.Exists(src))
            {
                Settings = new IntroSettings();
                return;
            }
            try
            {
                var loaded = JsonConvert.DeserializeObject<IntroSettings>(File.ReadAllText(src));
                // A file holding just null deserializes to null, which keeps the current Settings
                // instead of resetting them.
                if (loaded != null)
                    Settings = Normalize(loaded);
            }
            catch { Settings = new IntroSettings(); }
        }

        public bool ShouldShow()
        {
            // Local calendar day as year-month-day text, so daily mode compares whole days by
            // exact string match.
            string today = DateTime.Now.ToString("yyyy-MM-dd");
            switch (Settings.Mode)
            {
                case "off": return false;
                case "once": return !Settings.ShownOnce;
                case "daily": return !string.Equals(Settings.LastShownDate, today, StringComparison.Ordinal);
                // Both "always" and any unrecognized mode show the video.
                default: return true;
            }
        }

        public void MarkShown()
        {
            string today = DateTime.Now.ToString("yyyy-MM-dd");
            // Other modes need no record, so nothing is written for them.
            if (Settings.Mode == "once")
            {
                Settings.ShownOnce = true;
                Save();
            }
            else if (Settings.Mode == "daily")
            {
                Settings.LastShownDate = today;
                Save();
            }
        }

        public JObject ToView()
        {
            return new JObject
            {
                ["mode"] = Settings.Mode,
                ["muted"] = Settings.Muted,
                ["lastShownDate"] = Settings.LastShownDate,
                ["shownOnce"] = Settings.ShownOnce,
                ["quality"] = "1080p"
            };
        }

        public JObject Save(string mode, bool muted)
        {
            // An unknown value such as "weekly" falls back to "daily", the same rule Normalize
            // applies on load.
            mode = (mode == "always" || mode == "daily" || mode == "once" || mode == "off") ? mode : "daily";
            // Switching into once or daily clears that mode's record so the video plays again at
            // the next start, while saving the same mode again keeps the record.
            if (!string.Equals(mode, Settings.Mode, StringComparison.Ordinal))
            {
                if (mode == "once") Settings.ShownOnce = false;
                if (mode == "daily") Settings.LastShownDate = "";
            }
            Settings.Mode = mode;
            Settings.Muted = muted;
            Save();
            return ToView();
        }

        private static IntroSettings Normalize(IntroSettings input)
        {
            input.Mode = (input.Mode == "always" || input.Mode == "daily" || input.Mode == "once" || input.Mode == "off") ? input.Mode : "daily";
            return input;
        }

        private void Save()
        {
            // Write errors are ignored, and the Settings in memory still hold the new values.
            try
            {
                string dir = Path.GetDirectoryName(_path);
                if (dir != null) Directory.CreateDirectory(dir);
                File.WriteAllText(_path, JsonConvert.SerializeObject(Settings, Formatting.Indented));
            }
            catch { }
        }
    }
}
