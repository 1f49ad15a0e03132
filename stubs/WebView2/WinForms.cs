/*
 * Stand-in for Microsoft.Web.WebView2.WinForms.WebView2 (the WinForms control of the NuGet package
 * Microsoft.Web.WebView2). A plain control that owns a stand-in CoreWebView2 (see Core.cs); only the
 * members TinyShell calls.
 */
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    public CoreWebView2 CoreWebView2 { get; private set; }
    public bool AllowExternalDrop { get; set; } = true;
    public Color DefaultBackgroundColor { get; set; } = Color.White;
    public double ZoomFactor { get; set; } = 1.0;

    /// <summary>Creates the core once, in the environment's user data folder under the options' profile.</summary>
    public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null, CoreWebView2ControllerOptions controllerOptions = null)
    {
        if (CoreWebView2 != null) return;
        environment ??= await CoreWebView2Environment.CreateAsync();
        CoreWebView2 = new CoreWebView2(this, environment.UserDataFolder, controllerOptions?.ProfileName);
        CoreWebView2.Start();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) CoreWebView2?.Close();
        base.Dispose(disposing);
    }
}
