/*
 * Holds interface preferences and permission records and stores them as ui.json in the data
 * folder. Load always returns a usable object, and Save never throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace TinyShell
{
    public sealed class UiSettings
    {
        public List<string> RecentToolIds { get; set; } = new List<string>();
        public string LastClipboardUrl { get; set; }
        public bool ClipboardCapture { get; set; } = true;
        /// <summary>
        /// Keys match case-insensitively; Load restores this comparer when the file holds null
        /// here.
        /// </summary>
        public Dictionary<string, string> Permissions { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Outer keys are compared case-insensitively when this initialiser or the Load fallback
        /// creates the dictionary.
        /// </summary>
        public Dictionary<string, Dictionary<string, string>> SitePermissions { get; set; } = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        public List<PermissionAuditEntry> PermissionAudit { get; set; } = new List<PermissionAuditEntry>();
        public string DownloadDir { get; set; }
    }

    public sealed class PermissionAuditEntry
    {
        public string At { get; set; } = "";
        public string Host { get; set; } = "";
        public string Key { get; set; } = "";
        /// <summary>
        /// An entry read without Policy or Source keeps these defaults, ask and global.
        /// </summary>
        public string Policy { get; set; } = "ask";
        public string Result { get; set; } = "";
        public string Source { get; set; } = "global";
    }

    internal sealed class UiSettingsStore
    {
        private readonly string _path;

        public UiSettingsStore(string dataDir)
        {
            _path = Path.Combine(dataDir, "ui.json");
        }

        public string FilePath { get { return _path; } }

        /// <summary>
        /// A missing or unreadable file yields defaults and is logged. A file that sets a
        /// collection to null overrides the initialisers, so the three permission collections are
        /// recreated here.
        /// </summary>
        public UiSettings Load()
        {
            try
            {
                if (!File.Exists(_path)) return new UiSettings();
                var settings = JsonConvert.DeserializeObject<UiSettings>(File.ReadAllText(_path), AppConfig.JsonSettings) ?? new UiSettings();
                if (settings.Permissions == null) settings.Permissions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                if (settings.SitePermissions == null) settings.SitePermissions = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
                if (settings.PermissionAudit == null) settings.PermissionAudit = new List<PermissionAuditEntry>();
                return settings;
            }
            catch (Exception ex)
            {
                Log.Write("ui settings load failed: " + ex.Message);
                return new UiSettings();
            }
        }

        /// <summary>
        /// Failures are logged and swallowed, so a caller cannot tell whether the write happened.
        /// </summary>
        public void Save(UiSettings settings)
        {
            try
            {
                string dir = Path.GetDirectoryName(_path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(_path, JsonConvert.SerializeObject(settings, AppConfig.JsonSettings));
            }
            catch (Exception ex)
            {
                Log.Write("ui settings save failed: " + ex.Message);
            }
        }
    }
}
