/*
 * The card, space, workspace, package, discovery, offline, unread, permission, download and file
 * hand-off jobs, driven from the Home page through the bridge as home.html drives them,
 * and from a tool tab's page where the job belongs to that tab. Pages on 127.0.0.1 come from
 * LocalServer. The default cards: excalidraw, translator, regex (online), notes, lab (local).
 */
using System.Collections.Concurrent;
using System.Drawing;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json.Linq;
using TinyShell;
using Xunit;

public class CardTests
{
    [Fact]
    public async Task CardsAreCreatedEditedAndReset()
    {
        using var shell = TestShell.Start();
        var ids = (await shell.Ok("listTools")).Select(t => (string)t["id"]).ToList();
        Assert.Equal(new[] { "excalidraw", "translator", "regex", "notes", "lab" }, ids);

        var made = await shell.Ok("saveTool", new JObject { ["name"] = "Wiki", ["kind"] = "online", ["location"] = "https://wiki.example/start",
            ["color"] = "#112233", ["zoom"] = "1.234", ["space"] = "资料", ["description"] = "百科" });
        Assert.True((bool)made["created"]);
        JToken card = made["tools"].Single(t => (string)t["id"] == "Wiki");
        Assert.Equal(("https://wiki.example/start", "#112233", 1.23, "资料"), ((string)card["location"], (string)card["colorValue"], (double)card["zoom"], (string)card["group"]));
        Assert.Contains("资料", (await shell.Ok("listSpaces"))["spaces"].Select(s => (string)s["name"]));

        var edited = await shell.Ok("saveTool", new JObject { ["id"] = "Wiki", ["name"] = "维基", ["kind"] = "local", ["location"] = "notes.html" });
        Assert.False((bool)edited["created"]);
        card = edited["tools"].Single(t => (string)t["id"] == "Wiki");
        Assert.Equal(("维基", "local", "notes.html", "资料"), ((string)card["name"], (string)card["kind"], (string)card["location"], (string)card["group"]));
        Assert.Contains("\"维基\"", File.ReadAllText(Path.Combine(shell.DataDir, "tools.json")));

        await shell.Ok("resetTools");
        Assert.False(File.Exists(Path.Combine(shell.DataDir, "tools.json")));
        Assert.DoesNotContain("Wiki", (await shell.Ok("listTools")).Select(t => (string)t["id"]));
    }

    [Fact]
    public async Task BadCardsAreRefusedAndNothingIsSaved()
    {
        using var shell = TestShell.Start();
        JObject Card(string name, string kind, string location, string color = "", string zoom = "") =>
            new JObject { ["name"] = name, ["kind"] = kind, ["location"] = location, ["color"] = color, ["zoom"] = zoom };
        Assert.Equal("卡片名称不能为空", await shell.Error("saveTool", Card("  ", "online", "https://a.example/")));
        Assert.Equal("颜色必须是 #RRGGBB 格式", await shell.Error("saveTool", Card("A", "online", "https://a.example/", "#fff")));
        Assert.Equal("缩放范围是 0.5 到 2.0", await shell.Error("saveTool", Card("A", "online", "https://a.example/", zoom: "2.01")));
        Assert.Equal("在线网站必须填 http:// 或 https:// 地址", await shell.Error("saveTool", Card("A", "online", "ftp://a.example/")));
        Assert.Equal("本地页面必须使用网页目录内的相对路径", await shell.Error("saveTool", Card("A", "local", "../secret.html")));
        Assert.Equal("本地页面不存在：missing.html", await shell.Error("saveTool", Card("A", "local", "missing.html")));
        Assert.Equal("要编辑的卡片不存在，可能已被删除", await shell.Error("saveTool", new JObject(Card("A", "online", "https://a.example/")) { ["id"] = "nope" }));
        Assert.False(File.Exists(Path.Combine(shell.DataDir, "tools.json")));
        Assert.Equal(5, (await shell.Ok("listTools")).Count());
    }

    [Fact]
    public async Task DeletingACardClosesItsTabs()
    {
        using var shell = TestShell.Start();
        CoreWebView2 core = await shell.Open("notes");
        var result = await shell.Ok("deleteTool", "notes");
        Assert.DoesNotContain("notes", result["tools"].Select(t => (string)t["id"]));
        Assert.Equal(new[] { "home" }, shell.Tabs().Select(t => t.Id));
        Assert.DoesNotContain(core, CoreWebView2.Instances);
        Assert.Equal("要删除的卡片不存在", await shell.Error("deleteTool", "notes"));
    }

    [Fact]
    public async Task AToolsFileFromTheCommandLineIsEditedInPlaceAndCannotBeReset()
    {
        string tools = Path.Combine(TestShell.Temp("tools"), "tools.json");
        File.WriteAllText(tools, "{\"tools\":[{\"id\":\"one\",\"name\":\"One\",\"url\":\"https://one.example/\"}]}");
        using var shell = TestShell.Start(null, "--tools", tools);
        Assert.DoesNotContain("lab", File.ReadAllText(tools));
        Assert.Equal("当前使用 --tools 指定的外部工具列表，不能在这里恢复默认", await shell.Error("resetTools"));
        await shell.Ok("setPinned", "one", true);
        Assert.Contains("\"pinned\": true", File.ReadAllText(tools));
        Assert.False(File.Exists(Path.Combine(shell.DataDir, "tools.json")));
        // The tray's 重新加载工具 picks up a file edited by hand.
        File.WriteAllText(tools, "{\"tools\":[{\"id\":\"two\",\"name\":\"Two\",\"url\":\"https://two.example/\"}]}");
        shell.Invoke("ReloadTools");
        Assert.Equal(new[] { "two" }, (await shell.Ok("listTools")).Select(t => (string)t["id"]));
    }

    [Fact]
    public async Task CardsArePinnedGroupedAndReordered()
    {
        using var shell = TestShell.Start();
        await shell.Ok("setPinned", "regex", true);
        await shell.Ok("setToolGroup", "regex", "  Work   Tools ");
        // Only the slots of the listed cards change: excalidraw and translator swap places.
        var tools = await shell.Ok("reorderTools", (object)new[] { "translator", "excalidraw" });
        Assert.Equal(new[] { "regex", "translator", "excalidraw", "notes", "lab" }, tools["tools"].Select(t => (string)t["id"]));
        JToken regex = tools["tools"][0];
        Assert.Equal((true, "Work Tools"), ((bool)regex["pinned"], (string)regex["group"]));
        Assert.Equal("分组名称不能超过 20 个字符", await shell.Error("setToolGroup", "regex", new string('x', 21)));
        await shell.Ok("setPinned", "regex", false);
        Assert.Equal("translator", (string)(await shell.Ok("listTools"))[0]["id"]);
    }

    [Fact]
    public async Task SpacesAreRenamedWithTheirCardsReorderedAndDeleted()
    {
        using var shell = TestShell.Start();
        var spaces = await shell.Ok("listSpaces");
        Assert.Equal(new[] { "常用:3", "开发:2" }, spaces["spaces"].Select(s => s["name"] + ":" + s["count"]));
        Assert.Equal(0, (int)spaces["loose"]);

        var renamed = await shell.Ok("saveSpace", new JObject { ["oldName"] = "开发", ["name"] = "编程", ["color"] = "#123456" });
        Assert.Equal(new[] { "常用:3", "编程:2" }, renamed["spaces"].Select(s => s["name"] + ":" + s["count"]));
        Assert.Equal("编程", (string)renamed["tools"].Single(t => (string)t["id"] == "lab")["group"]);
        Assert.Equal("已经有同名空间", await shell.Error("saveSpace", new JObject { ["oldName"] = "编程", ["name"] = "常用" }));

        var ordered = await shell.Ok("reorderSpaces", (object)new[] { "编程", "nope" });
        Assert.Equal(new[] { "编程", "常用" }, ordered["spaces"].Select(s => (string)s["name"]));

        var deleted = await shell.Ok("deleteSpace", "常用");
        Assert.Equal(new[] { "编程" }, deleted["spaces"].Select(s => (string)s["name"]));
        Assert.Equal(3, (int)deleted["loose"]);
        Assert.Equal("空间不存在，可能已被删除", await shell.Error("deleteSpace", "常用"));
    }

    [Fact]
    public async Task ProbeUrlReadsTitleDescriptionAndIcon()
    {
        using var server = new LocalServer();
        server.Routes["/page"] = (200, "<html><head><title> Demo &amp; Page </title><meta property='og:description' content='A  demo'>" +
                                       "<link href=\"/static/i.png\" rel=\"shortcut icon\"></head><body></body></html>");
        server.Routes["/bare"] = (200, "<title>Bare</title>");
        using var shell = TestShell.Start();
        var page = await shell.Ok("probeUrl", server.Url + "page");
        Assert.Equal(("Demo & Page", "A demo", server.Url + "static/i.png"), ((string)page["title"], (string)page["description"], (string)page["icon"]));
        var bare = await shell.Ok("probeUrl", server.Url + "bare");
        Assert.Equal(("Bare", "", server.Url + "favicon.ico"), ((string)bare["title"], (string)bare["description"], (string)bare["icon"]));
        Assert.Equal("网页返回 404 Not Found", await shell.Error("probeUrl", server.Url + "missing"));
        Assert.Equal("只支持 http:// 或 https:// 地址", await shell.Error("probeUrl", "ftp://a.example/"));
    }

    [Fact]
    public async Task QrImagesDecodeToTheAddressAndTheCard()
    {
        using var shell = TestShell.Start();
        Assert.Equal("https://excalidraw.com/", Decode((await shell.Ok("toolQr", "excalidraw"))["image"]));
        var card = JObject.Parse(Decode((await shell.Ok("shareQr", "notes"))["image"]));
        Assert.Equal(("便签", "notes", "notes.html"), ((string)card["name"], (string)card["tools"][0]["id"], (string)card["tools"][0]["path"]));
        Assert.Equal("本地页面没有可以分享的网址", await shell.Error("toolQr", "notes"));
    }

    [Fact]
    public async Task CheckToolsReportsOkAuthAndDown()
    {
        using var server = new LocalServer();
        server.Routes["/ok"] = (200, "fine");
        server.Routes["/login"] = (401, "who");
        using var shell = TestShell.Start();
        var targets = new Dictionary<string, string>
        {
            ["ok"] = server.Url + "ok", ["login"] = server.Url + "login",
            ["gone"] = server.Url + "gone", ["closed"] = "http://127.0.0.1:" + TestShell.FreePort() + "/"
        };
        foreach (var t in targets)
            await shell.Ok("saveTool", new JObject { ["name"] = t.Key, ["kind"] = "online", ["location"] = t.Value });
        var report = (await shell.Ok("checkTools", (object)targets.Keys.ToArray())).ToDictionary(r => (string)r["id"]);
        Assert.Equal(4, report.Count);
        Assert.Equal(("ok", 200), ((string)report["ok"]["status"], (int)report["ok"]["code"]));
        Assert.Equal(("auth", 401), ((string)report["login"]["status"], (int)report["login"]["code"]));
        Assert.Equal(("down", 404), ((string)report["gone"]["status"], (int)report["gone"]["code"]));
        Assert.Equal(("down", 0), ((string)report["closed"]["status"], (int)report["closed"]["code"]));
        Assert.NotEqual("", (string)report["closed"]["error"]);
    }

    [Fact]
    public async Task AStoreItemBecomesAnInstalledOnlineCard()
    {
        using var shell = TestShell.Start();
        var store = await shell.Ok("listStore");
        Assert.False((bool)store["items"].Single(i => (string)i["id"] == "photopea")["installed"]);
        var result = await shell.Ok("installStoreItem", "photopea");
        Assert.Equal("photopea", (string)result["id"]);
        Assert.True((bool)result["store"]["items"].Single(i => (string)i["id"] == "photopea")["installed"]);
        JToken card = (await shell.Ok("listTools")).Single(t => (string)t["id"] == "photopea");
        Assert.Equal(("Photopea", "online", "https://www.photopea.com/"), ((string)card["name"], (string)card["kind"], (string)card["location"]));
        Assert.Equal("没有这个精选项目：nope", await shell.Error("installStoreItem", "nope"));
    }

    [Fact]
    public async Task AScenesToolsOpenAsTabsAndMissingOnesAreReported()
    {
        using var shell = TestShell.Start();
        JToken writing = (await shell.Ok("listScenes")).Single(s => (string)s["id"] == "writing");
        Assert.Equal(new[] { "notes", "translator" }, writing["tools"].Select(t => (string)t["id"]));
        var opened = await shell.Ok("openScene", "writing");
        Assert.Equal(new[] { "notes", "translator" }, opened["opened"].Select(t => (string)t));
        await shell.Until(() => shell.Tabs().Count == 3, "the scene's tabs");
        Assert.Equal(new[] { "home", "tool-notes", "tool-translator" }, shell.Tabs().Select(t => t.Id));

        await shell.Ok("deleteTool", "regex");
        Assert.Equal(new[] { "regex" }, (await shell.Ok("listScenes")).Single(s => (string)s["id"] == "debug")["missing"].Select(t => (string)t));
        var debug = await shell.Ok("openScene", "debug");
        Assert.Equal(new[] { "lab" }, debug["opened"].Select(t => (string)t));
        Assert.Equal(new[] { "regex" }, debug["missing"].Select(t => (string)t));
        Assert.Equal("没有这个场景：nope", await shell.Error("openScene", "nope"));
    }

    [Fact]
    public async Task AWorkspaceKeepsTheOpenTabsAndBringsThemBack()
    {
        using var shell = TestShell.Start();
        Assert.Equal("没有打开的工具标签，不能保存工作区", await shell.Error("saveWorkspace", "空"));
        CoreWebView2 notes = await shell.Open("notes"), board = await shell.Open("excalidraw");
        var saved = await shell.Ok("saveWorkspace", " 上午 ");
        JToken ws = saved.Single();
        Assert.Equal(("上午", 2), ((string)ws["name"], (int)ws["tabCount"]));
        await PageSide.CallAsync(notes, "closeTab");
        await PageSide.CallAsync(board, "closeTab");
        Assert.Single(shell.Tabs());

        var opened = await shell.Ok("openWorkspace", (string)ws["id"]);
        Assert.Equal((2, 0), ((int)opened["opened"], (int)opened["missing"]));
        Assert.Equal(new[] { "home", "tool-notes", "tool-excalidraw" }, shell.Tabs().Select(t => t.Id));
        Assert.Equal((string)ws["id"], (string)(await shell.Ok("listWorkspaces")).Single()["id"]);

        Assert.Empty(await shell.Ok("deleteWorkspace", (string)ws["id"]));
        Assert.Equal("工作区不存在，可能已被删除", await shell.Error("openWorkspace", (string)ws["id"]));
    }

    [Fact]
    public async Task AToolPackageFileCarriesCardsAndIconsBack()
    {
        using var shell = TestShell.Start();
        string dir = TestShell.Temp("pkg"), icon = Path.Combine(dir, "wiki.png"), package = Path.Combine(dir, "wiki.tinytools");
        using (var bitmap = new Bitmap(8, 8)) bitmap.Save(icon, System.Drawing.Imaging.ImageFormat.Png);
        JObject Wiki(string url) => new JObject { ["name"] = "Wiki", ["kind"] = "online", ["location"] = url, ["icon"] = icon };
        await shell.Ok("saveTool", Wiki("https://wiki.example/"));

        JToken exported;
        using (Dialogs.Answer(shell, package)) exported = await shell.Ok("exportToolPackage", "Wiki");
        Assert.Equal((package, 1), ((string)exported["path"], (int)exported["count"]));
        using (var zip = ZipFile.OpenRead(package))
            Assert.Equal(new[] { "icons/Wiki.png", "package.json" }, zip.Entries.Select(e => e.FullName).OrderBy(n => n));

        // The same id at the same address is updated in place; at another address it comes in renamed.
        JToken same;
        using (Dialogs.Answer(shell, package)) same = await shell.Ok("importToolPackage");
        Assert.Equal((false, 0, 1), ((bool)same["canceled"], (int)same["added"], (int)same["updated"]));
        await shell.Ok("saveTool", new JObject(Wiki("https://other.example/")) { ["id"] = "Wiki" });
        JToken renamed;
        using (Dialogs.Answer(shell, package)) renamed = await shell.Ok("importToolPackage");
        Assert.Equal((1, 0), ((int)renamed["added"], (int)renamed["updated"]));
        // Importing it again updates the renamed card instead of adding another copy.
        using (Dialogs.Answer(shell, package)) renamed = await shell.Ok("importToolPackage");
        Assert.Equal((0, 1), ((int)renamed["added"], (int)renamed["updated"]));
        JToken card = renamed["tools"].Single(t => (string)t["id"] == "Wiki2");
        Assert.Equal("https://wiki.example/", (string)card["location"]);
        Assert.StartsWith(Path.Combine(shell.DataDir, "toolpackages"), (string)card["iconRaw"]);
        Assert.True(File.Exists((string)card["iconRaw"]));
        Assert.StartsWith("data:image/png;base64,", (string)card["icon"]);

        // An icon path that leads out of the package is not copied; cards whose names give no id
        // get ids and sessions of their own.
        string outside = TestShell.Temp("outside"), hand = Path.Combine(dir, "hand.tinytools");
        File.Copy(icon, Path.Combine(outside, "secret.png"));
        using (var zip = ZipFile.Open(hand, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(zip.CreateEntry("package.json").Open()))
            writer.Write(new JObject { ["name"] = "手工包", ["tools"] = new JArray(
                new JObject { ["name"] = "计算器", ["url"] = "https://calc.example/" },
                new JObject { ["name"] = "翻译器", ["url"] = "https://fanyi.example/" },
                new JObject { ["id"] = "out", ["name"] = "Out", ["url"] = "https://out.example/", ["icon"] = "icons/../../" + Path.GetFileName(outside) + "/secret.png" }) }.ToString());
        JToken handMade;
        using (Dialogs.Answer(shell, hand)) handMade = await shell.Ok("importToolPackage");
        Assert.Equal(3, (int)handMade["added"]);
        Assert.Equal("", (string)handMade["tools"].Single(t => (string)t["id"] == "out")["iconRaw"]);
        Assert.Empty(Directory.GetFiles(shell.DataDir, "secret.png", SearchOption.AllDirectories));
        foreach (string name in new[] { "计算器", "翻译器" })
        {
            string id = (string)handMade["tools"].Single(t => (string)t["name"] == name)["id"];
            await shell.Ok("openTool", id);
            await shell.Until(() => shell.Tabs().Any(t => t.ToolId == id), "the tab of " + name);
            Assert.Equal(id, shell.Tabs().Single(t => t.ToolId == id).Profile);
        }
    }

    [Fact]
    public async Task APackageFromAnAddressIsRememberedAndSyncedAgain()
    {
        using var server = new LocalServer();
        // The ftp card is dropped by the catalog's rules and is not counted as added.
        string Pack(string name) => new JObject { ["name"] = "订阅包", ["tools"] = new JArray(new JObject { ["id"] = "ping", ["name"] = name, ["url"] = server.Url + "ping" },
            new JObject { ["id"] = "files", ["name"] = "Files", ["url"] = "ftp://127.0.0.1/" }) }.ToString();
        server.Routes["/pack.json"] = (200, Pack("Ping"));
        using var shell = TestShell.Start();
        var imported = await shell.Ok("importToolPackageUrl", server.Url + "pack.json");
        Assert.Equal(("订阅包", 1), ((string)imported["name"], (int)imported["added"]));
        var source = (JObject)(await shell.Ok("listToolPackageSources")).Single();
        Assert.Equal((server.Url + "pack.json", 2), ((string)Prop(source, "url"), (int)Prop(source, "lastCount")));

        server.Routes["/pack.json"] = (200, Pack("Ping 2"));
        var synced = await shell.Ok("syncToolPackages");
        Assert.Equal((1, 0), ((int)synced["merged"], (int)synced["failed"]));
        Assert.Equal("Ping 2", (string)synced["tools"].Single(t => (string)t["id"] == "ping")["name"]);

        server.Routes["/pack.json"] = (500, "broken");
        var failed = await shell.Ok("syncToolPackages");
        Assert.Equal((0, 1), ((int)failed["merged"], (int)failed["failed"]));
        Assert.Contains("500", (string)Prop((JObject)failed["sources"].Single(), "lastError"));
        Assert.Contains("ping", (await shell.Ok("listTools")).Select(t => (string)t["id"]));
    }

    [Fact]
    public async Task WithoutAPageScriptEngineOfflineCopiesEndInTheirErrorPath()
    {
        using var shell = TestShell.Start();
        CoreWebView2 board = await shell.Open("excalidraw");
        // The automatic copy after navigation runs Readability in the page; "null" comes back, so nothing is written.
        await shell.Until(() => board.ExecutedScripts.Any(s => s.Contains("charThreshold") && s.Contains("function Readability")), "the automatic offline copy");
        Assert.Equal("页面没有返回可读正文，请刷新页面后重试", (string)(await PageSide.CallAsync(board, "saveOffline"))["error"]);
        Assert.False(Directory.Exists(Path.Combine(shell.DataDir, "offline", "excalidraw")));
        Assert.Equal("只有在线工具的标签可以保存离线副本", await shell.Error("saveOffline"));
    }

    [Fact]
    public async Task OfflineCopiesAreSavedFromThePageListedAndOpened()
    {
        using var shell = TestShell.Start();
        CoreWebView2 board = await shell.Open("excalidraw");
        await shell.Until(() => board.ExecutedScripts.Any(s => s.Contains("charThreshold")), "the automatic offline copy");
        // Now the page's Readability script answers an article; meta.json is what saveOffline returns.
        string article = string.Concat(Enumerable.Repeat("<p>离线正文，一段可读的文字。</p>", 20));
        board.ScriptAnswer = _ => new JObject { ["ok"] = true, ["title"] = "白板 <笔记>", ["byline"] = "Ann", ["content"] = article, ["url"] = "https://excalidraw.com/?a=1&b=2" }.ToString();
        var meta = (await PageSide.CallAsync(board, "saveOffline"))["result"];
        string root = Path.Combine(shell.DataDir, "offline"), page = Path.Combine(root, "excalidraw", "index.html");
        Assert.Equal(("excalidraw", "白板 <笔记>", "https://excalidraw.com/?a=1&b=2", new FileInfo(page).Length), ((string)meta["id"], (string)meta["title"], (string)meta["url"], (long)meta["bytes"]));
        string html = File.ReadAllText(page);
        Assert.Contains("<title>白板 &lt;笔记&gt;</title>", html);
        Assert.Contains("<div class=\"meta\">Ann</div>", html);
        Assert.Contains("<a href=\"https://excalidraw.com/?a=1&amp;b=2\">", html);
        Assert.Contains("<article>" + article + "</article>", html);

        Directory.CreateDirectory(Path.Combine(root, "broken"));
        File.WriteAllText(Path.Combine(root, "broken", "meta.json"), "{");
        Assert.Equal(new[] { "excalidraw" }, (await shell.Ok("listOfflineCache")).Select(m => (string)m["id"]));

        var opened = await shell.Ok("openOfflineCache", "excalidraw");
        string tabId = (string)opened["tab"];
        var tab = shell.Tabs().Single(t => t.Id == tabId);
        Assert.Equal(("Local", (string)null), (tab.Kind, tab.ToolId));
        await shell.Until(() => shell.Core(tabId)?.DocumentTitle == "白板 <笔记>", "the offline page");
        Assert.Equal("这个工具还没有离线副本", await shell.Error("openOfflineCache", "regex"));
    }

    [Fact]
    public async Task UnreadCountsComeFromTheTitlesOfBackgroundTabs()
    {
        using var shell = TestShell.Start();
        CoreWebView2 board = await shell.Open("excalidraw"), translator = await shell.Open("translator"), regex = await shell.Open("regex");
        board.SetTitleFromPage("Mail (5)");
        translator.SetTitleFromPage("[99+] Inbox");
        regex.SetTitleFromPage("(3) Chat");
        var unread = await shell.Ok("getUnread");
        Assert.Equal(new[] { "tool-excalidraw:5", "tool-translator:99", "tool-regex:0" }, unread["tabs"].Select(t => t["id"] + ":" + t["unread"]));
        Assert.Equal(104, (int)unread["total"]);
        // The tab bar draws each count as a red badge on its tab.
        var bar = shell.Field<Control>("_tabBar");
        using (var image = new Bitmap(bar.Width, bar.Height))
        {
            shell.OnUi(() => bar.DrawToBitmap(image, new Rectangle(0, 0, bar.Width, bar.Height)));
            // Along a row through the badges' top, above their digits: one red run per badge.
            var red = Enumerable.Range(0, image.Width).Select(x => image.GetPixel(x, bar.Height / 2 - 5) == Color.FromArgb(229, 72, 77)).ToList();
            Assert.Equal(2, red.Where((r, x) => r && (x == 0 || !red[x - 1])).Count());
        }
        await PageSide.CallAsync(board, "homeShortcut");
        board.SetTitleFromPage("Mail");
        Assert.Equal(99, (int)(await shell.Ok("getUnread"))["total"]);
    }

    [Fact]
    public async Task PermissionsFollowSiteRulesThenGlobalRulesAndAreAudited()
    {
        using var shell = TestShell.Start();
        var rules = new JObject
        {
            ["camera"] = "deny", ["microphone"] = " Allow ",
            ["sites"] = new JArray(new JObject { ["host"] = "*.example.com", ["key"] = "camera", ["policy"] = "allow" },
                                   new JObject { ["host"] = "https://bad.org/x", ["key"] = "microphone", ["policy"] = "deny" })
        };
        var view = await shell.Ok("setPermissions", rules);
        Assert.Equal(("deny", "allow"), ((string)view["camera"], (string)view["microphone"]));
        Assert.Equal(new[] { "*.example.com:camera:allow", "bad.org:microphone:deny" }, view["sites"].Select(s => s["host"] + ":" + s["key"] + ":" + s["policy"]));

        CoreWebView2PermissionState Ask(CoreWebView2PermissionKind kind, string uri) => shell.Home.RequestPermissionFromPage(kind, uri).State;
        Assert.Equal(CoreWebView2PermissionState.Allow, Ask(CoreWebView2PermissionKind.Camera, "https://meet.example.com/room"));
        Assert.Equal(CoreWebView2PermissionState.Deny, Ask(CoreWebView2PermissionKind.Camera, "https://example.com/"));
        Assert.Equal(CoreWebView2PermissionState.Deny, Ask(CoreWebView2PermissionKind.Microphone, "https://bad.org/"));
        Assert.Equal(CoreWebView2PermissionState.Allow, Ask(CoreWebView2PermissionKind.Microphone, "https://good.org/"));
        using (var dialogs = Dialogs.Answer(shell, "Yes"))
        {
            Assert.Equal(CoreWebView2PermissionState.Allow, Ask(CoreWebView2PermissionKind.Geolocation, "https://map.org/"));
            Assert.Contains("定位", dialogs.Texts.Single());
        }

        var audit = (await shell.Ok("getPermissions"))["audit"].Select(a => a["host"] + ":" + a["key"] + ":" + a["policy"] + ":" + a["result"] + ":" + a["source"]);
        Assert.Equal(new[]
        {
            "map.org:geolocation:ask:allow:global", "good.org:microphone:allow:allow:global", "bad.org:microphone:deny:deny:site:bad.org",
            "example.com:camera:deny:deny:global", "meet.example.com:camera:allow:allow:site:meet.example.com"
        }, audit);

        Assert.Equal("权限策略只能是 ask、allow 或 deny", await shell.Error("setPermissions", new JObject { ["camera"] = "maybe" }));
        var cleared = await shell.Ok("setPermissions", new JObject { ["clearAudit"] = true });
        Assert.Empty(cleared["audit"]);
        Assert.Equal("deny", (string)cleared["camera"]);
    }

    [Fact]
    public async Task DownloadsLandUnderAUniqueNameAndAreListedCancelledAndCleared()
    {
        using var shell = TestShell.Start();
        string folder = Path.Combine(shell.DataDir, "downloads"), source = Path.Combine(TestShell.Temp("dl"), "src.pdf");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "report.pdf"), "old");
        File.WriteAllText(source, "new report");

        var done = shell.Home.StartDownloadFromPage("http://127.0.0.1:9/files/report.pdf", source);
        Assert.Equal(Path.Combine(folder, "report (2).pdf"), done.ResultFilePath);
        Assert.Equal("new report", File.ReadAllText(done.ResultFilePath));
        Assert.Equal("old", File.ReadAllText(Path.Combine(folder, "report.pdf")));
        var paused = shell.Home.StartDownloadFromPage("http://127.0.0.1:9/files/big.zip", source, startPaused: true);

        await shell.Ok("openDownloadCenter");
        var form = shell.Field<DownloadCenterForm>("_downloadForm");
        var list = shell.OnUi(() => (ListView)typeof(DownloadCenterForm).GetField("_list", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form));
        List<string> Rows() => shell.OnUi(() => list.Items.Cast<ListViewItem>().Select(i => i.Text + "|" + i.SubItems[1].Text).ToList());
        Assert.Equal(new[] { "big.zip|下载中 0%", "report (2).pdf|已完成" }, Rows());

        shell.OnUi(() => { list.Items[0].Selected = true; Click(form, "取消下载"); });
        Assert.Equal(CoreWebView2DownloadState.Interrupted, paused.State);
        await shell.Until(() => Rows()[0] == "big.zip|已中断：UserCanceled", "the cancelled row");
        shell.OnUi(() => Click(form, "清除已完成"));
        Assert.Empty(Rows());

        // A list scrolled down stays scrolled through the timer's refreshes.
        for (int i = 0; i < 40; i++) shell.Home.StartDownloadFromPage("http://127.0.0.1:9/files/f" + i + ".txt", source);
        await shell.Until(() => list.Items.Count == 40, "the new rows");
        shell.OnUi(() => list.TopItem = list.Items[10]);
        Assert.Equal(10, shell.OnUi(() => list.TopItem.Index));
        await Task.Delay(1600);
        Assert.Equal(10, shell.OnUi(() => list.TopItem.Index));
        Assert.True(File.Exists(done.ResultFilePath));
    }

    [Fact]
    public async Task AFileReachesTheToolsTabByDropPickerAndIpc()
    {
        using var shell = TestShell.Start(new { singleInstance = true });
        string file = Path.Combine(TestShell.Temp("file"), "a b.txt");
        File.WriteAllText(file, "hello");
        bool Handed(CoreWebView2 core) => core.ExecutedScripts.Any(s => s.Contains("tinyshell-file") && s.Contains(file));

        // openfile over the single-instance pipe: a new tab for the tool, which gets the file once loaded.
        using (var second = new SingleInstance(ShellPaths.Sanitize(shell.Name))) second.NotifyRunning("notes", file);
        await shell.Until(() => shell.Tabs().Any(t => t.Id == "tool-notes") && shell.Core("tool-notes") != null && Handed(shell.Core("tool-notes")), "the IPC file to reach notes");
        Assert.Contains("pending file for notes: " + file, shell.LogText());

        // Dropped on the active tool tab.
        CoreWebView2 regex = await shell.Open("regex");
        DragEventArgs Drop() => new DragEventArgs(new DataObject(DataFormats.FileDrop, new[] { file }), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy);
        shell.Invoke("OnFileDrop", shell.Window, Drop());
        await shell.Until(() => Handed(regex), "the dropped file to reach regex");
        // Dropped on the tool's tab of another session: the file stays in that session.
        await shell.Ok("openTool", "regex", "work");
        await shell.Until(() => shell.Core("tool-regex-work") is { } c && c.Source != "about:blank", "the session tab");
        shell.Invoke("OnFileDrop", shell.Window, Drop());
        await shell.Until(() => Handed(shell.Core("tool-regex-work")), "the dropped file to reach the session tab");

        // Dropped on the home page away from any card: the chooser offers the tools, the first is taken.
        await shell.Ok("homeShortcut");
        using (Dialogs.Answer(shell, "OK")) shell.Invoke("OnFileDrop", shell.Window, Drop());
        await shell.Until(() => shell.Core("tool-excalidraw") is { } c && Handed(c), "the chosen tool to get the file");

        // pickFileForTool: the file dialog's answer goes to the tool; cancelling opens nothing.
        JToken picked;
        using (Dialogs.Answer(shell, file)) picked = await shell.Ok("pickFileForTool", "translator");
        Assert.Equal(file, (string)picked["path"]);
        await shell.Until(() => shell.Core("tool-translator") is { } c && Handed(c), "the picked file to reach translator");
        using (Dialogs.Answer(shell, new string[] { null })) Assert.True((bool)(await shell.Ok("pickFileForTool", "lab"))["canceled"]);
        Assert.DoesNotContain(shell.Tabs(), t => t.Id == "tool-lab");

        // Dropped on the home page over a card: the page answers the id of the card under the cursor.
        await shell.Ok("homeShortcut");
        shell.Home.ScriptAnswer = _ => "\"lab\"";
        shell.Invoke("OnFileDrop", shell.Window, Drop());
        await shell.Until(() => shell.Core("tool-lab") is { } c && Handed(c), "the card under the cursor to get the file");
    }

    [Fact]
    public async Task ReaderAndFindAreRefusedOnTheWrongTabsAndFollowTheScriptResult()
    {
        using var shell = TestShell.Start();
        Assert.Equal("阅读模式只适用于在线工具", await shell.Error("toggleReader"));
        var find = await shell.Ok("findInPage");
        Assert.Equal((true, true), ((bool)find["ok"], (bool)find["home"]));
        Assert.Contains(shell.Home.ExecutedScripts, s => s.Contains("getElementById('q')") && s.Contains("q.focus()"));

        CoreWebView2 notes = await shell.Open("notes");
        Assert.Equal("阅读模式只适用于在线工具", (string)(await PageSide.CallAsync(notes, "toggleReader"))["error"]);

        CoreWebView2 board = await shell.Open("excalidraw");
        board.ScriptAnswer = _ => "{\"ok\":true,\"on\":true,\"title\":\"Board\",\"chars\":420}";
        var reader = (await PageSide.CallAsync(board, "toggleReader"))["result"];
        Assert.Equal((true, "Board", 420), ((bool)reader["on"], (string)reader["title"], (int)reader["chars"]));
        Assert.Contains(board.ExecutedScripts, s => s.Contains("__tinyReaderOn") && s.Contains("function Readability"));
        board.ScriptAnswer = _ => "\"opened\"";
        Assert.Equal("opened", (string)(await PageSide.CallAsync(board, "findInPage"))["result"]["state"]);
        string findBar = File.ReadAllText(Path.Combine((string)(await shell.Ok("getConfig"))["webRoot"], "assets", "FindBar.js"));
        Assert.Contains(findBar, board.ExecutedScripts);
    }

    // ----- helpers -----

    /// <summary>Opens a card from the home page and waits until its tab's page has loaded.</summary>
    private static string Decode(JToken dataUri)
    {
        string uri = (string)dataUri;
        using var bitmap = new Bitmap(new MemoryStream(Convert.FromBase64String(uri.Substring(uri.IndexOf(',') + 1))));
        return new ZXing.BarcodeReader().Decode(bitmap)?.Text;
    }

    private static JToken Prop(JObject o, string name) => o.GetValue(name, StringComparison.OrdinalIgnoreCase);

    private static void Click(Control root, string text)
    {
        Button button = All(root).OfType<Button>().First(b => b.Text == text);
        button.PerformClick();
    }

    private static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));
}

/// <summary>An HTTP server on a free 127.0.0.1 port answering each path from Routes (404 otherwise).</summary>
internal sealed class LocalServer : IDisposable
{
    private readonly HttpListener _listener = new HttpListener();
    public readonly ConcurrentDictionary<string, (int Code, string Body)> Routes = new();
    public string Url { get; }

    public LocalServer()
    {
        Url = "http://127.0.0.1:" + TestShell.FreePort() + "/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(Serve);
    }

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); } catch (Exception) { return; }
            var (code, body) = Routes.TryGetValue(context.Request.Url.AbsolutePath, out var route) ? route : (404, "not found");
            context.Response.StatusCode = code;
            context.Response.ContentType = "text/html; charset=utf-8";
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            if (context.Request.HttpMethod != "HEAD")
            {
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
