/*
 * Connects the page's startExternalAuth promise to a sign-in page opened outside the game view. A
 * request message carries an https URL, which is opened. The callback URL later delivered by the
 * named-pipe listener started in the constructor answers that request. Only one request waits at a
 * time; a newer one fails the older with REQUEST_REPLACED. Results are posted as JSON with the
 * request and relay ids, and the script from CreateApiScript matches them to its stored promise
 * handlers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace JalbeTo.ExternalAuth
{
    /// <summary>
    /// Signs the player in through the system browser: the page's request opens the sign-in URL, and the callback URL that
    /// ExternalAuthSessions brings back answers it.
    /// </summary>
    internal sealed class ExternalAuthBridge : IDisposable
    {
        /// <summary>
        /// Both message types are also written into the injected script, so the script and this
        /// bridge always agree on them.
        /// </summary>
        private const string RequestType = "briretia.externalAuth.request";
        private const string ResultType = "briretia.externalAuth.result";

        private readonly Form _gameWindow;
        private readonly CoreWebView2 _core;
        private readonly Action<Uri> _openSignInPage;
        /// <summary>
        /// Cancelled by Dispose. It stops the pipe listener and also marks the bridge as closed for
        /// both handlers.
        /// </summary>
        private readonly CancellationTokenSource _listening = new CancellationTokenSource();
        private readonly JavaScriptSerializer _serializer = new JavaScriptSerializer();
        /// <summary>
        /// Request id of the one sign-in that is waiting for a callback; null means none is
        /// pending.
        /// </summary>
        private string _pendingRequestId;
        private string _pendingRelayId;

        /// <param name="openSignInPage">Opens the sign-in page; null opens it in the default browser.</param>
        public ExternalAuthBridge(Form gameWindow, CoreWebView2 core, Action<Uri> openSignInPage)
        {
            _gameWindow = gameWindow;
            _core = core;
            _openSignInPage = openSignInPage ?? DefaultBrowser.Open;
            _core.WebMessageReceived += OnWebMessageReceived;
            // The listen loop is not awaited and runs for the bridge's lifetime. Its failures are
            // traced inside ExternalAuthSessions.
            _ = ExternalAuthSessions.ListenAsync(ChannelIdentity.Id, ExternalAuthOptions.Scheme, OnCallback, _listening.Token);
        }

        internal static string CreateApiScript(string scheme, bool isRegistered)
        {
            // Availability is baked into the script when it is built: a valid scheme that is also
            // registered gives "true", anything else "false".
            var available = ExternalAuthOptions.IsValidScheme(scheme) && isRegistered ? "true" : "false";
            // Pending promises are keyed by request id, and results with unknown ids are ignored.
            // A failed result rejects with an Error whose code is the error text, or
            // EXTERNAL_AUTH_FAILED when there is none. If posting throws, the promise rejects with
            // EXTERNAL_AUTH_UNAVAILABLE.
            return "const externalAuthPending = new Map();\n" +
                   "                nativeRelay.addMessageListener(message => {\n" +
                   "                    if (message?.type !== '" + ResultType + "') return;\n" +
                   "                    const pending = externalAuthPending.get(message.requestId);\n" +
                   "                    if (!pending) return;\n" +
                   "                    externalAuthPending.delete(message.requestId);\n" +
                   "                    if (message.ok) pending.resolve(message.callbackUrl);\n" +
                   "                    else pending.reject(Object.assign(new Error(message.error || 'EXTERNAL_AUTH_FAILED'),\n" +
                   "                        { code: message.error || 'EXTERNAL_AUTH_FAILED' }));\n" +
                   "                });\n" +
                   "                const externalAuthApi = Object.freeze({\n" +
                   "                    isExternalAuthAvailable: () => " + available + ",\n" +
                   "                    startExternalAuth: url => new Promise((resolve, reject) => {\n" +
                   "                        const requestId = nativeHttpRequestId();\n" +
                   "                        externalAuthPending.set(requestId, { resolve, reject });\n" +
                   "                        try {\n" +
                   "                            nativeAsyncPost({ type: '" + RequestType + "', requestId: requestId, url: String(url || '') });\n" +
                   "                        } catch (_) {\n" +
                   "                            externalAuthPending.delete(requestId);\n" +
                   "                            reject(Object.assign(new Error('EXTERNAL_AUTH_UNAVAILABLE'), { code: 'EXTERNAL_AUTH_UNAVAILABLE' }));\n" +
                   "                        }\n" +
                   "                    })\n" +
                   "                });";
        }

        public void Dispose()
        {
            _core.WebMessageReceived -= OnWebMessageReceived;
            _listening.Cancel();
            _listening.Dispose();
        }

        private void OnWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs args)
        {
            if (_listening.IsCancellationRequested || !WebBridgeSourcePolicy.IsAllowed(args.Source))
                return;

            Dictionary<string, object> message;
            try
            {
                // Messages for other bridges arrive on the same event, so JSON that does not
                // deserialize is simply skipped.
                message = _serializer.Deserialize<Dictionary<string, object>>(args.WebMessageAsJson);
            }
            catch (Exception)
            {
                // Not a message object: not meant for this bridge.
                return;
            }
            if (message == null)
                return;

            var requestId = NativeHttpRequestBridge.Text(message, "requestId");
            var relayId = NativeHttpRequestBridge.Text(message, "__briretiaRelayId");
            // Requires this message type, a request id of 1 to 64 characters and a relay id of at
            // most 100 characters. Messages failing these checks are ignored without a reply.
            if (NativeHttpRequestBridge.Text(message, "type") != RequestType || requestId.Length == 0 || requestId.Length > 64 || relayId.Length > 100)
                return;

            Uri uri;
            if (!Uri.TryCreate(NativeHttpRequestBridge.Text(message, "url"), UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps)
            {
                PostResult(requestId, relayId, "error", "INVALID_URL");
                return;
            }
            // Registration is checked on each request, so a scheme registered after startup is
            // picked up here.
            if (!ExternalAuthOptions.IsRegistered())
            {
                PostResult(requestId, relayId, "error", "EXTERNAL_AUTH_UNAVAILABLE");
                return;
            }
            // The older request is rejected before the new one takes its place.
            if (_pendingRequestId != null)
                PostResult(_pendingRequestId, _pendingRelayId, "error", "REQUEST_REPLACED");

            _pendingRequestId = requestId;
            _pendingRelayId = relayId;
            try
            {
                _openSignInPage(uri);
            }
            catch (Exception ex)
            {
                Trace.TraceWarning("Sign-in page could not be opened: {0}", ex.Message);
                // The request fails right away, so no later callback can answer it.
                _pendingRequestId = null;
                PostResult(requestId, relayId, "error", "BROWSER_UNAVAILABLE");
            }
        }

        private void OnCallback(string callbackUrl)
        {
            // Callbacks with no request waiting, such as a second redirect for the same sign-in,
            // are dropped.
            if (_pendingRequestId == null || _listening.IsCancellationRequested)
                return;

            PostResult(_pendingRequestId, _pendingRelayId, "callbackUrl", callbackUrl);
            _pendingRequestId = null;
            // Restores and focuses the game window so the player comes back from the sign-in
            // browser.
            if (_gameWindow.WindowState == FormWindowState.Minimized)
                _gameWindow.WindowState = FormWindowState.Normal;
            _gameWindow.Activate();
        }

        private void PostResult(string requestId, string relayId, string key, string value)
        {
            // Results are not posted while the view shows a disallowed source, so the page's
            // promise then stays pending.
            if (!WebBridgeSourcePolicy.IsAllowed(_core.Source))
                return;

            // key picks the field: "error" gives ok false with an error code, and "callbackUrl"
            // gives ok true with the URL. For example, PostResult(id, relay, "error",
            // "INVALID_URL") sends ok false.
            _core.PostWebMessageAsJson(_serializer.Serialize(new Dictionary<string, object>
            {
                ["type"] = ResultType,
                ["requestId"] = requestId,
                ["ok"] = key == "callbackUrl",
                [key] = value,
                ["__briretiaRelayId"] = relayId
            }));
        }
    }
}
