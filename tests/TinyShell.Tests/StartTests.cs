/*
 * Start and the shell window's own jobs, driven from the Home page as home.html drives them.
 */
using Newtonsoft.Json.Linq;
using Xunit;

public class StartTests
{
    [Fact]
    public async Task StartShowsTheHomeTabFromTheEmbeddedWebApp()
    {
        using var shell = TestShell.Start(new { title = "测试工作台" });
        Assert.EndsWith("/home.html", shell.Home.Source);
        Assert.StartsWith(Path.Combine(TinyShell.ShellPaths.DataRoot, "web"), new Uri(shell.Home.Source).LocalPath);
        // The intro overlay runs at the first start of the day, then leaves the plain title.
        Assert.Equal("测试工作台 · 启动中", shell.OnUi(() => shell.Window.Text));
        await shell.Until(() => shell.Window.Text == "测试工作台", "the intro to end");
        Assert.Equal("1.8.0", (string)await shell.Ok("getVersion"));
        Assert.Contains("shell started", shell.LogText());
    }
}
