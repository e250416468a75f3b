/*
 * Injects a script into new documents that defines a read-only window.briretiaNative API. The API
 * offers channel settings, a device snapshot, the client version, HTTP and storage calls, and the
 * external auth members. AttachAsync reads three Channel.* app settings and returns with a warning
 * if any is blank. Otherwise it takes an optional device snapshot, creates a
 * NativeHttpRequestBridge on the browser core and registers the script from CreateScript. In the
 * page, HTTP and storage calls go out as web messages and their results return through a relay
 * matched by request id. Child frames route through the top window, and pending calls reject on
 * timeout.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using JalbeTo.ExternalAuth;

namespace JalbeTo
{
    /// <summary>
    /// In the injected script, results are matched by requestId: unknown or already timed-out ids
    /// are dropped. A result with ok resolves with its response or result; otherwise the call
    /// rejects with an Error whose code is message.error, or REQUEST_FAILED or STORAGE_FAILED when
    /// that is empty.
    /// </summary>
    internal static class NativeChannelWebBridge
    {
        /// <summary>
        /// When the configuration is incomplete nothing is injected, so pages see no
        /// window.briretiaNative at all.
        /// </summary>
        public static async Task AttachAsync(WebView2 browser, CancellationToken cancellationToken)
        {
            // Read trims values, so settings made only of whitespace count as blank.
            var gameCode = Read("Channel.GameCode");
            var platform = Read("Channel.Platform");
            var packageName = Read("Channel.PackageName");
            if (gameCode.Length == 0 || platform.Length == 0 || packageName.Length == 0)
            {
                Trace.TraceWarning("Native channel bridge requires Channel.* configuration.");
                return;
            }

            // Stays null when the snapshot fails; the page then gets null from getDeviceInfo.
            Dictionary<string, object> deviceInfo = null;
            try
            {
                deviceInfo = await DeviceInfoCollector.GetSnapshotAsync();
            }
            catch (Exception ex)
            {
                // Only the exception type is logged, not its message.
                Trace.TraceWarning("Native device snapshot unavailable: " + ex.GetType().Name);
            }

            // The instance is not kept in a field; it is created here, before the script is
            // registered, and receives the shutdown token.
            _ = new NativeHttpRequestBridge(browser.CoreWebView2, cancellationToken);

            // The same three-part version format MainForm uses for its cache marker.
            var clientVersion = Assembly.GetExecutingAssembly()
                .GetName().Version?.ToString(3) ?? "0.0.0";
            // Registered after the bridge, so the API exists in each document created from then
            // on.
            await browser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
                CreateScript(gameCode, platform, packageName, ChannelIdentity.Id, clientVersion, deviceInfo));
        }

        /// <summary>
        /// Child frames cannot post to the host directly. They wrap each request with their own
        /// relayId and send it to the top window. The top window accepts only same-origin messages
        /// from its own child frames, remembers the sender for that relayId, and forwards the
        /// payload with __briretiaRelayId added. Host replies carrying that id go back to the
        /// remembered frame, with the id removed, at its origin; replies without one reach local
        /// listeners. A frame sends 'release' on pagehide, and the top window deletes the entry
        /// only if the sender matches.
        /// </summary>
        internal static string CreateScript(
            string gameCode,
            string platform,
            string packageName,
            string channelId,
            string clientVersion,
            Dictionary<string, object> deviceInfo = null)
        {
            // JSON output is also a valid JavaScript expression, so every value is embedded as a
            // serialized literal, never by hand-built quoting.
            var serializer = new JavaScriptSerializer();
            // Frozen inside the page; getChannelConfig returns a shallow copy each call, so
            // callers cannot change the shared object.
            var config = serializer.Serialize(new Dictionary<string, string>
            {
                ["channelId"] = channelId,
                ["game_code"] = gameCode,
                ["platform"] = platform,
                ["packageName"] = packageName
            });
            // Serialized to a quoted string literal; getClientVersion returns it unchanged.
            var versionLiteral = serializer.Serialize(clientVersion);
            // Serialize twice so the page receives a normal JSON string payload.
            var deviceInfoLiteral = serializer.Serialize(serializer.Serialize(deviceInfo));
            // Returns at once on pages whose protocol is not http or https, so such documents get
            // neither the relay nor window.briretiaNative. Request ids come from crypto.randomUUID
            // when available, else from time plus a random hex string. HTTP timeoutMs defaults to
            // 30000 when missing, non-numeric or not positive, and is floored otherwise. The page
            // rejects 5000 ms after it; 1500.7 becomes 1500 with a 6500 ms deadline. Storage calls
            // use a fixed 30000 ms, and 'set' with an undefined value rejects without posting.
            // Both API objects are frozen and defined non-writable, non-configurable, so page code
            // cannot replace them.
            return "(() => {\n" +
                   "                if (!/^https?:$/.test(window.location.protocol)) return;\n" +
                   "                const channelConfig = Object.freeze(" + config + ");\n" +
                   "                const clientVersion = " + versionLiteral + ";\n" +
                   "                const deviceInfoJson = " + deviceInfoLiteral + ";\n" +
                   "                const nativeHttpPending = new Map();\n" +
                   "                const nativeStoragePending = new Map();\n" +
                   "                const nativeHttpRequestId = () => window.crypto?.randomUUID?.() ||\n" +
                   "                    `${Date.now()}-${Math.random().toString(16).slice(2)}`;\n" +
                   "                const nativeAsyncChannel = 'BRIRETIA_NATIVE_ASYNC_V1';\n" +
                   "                const nativeAsyncIsTop = window.top === window;\n" +
                   "                const nativeAsyncRelayId = nativeAsyncIsTop ? '' : nativeHttpRequestId();\n" +
                   "                const nativeAsyncListeners = new Set();\n" +
                   "                const nativeAsyncTargets = new Map();\n" +
                   "                const nativeAsyncDeliver = message => {\n" +
                   "                    for (const listener of nativeAsyncListeners) {\n" +
                   "                        try { listener(message); } catch (_) {}\n" +
                   "                    }\n" +
                   "                };\n" +
                   "                if (nativeAsyncIsTop) {\n" +
                   "                    window.chrome?.webview?.addEventListener?.('message', event => {\n" +
                   "                        const message = event.data;\n" +
                   "                        const relayId = message?.__briretiaRelayId;\n" +
                   "                        const target = relayId && nativeAsyncTargets.get(relayId);\n" +
                   "                        if (target) {\n" +
                   "                            const payload = { ...message };\n" +
                   "                            delete payload.__briretiaRelayId;\n" +
                   "                            target.source.postMessage({\n" +
                   "                                channel: nativeAsyncChannel, direction: 'response',\n" +
                   "                                relayId: relayId, payload: payload\n" +
                   "                            }, target.origin);\n" +
                   "                            return;\n" +
                   "                        }\n" +
                   "                        nativeAsyncDeliver(message);\n" +
                   "                    });\n" +
                   "                    window.addEventListener?.('message', event => {\n" +
                   "                        const message = event.data;\n" +
                   "                        if (!message || message.channel !== nativeAsyncChannel) return;\n" +
                   "                        let fromChildFrame = false;\n" +
                   "                        try {\n" +
                   "                            fromChildFrame = !!event.source && event.source !== window &&\n" +
                   "                                event.source.top === window;\n" +
                   "                        } catch (_) {}\n" +
                   "                        if (!fromChildFrame || event.origin !== window.location.origin) return;\n" +
                   "                        if (message.direction === 'release') {\n" +
                   "                            const target = nativeAsyncTargets.get(message.relayId);\n" +
                   "                            if (target?.source === event.source) nativeAsyncTargets.delete(message.relayId);\n" +
                   "                            return;\n" +
                   "                        }\n" +
                   "                        if (message.direction !== 'request' || !message.relayId || !message.payload) return;\n" +
                   "                        nativeAsyncTargets.set(message.relayId,\n" +
                   "                            { source: event.source, origin: event.origin });\n" +
                   "                        window.chrome.webview.postMessage({\n" +
                   "                            ...message.payload, __briretiaRelayId: message.relayId\n" +
                   "                        });\n" +
                   "                    });\n" +
                   "                } else {\n" +
                   "                    window.addEventListener?.('message', event => {\n" +
                   "                        const message = event.data;\n" +
                   "                        if (event.source !== window.top || !message ||\n" +
                   "                            message.channel !== nativeAsyncChannel || message.direction !== 'response' ||\n" +
                   "                            message.relayId !== nativeAsyncRelayId) return;\n" +
                   "                        nativeAsyncDeliver(message.payload);\n" +
                   "                    });\n" +
                   "                    window.addEventListener?.('pagehide', () => window.top.postMessage({\n" +
                   "                        channel: nativeAsyncChannel, direction: 'release', relayId: nativeAsyncRelayId\n" +
                   "                    }, '*'), { once: true });\n" +
                   "                }\n" +
                   "                const nativeAsyncPost = message => {\n" +
                   "                    if (nativeAsyncIsTop) window.chrome.webview.postMessage(message);\n" +
                   "                    else window.top.postMessage({\n" +
                   "                        channel: nativeAsyncChannel, direction: 'request',\n" +
                   "                        relayId: nativeAsyncRelayId, payload: message\n" +
                   "                    }, '*');\n" +
                   "                };\n" +
                   "                const nativeRelay = Object.freeze({\n" +
                   "                    post: nativeAsyncPost,\n" +
                   "                    addMessageListener: listener => {\n" +
                   "                        nativeAsyncListeners.add(listener);\n" +
                   "                        return () => nativeAsyncListeners.delete(listener);\n" +
                   "                    }\n" +
                   "                });\n" +
                   "                Object.defineProperty(window, '__briretiaNativeRelay', {\n" +
                   "                    value: nativeRelay, writable: false, configurable: false\n" +
                   "                });\n" +
                   "                nativeRelay.addMessageListener(message => {\n" +
                   "                        if (!message) return;\n" +
                   "                        if (message.type === 'briretia.nativeHttp.result') {\n" +
                   "                            const pending = nativeHttpPending.get(message.requestId);\n" +
                   "                            if (!pending) return;\n" +
                   "                            nativeHttpPending.delete(message.requestId);\n" +
                   "                            window.clearTimeout(pending.timer);\n" +
                   "                            if (message.ok) pending.resolve(message.response);\n" +
                   "                            else pending.reject(Object.assign(new Error(message.error || 'REQUEST_FAILED'),\n" +
                   "                                { code: message.error || 'REQUEST_FAILED' }));\n" +
                   "                        } else if (message.type === 'briretia.nativeStorage.result') {\n" +
                   "                            const pending = nativeStoragePending.get(message.requestId);\n" +
                   "                            if (!pending) return;\n" +
                   "                            nativeStoragePending.delete(message.requestId);\n" +
                   "                            window.clearTimeout(pending.timer);\n" +
                   "                            if (message.ok) pending.resolve(message.result);\n" +
                   "                            else pending.reject(Object.assign(new Error(message.error || 'STORAGE_FAILED'),\n" +
                   "                                { code: message.error || 'STORAGE_FAILED' }));\n" +
                   "                        }\n" +
                   "                    });\n" +
                   "                const nativeHttpRequest = (urlOrOptions, method, params, timeoutMs, contentType) => {\n" +
                   "                    const options = typeof urlOrOptions === 'string'\n" +
                   "                        ? { url: urlOrOptions, method: method, params: params,\n" +
                   "                            timeoutMs: timeoutMs, contentType: contentType }\n" +
                   "                        : (urlOrOptions || {});\n" +
                   "                    const requestId = nativeHttpRequestId();\n" +
                   "                    const requestedTimeout = Number(options.timeoutMs);\n" +
                   "                    const effectiveTimeout = Number.isFinite(requestedTimeout) && requestedTimeout > 0\n" +
                   "                        ? Math.floor(requestedTimeout) : 30000;\n" +
                   "                    return new Promise((resolve, reject) => {\n" +
                   "                        const timer = window.setTimeout(() => {\n" +
                   "                            nativeHttpPending.delete(requestId);\n" +
                   "                            reject(Object.assign(new Error('REQUEST_TIMEOUT'), { code: 'REQUEST_TIMEOUT' }));\n" +
                   "                        }, effectiveTimeout + 5000);\n" +
                   "                        nativeHttpPending.set(requestId, { resolve, reject, timer });\n" +
                   "                        try {\n" +
                   "                            nativeAsyncPost({\n" +
                   "                                type: 'briretia.nativeHttp.request', requestId: requestId,\n" +
                   "                                url: String(options.url || ''),\n" +
                   "                                method: String(options.method || 'GET').toUpperCase(),\n" +
                   "                                params: options.params && typeof options.params === 'object' ? options.params : {},\n" +
                   "                                timeoutMs: effectiveTimeout,\n" +
                   "                                contentType: String(options.contentType || 'application/json')\n" +
                   "                            });\n" +
                   "                        } catch (_) {\n" +
                   "                            nativeHttpPending.delete(requestId);\n" +
                   "                            window.clearTimeout(timer);\n" +
                   "                            reject(Object.assign(new Error('REQUEST_UNAVAILABLE'), { code: 'REQUEST_UNAVAILABLE' }));\n" +
                   "                        }\n" +
                   "                    });\n" +
                   "                };\n" +
                   "                const nativeStorageCall = (action, key, value) => {\n" +
                   "                    if (action === 'set' && value === undefined) {\n" +
                   "                        return Promise.reject(Object.assign(new Error('INVALID_STORAGE_VALUE'),\n" +
                   "                            { code: 'INVALID_STORAGE_VALUE' }));\n" +
                   "                    }\n" +
                   "                    const requestId = nativeHttpRequestId();\n" +
                   "                    return new Promise((resolve, reject) => {\n" +
                   "                        const timer = window.setTimeout(() => {\n" +
                   "                            nativeStoragePending.delete(requestId);\n" +
                   "                            reject(Object.assign(new Error('STORAGE_TIMEOUT'), { code: 'STORAGE_TIMEOUT' }));\n" +
                   "                        }, 30000);\n" +
                   "                        nativeStoragePending.set(requestId, { resolve, reject, timer });\n" +
                   "                        try {\n" +
                   "                            const message = {\n" +
                   "                                type: 'briretia.nativeStorage.request', requestId: requestId,\n" +
                   "                                action: action, key: String(key ?? '')\n" +
                   "                            };\n" +
                   "                            if (action === 'set') message.value = value;\n" +
                   "                            nativeAsyncPost(message);\n" +
                   "                        } catch (_) {\n" +
                   "                            nativeStoragePending.delete(requestId);\n" +
                   "                            window.clearTimeout(timer);\n" +
                   "                            reject(Object.assign(new Error('STORAGE_UNAVAILABLE'),\n" +
                   "                                { code: 'STORAGE_UNAVAILABLE' }));\n" +
                   "                        }\n" +
                   "                    });\n" +
                   "                };\n" +
                   "                const nativeStorage = Object.freeze({\n" +
                   "                    get: key => nativeStorageCall('get', key),\n" +
                   "                    has: key => nativeStorageCall('has', key),\n" +
                   "                    set: (key, value) => nativeStorageCall('set', key, value),\n" +
                   "                    remove: key => nativeStorageCall('remove', key)\n" +
                   "                });\n" +
                   "                " + ExternalAuthBridge.CreateApiScript(
                       ExternalAuthOptions.Scheme,
                       ExternalAuthOptions.IsRegistered()) + "\n" +
                   "                const api = Object.freeze({\n" +
                   "                    ...externalAuthApi,\n" +
                   "                    getChannelConfig: () => ({ ...channelConfig }),\n" +
                   "                    getDeviceInfo: () => JSON.parse(deviceInfoJson),\n" +
                   "                    getClientVersion: () => clientVersion,\n" +
                   "                    request: nativeHttpRequest,\n" +
                   "                    storage: nativeStorage\n" +
                   "                });\n" +
                   "                Object.defineProperty(window, 'briretiaNative', {\n" +
                   "                    value: api, writable: false, configurable: false\n" +
                   "                });\n" +
                   "            })();";
        }

        private static string Read(string key)
        {
            // A missing key reads as an empty string, which AttachAsync treats as unset.
            return (ConfigurationManager.AppSettings[key] ?? string.Empty).Trim();
        }
    }
}
