/*
 * Stand-in for Microsoft.Web.WebView2.Core (the browser core of the NuGet package Microsoft.Web.WebView2,
 * whose runtime needs Windows and Edge). Only the members TinyShell calls, with the real names and
 * types. No browser and no page script: Navigate raises the navigation events and reads a local page's
 * <title>; a script answers what the page side's ScriptAnswer gives, else "null"; DevTools calls "{}".
 * Events reach the UI thread through the owning control (BeginInvoke once its handle exists, else at
 * once). The page's side is in PageSide.cs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core;

using Microsoft.Web.WebView2.WinForms;

/// <summary>
/// Imitates the WebView2 core objects in memory. A navigation runs Starting, the page title and
/// Completed through Post on the owning control, and scripts are answered by a delegate. A download
/// is copied from a local file only when Resume is called. This options class carries nothing,
/// unlike the real one, which holds browser settings.
/// </summary>
public class CoreWebView2EnvironmentOptions { }

public class CoreWebView2Environment
{
    public string UserDataFolder { get; private set; }

    /// <summary>Makes the user data folder; without one it is "&lt;exe&gt;.WebView2" beside the program.</summary>
    public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null,
        CoreWebView2EnvironmentOptions options = null)
    {
        var domain = AppDomain.CurrentDomain;
        var env = new CoreWebView2Environment
        {
            UserDataFolder = Path.GetFullPath(userDataFolder ?? Path.Combine(domain.BaseDirectory, domain.FriendlyName + ".WebView2"))
        };
        Directory.CreateDirectory(env.UserDataFolder);
        // The task is already completed, so code after an await of CreateAsync resumes at once,
        // whereas the real call finishes later and fails when no WebView2 runtime is installed.
        return Task.FromResult(env);
    }

    public CoreWebView2ControllerOptions CreateCoreWebView2ControllerOptions() => new CoreWebView2ControllerOptions();
}

public class CoreWebView2ControllerOptions
{
    public string ProfileName { get; set; }
}

public class CoreWebView2Settings
{
    public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
    public bool AreDefaultContextMenusEnabled { get; set; } = true;
    public bool AreDevToolsEnabled { get; set; } = true;
    public bool IsBuiltInErrorPageEnabled { get; set; } = true;
    public bool IsGeneralAutofillEnabled { get; set; } = true;
    public bool IsPasswordAutosaveEnabled { get; set; }
    public bool IsStatusBarEnabled { get; set; } = true;
    public bool IsSwipeNavigationEnabled { get; set; } = true;
    public bool IsZoomControlEnabled { get; set; } = true;
    /// <summary>
    /// Stays null until it is set here, whereas the real getter gives the browser's default user
    /// agent string.
    /// </summary>
    public string UserAgent { get; set; }
}

public partial class CoreWebView2
{
    private readonly Dictionary<string, string> _hosts = new(StringComparer.OrdinalIgnoreCase);
    private int _scriptId;

    internal CoreWebView2(WebView2 owner, string userDataFolder, string profileName)
    {
        Owner = owner;
        ProfileName = string.IsNullOrEmpty(profileName) ? "Default" : profileName;
        Directory.CreateDirectory(Path.Combine(userDataFolder, "EBWebView", ProfileName));
    }

    public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
    public string Source { get; private set; } = "about:blank";
    public string DocumentTitle { get; private set; } = "";

    public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
    public event EventHandler<object> DocumentTitleChanged;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
    public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
    public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
    public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed { add { } remove { } } // no browser process to fail

    public void Navigate(string uri)
    {
        if (!Uri.TryCreate(uri, UriKind.Absolute, out _)) throw new ArgumentException("Value does not fall within the expected range.", nameof(uri));
        Post(() => Load(uri, null));
    }

    public void NavigateToString(string htmlContent) => Post(() => Load("about:blank", htmlContent ?? ""));

    public void Reload() => Navigate(Source);

    public Task<string> ExecuteScriptAsync(string javaScript)
    {
        Record(_executed, javaScript);
        return Task.FromResult(ScriptAnswer?.Invoke(javaScript) ?? "null");
    }

    public Task<string> CallDevToolsProtocolMethodAsync(string methodName, string parametersAsJson) => Task.FromResult("{}");

    public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript) => Task.FromResult((++_scriptId).ToString());

    public void PostWebMessageAsJson(string webMessageAsJson) => MessagePosted?.Invoke(webMessageAsJson);

    /// <summary>
    /// accessKind is ignored in this stub; the real mapping uses it to decide whether pages of
    /// other origins may reach the mapped folder.
    /// </summary>
    public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) =>
        _hosts[hostName] = Path.GetFullPath(folderPath);

    /// <summary>One navigation: Starting (Cancel stops it), Source, the title of a local page or string, Completed.
    /// A local file that does not exist completes with IsSuccess false.</summary>
    private void Load(string uri, string html)
    {
        var starting = new CoreWebView2NavigationStartingEventArgs(uri);
        NavigationStarting?.Invoke(this, starting);
        if (starting.Cancel) return;
        Source = uri;
        string file = html == null ? LocalFile(uri) : null;
        bool ok = file == null || File.Exists(file);
        if (html != null || (file != null && ok))
        {
            var m = Regex.Match(html ?? File.ReadAllText(file), @"<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            string title = m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value).Trim() : "";
            SetTitle(title.Length > 0 ? title : uri);
        }
        // Any URI that is not a local file, including an unreachable online address, completes
        // with IsSuccess true here, whereas the real control reports failure when the page cannot
        // be loaded.
        NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(ok));
    }

    /// <summary>The file behind a file: URL or a mapped virtual host; null for anything else.</summary>
    private string LocalFile(string uri)
    {
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var u)) return null;
        if (u.IsFile) return u.LocalPath;
        return _hosts.TryGetValue(u.Host, out var dir) ? Path.Combine(dir, Uri.UnescapeDataString(u.AbsolutePath.TrimStart('/'))) : null;
    }

    private void SetTitle(string title)
    {
        if (title == DocumentTitle) return;
        DocumentTitle = title;
        DocumentTitleChanged?.Invoke(this, null);
    }

    /// <summary>Runs an event later on the owner's UI thread, or at once while the owner has no handle.</summary>
    internal void Post(Action action)
    {
        var owner = Owner;
        if (owner == null || !owner.IsHandleCreated || owner.IsDisposed) { action(); return; }
        try { owner.BeginInvoke(action); }
        catch (InvalidOperationException) { } // the control went away meanwhile, like a closed browser
    }
}

public class CoreWebView2DownloadOperation
{
    private readonly CoreWebView2 _core;
    private readonly string _sourceFile;

    internal CoreWebView2DownloadOperation(CoreWebView2 core, string uri, string sourceFile)
    {
        _core = core;
        _sourceFile = sourceFile;
        Uri = uri;
        if (File.Exists(sourceFile)) TotalBytesToReceive = (ulong)new FileInfo(sourceFile).Length;
    }

    public string Uri { get; }
    public string ResultFilePath { get; internal set; }
    public CoreWebView2DownloadState State { get; private set; }
    public CoreWebView2DownloadInterruptReason InterruptReason { get; private set; }
    public long BytesReceived { get; private set; }
    public ulong? TotalBytesToReceive { get; }

    public event EventHandler<object> StateChanged;
    public event EventHandler<object> BytesReceivedChanged;

    public void Cancel() => Interrupt(CoreWebView2DownloadInterruptReason.UserCanceled);

    /// <summary>Copies the source file to ResultFilePath (an operation still in progress only).</summary>
    public void Resume()
    {
        // Here Resume performs the whole transfer and acts only on a fresh in-progress operation,
        // whereas the real Resume continues a paused download or a resumable interrupted one,
        // which in this stub stays interrupted.
        if (State != CoreWebView2DownloadState.InProgress || BytesReceived > 0) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ResultFilePath));
            File.Copy(_sourceFile, ResultFilePath, true);
        }
        catch (Exception)
        {
            Interrupt(CoreWebView2DownloadInterruptReason.FileFailed);
            return;
        }
        BytesReceived = new FileInfo(ResultFilePath).Length;
        State = CoreWebView2DownloadState.Completed;
        _core.Post(() => BytesReceivedChanged?.Invoke(this, null));
        _core.Post(() => StateChanged?.Invoke(this, null));
    }

    private void Interrupt(CoreWebView2DownloadInterruptReason reason)
    {
        if (State != CoreWebView2DownloadState.InProgress) return;
        State = CoreWebView2DownloadState.Interrupted;
        InterruptReason = reason;
        _core.Post(() => StateChanged?.Invoke(this, null));
    }
}

public class CoreWebView2NavigationStartingEventArgs : EventArgs
{
    internal CoreWebView2NavigationStartingEventArgs(string uri) => Uri = uri;
    public string Uri { get; }
    public bool Cancel { get; set; }
}

public class CoreWebView2NavigationCompletedEventArgs : EventArgs
{
    internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess) => IsSuccess = isSuccess;
    public bool IsSuccess { get; }
}

public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
{
    internal CoreWebView2WebMessageReceivedEventArgs(string json) => WebMessageAsJson = json;
    public string WebMessageAsJson { get; }
}

public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
{
    internal CoreWebView2NewWindowRequestedEventArgs(string uri) => Uri = uri;
    public string Uri { get; }
    public bool Handled { get; set; }
}

public class CoreWebView2PermissionRequestedEventArgs : EventArgs
{
    internal CoreWebView2PermissionRequestedEventArgs(CoreWebView2PermissionKind kind, string uri)
    {
        PermissionKind = kind;
        Uri = uri;
    }
    public CoreWebView2PermissionKind PermissionKind { get; }
    public string Uri { get; }
    public CoreWebView2PermissionState State { get; set; }
    public bool Handled { get; set; }
}

public class CoreWebView2DownloadStartingEventArgs : EventArgs
{
    internal CoreWebView2DownloadStartingEventArgs(CoreWebView2DownloadOperation operation, string resultFilePath)
    {
        DownloadOperation = operation;
        ResultFilePath = resultFilePath;
    }
    public CoreWebView2DownloadOperation DownloadOperation { get; }
    public string ResultFilePath { get; set; }
    public bool Handled { get; set; }
    public bool Cancel { get; set; }
}

public class CoreWebView2ProcessFailedEventArgs : EventArgs
{
    internal CoreWebView2ProcessFailedEventArgs() { }
    public CoreWebView2ProcessFailedKind ProcessFailedKind { get; }
}

// Enums keep the real package's numbers; only the leading or used members are listed.
public enum CoreWebView2PermissionKind { UnknownPermission, Microphone, Camera, Geolocation, Notifications, OtherSensors, ClipboardRead }
public enum CoreWebView2PermissionState { Default, Allow, Deny }
public enum CoreWebView2DownloadState { InProgress, Interrupted, Completed }
public enum CoreWebView2DownloadInterruptReason { None = 0, FileFailed = 1, UserCanceled = 26 }
public enum CoreWebView2HostResourceAccessKind { Deny, Allow }
public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited }
