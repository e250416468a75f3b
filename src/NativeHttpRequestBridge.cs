/*
 * Answers JSON messages posted by a WebView2 page. It either makes an HTTP GET or POST from native
 * code or reads and writes a local JSON store, then posts a result message back that carries the
 * same request ID and relay ID. The constructor subscribes to WebMessageReceived, and each message
 * goes through HandleMessageAsync. That method checks the sender and fields, sends storage work to
 * ExecuteStorage on a worker thread and HTTP work to ExecuteAsync, then resumes on the calling
 * context so the reply goes out through the supplied post delegate. Failures become an ok=false
 * message with an error code, except after the shared cancellation token signals shutdown, when
 * nothing is sent.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using System.Web;
using System.Web.Script.Serialization;

namespace JalbeTo
{
    internal sealed class NativeHttpRequestBridge
    {
        /// <summary>
        /// Used when a request has no usable timeoutMs; ReadTimeout also falls back to it for zero,
        /// negative, non-numeric or out-of-range values.
        /// </summary>
        private const int DefaultTimeoutMilliseconds = 30000;

        private readonly CoreWebView2 _core;
        private readonly CancellationToken _cancellationToken;
        private readonly HttpClient _client;
        private readonly NativeJsonStorage _storage;
        private readonly JavaScriptSerializer _serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        public NativeHttpRequestBridge(CoreWebView2 core, CancellationToken cancellationToken)
            : this(core, cancellationToken, NativeJsonStorage.ForCurrentChannel())
        {
        }

        internal NativeHttpRequestBridge(CoreWebView2 core, CancellationToken cancellationToken, NativeJsonStorage storage)
        {
            _core = core;
            _cancellationToken = cancellationToken;
            _storage = storage;
            // Use a per-request cancellation source instead of HttpClient's fixed timeout so one JSON parameter can request a longer query.
            _client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
            _core.WebMessageReceived += OnTopLevelMessage;
        }

        /// <summary>
        /// Event handlers must return void, so this awaits the shared handler with replies aimed at
        /// the top-level document; ConfigureAwait(true) keeps the continuation on the WebView2
        /// thread.
        /// </summary>
        private async void OnTopLevelMessage(object sender, CoreWebView2WebMessageReceivedEventArgs args)
        {
            await HandleMessageAsync(args, PostToTopLevel).ConfigureAwait(true);
        }

        /// <summary>
        /// resultType and fallbackError start with the HTTP values and switch to the storage values
        /// once the type is known, so the catch blocks report under the right type. requestId stays
        /// empty until it is read, so a failure before that point posts nothing.
        /// </summary>
        private async Task HandleMessageAsync(CoreWebView2WebMessageReceivedEventArgs args, Action<object> post)
        {
            // Messages are ignored once shutdown is requested, or when the sending document's
            // source is not an absolute http or https URI.
            if (_cancellationToken.IsCancellationRequested || !WebBridgeSourcePolicy.IsAllowed(args.Source)) { return; }
            string requestId = string.Empty;
            string relayId = string.Empty;
            string resultType = "briretia.nativeHttp.result";
            string fallbackError = "REQUEST_FAILED";
            try
            {
                Dictionary<string, object> message = _serializer.Deserialize<Dictionary<string, object>>(args.WebMessageAsJson);
                if (message == null) { return; }
                string type = Text(message, "type");
                // Only these two message types are handled; any other type returns without a
                // reply.
                if (type == "briretia.nativeStorage.request")
                {
                    resultType = "briretia.nativeStorage.result";
                    fallbackError = "STORAGE_FAILED";
                }
                else if (type != "briretia.nativeHttp.request")
                {
                    return;
                }
                requestId = Text(message, "requestId");
                // A request ID must be 1 to 64 characters after trimming; otherwise the message is
                // dropped without any reply, error or success.
                if (requestId.Length == 0 || requestId.Length > 64) { return; }
                relayId = Text(message, "__briretiaRelayId");
                // The relay ID may be empty but is capped at 100 characters; every reply, success
                // or error, echoes it back unchanged.
                if (relayId.Length > 100) { return; }

                if (type == "briretia.nativeStorage.request")
                {
                    // Storage work runs on the thread pool, and the await resumes on the original
                    // context so post is called from the WebView2 thread; a false result from has
                    // or remove is still sent with ok=true.
                    object storageResult = await Task.Run(() => ExecuteStorage(message), _cancellationToken).ConfigureAwait(true);
                    post(new Dictionary<string, object>
                    {
                        ["type"] = resultType,
                        ["requestId"] = requestId,
                        ["ok"] = true,
                        ["result"] = storageResult,
                        ["__briretiaRelayId"] = relayId
                    });
                    return;
                }

                string url = Text(message, "url");
                // The method is upper-cased so lower-case get and post are accepted; ExecuteAsync
                // rejects anything else.
                string method = Text(message, "method").ToUpperInvariant();
                string contentType = Text(message, "contentType");
                int timeout = ReadTimeout(message);
                object rawParams;
                // A missing or non-object params value is treated as an empty parameter set rather
                // than an error.
                Dictionary<string, object> parameters = message.TryGetValue("params", out rawParams)
                    ? rawParams as Dictionary<string, object> ?? new Dictionary<string, object>()
                    : new Dictionary<string, object>();

                using (CancellationTokenSource requestCancellation = CancellationTokenSource.CreateLinkedTokenSource(_cancellationToken))
                {
                    // The linked source cancels either on shutdown or when this timer fires. For
                    // example, timeoutMs 120000 gives this one request two minutes, while the
                    // HttpClient itself never times out.
                    requestCancellation.CancelAfter(timeout);
                    Dictionary<string, object> response = await ExecuteAsync(_client, url, method, parameters, contentType, requestCancellation.Token).ConfigureAwait(true);
                    post(new Dictionary<string, object>
                    {
                        ["type"] = "briretia.nativeHttp.result",
                        ["requestId"] = requestId,
                        ["ok"] = true,
                        ["response"] = response,
                        ["__briretiaRelayId"] = relayId
                    });
                }
            }
            catch (OperationCanceledException) when (_cancellationToken.IsCancellationRequested)
            {
                // Native shutdown: the page is being destroyed and must not receive a misleading completion message.
            }
            catch (TaskCanceledException)
            {
                // A cancellation not caused by shutdown comes from the per-request timer, so HTTP
                // requests report REQUEST_TIMEOUT while storage requests keep STORAGE_FAILED.
                PostError(post, resultType, requestId, relayId, fallbackError == "REQUEST_FAILED" ? "REQUEST_TIMEOUT" : fallbackError);
            }
            catch (ArgumentException exception)
            {
                // Validation failures throw ArgumentException with a short code such as
                // INVALID_URL or INVALID_STORAGE_KEY as the message, and that code is sent to the
                // page as the error.
                PostError(post, resultType, requestId, relayId, exception.Message);
            }
            catch (Exception)
            {
                // Any other failure, such as a network or file error, is reported only as the
                // generic fallback code, without exception details.
                PostError(post, resultType, requestId, relayId, fallbackError);
            }
        }

        /// <summary>
        /// Maps the action, compared in lower case, to one NativeJsonStorage call; the key arrives
        /// trimmed, and the store itself validates it.
        /// </summary>
        private object ExecuteStorage(IDictionary<string, object> message)
        {
            string action = Text(message, "action").ToLowerInvariant();
            string key = Text(message, "key");
            switch (action)
            {
                case "get":
                    return _storage.Get(key);
                case "has":
                    return _storage.Contains(key);
                case "set":
                    object value;
                    // set needs a value property, but a JSON null is accepted and stored as null;
                    // only a missing property is rejected.
                    if (!message.TryGetValue("value", out value)) { throw new ArgumentException("INVALID_STORAGE_VALUE"); }
                    _storage.Set(key, value);
                    return true;
                case "remove":
                    // Reports whether a key was removed, so removing an absent key answers false
                    // rather than an error.
                    return _storage.Remove(key);
                default:
                    throw new ArgumentException("INVALID_STORAGE_ACTION");
            }
        }

        /// <summary>
        /// Validates and builds the request, then returns status code, ok flag, body text and
        /// content type as the dictionary the page receives. HTTP error statuses come back as data;
        /// only validation problems, network failures and cancellation raise exceptions.
        /// </summary>
        internal static async Task<Dictionary<string, object>> ExecuteAsync(
            HttpClient client,
            string url,
            string method,
            Dictionary<string, object> parameters,
            string contentType,
            CancellationToken cancellationToken)
        {
            Uri uri;
            // The target must be an absolute http or https URI, the same rule applied to the page
            // that sent the message.
            if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out uri) || !WebBridgeSourcePolicy.IsAllowed(uri.AbsoluteUri))
            {
                throw new ArgumentException("INVALID_URL");
            }
            if (method != "GET" && method != "POST") { throw new ArgumentException("INVALID_METHOD"); }
            // More than 64 parameters is rejected before any encoding.
            if (parameters.Count > 64) { throw new ArgumentException("INVALID_PARAMETERS"); }
            JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            string postBody = serializer.Serialize(parameters);
            // For GET the parameters are appended after any existing query. For example, an
            // existing a=1 with params {q: "x y"} yields a=1&q=x+y.
            if (method == "GET" && parameters.Count > 0)
            {
                UriBuilder builder = new UriBuilder(uri);
                List<string> pairs = new List<string>();
                string existing = builder.Query.TrimStart('?');
                if (existing.Length > 0) { pairs.Add(existing); }
                foreach (KeyValuePair<string, object> parameter in parameters)
                {
                    if (string.IsNullOrWhiteSpace(parameter.Key)) { throw new ArgumentException("INVALID_PARAMETERS"); }
                    // Values go through Value, so nested objects and arrays travel as JSON text
                    // inside a single query field.
                    pairs.Add(HttpUtility.UrlEncode(parameter.Key) + "=" + HttpUtility.UrlEncode(Value(parameter.Value, serializer)));
                }
                builder.Query = string.Join("&", pairs);
                uri = builder.Uri;
            }
            using (HttpRequestMessage request = new HttpRequestMessage(method == "GET" ? HttpMethod.Get : HttpMethod.Post, uri))
            {
                if (method == "POST")
                {
                    // An empty contentType means JSON. Otherwise only JSON and form encoding are
                    // accepted, compared whole and ignoring case, so a value with a charset
                    // parameter such as application/json; charset=utf-8 throws
                    // INVALID_CONTENT_TYPE.
                    string requestContentType = string.IsNullOrWhiteSpace(contentType) ? "application/json" : contentType.Trim();
                    if (string.Equals(requestContentType, "application/json", StringComparison.OrdinalIgnoreCase))
                    {
                        // The JSON body is the whole params object serialized as it was received.
                        request.Content = new StringContent(postBody, Encoding.UTF8, "application/json");
                    }
                    else if (string.Equals(requestContentType, "application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase))
                    {
                        List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();
                        foreach (KeyValuePair<string, object> parameter in parameters)
                        {
                            if (string.IsNullOrWhiteSpace(parameter.Key)) { throw new ArgumentException("INVALID_PARAMETERS"); }
                            fields.Add(new KeyValuePair<string, string>(parameter.Key, Value(parameter.Value, serializer)));
                        }
                        request.Content = new FormUrlEncodedContent(fields);
                    }
                    else
                    {
                        throw new ArgumentException("INVALID_CONTENT_TYPE");
                    }
                }
                // This method touches no UI state, so its awaits do not return to the caller's
                // context; the caller's own await restores it.
                using (HttpResponseMessage response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false))
                {
                    // The body is always read as text, so the page receives any response only as a
                    // decoded string.
                    string body = response.Content == null ? string.Empty : await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    return new Dictionary<string, object>
                    {
                        ["status"] = (int)response.StatusCode,
                        ["ok"] = response.IsSuccessStatusCode,
                        ["body"] = body,
                        ["contentType"] = response.Content == null || response.Content.Headers.ContentType == null ? string.Empty : response.Content.Headers.ContentType.ToString()
                    };
                }
            }
        }

        /// <summary>
        /// Flattens one parameter value to a string. Null becomes empty, strings pass through and
        /// booleans become lower-case true or false. Numbers use the invariant culture, so 1.5
        /// stays 1.5 under any locale, and objects and arrays become JSON. Any other type throws
        /// INVALID_PARAMETERS.
        /// </summary>
        private static string Value(object value, JavaScriptSerializer serializer)
        {
            if (value == null) { return string.Empty; }
            string text = value as string;
            if (text != null) { return text; }
            if (value is bool) { return (bool)value ? "true" : "false"; }
            if (value is byte || value is short || value is int || value is long || value is float || value is double || value is decimal)
            {
                return Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
            }
            if (value is Dictionary<string, object> || value is ArrayList || value is object[]) { return serializer.Serialize(value); }
            throw new ArgumentException("INVALID_PARAMETERS");
        }

        /// <summary>
        /// Returns the trimmed string at key, or empty when the key is missing, null or not a
        /// string; a numeric requestId such as 7 therefore reads as empty and the message is
        /// dropped.
        /// </summary>
        internal static string Text(IDictionary<string, object> values, string key)
        {
            object value;
            string text;
            return values.TryGetValue(key, out value) && (text = value as string) != null ? text.Trim() : string.Empty;
        }

        /// <summary>
        /// Accepts numbers or numeric strings. For example, 5000 or "5000" gives 5000, while 0, -1,
        /// a value above int.MaxValue or "abc" all give the 30000 default.
        /// </summary>
        private static int ReadTimeout(IDictionary<string, object> values, string key = "timeoutMs")
        {
            object value;
            if (!values.TryGetValue(key, out value) || value == null) { return DefaultTimeoutMilliseconds; }
            try
            {
                long parsed = Convert.ToInt64(value, CultureInfo.InvariantCulture);
                return parsed > 0 && parsed <= int.MaxValue ? (int)parsed : DefaultTimeoutMilliseconds;
            }
            catch
            {
                return DefaultTimeoutMilliseconds;
            }
        }

        // A missing request identifier means the page never initiated the request, so there is nothing to answer.
        private static void PostError(Action<object> post, string resultType, string requestId, string relayId, string error)
        {
            if (requestId.Length == 0) { return; }
            post(new Dictionary<string, object>
            {
                ["type"] = resultType,
                ["requestId"] = requestId,
                ["ok"] = false,
                ["error"] = error,
                ["__briretiaRelayId"] = relayId
            });
        }

        /// <summary>
        /// Replies only while not shutting down and while the current document source is still http
        /// or https, checked at send time rather than when the request arrived.
        /// </summary>
        private void PostToTopLevel(object message)
        {
            if (_cancellationToken.IsCancellationRequested || !WebBridgeSourcePolicy.IsAllowed(_core.Source)) { return; }
            try
            {
                _core.PostWebMessageAsJson(_serializer.Serialize(message));
            }
            catch (InvalidOperationException)
            {
                // Native shutdown: no verified top-level document remains to receive the response.
            }
            catch (COMException)
            {
                // Native shutdown: no WebView2 host remains to receive the response.
            }
        }
    }
}
