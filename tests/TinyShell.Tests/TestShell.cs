/*
 * Starts TinyShell for a test as Program.Main does (through the README example's PageSide), with
 * its own app.json, so each shell gets its own app id and data folder, and calls the bridge from
 * the Home page. Tests run one at a time: the shells share the process and its UI threads.
 */
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TinyShell;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

internal sealed class TestShell : IDisposable
{
    private static int _seq;

    static TestShell()
    {
        // All data roots of the run live in one temporary folder (ShellPaths.DataRoot).
        if (Environment.GetEnvironmentVariable("XDG_DATA_HOME") == null)
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Temp("data"));
    }

    public string Name { get; }
    public string ConfigPath { get; }
    public string DataDir => ShellPaths.AppData(Name);
    public CoreWebView2 Home { get; private set; }
    public Task<int> Exited { get; private set; }
    public ShellWindow Window => (ShellWindow)Home.Owner.FindForm();

    private TestShell(string name, string configPath)
    {
        Name = name;
        ConfigPath = configPath;
    }

    /// <summary>A new empty folder under the system temp folder.</summary>
    public static string Temp(string prefix)
    {
        string dir = Path.Combine(Path.GetTempPath(), "tinyshell-test-" + prefix + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Writes app.json (Name made unique) and starts the shell with --config and the extra arguments.</summary>
    public static TestShell Start(object config = null, params string[] args)
    {
        JObject json = config == null ? new JObject() : JObject.FromObject(config);
        if (json["name"] == null) json["name"] = "test" + System.Threading.Interlocked.Increment(ref _seq) + "-" + Guid.NewGuid().ToString("N").Substring(0, 6);
        if (json["singleInstance"] == null) json["singleInstance"] = false;
        string path = Path.Combine(Temp("config"), "app.json");
        File.WriteAllText(path, json.ToString());
        return Restart((string)json["name"], path, args);
    }

    /// <summary>Starts a shell on an existing app.json (a restart of the same app).</summary>
    public static TestShell Restart(string name, string configPath, params string[] args)
    {
        var shell = new TestShell(name, configPath);
        shell.Home = PageSide.StartShell(new[] { "--config", configPath }.Concat(args).ToArray(), out Task<int> exited);
        shell.Exited = exited;
        // Mono posts every WinForms await continuation to one static control, made by the first
        // shell of the process and destroyed when that shell's message loop ends: each shell gets
        // a live one, or awaits in later shells would never resume.
        shell.OnUi(() =>
        {
            var control = new Control();
            control.CreateControl();
            typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", BindingFlags.Static | BindingFlags.NonPublic)?.SetValue(null, control);
        });
        return shell;
    }

    public Task<JObject> Call(string method, params object[] args) => PageSide.CallAsync(Home, method, args);

    /// <summary>Calls and asserts success; answers the result.</summary>
    public async Task<JToken> Ok(string method, params object[] args)
    {
        JObject reply = await Call(method, args);
        Assert.True((bool)reply["ok"], method + ": " + reply["error"]);
        return reply["result"];
    }

    /// <summary>Calls and asserts failure; answers the error text.</summary>
    public async Task<string> Error(string method, params object[] args)
    {
        JObject reply = await Call(method, args);
        Assert.False((bool)reply["ok"], method + " should fail");
        return (string)reply["error"];
    }

    /// <summary>Runs on the shell's UI thread.</summary>
    public T OnUi<T>(Func<T> f) => (T)Window.Invoke(f);

    public void OnUi(Action f) => Window.Invoke(f);

    /// <summary>Reads a private field of the window, on its UI thread.</summary>
    public T Field<T>(string name) => OnUi(() => (T)typeof(ShellWindow).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Window));

    /// <summary>Calls a private method of the window, on its UI thread.</summary>
    public object Invoke(string method, params object[] args) =>
        OnUi(() => typeof(ShellWindow).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Static).Invoke(Window, args));

    /// <summary>The open tabs as (Id, Kind, ToolId, Profile, Title).</summary>
    public List<(string Id, string Kind, string ToolId, string Profile, string Title)> Tabs() => OnUi(() =>
        Field<System.Collections.IEnumerable>("_tabs").Cast<object>().Select(t => ((string)Get(t, "Id"), Get(t, "Kind").ToString(), ((ToolDefinition)Get(t, "Tool"))?.Id, (string)Get(t, "Profile"), (string)Get(t, "Title"))).ToList());

    /// <summary>The core of the tab with this id.</summary>
    public CoreWebView2 Core(string tabId) => OnUi(() =>
    {
        object tab = Field<System.Collections.IEnumerable>("_tabs").Cast<object>().First(t => (string)Get(t, "Id") == tabId);
        return ((Microsoft.Web.WebView2.WinForms.WebView2)Get(tab, "View"))?.CoreWebView2;
    });

    /// <summary>Opens a card from the Home page and answers its tab's page once it has loaded.</summary>
    public async Task<CoreWebView2> Open(string toolId)
    {
        await Ok("openTool", toolId);
        CoreWebView2 core = null;
        await Until(() => Tabs().Any(t => t.Id == "tool-" + toolId) && (core = Core("tool-" + toolId)) != null && core.Source != "about:blank", "the tab of " + toolId);
        return core;
    }

    /// <summary>The checkout's root folder (where TinyShell.csproj is), above the test assembly.</summary>
    public static string RepoRoot()
    {
        var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "TinyShell.csproj"))) dir = dir.Parent;
        return dir?.FullName ?? throw new InvalidOperationException("TinyShell.csproj not found above the test assembly");
    }

    /// <summary>A TCP port free on 127.0.0.1 right now.</summary>
    public static int FreePort()
    {
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        int port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public static object Get(object o, string field) => o?.GetType().GetField(field)?.GetValue(o);

    /// <summary>Waits until the condition holds (checked on the UI thread), or fails after the timeout.</summary>
    public async Task Until(Func<bool> condition, string what, int ms = 10000)
    {
        var watch = System.Diagnostics.Stopwatch.StartNew();
        while (!OnUi(condition))
        {
            if (watch.ElapsedMilliseconds > ms) Assert.Fail("timed out waiting for " + what);
            await Task.Delay(50);
        }
    }

    /// <summary>The text of today's log file of this app.</summary>
    public string LogText()
    {
        string dir = Path.Combine(DataDir, "logs");
        return Directory.Exists(dir) ? string.Join("\n", Directory.GetFiles(dir).Select(f => File.ReadAllText(f))) : "";
    }

    /// <summary>Closes the window for real (as the tray's 退出) and waits for Main to return.</summary>
    public void Dispose()
    {
        if (Exited == null || Exited.IsCompleted) return;
        try
        {
            OnUi(() =>
            {
                typeof(ShellWindow).GetField("_reallyExit", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(Window, true);
                Window.Close();
            });
        }
        catch (InvalidOperationException) { }
        Exited.Wait(20000);
    }
}
