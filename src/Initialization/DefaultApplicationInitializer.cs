/*
 * Does nothing at startup and attaches the native channel web bridge once the browser is ready,
 * returning that attach task.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.WinForms;

namespace JalbeTo.Initialization
{
    /// <summary>
    /// Joins the page's native API (window.briretiaNative) to the game view.
    /// </summary>
    internal sealed class DefaultApplicationInitializer : IApplicationInitializer
    {
        public Task InitializeAsync(ApplicationInitializationContext context, CancellationToken cancellationToken)
        {
            // Nothing has to happen before the browser exists.
            return Task.FromResult(0);
        }

        public Task BrowserReadyAsync(ApplicationInitializationContext context, WebView2 browser, CancellationToken cancellationToken)
        {
            // The attach task is returned so the caller can await it.
            return NativeChannelWebBridge.AttachAsync(browser, cancellationToken);
        }
    }
}
