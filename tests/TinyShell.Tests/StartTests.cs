/*
 * Start and the shell window's own jobs, driven from the Home page as home.html drives them (and
 * from a tool tab's page where the bridge acts on the calling tab).
 */
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using TinyShell;
using Xunit;

/// <summary>
/// Each fact starts a shell through TestShell.Start and drives it with bridge calls. Calls made
/// from Home go through shell.Ok or shell.Error. Calls made from a tool page go through
/// PageSide.CallAsync, so the bridge acts on that page's tab. Private shell fields are read by
/// their names ("_active", "_splitTab", "_tray", "_tabBar" and others), so renaming any of them
/// breaks these facts.
/// </summary>
public class StartTests
{
    [Fact]
    public async Task StartShowsTheHomeTabFromTheEmbeddedWebApp()
    {
        // The anonymous object becomes the shell's configuration. Only the title is set here, and
        // later checks compare the window and tray text against it.
        using var shell = TestShell.Start(new { title = "测试工作台" });
        Assert.EndsWith("/home.html", shell.Home.Source);
        // LocalPath turns the file: URI of home.html into a file path, so the prefix check
        // compares two file paths and not a URI against a path.
        Assert.StartsWith(Path.Combine(TinyShell.ShellPaths.DataRoot, "web"), new Uri(shell.Home.Source).LocalPath);
        // The intro overlay runs at the first start of the day, then leaves the plain title.
        Assert.Equal("测试工作台 · 启动中", shell.OnUi(() => shell.Window.Text));
        // While the intro overlay runs, the window text carries a suffix. The fact waits until
        // only the configured title is left.
        await shell.Until(() => shell.Window.Text == "测试工作台", "the intro to end");
        // When the intro ends, the field holding its view goes back to null.
        Assert.Null(shell.Field<object>("_introView"));
        // intro.json keeps today's date as yyyy-MM-dd under LastShownDate. The same-day restart
        // below depends on this date to skip the intro.
        Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd"), (string)JObject.Parse(File.ReadAllText(Path.Combine(shell.DataDir, "intro.json")))["LastShownDate"]);
        Assert.Equal("1.8.0", (string)await shell.Ok("getVersion"));
        Assert.Contains("shell started", shell.LogText());
        // One Home tab, not closable, on the tab bar; the tray icon carries the title.
        var home = Assert.Single(shell.Tabs());
        // The kind is compared as its enum name. Packing the id and kind into one tuple makes a
        // single assertion cover both.
        Assert.Equal(("home", TabKind.Home.ToString()), (home.Id, home.Kind));
        // BarItems formats each item as "id:closable", so "home:False" means the Home tab has no
        // ×.
        Assert.Equal(new[] { "home:False" }, BarItems(shell));
        NotifyIcon tray = shell.Field<NotifyIcon>("_tray");
        Assert.True(shell.OnUi(() => tray.Visible));
        Assert.Equal("测试工作台", shell.OnUi(() => tray.Text));

        // Started again the same day (now without a tray): no intro, no tray icon.
        shell.Dispose();
        // The configuration is rewritten with the same name and with tray off. singleInstance is
        // off so the restart can run as a fresh instance instead of handing its request over. The
        // data folder and its intro.json carry over.
        File.WriteAllText(shell.ConfigPath, new JObject { ["name"] = shell.Name, ["title"] = "测试工作台", ["singleInstance"] = false, ["tray"] = false }.ToString());
        using var again = TestShell.Restart(shell.Name, shell.ConfigPath);
        // The window shows the plain title at once, with no suffix, because intro.json already
        // records today's date.
        Assert.Equal("测试工作台", again.OnUi(() => again.Window.Text));
        // With tray false, the tray field is never created and stays null.
        Assert.Null(again.Field<NotifyIcon>("_tray"));
    }

    [Fact]
    public async Task OpenToolOpensOneTabPerToolAndProfile()
    {
        using var shell = TestShell.Start(new { title = "T" });
        // When the profile equals the tool id, the tab id is "tool-" plus the tool id. The profile
        // then defaults to the tool id, so it is "notes" here.
        CoreWebView2 notes = await Open(shell, "tool-notes", "openTool", "notes");
        Assert.EndsWith("/notes.html", notes.Source);
        Assert.Equal("notes", notes.ProfileName);
        Assert.Equal("tool-notes", ActiveId(shell));
        // The window title is the active tab's title, then a middle dot, then the configured
        // title.
        await shell.Until(() => shell.Window.Text == "便签 · T", "the tool title in the window title");
        // The same tool and profile (any case) reuses the tab; another profile gets its own tab and session.
        await shell.Ok("openTool", "NOTES");
        Assert.Equal(2, shell.Tabs().Count);
        // A profile that differs from the tool id is appended to the tab id, which gives
        // "tool-notes-work". That tab gets a core of its own under profile "work".
        CoreWebView2 work = await Open(shell, "tool-notes-work", "openTool", "notes", "work");
        Assert.Equal("work", work.ProfileName);
        // toolShortcut n opens the n-th card (1-9).
        CoreWebView2 first = await Open(shell, "tool-excalidraw", "toolShortcut", 1);
        Assert.Equal("https://excalidraw.com/", first.Source);
        Assert.Equal("Online", shell.Tabs().Single(t => t.Id == "tool-excalidraw").Kind);
        // Index 0 lies outside the 1–9 range, so the bridge replies with an error instead of
        // opening anything.
        Assert.Contains("没有第 0 个工具", await shell.Error("toolShortcut", 0));
        Assert.Contains("没有这个工具", await shell.Error("openTool", "nope"));
        // Bar items appear in the order the tabs were opened. Only Home is not closable.
        Assert.Equal(new[] { "home:False", "tool-notes:True", "tool-notes-work:True", "tool-excalidraw:True" }, BarItems(shell));

        // The tab bar: a click on a tab selects it, a click on its × closes it.
        ClickBar(shell, 0, close: false);
        Assert.Equal("home", ActiveId(shell));
        // Index 2 is tool-notes-work in the bar order above. The click lands on its × and closes
        // that tab.
        ClickBar(shell, 2, close: true);
        Assert.DoesNotContain(shell.Tabs(), t => t.Id == "tool-notes-work");
    }

    [Fact]
    public async Task SplitShowsTheNewToolBesideTheActiveOne()
    {
        using var shell = TestShell.Start();
        // From Home there is nothing to split with: the tool is simply selected.
        await Open(shell, "tool-notes", "openTool", "notes", null, true);
        Assert.Equal("tool-notes", ActiveId(shell));
        // The split flag has no effect while Home is active, so no partner is recorded.
        Assert.Null(shell.Field<object>("_splitTab"));
        // From a tool tab the new tab becomes the partner on the right, the active one stays on the left.
        await Open(shell, "tool-lab", "openTool", "lab", null, true);
        Assert.Equal("tool-notes", ActiveId(shell));
        Assert.Equal("tool-lab", SplitId(shell));
        // The layout check is that both views are visible, notes starts at x = 0, and lab starts
        // past the right edge of notes.
        await shell.Until(() => View(shell, "tool-lab").Visible && View(shell, "tool-notes").Visible
            && View(shell, "tool-notes").Left == 0 && View(shell, "tool-lab").Left > View(shell, "tool-notes").Right, "the split layout");
        // Picking another tab leaves split mode; splitting with an open tab reuses it as the partner.
        await Open(shell, "tool-regex", "openTool", "regex");
        Assert.Null(shell.Field<object>("_splitTab"));
        Assert.False(shell.OnUi(() => View(shell, "tool-lab").Visible));
        // The notes tab is already open, so split mode reuses it as the partner instead of opening
        // a second notes tab.
        await shell.Ok("openTool", "notes", null, true);
        Assert.Equal(("tool-regex", "tool-notes"), (ActiveId(shell), SplitId(shell)));
        // Closing the active tab of a pair shows the partner alone.
        await PageSide.CallAsync(shell.Core("tool-regex"), "closeTab");
        Assert.Equal("tool-notes", ActiveId(shell));
        Assert.Null(shell.Field<object>("_splitTab"));
    }

    [Fact]
    public async Task NewToolSessionOpensTheToolUnderTheNextFreeProfile()
    {
        using var shell = TestShell.Start();
        // The reply gives the profile and tool it picked. The plain "notes" profile is the default
        // session, so the first extra session is "notes-s2".
        JToken s2 = await shell.Ok("newToolSession", "notes");
        Assert.Equal(("notes-s2", "notes"), ((string)s2["profile"], (string)s2["tool"]));
        // The tab id follows the tool-plus-profile pattern, so session s2 of notes is
        // "tool-notes-notes-s2".
        await shell.Until(() => CoreOf(shell, "tool-notes-notes-s2")?.ProfileName == "notes-s2", "the session tab");
        // The second call skips the profile now in use and answers "notes-s3".
        Assert.Equal("notes-s3", (string)(await shell.Ok("newToolSession", "notes"))["profile"]);
        await shell.Until(() => shell.Tabs().Any(t => t.Id == "tool-notes-notes-s3" && t.Profile == "notes-s3"), "the second session tab");
        Assert.Contains("没有这个工具", await shell.Error("newToolSession", "nope"));
    }

    [Fact]
    public async Task OpenDetachedShowsTheToolInAWindowOfItsOwn()
    {
        using var shell = TestShell.Start();
        await shell.Ok("openDetached", "notes");
        // Single checks that exactly one DetachedToolWindow is among the open forms after the
        // call.
        Form window = shell.OnUi(() => Application.OpenForms.Cast<Form>().Single(f => f is DetachedToolWindow));
        // The detached window's title is the tool name followed by a fixed suffix, not the shell
        // title.
        await shell.Until(() => window.Visible && window.Text == "便签 · 独立窗口", "the detached window on notes.html");
        // The core is found by the form that owns its control, which ties it to this detached
        // window and to no tab.
        CoreWebView2 core = CoreWebView2.Instances.Single(c => c.Owner.FindForm() == window);
        Assert.Equal("notes", core.ProfileName);
        Assert.EndsWith("/notes.html", core.Source);
        // A detached tool adds no tab, so Home is still the only tab.
        Assert.Single(shell.Tabs());
        shell.OnUi(() => window.Close());
        // Closing the window removes it from the shell's list of detached windows.
        Assert.Empty(shell.Field<System.Collections.IList>("_detached"));
        Assert.Contains("没有这个工具", await shell.Error("openDetached", "nope"));
    }

    [Fact]
    public async Task ToolPagesRenameCloseTheirTabAndGoHome()
    {
        using var shell = TestShell.Start(new { title = "T" });
        CoreWebView2 notes = await Open(shell, "tool-notes", "openTool", "notes");
        // The title is trimmed before it is stored, so the surrounding spaces are gone.
        await Ok(notes, "setTitle", "  我的便签 ");
        Assert.Equal("我的便签", Title(shell, "tool-notes"));
        await shell.Until(() => shell.Window.Text == "我的便签 · T", "the new tab title in the window title");
        // A title set by the user sticks; the page's own title no longer replaces it; blank is refused.
        notes.SetTitleFromPage("页面标题");
        Assert.Equal("我的便签", Title(shell, "tool-notes"));
        // PageSide.CallAsync is used directly here because the Ok helper would fail the fact on a
        // refused call. A title that is blank after trimming is answered with ok false.
        Assert.False((bool)(await PageSide.CallAsync(notes, "setTitle", " "))["ok"]);
        await Ok(notes, "setTitle", new string('长', 120));
        // A 120-character title is cut down to 90 characters.
        Assert.Equal(90, Title(shell, "tool-notes").Length);
        // Home keeps its title and cannot be closed.
        await shell.Ok("setTitle", "别的");
        await shell.Ok("closeTab");
        Assert.Equal("首页", Title(shell, "home"));

        // homeShortcut from a tool page selects Home. The window title then drops back to the
        // plain configured title.
        await Ok(notes, "homeShortcut");
        Assert.Equal("home", ActiveId(shell));
        Assert.Equal("T", shell.OnUi(() => shell.Window.Text));

        // Closing the active tab selects the neighbour that takes its place, or the one before it.
        await Open(shell, "tool-lab", "openTool", "lab");
        await Open(shell, "tool-regex", "openTool", "regex");
        await shell.Ok("openTool", "lab");
        // Lab sits at index 2. Once it is removed, regex moves into index 2 and is selected.
        await Ok(shell.Core("tool-lab"), "closeTab");
        Assert.Equal(new[] { "home", "tool-notes", "tool-regex" }, shell.Tabs().Select(t => t.Id));
        Assert.Equal("tool-regex", ActiveId(shell));
        // Regex is the last tab, so no tab moves into its place and the one before it, notes, is
        // selected.
        await Ok(shell.Core("tool-regex"), "closeTab");
        Assert.Equal("tool-notes", ActiveId(shell));
        // Closing the last tool tab leaves Home selected as the only bar item.
        await Ok(notes, "closeTab");
        Assert.Equal("home", ActiveId(shell));
        Assert.Equal(new[] { "home:False" }, BarItems(shell));
    }

    [Fact]
    public async Task AddressTabsOpenForHttpAndPopUpsOfOnlineTabs()
    {
        using var shell = TestShell.Start();
        // openUrl takes an address and a tab title. Address tabs are numbered from 1 with the
        // prefix "web-".
        CoreWebView2 web = await Open(shell, "web-1", "openUrl", "http://127.0.0.1:9/a", "甲");
        Assert.Equal("http://127.0.0.1:9/a", web.Source);
        var tab = shell.Tabs().Single(t => t.Id == "web-1");
        // An address tab is Online, has no tool id, uses the "home" profile and shows the title it
        // was given.
        Assert.Equal(("Online", (string)null, "home", "甲"), (tab.Kind, tab.ToolId, tab.Profile, tab.Title));
        // Only http and https are accepted, and a missing address gets its own error.
        Assert.Contains("只支持 http/https", await shell.Error("openUrl", "ftp://127.0.0.1/a"));
        Assert.Contains("需要一个链接", await shell.Error("openUrl"));

        // A pop-up of an online tool becomes a tab in the opener's session...
        CoreWebView2 regex = await Open(shell, "tool-regex", "openTool", "regex");
        // Handled true means the shell took over the pop-up. From an online tool it becomes the
        // next address tab, web-2.
        Assert.True(regex.RequestNewWindowFromPage("https://127.0.0.1:9/pop").Handled);
        await shell.Until(() => CoreOf(shell, "web-2")?.Source == "https://127.0.0.1:9/pop", "the pop-up tab");
        // The pop-up tab reuses the opener's profile, so it shares regex's session.
        Assert.Equal("regex", shell.Tabs().Single(t => t.Id == "web-2").Profile);
        // ...other schemes, and pop-ups of Home and local pages, go to the system browser, never a tab.
        CoreWebView2 notes = await Open(shell, "tool-notes", "openTool", "notes");
        // Three cases go outside: a non-http scheme from an online tool, an https pop-up from
        // Home, and an https pop-up from a local tool. Each is handled and logged as external.
        foreach (var (page, uri) in new[] { (regex, "ftp://127.0.0.1/f"), (shell.Home, "https://127.0.0.1:9/h"), (notes, "https://127.0.0.1:9/n") })
        {
            Assert.True(page.RequestNewWindowFromPage(uri).Handled);
            Assert.Contains("new window external: " + uri, shell.LogText());
        }
        // Only web-2 came from a pop-up, so the tabs are home, web-1, regex, web-2 and notes.
        Assert.Equal(5, shell.Tabs().Count);
    }

    [Fact]
    public async Task BlockedAddressesAreCancelledAndHandedToTheSystemBrowser()
    {
        using var shell = TestShell.Start();
        CoreWebView2 notes = await Open(shell, "tool-notes", "openTool", "notes");
        CoreWebView2 regex = await Open(shell, "tool-regex", "openTool", "regex");
        // The web root is the folder that holds home.html.
        string webRoot = Path.GetDirectoryName(new Uri(shell.Home.Source).LocalPath);
        // The file is written in a temporary folder, which lies outside the web root.
        string outside = Path.Combine(TestShell.Temp("outside"), "x.html");
        File.WriteAllText(outside, "<title>x</title>");
        string lab = new Uri(Path.Combine(webRoot, "lab.html")).AbsoluteUri;
        // Local and Home pages stay in the web root; online pages stay off file: addresses.
        foreach (var (page, kind, uri) in new[] {
            (notes, "Local", "https://127.0.0.1:9/x"), (notes, "Local", new Uri(outside).AbsoluteUri),
            (shell.Home, TabKind.Home.ToString(), "http://127.0.0.1:9/h"), (regex, "Online", lab) })
        {
            string before = page.Source;
            shell.OnUi(() => page.Navigate(uri));
            await shell.Until(() => shell.LogText().Contains("blocked navigation (" + kind + "): " + uri), "the block of " + uri);
            Assert.Equal(before, page.Source);
        }
        // The allowed cases are a local page moving to another file inside the root and an online
        // page moving to another https address.
        foreach (var (page, uri) in new[] { (notes, lab), (regex, "https://127.0.0.1:9/elsewhere") })
        {
            shell.OnUi(() => page.Navigate(uri));
            await shell.Until(() => page.Source == uri, "the navigation to " + uri);
        }
        // openExternal passes only http, https and mailto on.
        Assert.Contains("这个链接不被允许", await shell.Error("openExternal", "javascript:alert(1)"));
        Assert.Contains("需要一个链接", await shell.Error("openExternal"));
    }

    [Fact]
    public async Task OpenOnTheCommandLineOpensTheToolWithItsFile()
    {
        string file = Path.Combine(TestShell.Temp("file"), "note.txt");
        File.WriteAllText(file, "hello");
        // A null configuration keeps the defaults. The command-line arguments name the tool and
        // the file to hand it.
        using var shell = TestShell.Start(null, "--open", "notes", "--file", file);
        // The file reaches the page through an executed script that contains the marker and the
        // file path.
        await shell.Until(() => CoreOf(shell, "tool-notes")?.ExecutedScripts.Any(s => s.Contains("tinyshell-file") && s.Contains(file)) == true, "the file handed to notes");
        Assert.Equal("tool-notes", ActiveId(shell));
        Assert.Contains("file handoff: tool-notes <- " + file, shell.LogText());
        shell.Dispose();
        // Restarting with an unknown tool still starts the shell. The failure is only written to
        // the log.
        using var unknown = TestShell.Restart(shell.Name, shell.ConfigPath, "--open", "nope");
        await unknown.Until(() => unknown.LogText().Contains("ipc open: 找不到工具 nope"), "the unknown tool to be reported");
    }

    [Fact]
    public async Task ASecondStartHandsItsRequestToTheRunningShell()
    {
        // With singleInstance on, RunSecond's launch passes its request to this shell instead of
        // running on its own.
        using var shell = TestShell.Start(new { singleInstance = true });
        shell.OnUi(() => shell.Window.Hide());
        // The second launch exits with code 0. The running window, hidden on the line above, is
        // shown again.
        Assert.Equal(0, RunSecond(shell));
        await shell.Until(() => shell.Window.Visible, "show");
        Assert.Equal(0, RunSecond(shell, "--open", "notes"));
        await shell.Until(() => CoreOf(shell, "tool-notes")?.Source.EndsWith("/notes.html") == true, "open notes");
        string file = Path.Combine(TestShell.Temp("file"), "data.txt");
        File.WriteAllText(file, "x");
        Assert.Equal(0, RunSecond(shell, "--open", "lab", "--file", file));
        await shell.Until(() => CoreOf(shell, "tool-lab")?.ExecutedScripts.Any(s => s.Contains("tinyshell-file") && s.Contains(file)) == true, "openfile lab");
        // The forwarded requests only opened notes and lab, so there are three tabs: home, notes
        // and lab.
        Assert.Equal(3, shell.Tabs().Count);
        Assert.Contains("notified running instance: open notes", shell.LogText());
    }

    [Fact]
    public async Task TabsAndWindowBoundsComeBackAfterARestart()
    {
        // The shell is not declared with using, because it has to be disposed before Restart reads
        // the state it saved. The try/finally makes sure that disposal happens.
        var shell = TestShell.Start();
        try
        {
            await Open(shell, "tool-notes", "openTool", "notes");
            await Open(shell, "web-1", "openUrl", "http://127.0.0.1:9/r", "远程");
            await Open(shell, "tool-lab", "openTool", "lab");
            await Open(shell, "tool-notes-work", "openTool", "notes", "work");
            // Selecting lab last makes it the active tab that the restart has to bring back.
            await shell.Ok("openTool", "lab");
            shell.OnUi(() => shell.Window.Bounds = new System.Drawing.Rectangle(40, 50, 900, 640));
        }
        finally { shell.Dispose(); }
        // The window state file is written by the time Dispose returns.
        Assert.True(File.Exists(Path.Combine(shell.DataDir, "window.json")));

        using (var again = TestShell.Restart(shell.Name, shell.ConfigPath))
        {
            // The wait covers all five tabs plus the address tab's reload, since the address tab
            // comes back with its saved URL.
            await again.Until(() => again.Tabs().Count == 5 && CoreOf(again, "web-1")?.Source == "http://127.0.0.1:9/r", "the tabs to come back");
            Assert.Equal(new[] { "home", "tool-notes", "web-1", "tool-lab", "tool-notes-work" }, again.Tabs().Select(t => t.Id));
            // Index 4 is the second notes tab, and it keeps its "work" profile.
            Assert.Equal("work", again.Tabs()[4].Profile);
            Assert.Equal("tool-lab", ActiveId(again));
            Assert.Equal(new System.Drawing.Rectangle(40, 50, 900, 640), again.OnUi(() => again.Window.Bounds));
        }
        // With rememberTabs and rememberWindow off nothing comes back.
        File.WriteAllText(shell.ConfigPath, new JObject { ["name"] = shell.Name, ["singleInstance"] = false, ["rememberTabs"] = false, ["rememberWindow"] = false }.ToString());
        using var plain = TestShell.Restart(shell.Name, shell.ConfigPath);
        // There is no event that marks "nothing came back", so a fixed pause gives any restore a
        // chance to appear first.
        await Task.Delay(500);
        Assert.Single(plain.Tabs());
        Assert.NotEqual(new System.Drawing.Rectangle(40, 50, 900, 640), plain.OnUi(() => plain.Window.Bounds));
    }

    [Fact]
    public async Task VersionConfigToolAndFeatureStateDescribeTheShellAndTheCallingTab()
    {
        using var shell = TestShell.Start(new { title = "配置" });
        JToken config = await shell.Ok("getConfig");
        // The five built-in tools give toolCount 5. canResetTools is true while the tools come
        // from the built-in list.
        Assert.Equal((shell.Name, "配置", "1.8.0", shell.DataDir, 5, true, "内置工具列表"),
            ((string)config["name"], (string)config["title"], (string)config["version"], (string)config["dataDir"], (int)config["toolCount"], (bool)config["canResetTools"], (string)config["toolsSource"]));
        Assert.Equal(Path.GetDirectoryName(new Uri(shell.Home.Source).LocalPath), (string)config["webRoot"]);
        // Called from Home, getTool describes Home itself.
        JToken home = await shell.Ok("getTool");
        Assert.Equal(("home", "home"), ((string)home["id"], (string)home["kind"]));

        CoreWebView2 notes = await Open(shell, "tool-notes", "openTool", "notes");
        // From a tool page, getTool describes that tool with kind "local" and its badge.
        JToken tool = await Ok(notes, "getTool");
        Assert.Equal(("notes", "便签", "local", "本地"), ((string)tool["id"], (string)tool["name"], (string)tool["kind"], (string)tool["badge"]));
        Assert.Equal("notes", (string)(await Ok(notes, "getConfig"))["activeTool"]);
        // For an address tab, the id is the tab id, the name is the tab's title and the kind is
        // "online".
        JToken web = await Ok(await Open(shell, "web-1", "openUrl", "https://127.0.0.1:9/w", "网"), "getTool");
        Assert.Equal(("web-1", "网", "online"), ((string)web["id"], (string)web["name"], (string)web["kind"]));

        await shell.Ok("openTool", "regex");
        JToken state = await shell.Ok("getFeatureState");
        Assert.True((bool)state["clipboardCapture"]);
        Assert.Equal("regex", (string)state["activeTool"]);
        // Recent tools are listed newest first, regex before notes. The address tab is not a tool,
        // so it does not appear.
        Assert.Equal(new[] { "regex", "notes" }, state["recent"].ToObject<string[]>());
        Assert.Equal(shell.DataDir, (string)state["dataDir"]);
    }

    [Fact]
    public async Task WindowCommandsMinimizeMaximizePinReloadAndQuit()
    {
        using var shell = TestShell.Start();
        // StateAfter answers the state the call set, read while the reply is being posted.
        Assert.Equal(FormWindowState.Minimized, await StateAfter(shell, "minimize"));
        Assert.Equal(FormWindowState.Maximized, await StateAfter(shell, "toggleMaximize"));
        await shell.Ok("setAlwaysOnTop", true);
        Assert.True(shell.OnUi(() => shell.Window.TopMost));
        // A non-boolean argument is refused, and TopMost keeps its earlier value.
        Assert.Contains("需要一个布尔值", await shell.Error("setAlwaysOnTop", "yes"));
        Assert.True(shell.OnUi(() => shell.Window.TopMost));
        int loads = 0;
        // Counting starts only after the handler is added, so the earlier load of Home is not
        // counted.
        shell.Home.NavigationCompleted += (_, _) => loads++;
        await shell.Ok("reload");
        await shell.Until(() => loads == 1, "the home page to reload");
        await shell.Ok("quit");
        // quit ends the shell with exit code 0.
        Assert.Equal(0, await shell.Exited);

        // With resizable false, toggleMaximize replies with an error.
        using var fixedSize = TestShell.Start(new { resizable = false });
        Assert.Contains("不可缩放", await fixedSize.Error("toggleMaximize"));
    }

    [Fact]
    public async Task TrayMenuItemsDoTheirJobs()
    {
        using var shell = TestShell.Start(new { title = "托盘" });
        ToolStripMenuItem toggle = shell.Field<ToolStripMenuItem>("_trayToggleItem"), startup = shell.Field<ToolStripMenuItem>("_trayStartupItem");
        // The toggle item hides the window, and its text switches to the show label. The next
        // click reverses both.
        shell.OnUi(() => toggle.PerformClick());
        Assert.Equal((false, "显示窗口"), shell.OnUi(() => (shell.Window.Visible, toggle.Text)));
        shell.OnUi(() => toggle.PerformClick());
        Assert.Equal((true, "隐藏窗口"), shell.OnUi(() => (shell.Window.Visible, toggle.Text)));

        // This is the per-user Run key. The startup item writes or removes a value there named
        // after the shell.
        const string run = @"Software\Microsoft\Windows\CurrentVersion\Run";
        try
        {
            Assert.False(shell.OnUi(() => startup.Checked));
            shell.OnUi(() => startup.PerformClick());
            Assert.True(shell.OnUi(() => startup.Checked));
            // Checking the item writes a non-empty value under the shell's name.
            using (var key = Registry.CurrentUser.OpenSubKey(run)) Assert.False(string.IsNullOrEmpty(key?.GetValue(shell.Name) as string));
            shell.OnUi(() => startup.PerformClick());
            Assert.False(shell.OnUi(() => startup.Checked));
            // Unchecking it removes the value. The finally block below deletes it anyway, so the
            // key is left clean.
            using (var key = Registry.CurrentUser.OpenSubKey(run)) Assert.Null(key?.GetValue(shell.Name));
        }
        finally { using (var key = Registry.CurrentUser.OpenSubKey(run, true)) key?.DeleteValue(shell.Name, false); }

        // Edit writes the data folder's tools.json first (no editor under Mono); reload picks up its edits.
        string tools = Path.Combine(shell.DataDir, "tools.json");
        // Menu items are found by their text. The edit item writes tools.json into the data
        // folder.
        Click(shell, "编辑工具列表文件");
        JObject list = JObject.Parse(File.ReadAllText(tools));
        ((JArray)list["tools"]).Add(new JObject { ["id"] = "extra", ["name"] = "额外", ["path"] = "notes.html" });
        File.WriteAllText(tools, list.ToString());
        // An edit to the file has no effect until the list is reloaded.
        Assert.Contains("没有这个工具", await shell.Error("openTool", "extra"));
        int loads = 0;
        shell.Home.NavigationCompleted += (_, _) => loads++;
        // The reload item picks up the added entry, so toolCount goes from 5 to 6, and Home
        // reloads once.
        Click(shell, "重新加载工具列表");
        await shell.Ok("openTool", "extra");
        Assert.Equal(6, (int)(await shell.Ok("getConfig"))["toolCount"]);
        await shell.Until(() => loads == 1, "the home page to reload");

        Click(shell, "下载中心");
        // The download center item shows its form.
        Assert.True(shell.OnUi(() => shell.Field<DownloadCenterForm>("_downloadForm").Visible));
        foreach (var (item, text) in new[] { ("检查更新", "还没有配置更新地址"), ("关于", "版本：1.8.0") })
        {
            // Each item opens a message box. The Dialogs.Answer scope answers it with OK and
            // records its text.
            using var dialog = Dialogs.Answer(shell, "OK");
            Click(shell, item);
            await dialog.Done;
            Assert.Contains(text, dialog.Texts.Single());
        }
        // The exit item ends the shell with exit code 0.
        Click(shell, "退出");
        Assert.Equal(0, await shell.Exited);
    }

    [Fact]
    public async Task ChangedWebFilesReloadTheLocalTabsOnce()
    {
        using var shell = TestShell.Start();
        CoreWebView2 notes = await Open(shell, "tool-notes", "openTool", "notes");
        CoreWebView2 web = await Open(shell, "web-1", "openUrl", "http://127.0.0.1:9/o");
        // The counters are incremented by NavigationCompleted handlers, and each one counts one
        // kind of tab.
        int local = 0, home = 0, online = 0;
        notes.NavigationCompleted += (_, _) => local++;
        shell.Home.NavigationCompleted += (_, _) => home++;
        web.NavigationCompleted += (_, _) => online++;
        // A new GUID makes the file name unique, and putting the file in the web root makes the
        // watcher see it.
        string file = Path.Combine(Path.GetDirectoryName(new Uri(shell.Home.Source).LocalPath), "hot-" + Guid.NewGuid().ToString("N") + ".txt");
        try
        {
            // A burst of saves makes one reload.
            for (int i = 0; i < 3; i++) { File.WriteAllText(file, "v" + i); await Task.Delay(60); }
            // Three writes 60 ms apart form one burst.
            await shell.Until(() => local >= 1 && home >= 1, "the local tabs to reload");
            // The extra second leaves time for a second reload to show up before the counts are
            // checked.
            await Task.Delay(1000);
            // Each local page and Home reloads exactly once, and the online tab never reloads.
            Assert.Equal((1, 1, 0), shell.OnUi(() => (local, home, online)));
            Assert.Contains("hot reload", shell.LogText());
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public async Task ClipboardCaptureOffersANewAddressOnceWhenOn()
    {
        using var shell = TestShell.Start();
        const string url = "https://127.0.0.1:9/clip";
        // The reply echoes the new state.
        Assert.False((bool)(await shell.Ok("setClipboardCapture", false))["clipboardCapture"]);
        Assert.False((bool)(await shell.Ok("getFeatureState"))["clipboardCapture"]);
        // A string such as "on" is refused because the call expects a boolean.
        Assert.Contains("需要布尔值", await shell.Error("setClipboardCapture", "on"));
        shell.OnUi(() => Clipboard.SetText(url));
        // The private capture method is invoked directly. With capture off, no address is
        // recorded.
        shell.Invoke("CaptureClipboardUrl");
        Assert.Null(Ui(shell).LastClipboardUrl);

        Assert.True((bool)(await shell.Ok("setClipboardCapture", true))["clipboardCapture"]);
        // With capture on, the address is offered in a dialog. Answering OK opens it.
        using (var prompt = Dialogs.Answer(shell, "OK"))
        {
            shell.Invoke("CaptureClipboardUrl");
            await prompt.Done;
        }
        await shell.Until(() => CoreOf(shell, "web-1")?.Source == url, "the prompted address to open");
        // A captured address opens under the "default" profile. An address opened from Home
        // through openUrl uses "home" instead.
        Assert.Equal("default", shell.Tabs().Single(t => t.Id == "web-1").Profile);
        Assert.Equal(url, Ui(shell).LastClipboardUrl);
        // The same address is not offered again.
        shell.Invoke("CaptureClipboardUrl");
        await Task.Delay(300);
        // The same address is not offered a second time, so the count stays at two: Home plus
        // web-1.
        Assert.Equal(2, shell.Tabs().Count);
    }

    [Fact]
    public async Task TheConfiguredHotkeyRegistersAndTogglesTheWindow()
    {
        using var shell = TestShell.Start(new { hotkey = "Ctrl+Alt+K" });
        // The hotkey registration is confirmed only through the log line.
        await shell.Until(() => shell.LogText().Contains("hotkey registered: Ctrl+Alt+K"), "the hotkey to register");
        // Hotkey id 2 leaves the window visible.
        Hotkey(shell, 2);
        Assert.True(shell.OnUi(() => shell.Window.Visible));
        // Hotkey id 1 toggles the window, hiding it here and showing it again on the next press.
        Hotkey(shell, 1);
        Assert.False(shell.OnUi(() => shell.Window.Visible));
        Hotkey(shell, 1);
        Assert.True(shell.OnUi(() => shell.Window.Visible));
    }

    // ---- helpers ----

    /// <summary>Makes the call from Home and waits for the tab with this id to load; answers its core.</summary>
    private static async Task<CoreWebView2> Open(TestShell shell, string tabId, string method, params object[] args)
    {
        // The call is made from Home's bridge, and the reply has to be ok.
        await shell.Ok(method, args);
        // The pattern binds c only when the tab exists. The wait then goes on until its core has
        // left about:blank.
        await shell.Until(() => CoreOf(shell, tabId) is CoreWebView2 c && c.Source != "about:blank", tabId + " to load");
        return shell.Core(tabId);
    }

    private static async Task<JToken> Ok(CoreWebView2 page, string method, params object[] args)
    {
        // A call from the given page's side. The error text is put into the failure message, and
        // the result part of the reply is returned.
        JObject reply = await PageSide.CallAsync(page, method, args);
        Assert.True((bool)reply["ok"], method + ": " + reply["error"]);
        return reply["result"];
    }

    /// <summary>The core of the tab with this id, or null while there is no such tab.</summary>
    private static CoreWebView2 CoreOf(TestShell shell, string id) => shell.Tabs().Any(t => t.Id == id) ? shell.Core(id) : null;

    /// <summary>
    /// The active tab object is read from a private field, and its Id is read through
    /// TestShell.Get.
    /// </summary>
    private static string ActiveId(TestShell shell) => (string)TestShell.Get(shell.Field<object>("_active"), "Id");

    /// <summary>
    /// The split partner is read the same way and is null outside split mode.
    /// </summary>
    private static string SplitId(TestShell shell) => (string)TestShell.Get(shell.Field<object>("_splitTab"), "Id");

    private static string Title(TestShell shell, string id) => shell.Tabs().Single(t => t.Id == id).Title;

    /// <summary>
    /// This is the control that hosts the tab's core. Its Left, Right and Visible show the layout.
    /// </summary>
    private static Control View(TestShell shell, string id) => shell.Core(id).Owner;

    /// <summary>Makes the call from Home; answers the window state it set, read as the reply goes out. Under Xvfb
    /// no window manager carries the state out and Mono's getter asks the X server, so Mono's field is read
    /// (and a toggleMaximize back to Normal cannot be seen here).</summary>
    private static async Task<FormWindowState> StateAfter(TestShell shell, string method)
    {
        // The value -1 is not a real window state. It is still returned if no message is posted
        // during the call.
        var state = (FormWindowState)(-1);
        void Read(string _) => state = (FormWindowState)typeof(Form).GetField("window_state", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(shell.Window);
        // The handler is added before the call and removed in finally, so it cannot stay attached
        // to Home.
        shell.Home.MessagePosted += Read;
        try { await shell.Ok(method); }
        finally { shell.Home.MessagePosted -= Read; }
        return state;
    }

    private static UiSettings Ui(TestShell shell) => shell.Field<UiSettings>("_ui");

    /// <summary>
    /// The tab bar control, taken from a private field.
    /// </summary>
    private static Control Bar(TestShell shell) => shell.Field<Control>("_tabBar");

    /// <summary>The tab bar's items as "id:closable".</summary>
    private static string[] BarItems(TestShell shell) => shell.OnUi(() =>
        ((System.Collections.IEnumerable)Bar(shell).GetType().GetField("_items", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Bar(shell)))
            .Cast<TabStripItem>().Select(i => i.Id + ":" + i.Closable).ToArray());

    /// <summary>A left click on the tab bar's tab at this index, on its body or on its ×.</summary>
    private static void ClickBar(TestShell shell, int index, bool close) => shell.OnUi(() =>
    {
        // The bar is driven through its private methods, not through real mouse input.
        Control bar = Bar(shell);
        // Static is included in the flags because CloseBounds is invoked without an instance.
        var flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic;
        // TabBounds gives the rectangle of the tab at this index.
        var tab = (System.Drawing.Rectangle)bar.GetType().GetMethod("TabBounds", flags).Invoke(bar, new object[] { index });
        // For the body, a 2×2 box sits 2 px inside the tab's top-left corner, away from the ×. For
        // a tab at (0,0) the click lands at (3,3).
        var x = close ? (System.Drawing.Rectangle)bar.GetType().GetMethod("CloseBounds", flags).Invoke(null, new object[] { tab }) : new System.Drawing.Rectangle(tab.Left + 2, tab.Top + 2, 2, 2);
        // OnMouseUp is invoked at the centre of the chosen box, with one left click.
        bar.GetType().GetMethod("OnMouseUp", flags).Invoke(bar, new object[] { new MouseEventArgs(MouseButtons.Left, 1, x.Left + x.Width / 2, x.Top + x.Height / 2, 0) });
    });

    /// <summary>
    /// Single fails when no tray menu item, or more than one, has this text.
    /// </summary>
    private static void Click(TestShell shell, string text) => shell.OnUi(() =>
        shell.Field<NotifyIcon>("_tray").ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == text).PerformClick());

    /// <summary>Sends WM_HOTKEY with this hotkey id to the window.</summary>
    private static void Hotkey(TestShell shell, int id) => shell.OnUi(() =>
    {
        // 0x0312 is the message id of WM_HOTKEY, and wParam carries the hotkey id.
        var message = Message.Create(shell.Window.Handle, 0x0312, (IntPtr)id, IntPtr.Zero);
        // WndProc is called directly through reflection, so no message loop has to deliver the
        // message.
        typeof(Form).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(shell.Window, new object[] { message });
    });

    /// <summary>Runs Program.Main again with the shell's app.json, as a second launch does; answers its exit code.</summary>
    private static int RunSecond(TestShell shell, params string[] args)
    {
        // The exit code stays -1 if the entry point never returns a value.
        int code = -1;
        // The entry point gets "--config" and the shell's file, followed by the extra arguments.
        var thread = new System.Threading.Thread(() => code = (int)Assembly.Load("TinyShell").EntryPoint.Invoke(null, new object[] { new[] { "--config", shell.ConfigPath }.Concat(args).ToArray() }));
        // The thread runs in a single-threaded apartment, as WinForms needs.
        thread.SetApartmentState(System.Threading.ApartmentState.STA);
        thread.Start();
        // The launch has 20 seconds to return before the fact fails.
        Assert.True(thread.Join(20000), "the second start did not return");
        return code;
    }
}
