/*
 * Creates the AppsFlyer client only when the options load; otherwise every member does nothing.
 * Startup begins the client's launch report without waiting for it. Once the browser is ready, a
 * web bridge is attached with the same client, options, debug event log and cancellation token.
 * TrackEvent only queues; its events go out when a start or a later non-queued event drains the
 * list.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.WinForms;
using JalbeTo.AppsFlyer;

namespace JalbeTo.Initialization
{
    /// <summary>
    /// Reports launches and events to AppsFlyer when AppsFlyer.Enabled is set, and gives the page window.briretiaAppsFlyer.
    /// </summary>
    internal sealed class AppsFlyerInitializer : IApplicationInitializer
    {
        private readonly AppsFlyerOptions _options;
        private readonly AppsFlyerClient _client;
        /// <summary>
        /// One debug event log is shared by the client and the web bridge.
        /// </summary>
        private readonly AppsFlyerDebugEventLog _debugEventLog = new AppsFlyerDebugEventLog();

        public AppsFlyerInitializer()
        {
            string error;
            // A null error means AppsFlyer is simply turned off, so only a non-null error is
            // traced.
            if (!AppsFlyerOptions.TryLoad(out _options, out error))
            {
                if (error != null)
                    Trace.TraceWarning("AppsFlyer is disabled: {0}", error);
                return;
            }

            _client = new AppsFlyerClient(_options, new AppsFlyerStateStore(_options.AppId), new HttpClient(), _debugEventLog);
        }

        /// <summary>Keeps an event to be sent once the client has started.</summary>
        public void TrackEvent(string eventName, Dictionary<string, object> eventParameters, Dictionary<string, object> customEventParameters)
        {
            // Not awaited, and queueOnly is true: the event is stored but never sent from here.
            _client?.LogEventAsync(eventName, eventParameters, customEventParameters, CancellationToken.None, true);
        }

        public Task InitializeAsync(ApplicationInitializationContext context, CancellationToken cancellationToken)
        {
            // Started without awaiting, so startup does not wait on the network.
            _client?.StartAsync(cancellationToken);
            return Task.FromResult(0);
        }

        public Task BrowserReadyAsync(ApplicationInitializationContext context, WebView2 browser, CancellationToken cancellationToken)
        {
            // Without a client no bridge is attached, so the page gets no AppsFlyer API.
            return _client == null
                ? Task.FromResult(0)
                : new AppsFlyerWebBridge(_client, _options, _debugEventLog, cancellationToken).AttachAsync(browser);
        }
    }
}
