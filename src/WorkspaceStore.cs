/*
 * Stores named tab sessions as one JSON array in workspaces.json under the data folder. Load fills
 * in missing ids, names and tab lists and drops workspaces with no tabs. It returns an empty list
 * when the file is missing or cannot be read. Save writes the whole list at once through a
 * temporary file, so callers load the full set, change it and save it all back.
 */
using Newtonsoft.Json;

namespace TinyShell;

/// <summary>一个已保存的标签快照：记录它的来源及当时的地址。</summary>
public sealed class WorkspaceTab
{
    /// <summary>来源工具 id；空表示它是一个自由网址。</summary>
    public string ToolId { get; set; }

    /// <summary>打开时的网址</summary>
    public string Url { get; set; }

    public string Title { get; set; } = "";

    /// <summary>来源类型，默认 Online。</summary>
    public string Kind { get; set; } = "Online";

    /// <summary>浏览器身份空间（站点账号、cookie、扩展缓存）。老工作区无此字段时为 null。</summary>
    public string Profile { get; set; }
}

/// <summary>一份工作区：一组有名字、可随时切换恢复的标签会话。</summary>
public sealed class WorkspaceSnapshot
{
    /// <summary>格式版本。</summary>
    public int Schema { get; set; } = 1;

    public string Id { get; set; } = "";

    public string Name { get; set; } = "";

    /// <summary>
    /// Set when the object is created; when loading, a value stored in the JSON replaces it.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.Now;

    /// <summary>当时处于激活状态的标签下标。</summary>
    public int ActiveIndex { get; set; }

    /// <summary>
    /// Computed from Tabs and read-only, so it appears in the saved JSON but is ignored when
    /// loading.
    /// </summary>
    public int TabCount => Tabs.Count;

    public List<WorkspaceTab> Tabs { get; set; } = [];
}

internal sealed class WorkspaceStore
{
    private readonly string _path;

    public WorkspaceStore(string dataDir)
    {
        _path = Path.Combine(dataDir, "workspaces.json");
    }

    public string FilePath => _path;

    public List<WorkspaceSnapshot> Load()
    {
        try
        {
            if (!File.Exists(_path)) return [];
            var items = JsonConvert.DeserializeObject<List<WorkspaceSnapshot>>(File.ReadAllText(_path), AppConfig.JsonSettings);
            if (items == null) return [];
            foreach (var workspace in items)
            {
                // Ids generated here exist only in memory until the caller saves.
                workspace.Id = string.IsNullOrWhiteSpace(workspace.Id) ? NewId() : workspace.Id;
                workspace.Name = string.IsNullOrWhiteSpace(workspace.Name) ? "未命名工作区" : workspace.Name.Trim();
                // A tab list stored as null is replaced so the filter below cannot throw.
                workspace.Tabs ??= [];
            }
            // 一个空标签都没有的工作区恢复会得到一个空的标签条，没有任何意义，直接丢掉。
            return items.Where(x => x.Tabs.Count > 0).ToList();
        }
        catch (Exception ex)
        {
            // Read or parse errors are logged and give an empty list, so a damaged file looks like
            // having no workspaces. The file itself is not changed.
            Log.Write("workspaces load failed: " + ex.Message);
            return [];
        }
    }

    public void Save(IEnumerable<WorkspaceSnapshot> items)
    {
        // Turned into a list first so a lazy sequence is enumerated once, before any file work.
        var list = items.ToList();
        var dir = Path.GetDirectoryName(_path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // Writing to .tmp first means a failed serialise or write leaves the existing file as it
        // was.
        var tmp = _path + ".tmp";
        File.WriteAllText(tmp, JsonConvert.SerializeObject(list, AppConfig.JsonSettings));
        if (File.Exists(_path)) File.Delete(_path);
        File.Move(tmp, _path);
    }

    /// <summary>
    /// Uses the form ws-yyMMddHHmmss-xxxx from the local time to the second plus four hex
    /// characters of a new GUID, so ids created in the same second differ only in those four
    /// characters.
    /// </summary>
    public static string NewId() => "ws-" + DateTime.Now.ToString("yyMMddHHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 4);
}
