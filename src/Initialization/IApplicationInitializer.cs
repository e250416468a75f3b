/*
 * Defines two startup hooks: InitializeAsync for work that needs only the initialization context,
 * and BrowserReadyAsync for work that also needs the WebView2 control, both cancellable.
 */
using Microsoft.Web.WebView2.WinForms;
using System.Threading;
using System.Threading.Tasks;

namespace JalbeTo.Initialization
{
    /// <summary>
    /// Coordinates application startup work.
    /// </summary>
    public interface IApplicationInitializer
    {
        Task InitializeAsync(
            ApplicationInitializationContext context,
            CancellationToken cancellationToken);

        Task BrowserReadyAsync(
            ApplicationInitializationContext context,
            WebView2 browser,
            CancellationToken cancellationToken);
    }
}
