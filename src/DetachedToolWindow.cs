/*
 * Shows one tool in its own resizable window backed by WebView2. The constructor only builds the
 * form and a WebView2 control that fills it. The browser core is created when the form is first
 * shown, using the shared environment and, where possible, the named profile. InitializeAsync then
 * locks down browser settings, wires the title, popup and crash handlers, and registers the bridge
 * script and the tool's injection for every new document. Last, it navigates to the tool's online
 * URL or to its local page under the web root.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace TinyShell
{
    /// <summary>
    /// 工具脱出来变成独立窗口：有自己的边框和标题，
    /// 按工具定义打开在线地址或本地页面，并注入桥接脚本。
    /// </summary>
    internal sealed class DetachedToolWindow : Form
    {
        private readonly WebView2 _view;
        private readonly CoreWebView2Environment _environment;
        private readonly ToolDefinition _tool;
        private readonly string _webRoot;
        private readonly string _profile;
        private readonly string _bridgeScript;
        private readonly string _injection;
        private bool _initStarted;

        public DetachedToolWindow(CoreWebView2Environment environment, ToolDefinition tool,
            string webRoot, string profile, string bridgeScript)
        {
            _environment = environment;
            _tool = tool;
            _webRoot = webRoot;
            _profile = profile;
            _bridgeScript = bridgeScript;
            // Built once here so that InitializeAsync only has to register it; a null result means
            // there is nothing to inject.
            _injection = Injection.Build(tool);

            Text = tool.Name + " · 独立窗口";
            Width = 1120;
            Height = 760;
            MinimumSize = new Size(560, 380);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(14, 17, 23);

            _view = new WebView2
            {
                Dock = DockStyle.Fill,
                AllowExternalDrop = false,
                DefaultBackgroundColor = BackColor,
            };
            Controls.Add(_view);
            // Initialization starts only once the form is shown. The async lambda is not awaited
            // by anyone, so exceptions escaping InitializeAsync do not reach the constructor's
            // caller.
            Shown += async (_, __) => await InitializeAsync();
            FormClosed += (_, __) => { try { _view.Dispose(); } catch { } };
        }

        private async System.Threading.Tasks.Task InitializeAsync()
        {
            // The flag is set before the first await, so a second Shown event during
            // initialization does not start another one.
            if (_initStarted) return;
            _initStarted = true;
            try
            {
                var options = _environment.CreateCoreWebView2ControllerOptions();
                options.ProfileName = _profile;
                await _view.EnsureCoreWebView2Async(_environment, options);
            }
            catch (Exception ex)
            {
                Log.Write("detached profile failed, using default: " + ex.Message);
                await _view.EnsureCoreWebView2Async(_environment);
            }

            var core = _view.CoreWebView2;
            if (core == null) return;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsSwipeNavigationEnabled = false;
            core.Settings.IsZoomControlEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = true;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsPasswordAutosaveEnabled = false;
            core.Settings.IsGeneralAutofillEnabled = false;
            core.DocumentTitleChanged += (_, __) =>
            {
                var title = core.DocumentTitle?.Trim();
                if (!string.IsNullOrWhiteSpace(title)) Text = title + " · 独立窗口";
            };
            core.NewWindowRequested += (_, e) =>
            {
                // Every popup is cancelled inside the view. Only http, https and mailto targets
                // are passed to Shell.OpenExternal; all others are dropped.
                e.Handled = true;
                if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var target) &&
                    (target.Scheme == Uri.UriSchemeHttp || target.Scheme == Uri.UriSchemeHttps || target.Scheme == Uri.UriSchemeMailto))
                    Shell.OpenExternal(e.Uri);
            };
            core.ProcessFailed += (_, e) => Log.Write($"detached process failed: {e.ProcessFailedKind}");

            // Both scripts are registered before Navigate, so they run on the first page as well
            // as on later ones. The bridge script is always added first and its failure is not
            // caught, while a failure to add the injection is only logged.
            await core.AddScriptToExecuteOnDocumentCreatedAsync(_bridgeScript);
            if (_injection != null)
            {
                try { await core.AddScriptToExecuteOnDocumentCreatedAsync(_injection); }
                catch (Exception ex) { Log.Write("detached inject failed: " + ex.Message); }
            }

            if (_tool.IsOnline)
            {
                core.Navigate(_tool.Url);
            }
            else
            {
                // A local tool's Path is resolved against the web root. If that file does not
                // exist, the view stays empty, with no navigation and no message.
                var local = Path.Combine(_webRoot, _tool.Path ?? "");
                if (File.Exists(local)) core.Navigate(new Uri(local).AbsoluteUri);
            }
        }
    }
}
