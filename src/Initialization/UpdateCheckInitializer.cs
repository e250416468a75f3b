/*
 * Builds an update checker from the running assembly's version at startup and starts the
 * notification flow without awaiting it, so initialization finishes at once. The flow gets the
 * check, a modal dialog over the main window that answers whether to go on, and a way to open the
 * download page in the default browser.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using JalbeTo.Updates;

namespace JalbeTo.Initialization
{
    /// <summary>
    /// Looks for a newer launcher at startup and offers its download page, without delaying the game.
    /// </summary>
    internal sealed class UpdateCheckInitializer : IApplicationInitializer
    {
        /// <summary>
        /// One static client with a 15-second timeout is shared by every check.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        public Task InitializeAsync(ApplicationInitializationContext context, CancellationToken cancellationToken)
        {
            UpdateChecker checker;
            try
            {
                checker = new UpdateChecker(Client, typeof(UpdateCheckInitializer).Assembly.GetName().Version);
            }
            catch (ArgumentException ex)
            {
                // A version the checker rejects skips the update check instead of failing startup.
                Trace.TraceWarning("Update check skipped: {0}", ex.Message);
                return Task.FromResult(0);
            }

            _ = UpdateNotification.RunAsync(
                checker.CheckAsync,
                update =>
                {
                    using (var dialog = new UpdateDialog(update.Version))
                    {
                        // True only when the player confirms with OK; the dialog is disposed
                        // either way.
                        return dialog.ShowDialog(context.MainWindow) == DialogResult.OK;
                    }
                },
                DefaultBrowser.Open,
                cancellationToken);
            return Task.FromResult(0);
        }

        public Task BrowserReadyAsync(ApplicationInitializationContext context, WebView2 browser, CancellationToken cancellationToken)
        {
            return Task.FromResult(0);
        }
    }
}
