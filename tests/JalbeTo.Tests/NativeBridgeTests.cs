/*
 * Tests the channel between the page and the launcher: native JSON storage, native HTTP requests,
 * and the injected script that relays child-frame messages. PageView returns a navigated browser
 * core view. Ask sends a request with an id and pumps the UI loop until an answer with that id is
 * posted back. Answers copy __briretiaRelayId, so a relayed request's reply can find its frame.
 * The relay script runs in the Jint JavaScript engine against a minimal window object to check
 * origin filtering.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace JalbeTo.Tests
{
    public class NativeBridgeTests
    {
        internal static CoreWebView2 PageView(string source = "https://game-api.example/game.php")
        {
            Ui.Begin();
            var browser = new WebView2();
            browser.EnsureCoreWebView2Async().Wait();
            browser.CoreWebView2.Navigate(source);
            return browser.CoreWebView2;
        }

        /// <summary>Posts a message of the page and returns the launcher's answer to it.</summary>
        internal static Dictionary<string, object> Ask(CoreWebView2 view, string requestId, string message)
        {
            view.Execute("message {\"requestId\":\"" + requestId + "\"," + message + "}");
            string answer = null;
            // The match includes the closing quote, so s1 does not match s10. An id reused within
            // one view returns the first answer.
            Ui.WaitFor(() => (answer = view.PostedMessages.FirstOrDefault(m => m.Contains("\"requestId\":\"" + requestId + "\""))) != null);
            // JavaScriptSerializer yields numbers as int or decimal and objects as dictionaries,
            // which the casts in the tests rely on.
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(answer);
        }

        private static object Body(Dictionary<string, object> answer)
        {
            // Only answers with a response object work here; an error answer would fail the cast
            // or lookup.
            return ((Dictionary<string, object>)answer["response"])["body"];
        }

        [Fact]
        public void StorageAnswersThePageAndKeepsValuesOnDisk()
        {
            var directory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            var view = PageView();
            new NativeHttpRequestBridge(view, CancellationToken.None, new NativeJsonStorage(directory));
            const string storage = "\"type\":\"briretia.nativeStorage.request\",";

            Assert.Equal(true, Ask(view, "s1", storage + "\"action\":\"set\",\"key\":\"hero\",\"value\":{\"level\":7}")["result"]);
            Assert.Equal(7, ((Dictionary<string, object>)Ask(view, "s2", storage + "\"action\":\"get\",\"key\":\"hero\"")["result"])["level"]);
            Assert.Equal("frame-1", Ask(view, "s3", storage + "\"action\":\"has\",\"key\":\"hero\",\"__briretiaRelayId\":\"frame-1\"")["__briretiaRelayId"]);
            Assert.Equal("INVALID_STORAGE_KEY", Ask(view, "s4", storage + "\"action\":\"get\",\"key\":\"\"")["error"]);
            Assert.Equal("INVALID_STORAGE_ACTION", Ask(view, "s5", storage + "\"action\":\"clear\",\"key\":\"hero\"")["error"]);
            // A new instance over the same folder reads level 7. The value therefore reached disk,
            // and the rejected s4 and s5 requests left it unchanged.
            Assert.Equal(7, ((Dictionary<string, object>)new NativeJsonStorage(directory).Get("hero"))["level"]);

            Assert.Equal(true, Ask(view, "s6", storage + "\"action\":\"remove\",\"key\":\"hero\"")["result"]);
            Assert.Equal(false, Ask(view, "s7", storage + "\"action\":\"has\",\"key\":\"hero\"")["result"]);
            // Removal is on disk too, not only in the bridge's instance.
            Assert.False(new NativeJsonStorage(directory).Contains("hero"));

            const string damaged = "{\"version\":1,\"values\":{\"gold\":500";
            // A truncated storage file that cannot be parsed.
            File.WriteAllText(Path.Combine(directory, "storage.json"), damaged);
            new NativeJsonStorage(directory).Set("hero", 8);
            // The damaged file is kept beside the store under a storage.json.*.damaged name, byte
            // for byte, and a new store is written holding the new value.
            Assert.Equal(damaged, File.ReadAllText(Directory.GetFiles(directory, "storage.json.*.damaged").Single()));
            Assert.Equal(8, new NativeJsonStorage(directory).Get("hero"));
        }

        [Fact]
        public void ChildFramesReachTheLauncherThroughTheGamePageOnlyFromItsOrigin()
        {
            // A minimal page window whose top is itself. Messages to the host are collected in
            // posted, and message listeners are captured so the test can call them.
            var page = new Jint.Engine().Execute(@"
                const posted = [];
                const listeners = {};
                var window = {
                    location: { protocol: 'https:', origin: 'https://game-api.example' },
                    chrome: { webview: { postMessage: message => posted.push(message), addEventListener: () => {} } },
                    addEventListener: (type, listener) => { listeners[type] = listener; }
                };
                window.top = window;");
            page.Execute(NativeChannelWebBridge.CreateScript("mir2", "pc", "jalbeto", "jalbeto", "1.0.0"));
            page.Execute(@"
                const frame = { top: window, postMessage: () => {} };
                for (const origin of ['https://ads.example', 'https://game-api.example']) {
                    listeners.message({ source: frame, origin: origin, data: { channel: 'BRIRETIA_NATIVE_ASYNC_V1',
                        direction: 'request', relayId: origin, payload: { type: 'briretia.nativeStorage.request' } } });
                }");
            Assert.Equal("https://game-api.example", page.Evaluate("posted.map(message => message.__briretiaRelayId).join()").ToString());
        }

        [Fact]
        public void HttpRequestsReachTheServerAndAnswerItsStatusAndBody()
        {
            // Port 0 picks a free port, which is then released so HttpListener can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            using (var server = new HttpListener())
            {
                server.Prefixes.Add("http://127.0.0.1:" + port + "/");
                server.Start();
                // Echo replies with the method, raw URL, content type and body, so each answer
                // shows how the request was built.
                Task.Run(() => Echo(server));
                var view = PageView();
                new NativeHttpRequestBridge(view, CancellationToken.None, new NativeJsonStorage(Path.GetTempPath()));
                var url = "\"type\":\"briretia.nativeHttp.request\",\"url\":\"http://127.0.0.1:" + port + "/api?x=1\",";

                var get = Ask(view, "h1", url + "\"method\":\"GET\",\"params\":{\"level\":7,\"name\":\"a b\"}");
                Assert.Equal(200, ((Dictionary<string, object>)get["response"])["status"]);
                // GET params are appended to the existing query, form-encoded with + for a space.
                // With no content type and no body the reply ends in two spaces.
                Assert.Equal("GET /api?x=1&level=7&name=a+b  ", Body(get));
                // Without a content type, a POST sends the params as UTF-8 JSON and keeps the
                // query unchanged.
                Assert.Equal("POST /api?x=1 application/json; charset=utf-8 {\"level\":7}", Body(Ask(view, "h2", url + "\"method\":\"POST\",\"params\":{\"level\":7}")));
                var form = Ask(view, "h3", url + "\"method\":\"POST\",\"contentType\":\"application/x-www-form-urlencoded\",\"params\":{\"level\":7,\"name\":\"a b\"},\"__briretiaRelayId\":\"frame-2\"");
                // With the form content type the params are form-encoded into the body, not the
                // query.
                Assert.Equal("POST /api?x=1 application/x-www-form-urlencoded level=7&name=a+b", Body(form));
                Assert.Equal("frame-2", form["__briretiaRelayId"]);
                // An ftp URL and a PUT method are each answered with an error code.
                Assert.Equal("INVALID_URL", Ask(view, "h4", "\"type\":\"briretia.nativeHttp.request\",\"url\":\"ftp://127.0.0.1/file\",\"method\":\"GET\"")["error"]);
                Assert.Equal("INVALID_METHOD", Ask(view, "h5", url + "\"method\":\"PUT\"")["error"]);
            }
        }

        private static void Echo(HttpListener server)
        {
            while (server.IsListening)
            {
                // Blocks until a request arrives; IsListening is checked again between requests.
                var context = server.GetContext();
                var body = new StreamReader(context.Request.InputStream).ReadToEnd();
                var reply = System.Text.Encoding.UTF8.GetBytes(context.Request.HttpMethod + " " + context.Request.RawUrl + " " + context.Request.ContentType + " " + body);
                context.Response.OutputStream.Write(reply, 0, reply.Length);
                context.Response.Close();
            }
        }
    }
}
