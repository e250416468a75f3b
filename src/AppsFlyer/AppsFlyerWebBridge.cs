/*
 * Installs a page script in the top-level WebView2 that exposes window.briretiaAppsFlyer once a
 * native relay object appears, and handles the messages it posts. AttachAsync subscribes to web
 * messages and navigation completion and registers the script for new documents. Log-event
 * messages are checked for name length, parameter counts, nesting depth, string length and
 * custom-parameter size before AppsFlyerClient gets them. The outcome returns as an
 * appsflyer.eventResult keyed by requestId, which settles the page's pending promise. Replies go
 * out only while the current source passes WebBridgeSourcePolicy and the token is not cancelled.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Web.Script.Serialization;

namespace JalbeTo.AppsFlyer
{
    /// <summary>
    /// Delivery result reported back to the web page.
    /// </summary>
    internal enum AppsFlyerDeliveryStatus
    {
        /// <summary>
        /// Reported to the page as delivery "sent" or "queued"; in both cases the event counts as
        /// accepted.
        /// </summary>
        Sent = 0,
        Queued = 1
    }

    /// <summary>
    /// Exposes the stable caller-facing AppsFlyer API inside top-level WebViews.
    /// </summary>
    internal sealed partial class AppsFlyerWebBridge
    {
        private const int MaximumMessageLength = 16 * 1024;
        /// <summary>
        /// Limit on entries per parameter dictionary and on items per list, applied at every
        /// nesting level.
        /// </summary>
        private const int MaximumParameterCount = 32;
        /// <summary>
        /// Limit on characters in any string value; parameter keys have their own 64-character
        /// limit.
        /// </summary>
        private const int MaximumStringLength = 1024;
        private readonly AppsFlyerClient _client;
        private readonly AppsFlyerOptions _options;
        private readonly AppsFlyerDebugEventLog _debugEventLog;
        private readonly CancellationToken _cancellationToken;
        /// <summary>
        /// Null until AttachAsync runs; OnNavigationCompleted and PostToTopLevel check for that.
        /// </summary>
        private CoreWebView2 _core;
        private readonly JavaScriptSerializer _serializer = new JavaScriptSerializer();

        /// <param name="client">AppsFlyer client used for event delivery.</param>
        /// <param name="options">Integration options.</param>
        /// <param name="debugEventLog">Test event log.</param>
        /// <param name="cancellationToken">Application cancellation token.</param>
        public AppsFlyerWebBridge(
            AppsFlyerClient client,
            AppsFlyerOptions options,
            AppsFlyerDebugEventLog debugEventLog,
            CancellationToken cancellationToken)
        {
            _client = client;
            _options = options;
            _debugEventLog = debugEventLog;
            _cancellationToken = cancellationToken;
        }

        /// <summary>
        /// Needs browser.CoreWebView2 to be initialized already. The handlers are attached before
        /// the script is registered, and the script applies to documents created after this call,
        /// not to the one already loaded.
        /// </summary>
        public async Task AttachAsync(WebView2 browser)
        {
            _core = browser.CoreWebView2;
            _core.WebMessageReceived += OnTopLevelMessage;
            _core.NavigationCompleted += OnNavigationCompleted;
            await _core.AddScriptToExecuteOnDocumentCreatedAsync(CreateScript());
        }

        /// <summary>
        /// The script does nothing on non-http(s) pages. It installs window.briretiaAppsFlyer once
        /// window.__briretiaNativeRelay exists, polling every 10 ms for up to 100 attempts. Each
        /// logEvent call gets a request id and parks its resolve and reject under that id. It
        /// rejects after 30000 ms if no matching appsflyer.eventResult arrives, and trackEvent is
        /// the same function. The other three calls post and return without waiting for a reply.
        /// Ready messages received inside a frame are dispatched again to chrome.webview message
        /// listeners.
        /// </summary>
        internal static string CreateScript()
        {
            return @"
                (() => {
                    if (!/^https?:$/.test(window.location.protocol)) return;
                    const installBridge = () => {
                    const nativeRelay = window.__briretiaNativeRelay;
                    if (!nativeRelay) return false;
                    const post = message => nativeRelay.post(message);
                    const pendingEvents = new Map();
                    const createRequestId = () =>
                        window.crypto && typeof window.crypto.randomUUID === 'function'
                            ? window.crypto.randomUUID()
                            : `${Date.now()}-${Math.random().toString(16).slice(2)}`;

                    nativeRelay.addMessageListener(message => {
                        if (message?.type === 'appsflyer.ready') {
                            if (window.top !== window && typeof window.chrome?.webview?.dispatchEvent === 'function') {
                                window.chrome.webview.dispatchEvent(new MessageEvent('message', { data: message }));
                            }
                            return;
                        }
                        if (!message || message.type !== 'appsflyer.eventResult') {
                            return;
                        }

                        const pending = pendingEvents.get(message.requestId);
                        if (!pending) {
                            return;
                        }

                        pendingEvents.delete(message.requestId);
                        window.clearTimeout(pending.timeoutId);
                        if (message.accepted) {
                            pending.resolve(message);
                        } else {
                            pending.reject(new Error(message.error || 'AppsFlyer event was rejected.'));
                        }
                    });

                    const logEvent = (eventName, eventParameters = {}, customEventParameters = null) => {
                        const requestId = createRequestId();
                        return new Promise((resolve, reject) => {
                            const timeoutId = window.setTimeout(() => {
                                pendingEvents.delete(requestId);
                                reject(new Error('AppsFlyer event timed out.'));
                            }, 30000);

                            pendingEvents.set(requestId, { resolve, reject, timeoutId });
                            post({
                                type: 'appsflyer.logEvent',
                                requestId,
                                eventName,
                                eventParameters,
                                customEventParameters
                            });
                        });
                    };

                    window.briretiaAppsFlyer = Object.freeze({
                        logEvent,
                        trackEvent: logEvent,
                        setCustomerUserId: customerUserId =>
                            post({ type: 'appsflyer.setCustomerUserId', customerUserId }),
                        getAppsFlyerUid: () => post({ type: 'appsflyer.getUid' }),
                        setDebugEventLogEnabled: enabled =>
                            post({ type: 'appsflyer.setDebugEventLogEnabled', enabled: enabled === true })
                    });
                    return true;
                    };
                    if (!installBridge()) {
                        let attempts = 0;
                        const waitForRelay = () => {
                            if (installBridge() || ++attempts >= 100) return;
                            window.setTimeout(waitForRelay, 10);
                        };
                        window.setTimeout(waitForRelay, 0);
                    }
                })();";
        }

        /// <summary>
        /// ConfigureAwait(true) resumes on the UI thread, where CoreWebView2 members must be used.
        /// PostToTopLevel is the reply route for messages from the top-level page.
        /// </summary>
        private async void OnTopLevelMessage(object sender, CoreWebView2WebMessageReceivedEventArgs args)
        {
            await HandleMessageAsync(args, PostToTopLevel).ConfigureAwait(true);
        }

        private void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs args)
        {
            // Each successful navigation to an allowed source announces readiness with the
            // AppsFlyer id and an empty relay id.
            if (args.IsSuccess && _core != null && IsAllowedSource(_core.Source))
            {
                PostReadyMessage(PostToTopLevel, string.Empty);
            }
        }

        private async Task HandleLogEventAsync(
            Dictionary<string, object> message,
            Action<object> post,
            string relayId)
        {
            string requestId;
            // The request id is not needed for processing: without it the event is still validated
            // and logged, but PostEventResult sends no reply.
            TryGetString(message, "requestId", out requestId);
            string eventName;
            // TryGetString trims the name, which must then be non-empty and at most 64 characters.
            if (!TryGetString(message, "eventName", out eventName) || eventName.Length > 64)
            {
                PostEventResult(post, requestId, relayId, false, null, "invalid_event_name");
                return;
            }

            // Absent, null or non-object eventParameters count as empty, while
            // customEventParameters stays null and is skipped. When custom parameters are present
            // they must also serialize to at most 2048 UTF-8 bytes of JSON.
            var eventParameters = ReadParameters(message, "eventParameters") ??
                new Dictionary<string, object>();
            var customParameters = ReadParameters(message, "customEventParameters");
            if (!AreValidParameters(eventParameters, 0) ||
                (customParameters != null && (!AreValidParameters(customParameters, 0) ||
                 System.Text.Encoding.UTF8.GetByteCount(_serializer.Serialize(customParameters)) > 2048)))
            {
                PostEventResult(post, requestId, relayId, false, null, "invalid_parameters");
                return;
            }
            try
            {
                var status = await _client.LogEventAsync(
                    eventName,
                    eventParameters,
                    customParameters,
                    _cancellationToken,
                    false);
                // A Sent status maps to "sent", and any other status maps to "queued".
                PostEventResult(post, requestId, relayId, true,
                    status == AppsFlyerDeliveryStatus.Sent ? "sent" : "queued", null);
            }
            catch (OperationCanceledException) when (_cancellationToken.IsCancellationRequested)
            {
                // Cancellation of the application token propagates without a reply. Any other
                // failure, including a cancellation from another token, is reported as
                // internal_error.
                throw;
            }
            catch (Exception exception)
            {
                Trace.TraceWarning("AppsFlyer event bridge failed: {0}", exception.Message);
                PostEventResult(post, requestId, relayId, false, null, "internal_error");
            }
        }

        private Dictionary<string, object> ReadParameters(
            IDictionary<string, object> message,
            string key)
        {
            object value;
            if (!message.TryGetValue(key, out value) || value == null)
            {
                return null;
            }

            // Only a Dictionary<string, object> value is accepted; any other type yields null, the
            // same as absence.
            return value as Dictionary<string, object>;
        }

        /// <summary>
        /// Depth starts at 0 for the top dictionary and grows by one per nested dictionary or list
        /// level, and it is checked on entry to a dictionary. For example, {a:{b:{c:{d:1}}}}
        /// reaches c's dictionary at depth 3 and fails, while {a:{b:{c:1}}} passes.
        /// </summary>
        private bool AreValidParameters(IDictionary<string, object> parameters, int depth)
        {
            if (depth > 2 || parameters.Count > MaximumParameterCount)
            {
                return false;
            }

            foreach (var pair in parameters)
            {
                if (string.IsNullOrWhiteSpace(pair.Key) || pair.Key.Length > 64 ||
                    !IsValidValue(pair.Value, depth))
                {
                    return false;
                }
            }

            return true;
        }

        private bool IsValidValue(object value, int depth)
        {
            // Null, bool and the listed numeric types always pass. Any type not handled below,
            // such as a char or a DateTime, fails.
            if (value == null || value is bool || value is byte || value is short || value is int ||
                value is long || value is float || value is double || value is decimal)
            {
                return true;
            }

            var text = value as string;
            if (text != null)
            {
                return text.Length <= MaximumStringLength;
            }

            var dictionary = value as Dictionary<string, object>;
            if (dictionary != null)
            {
                return AreValidParameters(dictionary, depth + 1);
            }

            // Lists are accepted only as ArrayList, with at most 32 items, each valid one level
            // deeper.
            var list = value as ArrayList;
            return list != null && list.Count <= MaximumParameterCount &&
                list.Cast<object>().All(item => IsValidValue(item, depth + 1));
        }

        private void PostReadyMessage(Action<object> post, string relayId)
        {
            // No ready message is sent after cancellation. The relay id is echoed back in the
            // message.
            if (_cancellationToken.IsCancellationRequested)
            {
                return;
            }

            post(new Dictionary<string, object>
            {
                ["type"] = "appsflyer.ready",
                ["appsflyerId"] = _client.AppsFlyerId,
                ["__briretiaRelayId"] = relayId
            });
        }

        private void PostEventResult(
            Action<object> post,
            string requestId,
            string relayId,
            bool accepted,
            string delivery,
            string error)
        {
            // Without a usable request id, meaning one that is missing or longer than 64
            // characters, the page cannot match a reply, so none is sent. The page's promise then
            // rejects after its 30-second timeout.
            if (string.IsNullOrEmpty(requestId) || requestId.Length > 64 ||
                _cancellationToken.IsCancellationRequested)
            {
                return;
            }

            var result = new Dictionary<string, object>
            {
                ["type"] = "appsflyer.eventResult",
                ["requestId"] = requestId,
                ["accepted"] = accepted,
                ["__briretiaRelayId"] = relayId
            };
            // Optional fields are added only when non-empty, so an accepted result carries
            // delivery and a rejected one carries error.
            if (!string.IsNullOrEmpty(delivery))
            {
                result["delivery"] = delivery;
            }
            if (!string.IsNullOrEmpty(error))
            {
                result["error"] = error;
            }

            post(result);
        }

        private void PostToTopLevel(object message)
        {
            // The source is checked again at send time, so a page that has moved to a disallowed
            // address gets nothing.
            if (_core == null || _cancellationToken.IsCancellationRequested ||
                !WebBridgeSourcePolicy.IsAllowed(_core.Source))
            {
                return;
            }

            try
            {
                _core.PostWebMessageAsJson(_serializer.Serialize(message));
            }
            catch (InvalidOperationException)
            {
                // Disposal can race with a background request.
            }
            catch (COMException)
            {
                // WebView2 can reject messages while its host is releasing the core view.
            }
        }

        private bool IsAllowedSource(string sourceValue)
        {
            return WebBridgeSourcePolicy.IsAllowed(sourceValue);
        }

        /// <summary>
        /// Returns the relay id only when it is a string of at most 100 characters; otherwise it
        /// returns empty.
        /// </summary>
        private static string ReadRelayId(IDictionary<string, object> values)
        {
            object value;
            if (values.TryGetValue("__briretiaRelayId", out value))
            {
                var text = value as string;
                if (text != null && text.Length <= 100)
                {
                    return text;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Succeeds only for a string value that is non-empty after trimming. On failure the out
        /// value is empty rather than null.
        /// </summary>
        private static bool TryGetString(
            IDictionary<string, object> values,
            string key,
            out string value)
        {
            object raw;
            if (values.TryGetValue(key, out raw))
            {
                var text = raw as string;
                if (text != null)
                {
                    value = text.Trim();
                    return value.Length > 0;
                }
            }

            value = string.Empty;
            return false;
        }
    }
}
