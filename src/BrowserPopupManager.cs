/*
 * Answers the page's new-window requests by creating a pop-up form owned by the game window and
 * initializing its WebView2 in the shared environment. Its CoreWebView2 is handed back as the new
 * window. A deferral holds the request open across the async setup and is completed on every path.
 * On failure the pop-up is closed and the request is left unhandled.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace JalbeTo
{
    /// <summary>
    /// Opens the page's window.open requests in the launcher's own pop-up windows, owned by the game window.
    /// </summary>
    internal sealed class BrowserPopupManager
    {
        private readonly Form _gameWindow;
        private readonly CoreWebView2Environment _environment;

        public BrowserPopupManager(Form gameWindow, CoreWebView2Environment environment)
        {
            _gameWindow = gameWindow ?? throw new ArgumentNullException("gameWindow");
            _environment = environment;
        }

        public void Attach(CoreWebView2 core)
        {
            core.NewWindowRequested += OnNewWindowRequested;
        }

        /// <summary>
        /// An async void event handler: all exceptions are caught inside, so none escape to the
        /// event source.
        /// </summary>
        private async void OnNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs args)
        {
            // Without the deferral, WebView2 would settle the request as soon as the handler
            // returned at its first await.
            CoreWebView2Deferral deferral = args.GetDeferral();
            PopupBrowserForm popup = null;
            try
            {
                popup = new PopupBrowserForm(_gameWindow, this);
                popup.Show(_gameWindow);
                await popup.InitializeAsync(_environment);
                // NewWindow must be set before the deferral completes for the page's window.open
                // to drive this pop-up.
                args.NewWindow = popup.Browser.CoreWebView2;
                args.Handled = true;
            }
            catch (Exception ex)
            {
                Trace.TraceWarning("Popup window failed to start: {0}", ex.Message);
                // Handled stays false here, so WebView2 falls back to its own handling of the
                // request.
                popup?.Close();
            }
            finally
            {
                // Completing in finally releases the page's request on both success and failure.
                deferral.Complete();
            }
        }
    }
}
