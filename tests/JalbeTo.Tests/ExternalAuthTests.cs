/*
 * Tests the external sign-in flow. The page asks for a sign-in URL, and the launcher opens it
 * through the callback given to ExternalAuthBridge. The provider's redirect then comes back as a
 * second launcher process started with the callback switch. Register writes the per-user key that
 * ExternalAuthOptions.IsRegistered compares against, so these tests expect the configured scheme
 * to be jalbeto. The key is deleted mid-test or at the end, which lets availability be checked
 * both ways.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using JalbeTo.ExternalAuth;
using Microsoft.Win32;
using Xunit;

namespace JalbeTo.Tests
{
    public class ExternalAuthTests
    {
        /// <summary>
        /// Must equal Software\Classes plus ExternalAuthOptions.Scheme, or IsRegistered reports
        /// false.
        /// </summary>
        private const string RegistrationKey = @"Software\Classes\jalbeto";

        // The per-user registration that the installer writes for the App.config scheme.
        private static void Register()
        {
            using (var key = Registry.CurrentUser.CreateSubKey(RegistrationKey))
            using (var command = key.CreateSubKey(@"shell\open\command"))
            {
                // IsRegistered only tests that a URL Protocol value exists, so an empty string is
                // enough.
                key.SetValue("URL Protocol", string.Empty);
                // Must match the command IsRegistered builds, compared ignoring case: the quoted
                // exe path, the switch, then a quoted %1.
                command.SetValue(null, "\"" + typeof(ExternalAuthOptions).Assembly.Location + "\" --external-auth-callback \"%1\"");
            }
        }

        // The OS starting the launcher for a callback URL.
        private static void StartCallbackProcess(params string[] args)
        {
            // The output folder's copy, beside its dependencies (xunit runs a shadow copy).
            var exe = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "JalbeTo.exe");
            // Each argument is quoted, so a URL reaches the process as one argument.
            var arguments = string.Join(" ", args.Select(arg => "\"" + arg + "\""));
            // Under Mono the exe path is passed to the mono runtime as its first argument.
            var onMono = Type.GetType("Mono.Runtime") != null;
            using (var process = Process.Start(new ProcessStartInfo(onMono ? "mono" : exe, onMono ? "\"" + exe + "\" " + arguments : arguments) { UseShellExecute = false }))
            {
                // Allows 10 seconds for the callback process to hand off its URL and exit; a hang
                // fails the test.
                Assert.True(process.WaitForExit(10000));
            }
        }

        [Fact]
        public void CallbackFromASecondProcessAnswersThePageRequest()
        {
            Register();
            var view = NativeBridgeTests.PageView();
            var opened = new List<Uri>();
            using (var gameWindow = new Form())
            using (new ExternalAuthBridge(gameWindow, view, opened.Add))
            {
                // With the key registered, the page script reports external auth as available.
                Assert.Contains("isExternalAuthAvailable: () => true", ExternalAuthBridge.CreateApiScript(ExternalAuthOptions.Scheme, ExternalAuthOptions.IsRegistered()));
                view.Execute("message {\"type\":\"briretia.externalAuth.request\",\"requestId\":\"a1\",\"url\":\"https://login.example/oauth?state=1\",\"__briretiaRelayId\":\"frame-1\"}");
                // The request's URL goes to the open callback, which here only records it.
                Assert.Equal("https://login.example/oauth?state=1", opened.Single().AbsoluteUri);

                // A foreign scheme and a call with an extra argument must both be ignored; only
                // the well-formed jalbeto callback answers request a1 with its relay id.
                StartCallbackProcess("--external-auth-callback", "other://callback?code=2");
                StartCallbackProcess("--external-auth-callback", "jalbeto://callback?code=3", "extra");
                StartCallbackProcess("--external-auth-callback", "jalbeto://callback?code=1");
                Ui.WaitFor(() => view.PostedMessages.Any());
                // Gives any late answer time to arrive, so the single-message check below can
                // catch an extra one.
                Ui.Settle();
                Assert.Equal(
                    new[] { "{\"type\":\"briretia.externalAuth.result\",\"requestId\":\"a1\",\"ok\":true,\"callbackUrl\":\"jalbeto://callback?code=1\",\"__briretiaRelayId\":\"frame-1\"}" },
                    view.PostedMessages);
            }
            // Removes the registration, so later tests and the user's registry do not keep it.
            Registry.CurrentUser.DeleteSubKeyTree(RegistrationKey);
        }

        [Fact]
        public void BadUrlsReplacedRequestsAndAnUnregisteredSchemeAnswerErrors()
        {
            Register();
            var view = NativeBridgeTests.PageView();
            using (var gameWindow = new Form())
            using (new ExternalAuthBridge(gameWindow, view, uri => { }))
            {
                const string request = "\"type\":\"briretia.externalAuth.request\",\"url\":\"https://login.example/oauth\"";
                // An http sign-in URL is answered INVALID_URL, while the https URL used below is
                // accepted.
                Assert.Equal("INVALID_URL", NativeBridgeTests.Ask(view, "b1", "\"type\":\"briretia.externalAuth.request\",\"url\":\"http://login.example/oauth\"")["error"]);
                view.Execute("message {\"requestId\":\"b2\"," + request + "}");
                view.Execute("message {\"requestId\":\"b3\"," + request + "}");
                // A second request replaces the pending one, and the replaced request is answered
                // REQUEST_REPLACED.
                Assert.Contains(view.PostedMessages, m => m.Contains("\"requestId\":\"b2\",\"ok\":false,\"error\":\"REQUEST_REPLACED\""));

                Registry.CurrentUser.DeleteSubKeyTree(RegistrationKey);
                // Deleting the key mid-test changes the next answer, so registration is checked on
                // each request.
                Assert.Equal("EXTERNAL_AUTH_UNAVAILABLE", NativeBridgeTests.Ask(view, "b4", request)["error"]);
                Assert.Contains("isExternalAuthAvailable: () => false", ExternalAuthBridge.CreateApiScript(ExternalAuthOptions.Scheme, ExternalAuthOptions.IsRegistered()));
            }
        }

        [Fact]
        public void OnlyUrlSchemesThatAreNotTheWebsOwnAreValid()
        {
            // Valid schemes start with a letter followed by letters, digits, plus, dot or hyphen.
            // Web schemes are refused in any case because the name is lowercased first, so HTTPS
            // fails.
            Assert.True(ExternalAuthOptions.IsValidScheme("jalbeto"));
            Assert.True(ExternalAuthOptions.IsValidScheme("com.jalbeto+auth-2"));
            Assert.False(ExternalAuthOptions.IsValidScheme("2jalbeto"));
            Assert.False(ExternalAuthOptions.IsValidScheme("jal beto"));
            Assert.False(ExternalAuthOptions.IsValidScheme("HTTPS"));
            Assert.False(ExternalAuthOptions.IsValidScheme(string.Empty));
        }
    }
}
