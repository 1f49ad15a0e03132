/*
 * The lab page's jobs (LabService), each called from the Home page through the bridge as lab.html
 * calls them, against the real hosts or their stand-ins (stubs/): a LAN share fetched over
 * 127.0.0.1, ZXing, a local HTTP server, whisper on pocketsphinx, the Ollama stand-in, Debian's
 * syncthing, System.Speech on espeak-ng, hardware facts, and the events the shell raises.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json.Linq;
using Xunit;

public class LabTests
{
    private static readonly HttpClient Client = new HttpClient(new HttpClientHandler { UseProxy = false }) { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>
    /// Checks the condition first and then every 100 ms until it holds. A false result past the
    /// limit throws through Assert.Fail, so the last check can land a little after ms.
    /// </summary>
    private static async Task Eventually(Func<Task<bool>> condition, string what, int ms = 15000)
    {
        var watch = Stopwatch.StartNew();
        while (!await condition())
        {
            // With the default 15000 ms and quick conditions, that is roughly 150 checks before
            // the failure.
            if (watch.ElapsedMilliseconds > ms) Assert.Fail("timed out waiting for " + what);
            await Task.Delay(100);
        }
    }

    [Fact]
    public async Task LanShareServesTheFolderOverHttpUntilStopped()
    {
        // The non-ASCII content makes the byte comparison below check that the file is served
        // unchanged as UTF-8.
        string folder = TestShell.Temp("lan");
        File.WriteAllText(Path.Combine(folder, "hello.txt"), "你好，手机");
        int port = TestShell.FreePort();
        using var shell = TestShell.Start();

        // The start returns running and a list of URLs, and the loopback address with the chosen
        // port must be among them.
        var started = await shell.Ok("labLanStart", folder, port);
        Assert.True((bool)started["running"]);
        Assert.Contains("http://127.0.0.1:" + port + "/", started["urls"].Select(u => (string)u));
        using (var resp = await Client.GetAsync("http://127.0.0.1:" + port + "/hello.txt"))
        {
            Assert.Equal(HttpStatusCode.OK, resp.StatusCode);
            Assert.Equal("你好，手机", Encoding.UTF8.GetString(await resp.Content.ReadAsByteArrayAsync()));
        }
        // The root of the share answers with a listing that names the file.
        Assert.Contains("hello.txt", await Client.GetStringAsync("http://127.0.0.1:" + port + "/"));
        Assert.Equal(port, (int)(await shell.Ok("labInfo"))["lan"]["port"]);

        Assert.False((bool)(await shell.Ok("labLanStop"))["running"]);
        // Once stopped, nothing listens on the port, so any exception from the request passes.
        await Assert.ThrowsAnyAsync<Exception>(() => Client.GetStringAsync("http://127.0.0.1:" + port + "/hello.txt"));

        // The lab's own page may share with the folder alone (the default port); an online tool's page may not share at all.
        JObject fromLab = await PageSide.CallAsync(await shell.Open("lab"), "labLanStart", folder);
        // Called from the lab page with the folder alone, the share takes port 8765.
        Assert.Equal(8765, (int)fromLab["result"]["port"]);
        // Stopped here so the later start attempts on the test's port don't meet a running share.
        await shell.Ok("labLanStop");
        Assert.Contains("只允许在首页或本地页面", (string)(await PageSide.CallAsync(await shell.Open("excalidraw"), "labLanStart", folder, port))["error"]);

        // Both bad folders fail with their own error text, and afterwards labInfo still reports
        // the share as stopped.
        Assert.Contains("文件夹不存在", await shell.Error("labLanStart", Path.Combine(folder, "missing"), port));
        Assert.Contains("先选择一个文件夹", await shell.Error("labLanStart", "", port));
        Assert.False((bool)(await shell.Ok("labInfo"))["lan"]["running"]);
    }

    [Fact]
    public async Task ScanReadsAQrCodeAndSaysWhenAnImageHasNone()
    {
        string dir = TestShell.Temp("scan");
        string qr = Path.Combine(dir, "qr.png"), blank = Path.Combine(dir, "blank.png"), text = Path.Combine(dir, "not-an-image.png");
        // UTF-8 encoding lets the non-ASCII part of the URL survive the round trip through the
        // code.
        var writer = new ZXing.BarcodeWriter { Format = ZXing.BarcodeFormat.QR_CODE, Options = new ZXing.QrCode.QrCodeEncodingOptions { Width = 300, Height = 300, Margin = 2, CharacterSet = "UTF-8" } };
        using (Bitmap bitmap = writer.Write("https://example.com/小壳?x=1")) bitmap.Save(qr, ImageFormat.Png);
        // A plain white image has no code in it, which gives a normal result with found false
        // rather than an error.
        using (var bitmap = new Bitmap(200, 200))
        {
            using (var g = Graphics.FromImage(bitmap)) g.Clear(Color.White);
            bitmap.Save(blank, ImageFormat.Png);
        }
        // Text saved under a .png name reaches the decoder and fails there, unlike the missing
        // file, which fails before it.
        File.WriteAllText(text, "plain text");
        using var shell = TestShell.Start();

        var found = await shell.Ok("labScan", qr);
        Assert.True((bool)found["found"]);
        Assert.Equal("https://example.com/小壳?x=1", (string)found["text"]);
        Assert.Equal("QR_CODE", (string)found["format"]);

        // The no-code case comes back as a result with a message, not through shell.Error.
        var none = await shell.Ok("labScan", blank);
        Assert.False((bool)none["found"]);
        Assert.Contains("没有识别到", (string)none["message"]);

        // An unreadable image and a missing image give different error texts.
        Assert.Contains("无法读取这张图片", await shell.Error("labScan", text));
        Assert.Contains("图片不存在", await shell.Error("labScan", Path.Combine(dir, "missing.png")));
    }

    [Fact]
    public async Task HttpSendsMethodHeadersAndBodyAndReturnsTheAnswer()
    {
        int port = TestShell.FreePort();
        string url = "http://127.0.0.1:" + port + "/echo/";
        using var server = new HttpListener();
        server.Prefixes.Add(url);
        server.Start();
        // The listener serves exactly two requests and then the task ends. Each reply has status
        // 201 and an X-Reply header, and echoes the method, the X-Test header, the content type
        // and the body, joined by single spaces.
        var served = Task.Run(async () =>
        {
            for (int i = 0; i < 2; i++)
            {
                var ctx = await server.GetContextAsync();
                string body = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
                byte[] reply = Encoding.UTF8.GetBytes(ctx.Request.HttpMethod + " " + ctx.Request.Headers["X-Test"] + " " + ctx.Request.ContentType + " " + body);
                ctx.Response.StatusCode = 201;
                ctx.Response.Headers["X-Reply"] = "yes";
                ctx.Response.ContentType = "text/plain; charset=utf-8";
                ctx.Response.OutputStream.Write(reply, 0, reply.Length);
                ctx.Response.Close();
            }
        });
        using var shell = TestShell.Start();

        // The method is given in lower case but echoed as "POST", and the Content-Type entry in
        // the headers object arrives as the request's content type.
        var result = await shell.Ok("labHttp", "post", url, new JObject { ["X-Test"] = "abc", ["Content-Type"] = "application/json" }, "{\"a\":\"中\"}");
        // The lab's page sends a plain request with the method and address alone.
        Assert.Equal("GET   ", (string)(await PageSide.CallAsync(await shell.Open("lab"), "labHttp", "GET", url))["result"]["body"]);
        // The two requests above must both have reached the listener before this completes.
        await served;
        Assert.Equal(201, (int)result["status"]);
        Assert.Equal("yes", (string)result["headers"]["X-Reply"]);
        Assert.Equal("POST abc application/json {\"a\":\"中\"}", (string)result["body"]);

        // The errors, in order, are: a non-http scheme, a port with no listener, an empty address,
        // and a page that may not make requests.
        Assert.Contains("只支持 http", await shell.Error("labHttp", "GET", "ftp://127.0.0.1/x", null, null));
        Assert.Contains("请求失败", await shell.Error("labHttp", "GET", "http://127.0.0.1:" + TestShell.FreePort() + "/", null, null));
        Assert.Contains("填写请求地址", await shell.Error("labHttp", "GET", "", null, null));
        Assert.Contains("只允许在首页或本地页面", (string)(await PageSide.CallAsync(await shell.Open("excalidraw"), "labHttp", "GET", "http://127.0.0.1:" + TestShell.FreePort() + "/"))["error"]);
    }

    [Fact]
    public async Task WhisperTranscribesSpeechFromAWav()
    {
        string root = TestShell.RepoRoot();
        string oldPath = Environment.GetEnvironmentVariable("PATH");
        // The whisper directory goes first on PATH so its whisper-cli is found before any other.
        // PATH is process-wide, so the finally block restores it.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(root, "stubs", "whisper") + Path.PathSeparator + oldPath);
        try
        {
            string wav = Path.Combine(TestShell.Temp("whisper"), "speech.wav");
            // espeak-ng writes "hello world" to the WAV, and the test waits for it to exit so the
            // file is complete.
            using (var p = Process.Start(new ProcessStartInfo("espeak-ng", "-v en-us+klatt -w \"" + wav + "\" \"hello world\"") { UseShellExecute = false }))
                p.WaitForExit();
            using var shell = TestShell.Start();

            var result = await shell.Ok("labWhisper", wav);
            Assert.Contains("world", ((string)result["text"]).ToLowerInvariant());
            // The reported program is the one found through PATH.
            Assert.Equal(Path.Combine(root, "stubs", "whisper", "whisper-cli"), (string)result["program"]);

            Assert.Contains("音频文件不存在", await shell.Error("labWhisper", wav + ".missing"));
            // A text file with a .wav name passes the existence check and fails in transcription.
            string notAudio = Path.Combine(Path.GetDirectoryName(wav), "note.wav");
            File.WriteAllText(notAudio, "not audio");
            Assert.Contains("whisper 转写失败", await shell.Error("labWhisper", notAudio));
        }
        finally { Environment.SetEnvironmentVariable("PATH", oldPath); }
    }

    [Fact]
    public async Task OllamaListsModelsAndChatsWithTheStandIn()
    {
        int port = TestShell.FreePort();
        string baseUrl = "http://127.0.0.1:" + port;
        // The Python script listens on the given port, and both of its output streams are
        // redirected.
        var server = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(TestShell.RepoRoot(), "stubs", "ollama", "ollama_stub.py") + "\" " + port)
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
        try
        {
            // The handlers ignore the lines, but reading both streams asynchronously keeps the
            // redirected pipes drained while the script runs.
            server.OutputDataReceived += (_, _) => { };
            server.ErrorDataReceived += (_, _) => { };
            server.BeginOutputReadLine();
            server.BeginErrorReadLine();
            // Until the script listens, the request throws HttpRequestException, which counts as
            // not ready.
            await Eventually(async () =>
            {
                try { return (await Client.GetStringAsync(baseUrl + "/api/tags")).Contains("stub-echo"); }
                catch (HttpRequestException) { return false; }
            }, "the Ollama stand-in");
            using var shell = TestShell.Start();

            // A base URL with a trailing slash is accepted.
            Assert.Equal(new[] { "stub-echo" }, (await shell.Ok("labOllamaModels", baseUrl + "/")).Select(m => (string)m));
            var chat = await shell.Ok("labOllamaChat", baseUrl, "stub-echo", "hello brave world", "be kind");
            Assert.Equal("stub-echo", (string)chat["model"]);
            // The expected reply reverses the words, names the model, counts "be kind" as 7
            // characters and counts 2 messages, the system prompt and the user text.
            Assert.Equal("world brave hello (stub-echo, system 7 chars, 2 messages)", (string)chat["reply"]);

            Assert.Contains("not found", await shell.Error("labOllamaChat", baseUrl, "no-such-model", "hi", null));
            Assert.Contains("先读取模型并选择一个", await shell.Error("labOllamaChat", baseUrl, "", "hi", null));
            Assert.Contains("输入对话内容", await shell.Error("labOllamaChat", baseUrl, "stub-echo", " ", null));
            Assert.Contains("连不上 Ollama", await shell.Error("labOllamaModels", "http://127.0.0.1:" + TestShell.FreePort()));
        }
        finally
        {
            // Kill throws InvalidOperationException if the process has already exited. The wait is
            // bounded at 5 seconds before disposing.
            try { server.Kill(); } catch (InvalidOperationException) { }
            server.WaitForExit(5000);
            server.Dispose();
        }
    }

    private const string SyncthingLocalConfig = @"<configuration version=""36"">
    <gui enabled=""true"" tls=""false""><address>127.0.0.1:8384</address></gui>
    <options>
        <listenAddress>tcp://127.0.0.1:0</listenAddress>
        <globalAnnounceEnabled>false</globalAnnounceEnabled>
        <localAnnounceEnabled>false</localAnnounceEnabled>
        <relaysEnabled>false</relaysEnabled>
        <natEnabled>false</natEnabled>
        <urAccepted>-1</urAccepted>
        <autoUpgradeIntervalH>0</autoUpgradeIntervalH>
        <crashReportingEnabled>false</crashReportingEnabled>
        <startBrowser>false</startBrowser>
    </options>
</configuration>";

    [Fact]
    public async Task SyncthingRunsAsAChildWithItsHomeUnderTheDataFolder()
    {
        using var shell = TestShell.Start();
        // A fresh shell reports syncthing as not running before any start.
        Assert.False((bool)(await shell.Ok("labSyncthingStatus"))["running"]);
        // A config of its own in the home keeps syncthing on this machine (no discovery, relays,
        // NAT or reports); it makes its keys and keeps the rest.
        string home = Path.Combine(shell.DataDir, "syncthing");
        Directory.CreateDirectory(home);
        File.WriteAllText(Path.Combine(home, "config.xml"), SyncthingLocalConfig);

        var started = await shell.Ok("labSyncthingStart");
        Assert.True((bool)started["running"]);
        // The pid is kept so the test can check, after the stop, that the child process is gone.
        int pid = (int)started["pid"];
        string gui = (string)started["guiUrl"];
        Assert.Equal(home, (string)started["home"]);
        Assert.StartsWith("http://127.0.0.1:", gui);
        try
        {
            // The GUI can take a while to come up. A refused connection or the client's timeout
            // counts as not ready, for up to 30 seconds.
            await Eventually(async () =>
            {
                try { using (var resp = await Client.GetAsync(gui)) return resp.StatusCode == HttpStatusCode.OK; }
                catch (HttpRequestException) { return false; }
                catch (TaskCanceledException) { return false; }
            }, "syncthing's GUI", 30000);
            // The key file in that folder shows that syncthing used the home it was given.
            Assert.True(File.Exists(Path.Combine(home, "cert.pem")), "syncthing made its keys in its home");
            var status = await shell.Ok("labSyncthingStatus");
            Assert.True((bool)status["running"]);
            Assert.Equal(pid, (int)status["pid"]);
            // A second start while running reports the same pid rather than launching another
            // process.
            Assert.Equal(pid, (int)(await shell.Ok("labSyncthingStart"))["pid"]);
        }
        finally
        {
            // The stop sits in finally so the child does not outlive a failed test.
            var stopped = await shell.Ok("labSyncthingStop");
            Assert.False((bool)stopped["running"]);
        }
        // GetProcessById throws ArgumentException when no process has that id.
        Assert.ThrowsAny<ArgumentException>(() => Process.GetProcessById(pid));
        Assert.False((bool)(await shell.Ok("labSyncthingStatus"))["running"]);
    }

    [Fact]
    public async Task SpeechListsVoicesSpeaksAndStops()
    {
        string wav = Path.Combine(TestShell.Temp("speech"), "spoken.wav");
        // Set before the shell starts and cleared in finally, because the environment is shared by
        // the whole process.
        Environment.SetEnvironmentVariable("TINYSHELL_SPEECH_WAV", wav);
        try
        {
            using var shell = TestShell.Start();
            var voices = (JArray)await shell.Ok("labVoices");
            Assert.NotEmpty(voices);
            Assert.Contains(voices, v => (string)v["culture"] == "en-US");
            string voice = (string)voices.First(v => (string)v["culture"] == "en-US")["name"];

            // The arguments are text, voice, rate and volume, and the result echoes each one back.
            var spoken = await shell.Ok("labSpeak", "hello world", voice, 2, 70);
            Assert.True((bool)spoken["speaking"]);
            Assert.Equal(voice, (string)spoken["voice"]);
            Assert.Equal(2, (int)spoken["rate"]);
            Assert.Equal(70, (int)spoken["volume"]);
            // espeak-ng writes the speech to the WAV (TINYSHELL_SPEECH_WAV): wait until it stops growing.
            long last = -1;
            // Each check waits 300 ms and compares the size with the previous check. For example,
            // sizes 0, 24000, 48000, 48000 finish on the fourth check, since that one is over
            // 10000 bytes and unchanged.
            await Eventually(async () =>
            {
                await Task.Delay(300);
                long now = File.Exists(wav) ? new FileInfo(wav).Length : 0;
                bool done = now > 10000 && now == last;
                last = now;
                return done;
            }, "espeak-ng to write the speech");

            // 200 copies of a 45-character sentence give 9000 characters, long enough to still be
            // speaking when the stop comes.
            string longText = string.Concat(Enumerable.Repeat("The quick brown fox jumps over the lazy dog. ", 200));
            // Without rate and volume the speech takes 0 and 80.
            var plain = await shell.Ok("labSpeak", longText, null);
            Assert.Equal((0, 80), ((int)plain["rate"], (int)plain["volume"]));
            var stopped = await shell.Ok("labStopSpeak");
            Assert.True((bool)stopped["stopped"]);
            Assert.True((bool)stopped["wasSpeaking"]);
            // Further stops report wasSpeaking true until the cancelled speech has actually ended,
            // for up to 5 seconds.
            await Eventually(async () => !(bool)(await shell.Ok("labStopSpeak"))["wasSpeaking"], "the cancelled speech to end", 5000);

            // An unknown voice name and blank text each fail with their own message.
            Assert.Contains("没有这个语音", await shell.Error("labSpeak", "hi", "no such voice", 0, 80));
            Assert.Contains("输入要朗读的文字", await shell.Error("labSpeak", " ", null, 0, 80));
        }
        finally { Environment.SetEnvironmentVariable("TINYSHELL_SPEECH_WAV", null); }
    }

    [Fact]
    public async Task HardwareFillsWhatDotNetKnowsAndMarksWmiUnavailable()
    {
        using var shell = TestShell.Start();
        var hw = await shell.Ok("labHardware");
        // Processor count, machine name and OS version come from .NET. The parts in the loop come
        // back unavailable, with the exception named in reason.
        Assert.Equal(Environment.ProcessorCount, (int)hw["cpu"]["logicalProcessors"]);
        Assert.Equal(Environment.MachineName, (string)hw["os"]["machine"]);
        Assert.False(string.IsNullOrEmpty((string)hw["os"]["version"]));
        foreach (var part in new[] { hw["os"]["details"], hw["cpu"]["details"], hw["memory"], hw["gpu"] })
        {
            Assert.False((bool)part["available"]);
            Assert.Contains("NotImplementedException", (string)part["reason"]);
        }
        Assert.NotEmpty((JArray)hw["disks"]);
        // Every listed disk must report a total at least as large as its free space.
        Assert.All((JArray)hw["disks"], d => Assert.True((long)d["totalBytes"] >= (long)d["freeBytes"]));
    }

    [Fact]
    public async Task InfoListsTheEventOfAnUpdateCheck()
    {
        // The update source refuses connections: the check at start fails and raises an event.
        using var shell = TestShell.Start(new { updateUrl = "http://127.0.0.1:" + TestShell.FreePort() + "/update.json" });
        JToken info = null;
        // info is assigned inside the condition, so after the loop it holds the reply that
        // contained the event.
        await Eventually(async () => ((JArray)(info = await shell.Ok("labInfo"))["events"]).Count > 0, "an update event", 20000);
        var e = info["events"][0];
        Assert.Equal("update", (string)e["kind"]);
        Assert.False(string.IsNullOrEmpty((string)e["detail"]));
        // No share or syncthing was started in this shell, so both report stopped.
        Assert.False((bool)info["lan"]["running"]);
        Assert.False((bool)info["syncthing"]["running"]);
    }

    [Fact]
    public async Task PickFolderAnswersTheChosenFolderOrNothing()
    {
        string folder = TestShell.Temp("pick");
        using var shell = TestShell.Start();
        // The session answers the folder browser with the folder path. Awaiting Done afterwards
        // confirms that the answer was used.
        using (var dialogs = Dialogs.Answer(shell, folder))
        {
            Assert.Equal(folder, (string)await shell.Ok("labPickFolder"));
            await dialogs.Done;
        }
        // A null answer cancels the folder browser, and the job then returns a JSON null.
        using (var dialogs = Dialogs.Answer(shell, new string[] { null }))
        {
            Assert.Equal(JTokenType.Null, (await shell.Ok("labPickFolder", folder)).Type);
            await dialogs.Done;
        }
    }
}
