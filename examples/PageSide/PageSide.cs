/*
 * Does the home page's part for the WebView2 stand-in (stubs/WebView2). It starts TinyShell as
 * Program.Main does, on a UI thread of its own, waits for the Home tab's page, and for each JSON
 * line {"method": ..., "args": [...]} on standard input posts {id, method, args} from that page,
 * as home.html does through window.tiny, and prints the shell's reply {id, ok, error, result}.
 * The tests start the shell and call the bridge through the same two methods.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json.Linq;

public static class PageSide
{
    private static readonly System.Collections.Concurrent.BlockingCollection<Action> Work = new System.Collections.Concurrent.BlockingCollection<Action>();
    private static Thread _ui;
    private static int _nextId;

    /// <summary>Runs TinyShell's Main with these arguments on a new UI thread; answers the Home page once it has loaded.</summary>
    public static CoreWebView2 StartShell(string[] args, out Task<int> exited)
    {
        var home = new TaskCompletionSource<CoreWebView2>();
        void OnCreated(CoreWebView2 core)
        {
            if (core.ProfileName != "home") return;
            core.NavigationCompleted += (_, _) => home.TrySetResult(core);
        }
        CoreWebView2.Created += OnCreated;
        var done = new TaskCompletionSource<int>();
        // Every shell of the process runs on one UI thread: Mono's WinForms posts await continuations
        // to the thread that first used it.
        lock (Work)
        {
            if (_ui == null)
            {
                _ui = new Thread(() => { foreach (Action work in Work.GetConsumingEnumerable()) work(); }) { IsBackground = true };
                _ui.SetApartmentState(ApartmentState.STA);
                _ui.Start();
            }
        }
        Work.Add(() =>
        {
            try { done.SetResult((int)Assembly.Load("TinyShell").EntryPoint.Invoke(null, new object[] { args })); }
            catch (Exception e) { done.SetException(e); }
        });
        exited = done.Task;
        int winner = Task.WaitAny(new Task[] { home.Task, done.Task }, 60000);
        CoreWebView2.Created -= OnCreated;
        if (winner != 0) throw new InvalidOperationException("TinyShell did not open its home page");
        return home.Task.Result;
    }

    /// <summary>Posts {id, method, args} from the page and waits for the reply with that id.</summary>
    public static async Task<JObject> CallAsync(CoreWebView2 page, string method, params object[] args)
    {
        int id = Interlocked.Increment(ref _nextId);
        var reply = new TaskCompletionSource<JObject>();
        void OnPosted(string json)
        {
            var message = JObject.Parse(json);
            if ((int?)message["id"] == id) reply.TrySetResult(message);
        }
        page.MessagePosted += OnPosted;
        try
        {
            page.PostMessageFromPage(new JObject { ["id"] = id, ["method"] = method, ["args"] = JArray.FromObject(args) }.ToString());
            if (await Task.WhenAny(reply.Task, Task.Delay(60000)) != reply.Task) throw new TimeoutException(method + " got no reply");
            return reply.Task.Result;
        }
        finally { page.MessagePosted -= OnPosted; }
    }

    public static int Main(string[] args)
    {
        CoreWebView2 page = StartShell(args, out Task<int> exited);
        Console.WriteLine("home page ready: " + page.Source);
        string line;
        bool quit = false;
        while (!exited.IsCompleted && (line = Console.ReadLine()) != null)
        {
            if (line.Trim().Length == 0) continue;
            var request = JObject.Parse(line);
            quit |= (string)request["method"] == "quit";
            var call = CallAsync(page, (string)request["method"], ((JArray)request["args"] ?? new JArray()).ToObject<object[]>());
            Console.WriteLine(call.Result.ToString(Newtonsoft.Json.Formatting.None));
        }
        // The input has ended: without a quit of its own the shell is ended as quit does; either
        // way Main returns only once the shell's Main has.
        if (!quit && !exited.IsCompleted) CallAsync(page, "quit").Wait();
        return exited.Result;
    }
}
