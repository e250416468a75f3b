/*
 * Posts launch and in-app events as signed JSON to AppsFlyer. It keeps a persisted state that
 * holds the device id, the customer user id, a first-open flag and a list of pending events.
 * StartAsync and LogEventAsync both take the single-slot semaphore, so their sends and
 * pending-list edits never overlap; SetCustomerUserId changes the state without it. In-app events
 * are first added to the pending list and saved. SendPendingAsync then drains them front to back,
 * and it runs only once first_open has been accepted. Every state change is written through Save,
 * which logs store failures and swallows them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace JalbeTo.AppsFlyer
{
    /// <summary>
    /// Sends lifecycle and in-app events to AppsFlyer's PC client-to-server API, keeping undelivered events on disk.
    /// </summary>
    internal sealed class AppsFlyerClient
    {
        /// <summary>
        /// Start of the request URL. SendAsync appends the event kind, a fixed path and the app id
        /// to it.
        /// </summary>
        private const string EndpointBase = "https://events.appsflyer.com/v1.0/c2s/";

        private readonly AppsFlyerOptions _options;
        private readonly AppsFlyerStateStore _store;
        private readonly HttpClient _httpClient;
        private readonly AppsFlyerDebugEventLog _debugEventLog;
        private readonly AppsFlyerState _state;
        /// <summary>
        /// Single-slot lock held around every send and pending-list edit in StartAsync and
        /// LogEventAsync, so only one caller drains the queue at a time.
        /// </summary>
        private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);
        private readonly JavaScriptSerializer _serializer = new JavaScriptSerializer();
        private readonly string _appVersion = typeof(AppsFlyerClient).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

        public AppsFlyerClient(AppsFlyerOptions options, AppsFlyerStateStore store, HttpClient httpClient, AppsFlyerDebugEventLog debugEventLog = null)
        {
            _options = options;
            _store = store;
            _httpClient = httpClient;
            _debugEventLog = debugEventLog;
            // State is loaded once here. Later reads and writes all use this in-memory copy, and
            // Save writes it back to the store.
            _state = store.LoadOrCreate();
        }

        public string AppsFlyerId
        {
            get { return _state.DeviceId; }
        }

        /// <summary>
        /// Reports the launch (first_open until one is accepted, a session after that), then the pending events.
        /// </summary>
        public async Task StartAsync(CancellationToken cancellationToken)
        {
            await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // Until a first_open request succeeds, every start sends first_open again instead
                // of session.
                var firstOpen = !_state.FirstOpenAccepted;
                // Each launch gets a fresh request id and is not queued. A failed session report
                // is not retried, and the pending events are still drained after it.
                var accepted = await SendAsync(firstOpen ? "first_open" : "session", Guid.NewGuid().ToString("D"), _state.CustomerUserId, null, cancellationToken).ConfigureAwait(false);
                if (firstOpen)
                {
                    // After a rejected first_open, pending events stay on disk unsent until a
                    // later start gets first_open accepted.
                    if (!accepted)
                        return;

                    _state.FirstOpenAccepted = true;
                    // Persisting the flag makes the next launch report a session instead of
                    // first_open.
                    Save();
                }
                await SendPendingAsync(cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                _gate.Release();
            }
        }

        /// <param name="queueOnly">Only keeps the event, to be sent after the start.</param>
        public async Task<AppsFlyerDeliveryStatus> LogEventAsync(
            string eventName,
            Dictionary<string, object> eventParameters,
            Dictionary<string, object> customEventParameters,
            CancellationToken cancellationToken,
            bool queueOnly)
        {
            // The customer user id is captured now, so a later SetCustomerUserId does not change
            // an event that is already queued. Null parameters become an empty dictionary, so
            // event_parameters is always present in the body.
            var queued = new AppsFlyerQueuedEvent
            {
                RequestId = Guid.NewGuid().ToString("D"),
                EventName = eventName,
                EventParameters = eventParameters ?? new Dictionary<string, object>(),
                CustomerUserId = _state.CustomerUserId,
                CustomEventParameters = customEventParameters
            };
            AppsFlyerDeliveryStatus status;
            await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // The event is added and saved before any send, so it survives a failed send or a
                // crash and goes out on a later drain.
                _state.PendingEvents.Add(queued);
                Save();
                // With queueOnly, or before first_open is accepted, the event is only kept.
                if (!queueOnly && _state.FirstOpenAccepted)
                {
                    await SendPendingAsync(cancellationToken).ConfigureAwait(false);
                }
                // Status comes from whether this event is still in the list after the drain. An
                // earlier event that fails stops the drain, so this one also reports Queued.
                status = _state.PendingEvents.Contains(queued) ? AppsFlyerDeliveryStatus.Queued : AppsFlyerDeliveryStatus.Sent;
            }
            finally
            {
                _gate.Release();
            }
            // Runs after the lock is released, so the debug log never holds up other senders.
            _debugEventLog?.Add(eventName, status, queued.EventParameters);
            return status;
        }

        public void SetCustomerUserId(string customerUserId)
        {
            // An empty string is stored as null, and SendAsync then leaves customer_user_id out.
            // Only later launches and events logged afterwards carry the new value.
            _state.CustomerUserId = string.IsNullOrEmpty(customerUserId) ? null : customerUserId;
            Save();
        }

        // In order, stopping at the first event AppsFlyer does not accept.
        private async Task SendPendingAsync(CancellationToken cancellationToken)
        {
            // Front to back. The first failure returns and leaves that event and all later ones in
            // their order.
            while (_state.PendingEvents.Count > 0)
            {
                var pending = _state.PendingEvents[0];
                if (!await SendAsync("inapp", pending.RequestId, pending.CustomerUserId, pending, cancellationToken).ConfigureAwait(false))
                    return;

                // The event is removed and saved only after success. A crash in between sends it
                // again later with the same RequestId.
                _state.PendingEvents.RemoveAt(0);
                Save();
            }
        }

        /// <summary>
        /// Builds and posts one request and returns true only for a success status code. Other
        /// responses and exceptions return false, except when cancellation was requested, in which
        /// case the exception reaches the caller.
        /// </summary>
        private async Task<bool> SendAsync(string kind, string requestId, string customerUserId, AppsFlyerQueuedEvent inAppEvent, CancellationToken cancellationToken)
        {
            // The timestamp is Unix milliseconds at send time, so a retried event carries the time
            // of the retry, not the time it was logged.
            var body = new Dictionary<string, object>
            {
                ["device_ids"] = new[] { new Dictionary<string, object> { ["type"] = "custom", ["value"] = _state.DeviceId } },
                ["request_id"] = requestId,
                ["timestamp"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                ["device_os_version"] = Environment.OSVersion.Version.ToString(),
                ["app_version"] = _appVersion
            };
            if (!string.IsNullOrEmpty(customerUserId))
                body["customer_user_id"] = customerUserId;
            // Only drained in-app events pass an event here. first_open and session bodies carry
            // no event name or parameters.
            if (inAppEvent != null)
            {
                body["event_name"] = inAppEvent.EventName;
                body["event_parameters"] = inAppEvent.EventParameters;
                if (inAppEvent.CustomEventParameters != null)
                    body["event_custom_parameters"] = inAppEvent.CustomEventParameters;
            }

            // The bytes sent are the exact bytes signed below.
            var bytes = Encoding.UTF8.GetBytes(_serializer.Serialize(body));
            try
            {
                using (var request = new HttpRequestMessage(HttpMethod.Post, EndpointBase + kind + "/app/nativepc/" + _options.AppId))
                using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(_options.DevKey)))
                {
                    request.Content = new ByteArrayContent(bytes);
                    request.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
                    // The header value is the lowercase hex HMAC-SHA256 of the body, keyed with
                    // the dev key. BitConverter gives "0A-1B-…", which becomes "0a1b…": 64
                    // characters for the 32-byte hash.
                    request.Headers.TryAddWithoutValidation("Authorization", BitConverter.ToString(hmac.ComputeHash(bytes)).Replace("-", string.Empty).ToLowerInvariant());
                    using (var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false))
                    {
                        if (response.IsSuccessStatusCode)
                            return true;

                        // The status is logged as a number, for example 401 or 500.
                        Trace.TraceWarning("AppsFlyer {0} was not accepted: {1}", kind, (int)response.StatusCode);
                        return false;
                    }
                }
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                // Network and other non-cancellation failures count as "not accepted", so the
                // caller keeps the event.
                Trace.TraceWarning("AppsFlyer {0} failed: {1}", kind, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Store failures are only traced. The in-memory state stays in use for the rest of the
        /// run.
        /// </summary>
        private void Save()
        {
            try
            {
                _store.Save(_state);
            }
            catch (Exception ex)
            {
                Trace.TraceWarning("AppsFlyer state could not be saved: {0}", ex.Message);
            }
        }
    }
}
