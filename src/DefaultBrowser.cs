using System;
using System.Diagnostics;

namespace JalbeTo
{
    /// <summary>
    /// Opens a page in the user's default browser.
    /// </summary>
    internal static class DefaultBrowser
    {
        public static void Open(Uri uri)
        {
            // Mono's shell execute does not start xdg-open for a URL, so off Windows it is started directly.
            var startInfo = Environment.OSVersion.Platform == PlatformID.Win32NT
                ? new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }
                : new ProcessStartInfo("xdg-open", "\"" + uri.AbsoluteUri + "\"") { UseShellExecute = false };
            Process.Start(startInfo)?.Dispose();
        }
    }
}
