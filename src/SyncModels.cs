/*
 * Defines the plain records exchanged by settings sync, with no behaviour of their own.
 * SyncConfigView is the connection setup as shown to the user, SyncPackage the uploaded set of
 * tools, SyncOutcome the counts from one merge, and SyncHistoryEntry one logged sync.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TinyShell
{
    /// <summary>
    /// Explicit camelCase names fix the JSON keys; it exposes only HasPassword, not the password
    /// itself.
    /// </summary>
    public sealed class SyncConfigView
    {
        [JsonProperty("url")]
        public string Url { get; set; } = "";
        [JsonProperty("userName")]
        public string UserName { get; set; } = "";
        [JsonProperty("hasPassword")]
        public bool HasPassword { get; set; }
        [JsonProperty("lastSyncAt")]
        public string LastSyncAt { get; set; }
    }

    public sealed class SyncPackage
    {
        /// <summary>
        /// Starts at 2 for packages built here; a deserialized package keeps whatever schema it
        /// carried.
        /// </summary>
        public int Schema { get; set; } = 2;
        public string DeviceId { get; set; } = "";
        public string UpdatedAt { get; set; } = "";
        /// <summary>
        /// Tools stay as raw JSON objects, so fields this code does not model pass through
        /// unchanged.
        /// </summary>
        public List<JObject> Tools { get; set; } = new List<JObject>();
    }

    public sealed class SyncOutcome
    {
        public int Added { get; set; }
        public int Updated { get; set; }
        public int Deleted { get; set; }
        public int Total { get; set; }
        public int Conflicts { get; set; }
        /// <summary>
        /// Holds the ids counted in Conflicts.
        /// </summary>
        public List<string> ConflictIds { get; set; } = new List<string>();
        public string LastSyncAt { get; set; } = "";
        public string HistoryId { get; set; }
    }

    public sealed class SyncHistoryEntry
    {
        public string Id { get; set; } = "";
        public string At { get; set; } = "";
        /// <summary>
        /// Defaults to "merged" when not set.
        /// </summary>
        public string Kind { get; set; } = "merged";
        public int Count { get; set; }
        public string DeviceId { get; set; } = "";
    }
}
