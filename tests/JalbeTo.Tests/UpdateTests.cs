/*
 * Tests the update check by feeding canned HTTP answers, through a handler built from a given
 * function, into UpdateChecker and UpdateNotification. It then reads back which version was
 * offered and which download address was opened. Each run builds a new checker that reports
 * version 1.0.0, so a manifest version must be newer than that to be offered.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using JalbeTo.Updates;
using Xunit;

namespace JalbeTo.Tests
{
    public class UpdateTests
    {
        private static string Run(Func<HttpRequestMessage, HttpResponseMessage> server, bool download)
        {
            var checker = new UpdateChecker(new HttpClient(new AnswerHandler(server)), new Version(1, 0, 0), "mir2", "pc", "jalbeto");
            string shown = null;
            Uri opened = null;
            // The prompt callback records the offered version and returns the download choice, and
            // the open callback records the address, so an empty part in the result means that
            // step never ran.
            UpdateNotification.RunAsync(checker.CheckAsync, update => { shown = update.Version; return download; }, uri => opened = uri, CancellationToken.None).Wait();
            // When nothing is offered, both parts are empty and the result is a single space.
            return shown + " " + opened;
        }

        private static HttpResponseMessage Manifest(string body)
        {
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body) };
        }

        [Fact]
        public void NewerVersionIsOfferedAndItsDownloadOpenedOnlyWhenChosen()
        {
            string asked = null;
            Assert.Equal("9.0.0 https://member.example/JalbeTo-9.0.0.exe", Run(request =>
            {
                // GetLeftPart drops any query string, so the check below compares only the path
                // built from the three names given to the checker.
                asked = request.RequestUri.GetLeftPart(UriPartial.Path);
                return Manifest("{\"ver\":\"9.0.0\",\"url\":\"https://member.example/JalbeTo-9.0.0.exe\"}");
            }, true));
            Assert.Equal("https://member.example/jssdk/pcVersion/ver_mir2_pc_jalbeto.txt", asked);
            // Declining the offer still shows 9.0.0 but opens no address.
            Assert.Equal("9.0.0 ", Run(request => Manifest("{\"ver\":\"9.0.0\",\"url\":\"https://member.example/d.exe\"}"), false));
        }

        [Fact]
        public void NothingIsOfferedForOldVersionsBadManifestsOrAnUnreachableServer()
        {
            // A version equal to the current one is not offered; nor, below, are a plain http
            // link, a two-part version, a non-JSON body or a thrown request error.
            Assert.Equal(" ", Run(request => Manifest("{\"ver\":\"1.0.0\",\"url\":\"https://member.example/d.exe\"}"), true));
            Assert.Equal(" ", Run(request => Manifest("{\"ver\":\"9.0.0\",\"url\":\"http://member.example/d.exe\"}"), true));
            Assert.Equal(" ", Run(request => Manifest("{\"ver\":\"9.0\",\"url\":\"https://member.example/d.exe\"}"), true));
            Assert.Equal(" ", Run(request => Manifest("<html>maintenance</html>"), true));
            Assert.Equal(" ", Run(request => { throw new HttpRequestException("unreachable"); }, true));
        }
    }
}
