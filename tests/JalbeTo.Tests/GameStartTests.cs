/*
 * Starts the real MainForm with the default initializer and checks how its loading overlay follows
 * the page. The overlay hides only on a gameReady message carrying the token injected into the
 * page script. It shows error text after navigation failures, a browser exit or repeated renderer
 * exits. Start waits until the browser has navigated to the boot URL, marked by _pc_boot, then
 * settles so startup work finishes before any assertion.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using JalbeTo.Initialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace JalbeTo.Tests
{
    public class GameStartTests
    {
        private static MainForm Start(out CoreWebView2 view, out LoadingOverlay overlay)
        {
            Ui.Begin();
            var form = new MainForm(new IApplicationInitializer[] { new DefaultApplicationInitializer() });
            form.Show();
            var browser = form.Controls.OfType<WebView2>().Single();
            overlay = form.Controls.OfType<LoadingOverlay>().Single();
            Ui.WaitFor(() => browser.CoreWebView2 != null && browser.CoreWebView2.Source.Contains("_pc_boot="));
            view = browser.CoreWebView2;
            Ui.Settle();
            return form;
        }

        [Fact]
        public void GameShowsOnlyWhenThePageSignalsReadyWithTheInjectedToken()
        {
            CoreWebView2 view;
            LoadingOverlay overlay;
            using (var form = Start(out view, out overlay))
            {
                // The start URL carries the channel id as p, followed by the boot marker.
                Assert.StartsWith("https://game-api.example/game.php/api/other/yw_ty_login?p=jalbeto&_pc_boot=", view.Source);
                Assert.Contains(view.Scripts, script => script.Contains("\"channelId\":\"jalbeto\"") && script.Contains("window, 'briretiaNative'"));
                // The token is the 32 hex characters after "token:" in the first injected script.
                var token = Regex.Match(view.Scripts[0], "token: \"([0-9a-f]{32})\"").Groups[1].Value;

                // Storage already answers, so the native bridge is attached before the game
                // signals ready.
                Assert.Equal(true, NativeBridgeTests.Ask(view, "r1", "\"type\":\"briretia.nativeStorage.request\",\"action\":\"has\",\"key\":\"game-start-test\"")["ok"]);

                view.Execute("message {\"type\":\"briretia.gameReady\",\"token\":\"wrong\"}");
                Ui.Settle();
                // A wrong token leaves the overlay shown.
                Assert.True(overlay.Visible);

                view.Execute("message {\"type\":\"briretia.gameReady\",\"token\":\"" + token + "\"}");
                Assert.False(overlay.Visible);
            }
        }

        [Fact]
        public void RendererExitsReloadThreeTimesWithinFiveMinutesThenShowTheError()
        {
            CoreWebView2 view;
            LoadingOverlay overlay;
            using (var form = Start(out view, out overlay))
            {
                var log = Path.Combine(ChannelIdentity.DataRoot, BrowserFailureLog.FileName);
                var logLength = File.Exists(log) ? new FileInfo(log).Length : 0;
                var reloads = 0;
                // Each navigation start counts as one reload started by the form.
                view.NavigationStarting += (_, __) => reloads++;
                for (var attempt = 1; attempt <= 3; attempt++)
                {
                    view.Execute("crash RenderProcessExited");
                    Ui.WaitFor(() => reloads == attempt);
                    Assert.Equal("게임을 불러오는 중입니다...", overlay.Text);
                }
                // Skipping the log's previous length counts only the lines written by this test:
                // exactly three reload entries.
                Assert.Equal(3, File.ReadAllText(log).Substring((int)logLength).Split('\n').Count(line => line.Contains("Reloading game after renderer exit.")));

                // A fourth exit stops reloading and leaves the overlay showing a different
                // message.
                view.Execute("crash RenderProcessExited");
                Ui.Settle();
                Assert.True(overlay.Visible);
                Assert.Equal("게임 화면 복구에 반복해서 실패했습니다. 프로그램을 다시 시작해 주세요.", overlay.Text);
            }
        }

        [Fact]
        public void NavigationFailuresAndABrowserExitShowTheirErrors()
        {
            CoreWebView2 view;
            LoadingOverlay overlay;
            using (var form = Start(out view, out overlay))
            {
                // A canceled navigation is not shown as an error; the overlay keeps its loading
                // text.
                view.Execute("fail OperationCanceled");
                Assert.Equal("게임을 불러오는 중입니다...", overlay.Text);

                view.Execute("fail HostNameNotResolved");
                Assert.True(overlay.Visible);
                // Other failures show their status name at the end of the text.
                Assert.EndsWith("오류: HostNameNotResolved", overlay.Text);

                view.Execute("crash BrowserProcessExited");
                Assert.Equal("웹 구성 요소가 종료되었습니다. 프로그램을 다시 시작해 주세요.", overlay.Text);
            }
        }
    }
}
