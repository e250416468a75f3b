using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using Xunit.Abstractions;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("JalbeTo.Tests.NativeBridgeLast", "JalbeTo.Tests")]

namespace JalbeTo.Tests
{
    /// <summary>
    /// Under Mono, once System.Web's HttpUtility runs in a secondary AppDomain such as the tests', ConfigurationManager no
    /// longer reads that domain's config file; the native HTTP requests that use it run after the tests that read settings.
    /// </summary>
    public sealed class NativeBridgeLast : ITestCollectionOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> testCollections)
        {
            // false sorts before true, so collections named after NativeBridgeTests run last.
            // OrderBy is stable, so the others keep their order.
            return testCollections.OrderBy(collection => collection.DisplayName.Contains(nameof(NativeBridgeTests)));
        }
    }

    /// <summary>Runs the WinForms message loop on the test's thread, as the program's UI thread would.</summary>
    internal static class Ui
    {
        public static void Begin()
        {
            // Continuations in launcher code then resume on this thread, where WaitFor pumps them.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        }

        public static void WaitFor(Func<bool> condition, int milliseconds = 10000)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                // Fails the test instead of hanging once the limit passes.
                Assert.True(clock.ElapsedMilliseconds < milliseconds, "timed out");
                // Pumps the message loop so BeginInvoke calls and WebView2 events can run.
                Application.DoEvents();
                Thread.Sleep(5);
            }
        }

        /// <summary>Lets queued UI work run, for checking that something did not happen.</summary>
        public static void Settle()
        {
            var clock = Stopwatch.StartNew();
            // Pumps messages for about 300 ms.
            WaitFor(() => clock.ElapsedMilliseconds > 300);
        }
    }
}

namespace JalbeTo.Tests
{
    /// <summary>An HTTP server in place: answers each request with what the test's function returns.</summary>
    internal sealed class AnswerHandler : System.Net.Http.HttpMessageHandler
    {
        private readonly Func<System.Net.Http.HttpRequestMessage, System.Net.Http.HttpResponseMessage> _answer;

        public AnswerHandler(Func<System.Net.Http.HttpRequestMessage, System.Net.Http.HttpResponseMessage> answer)
        {
            _answer = answer;
        }

        protected override System.Threading.Tasks.Task<System.Net.Http.HttpResponseMessage> SendAsync(System.Net.Http.HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Runs the answer on a pool thread, so the test's function must be thread-safe.
            return System.Threading.Tasks.Task.Run(() => _answer(request));
        }
    }
}
