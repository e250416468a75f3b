/*
 * Exercises the AppsFlyer client, its page bridge and the debug event log against an in-process
 * answerer. The answerer checks each request's HMAC-SHA256 signature and records the bodies it
 * accepts. Each test instance gets a fresh temporary state folder that every client launched in
 * that test shares, so queued events and the AppsFlyer id survive a relaunch. Setting _serverUp to
 * false makes the answerer reply 503, which forces events into the queue. The page side is driven
 * by executing messages on the browser's core view and reading the messages it posts back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using JalbeTo.AppsFlyer;
using JalbeTo.Initialization;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace JalbeTo.Tests
{
    public class AppsFlyerTests
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly AppsFlyerOptions _options = new AppsFlyerOptions("id123456789", "dev-key", "mir2", "pc", "jalbeto");
        /// <summary>
        /// Bodies the answerer accepted, each tagged with a kind. The list is locked because
        /// AnswerHandler runs the answerer on a pool thread.
        /// </summary>
        private readonly List<Dictionary<string, object>> _accepted = new List<Dictionary<string, object>>();
        private bool _serverUp = true;

        private AppsFlyerClient Launch(AppsFlyerDebugEventLog debugEventLog = null)
        {
            // Every client gets a store over the same _root, so a later Launch reads the id and
            // pending events an earlier one saved.
            return new AppsFlyerClient(_options, new AppsFlyerStateStore(_options.AppId, _root), new HttpClient(new AnswerHandler(Answer)), debugEventLog);
        }

        // AppsFlyer's side: accepts a request signed with the DevKey while the server is up.
        private HttpResponseMessage Answer(HttpRequestMessage request)
        {
            var body = request.Content.ReadAsByteArrayAsync().Result;
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes("dev-key")))
            {
                // The Authorization header must be the lowercase hex HMAC-SHA256 of the exact
                // body, keyed with the DevKey. The check comes before the _serverUp test, so an
                // unsigned request fails even while the server is down.
                Assert.Equal(string.Concat(hmac.ComputeHash(body).Select(b => b.ToString("x2"))), request.Headers.GetValues("Authorization").Single());
            }
            if (!_serverUp)
                return new HttpResponseMessage(HttpStatusCode.ServiceUnavailable);

            var values = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(body));
            // Both fixed path pieces are removed, so for example
            // /v1.0/c2s/first_open/app/nativepc/id123456789 becomes first_open.
            values["kind"] = request.RequestUri.AbsolutePath.Replace("/v1.0/c2s/", string.Empty).Replace("/app/nativepc/id123456789", string.Empty);
            lock (_accepted) { _accepted.Add(values); }
            return new HttpResponseMessage(HttpStatusCode.OK);
        }

        private string Accepted()
        {
            // Each accepted body becomes its kind plus any event name, e.g. "first_open, inapp
            // APP_OPEN".
            lock (_accepted) { return string.Join(", ", _accepted.Select(values => values["kind"] + (values.ContainsKey("event_name") ? " " + values["event_name"] : string.Empty))); }
        }

        [Fact]
        public void FirstOpenIsSentUntilAcceptedThenSessionsWithTheKeptEventsAfterThem()
        {
            // With the server down, both the logged event and the first open are kept, so nothing
            // is accepted.
            _serverUp = false;
            var first = Launch();
            Assert.Equal(AppsFlyerDeliveryStatus.Queued, first.LogEventAsync("APP_OPEN", null, null, CancellationToken.None, true).Result);
            first.StartAsync(CancellationToken.None).Wait();
            Assert.Equal(string.Empty, Accepted());

            _serverUp = true;
            var second = Launch();
            // The second client reads the AppsFlyer id from the shared state instead of making a
            // new one.
            Assert.Equal(first.AppsFlyerId, second.AppsFlyerId);
            second.LogEventAsync("APP_OPEN", null, null, CancellationToken.None, true).Wait();
            second.StartAsync(CancellationToken.None).Wait();
            // The kept first open goes first, then both APP_OPEN events: the one queued by the
            // first launch and the new one.
            Assert.Equal("first_open, inapp APP_OPEN, inapp APP_OPEN", Accepted());
            // JavaScriptSerializer turns JSON arrays into ArrayList, so the id is read from the
            // first device_ids entry of the first open.
            Assert.Equal(first.AppsFlyerId, ((Dictionary<string, object>)((System.Collections.ArrayList)_accepted[0]["device_ids"])[0])["value"]);

            _accepted.Clear();
            // The first open was already accepted, so a third launch sends only a session.
            Launch().StartAsync(CancellationToken.None).Wait();
            Assert.Equal("session", Accepted());
        }

        [Fact]
        public void PageEventsAreSentOrKeptAndShownInTheTestEventLog()
        {
            // Installs a WinForms synchronization context, so UI work queued by the code under
            // test runs when Ui.WaitFor pumps the message loop.
            Ui.Begin();
            var browser = new WebView2();
            browser.EnsureCoreWebView2Async().Wait();
            var view = browser.CoreWebView2;
            var debugEventLog = new AppsFlyerDebugEventLog();
            var client = Launch(debugEventLog);
            client.StartAsync(CancellationToken.None).Wait();
            new AppsFlyerWebBridge(client, _options, debugEventLog, CancellationToken.None).AttachAsync(browser).Wait();
            Assert.Contains("window.briretiaAppsFlyer", view.Scripts.Single());
            view.Navigate("https://game-api.example/game.php");
            // After navigation the bridge posts a ready message carrying this client's AppsFlyer
            // id.
            Ui.WaitFor(() => view.PostedMessages.Any(m => m.Contains("\"type\":\"appsflyer.ready\",\"appsflyerId\":\"" + client.AppsFlyerId + "\"")));
            const string logEvent = "\"type\":\"appsflyer.logEvent\",";

            view.Execute("message {\"type\":\"appsflyer.setCustomerUserId\",\"customerUserId\":\"player-42\"}");
            // The customer user id set by the previous message must appear in this event's body.
            var sent = NativeBridgeTests.Ask(view, "e1", logEvent + "\"eventName\":\"af_purchase\",\"eventParameters\":{\"af_revenue\":9.9},\"customEventParameters\":{\"server\":\"s1\"}");
            Assert.Equal(true, sent["accepted"]);
            Assert.Equal("sent", sent["delivery"]);
            var body = _accepted.Last();
            Assert.Equal("player-42", body["customer_user_id"]);
            // JavaScriptSerializer reads 9.9 as a decimal, hence 9.9m.
            Assert.Equal(9.9m, ((Dictionary<string, object>)body["event_parameters"])["af_revenue"]);
            Assert.Equal("s1", ((Dictionary<string, object>)body["event_custom_parameters"])["server"]);

            Assert.Equal("invalid_event_name", NativeBridgeTests.Ask(view, "e2", logEvent + "\"eventName\":\" \"")["error"]);
            var tooMany = string.Join(",", Enumerable.Range(0, 40).Select(i => "\"k" + i + "\":" + i));
            // 40 keys exceed the bridge's parameter limit, so the event is rejected before it is
            // sent or logged.
            Assert.Equal("invalid_parameters", NativeBridgeTests.Ask(view, "e3", logEvent + "\"eventName\":\"big\",\"eventParameters\":{" + tooMany + "}")["error"]);

            _serverUp = false;
            // With the server down the event is answered queued and lands in the store's pending
            // events.
            Assert.Equal("queued", NativeBridgeTests.Ask(view, "e4", logEvent + "\"eventName\":\"offline\"")["delivery"]);
            Assert.Equal("offline", new AppsFlyerStateStore(_options.AppId, _root).LoadOrCreate().PendingEvents.Single().EventName);

            view.Execute("message {\"type\":\"appsflyer.getUid\",\"__briretiaRelayId\":\"frame-1\"}");
            // A relay id on the request is copied onto the answer, so the reply can reach the
            // frame that asked.
            Assert.Contains("{\"type\":\"appsflyer.ready\",\"appsflyerId\":\"" + client.AppsFlyerId + "\",\"__briretiaRelayId\":\"frame-1\"}", view.PostedMessages);

            view.Execute("message {\"type\":\"appsflyer.setDebugEventLogEnabled\",\"enabled\":true}");
            var window = Application.OpenForms.OfType<AppsFlyerDebugEventLogForm>().Single();
            // Columns 1 and 2 hold the event name and the delivery label; the rejected events e2
            // and e3 never reach the log.
            var rows = window.Controls.OfType<ListView>().Single().Items.Cast<ListViewItem>().Select(item => item.SubItems[1].Text + " " + item.SubItems[2].Text);
            Assert.True(window.Visible);
            Assert.Equal(new[] { "af_purchase sent", "offline queued" }, rows);
            view.Execute("message {\"type\":\"appsflyer.setDebugEventLogEnabled\",\"enabled\":false}");
            Assert.False(window.Visible);
            window.Dispose();
            // After disposal Add skips the window, and events are still answered.
            Assert.Equal("queued", NativeBridgeTests.Ask(view, "e5", logEvent + "\"eventName\":\"after_close\"")["delivery"]);
        }

        [Fact]
        public void SwitchedOffItSendsAndAttachesNothing()
        {
            Ui.Begin();
            var browser = new WebView2();
            browser.EnsureCoreWebView2Async().Wait();
            // With the initializer switched off, TrackEvent and BrowserReadyAsync complete without
            // error and add no script to the page.
            var appsFlyer = new AppsFlyerInitializer();
            appsFlyer.TrackEvent("APP_OPEN", null, null);
            appsFlyer.BrowserReadyAsync(null, browser, CancellationToken.None).Wait();
            Assert.Empty(browser.CoreWebView2.Scripts);
        }
    }
}
