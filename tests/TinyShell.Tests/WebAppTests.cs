/*
 * The web app the shell loads: packed and embedded by the build, extracted by the
 * program, with its data files, and every bridge method its pages call present in the bridge.
 */
using System.Text.RegularExpressions;
using TinyShell;
using Xunit;

public class WebAppTests
{
    /// <summary>
    /// Resolves the web root the way a plain launch would, with a null config path and an empty
    /// argument list.
    /// </summary>
    private static string WebRoot() => ShellPaths.ResolveWebRoot(AppConfig.Load(null), LaunchOptions.Parse(new string[0])).Root;

    [Fact]
    public async Task TheExtractedWebAppHoldsTheFindBarAndTheNpmReadability()
    {
        using var shell = TestShell.Start();
        // Asks the running shell for its web root over the bridge, so the checks cover the folder
        // the program extracted rather than the source tree.
        string root = (string)(await shell.Ok("getConfig"))["webRoot"];
        foreach (string page in new[] { "home.html", "lab.html", "intro.html", "store.json", "scenes.json", "assets/FindBar.js" })
            Assert.True(File.Exists(Path.Combine(root, page)), page);
        // The extracted Readability.js must have the same text as the npm package copy.
        Assert.Equal(File.ReadAllText(Path.Combine(TestShell.RepoRoot(), "node_modules", "@mozilla", "readability", "Readability.js")),
                     File.ReadAllText(Path.Combine(root, "assets", "Readability.js")));
    }

    [Fact]
    public void TheCatalogsLoadWithTheirCardsAndItems()
    {
        ToolCatalog tools = ToolCatalog.Load(null);
        // A null path yields the built-in catalog, which reports this marker as its source.
        Assert.Equal("(内置)", tools.SourcePath);
        Assert.Equal(new[] { "excalidraw", "translator", "regex", "notes", "lab" }, tools.Tools.Select(t => t.Id));
        Assert.Equal(new[] { "常用", "开发" }, tools.Spaces.Select(s => s.Name));
        string root = WebRoot();
        // Online tools are skipped, so only local tool paths must exist under the web root.
        foreach (var local in tools.Tools.Where(t => !t.IsOnline)) Assert.True(File.Exists(Path.Combine(root, local.Path)), local.Path);
        Assert.All(tools.Tools, t => Assert.Contains(t.Group, tools.Spaces.Select(s => s.Name)));

        DiscoveryCatalog discovery = DiscoveryCatalog.Load(root);
        Assert.Equal(6, discovery.Items.Count);
        // Each discovery item needs an absolute https URL; its id is the failure message.
        Assert.All(discovery.Items, i => Assert.True(Uri.TryCreate(i.Url, UriKind.Absolute, out var u) && u.Scheme == "https", i.Id));
        Assert.Equal(new[] { "writing", "debug", "meeting" }, discovery.Scenes.Select(s => s.Id));
        Assert.All(discovery.Scenes.SelectMany(s => s.ToolIds), id => Assert.Contains(id, tools.Tools.Select(t => t.Id)));
    }

    [Fact]
    public void EveryBridgeMethodThePagesCallIsInTheBridge()
    {
        string repo = TestShell.RepoRoot();
        // Reads case labels from the bridge source text, so any `case "name":` in that file
        // counts, even outside the dispatch switch.
        var cases = new HashSet<string>(Regex.Matches(File.ReadAllText(Path.Combine(repo, "src", "ShellWindow.Bridge.cs")), "case \"(\\w+)\":").Cast<Match>().Select(m => m.Groups[1].Value));
        foreach (string page in new[] { "home.html", "lab.html" })
        {
            // Only literal names in `tiny.call('x'` or `tiny.call("x"` are found; names built at
            // run time are missed.
            var called = Regex.Matches(File.ReadAllText(Path.Combine(repo, "web", page)), "tiny\\.call\\(\\s*['\"](\\w+)['\"]").Cast<Match>().Select(m => m.Groups[1].Value).Distinct().ToList();
            // Keeps the next check from passing on an empty match.
            Assert.NotEmpty(called);
            Assert.Empty(called.Where(name => !cases.Contains(name)));
        }
    }
}
