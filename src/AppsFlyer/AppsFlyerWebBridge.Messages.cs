/*
 * Handles one web message for the AppsFlyer bridge and drops it after shutdown starts, if its
 * source is not allowed, or if its JSON is empty or too long. Otherwise it dispatches on the
 * message's "type" string: it logs an event, sets the customer user id, re-posts the ready message
 * or switches the debug event log. Replies for logged events and uid requests go through the post
 * callback with the message's relay id. Failures are traced and cancellation during shutdown is
 * ignored, so no exception leaves this handler.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace JalbeTo.AppsFlyer
{
    internal sealed partial class AppsFlyerWebBridge
    {
        private async Task HandleMessageAsync(CoreWebView2WebMessageReceivedEventArgs args, Action<object> post)
        {
            if (_cancellationToken.IsCancellationRequested || !IsAllowedSource(args.Source))
                return;

            var json = args.WebMessageAsJson;
            // The length limit is checked before deserializing, so oversized payloads are never
            // parsed.
            if (string.IsNullOrEmpty(json) || json.Length > MaximumMessageLength)
                return;

            try
            {
                var message = _serializer.Deserialize<Dictionary<string, object>>(json);
                string type;
                // Messages that are not objects or lack a string type are ignored without a reply.
                // Unknown types also fall through the switch silently.
                if (message == null || !TryGetString(message, "type", out type))
                    return;

                var relayId = ReadRelayId(message);
                switch (type)
                {
                    case "appsflyer.logEvent":
                        await HandleLogEventAsync(message, post, relayId);
                        break;
                    case "appsflyer.setCustomerUserId":
                        string customerUserId;
                        TryGetString(message, "customerUserId", out customerUserId);
                        // SetCustomerUserId treats null or empty as clearing the stored id.
                        _client.SetCustomerUserId(customerUserId);
                        break;
                    case "appsflyer.getUid":
                        PostReadyMessage(post, relayId);
                        break;
                    case "appsflyer.setDebugEventLogEnabled":
                        object enabled;
                        // Only a JSON true enables the log. A missing key, false, the string
                        // "true" or 1 all disable it.
                        _debugEventLog.SetEnabled(message.TryGetValue("enabled", out enabled) && true.Equals(enabled));
                        break;
                }
            }
            catch (OperationCanceledException) when (_cancellationToken.IsCancellationRequested)
            {
                // Shutdown: the page is being destroyed.
            }
            catch (Exception exception)
            {
                // Only the message text is traced; the page gets no error reply.
                Trace.TraceWarning("AppsFlyer message failed: {0}", exception.Message);
            }
        }
    }
}
