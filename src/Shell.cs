/*
 * Checks a URL string and, if it passes, hands it to the Windows shell so the default handler
 * opens it, logging either the URL or the error message; a rejected URL or failed launch returns
 * false rather than throwing.
 */
using System;
using System.Diagnostics;

namespace TinyShell
{
    // Open a URL in the user's default browser.
    // Scheme is allow-listed: http / https / mailto only.
    static class Shell
    {
        public static bool OpenExternal(string url)
        {
            if (String.IsNullOrWhiteSpace(url)) return false;
            Uri uri;
            if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out uri)) return false;
            string scheme = uri.Scheme;
            // An exact comparison suffices because Uri.Scheme comes back lowercase.
            if (scheme != "http" && scheme != "https" && scheme != "mailto") return false;
            try
            {
                Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
                Log.Write("open external: " + uri.AbsoluteUri);
                return true;
            }
            catch (Exception ex)
            {
                Log.Write("open external failed: " + ex.Message);
                return false;
            }
        }
    }
}
