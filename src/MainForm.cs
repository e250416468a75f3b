/*
 * Hosts a game web page in a WebView2 control and keeps it behind a loading overlay until the page
 * has drawn its main scene. OnShown starts StartApplicationAsync once. That method runs every
 * initializer's InitializeAsync, creates the WebView2 environment, clears the disk cache when the
 * version changes, and configures the browser with a ready-signal script. It then runs every
 * BrowserReadyAsync and navigates to the start URI with a unique boot parameter. The game is shown
 * when a token-bearing ready message comes from the same URI as the last completed navigation, or
 * 15 seconds after that navigation completes. Renderer exits trigger reloads, capped at three per
 * five minutes. A browser process exit or repeated failures leave an error on the overlay.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using JalbeTo.ExternalAuth;
using JalbeTo.Initialization;
using Timer = System.Windows.Forms.Timer;

namespace JalbeTo
{
    public sealed class MainForm : Form
    {
        /// <summary>
        /// Window title, joined from separate literals; it is internal, so other types in this
        /// assembly can read it.
        /// </summary>
        internal const string ApplicationName = "\uBBF8\uB974\uC758 \uC804\uC124" + "2: " + "\uB808\uBCFC\uB8E8\uC158";
        /// <summary>
        /// Joined to the assembly version to form the disk cache marker text, so changing this
        /// string alone forces one cache clear on the next start.
        /// </summary>
        private const string DiskCacheSchemaVersion = "jssdk-3.2.8";
        /// <summary>
        /// The injected script embeds this same constant and OnWebMessageReceived compares against
        /// it ordinally, so the two sides always agree.
        /// </summary>
        private const string GameReadyMessageType = "briretia.gameReady";
        /// <summary>
        /// Default start address put into the initialization context; navigation later reads
        /// context.StartUri, not this field.
        /// </summary>
        private static readonly Uri DefaultStartUri = new Uri("https://game-api.example/game.php/api/other/yw_ty_login?p=jalbeto");

        /// <summary>
        /// Run in list order in two passes: InitializeAsync before any browser core exists,
        /// BrowserReadyAsync after the core is configured.
        /// </summary>
        private readonly IReadOnlyList<IApplicationInitializer> _initializers;
        private readonly WebView2 _browser;
        private readonly LoadingOverlay _loadingOverlay;
        /// <summary>
        /// Fallback that reveals the game 15 seconds after a successful navigation if no matching
        /// ready message has arrived.
        /// </summary>
        private readonly Timer _gameReadyTimeoutTimer;
        private readonly CancellationTokenSource _shutdown = new CancellationTokenSource();
        /// <summary>
        /// 32 hex characters, fresh per form instance and embedded in the injected script; a page
        /// posting the right type without this token is ignored.
        /// </summary>
        private readonly string _gameReadySignalToken = Guid.NewGuid().ToString("N");
        /// <summary>
        /// Recovery attempt times in _recoveryClock milliseconds, oldest first, used as a sliding
        /// five-minute window.
        /// </summary>
        private readonly Queue<long> _recoveryAttempts = new Queue<long>();
        /// <summary>
        /// Monotonic elapsed time, so the recovery window is unaffected by wall-clock changes.
        /// </summary>
        private readonly Stopwatch _recoveryClock = Stopwatch.StartNew();
        private CoreWebView2Environment _environment;
        private BrowserPopupManager _popupManager;
        private ExternalAuthBridge _externalAuthBridge;
        private bool _started;
        /// <summary>
        /// True only between a successful NavigationCompleted and the next NavigationStarting while
        /// the game is not yet shown.
        /// </summary>
        private bool _initialNavigationFinished;
        private bool _gameDisplayed;
        /// <summary>
        /// URI reported with the ready message; TryShowGameWhenReady requires it to equal
        /// _completedNavigationSource.
        /// </summary>
        private string _gameReadySource;
        private string _completedNavigationSource;
        /// <summary>
        /// True from scheduling a reload until its BeginInvoke callback runs; blocks a second
        /// reload and makes NavigationCompleted ignore results meanwhile.
        /// </summary>
        private bool _recoveryScheduled;
        /// <summary>
        /// Once set it is never cleared, so ShowGame, recovery and NavigationCompleted handling
        /// stay off for the rest of the form's life.
        /// </summary>
        private bool _browserUnavailable;

        public MainForm(IReadOnlyList<IApplicationInitializer> initializers)
        {
            // An empty list is accepted and simply makes both initializer passes do nothing.
            _initializers = initializers ?? throw new ArgumentNullException(nameof(initializers));
            Text = ApplicationName;
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(1280, 720);
            MinimumSize = new Size(640, 400);
            WindowState = FormWindowState.Maximized;
            KeyPreview = true;

            // Hidden until StartApplicationAsync has a ready core, so no blank control shows
            // before then.
            _browser = new WebView2
            {
                Dock = DockStyle.Fill,
                DefaultBackgroundColor = Color.White,
                Visible = false
            };
            _loadingOverlay = new LoadingOverlay();
            // Only started from NavigationCompleted when the ready message has not yet matched the
            // completed URI.
            _gameReadyTimeoutTimer = new Timer { Interval = 15000 };
            _gameReadyTimeoutTimer.Tick += (_, __) =>
            {
                _gameReadyTimeoutTimer.Stop();
                // A NavigationStarting after the timer began stops it and clears
                // _initialNavigationFinished, so a tick can only reveal the page whose navigation
                // started the timer.
                if (_initialNavigationFinished && !_gameDisplayed)
                {
                    ShowGame();
                }
            };

            Controls.Add(_browser);
            Controls.Add(_loadingOverlay);
        }

        /// <summary>
        /// async void override; _started ensures startup runs once even if OnShown is raised again,
        /// and StartApplicationAsync catches its own exceptions.
        /// </summary>
        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (_started)
                return;

            _started = true;
            await StartApplicationAsync();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Cancelling before base processing lets awaiting startup steps and event handlers see
            // shutdown and stop touching controls.
            _shutdown.Cancel();
            base.OnFormClosing(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Null when the external auth scheme was invalid or startup never reached
                // ConfigureBrowserAsync.
                _externalAuthBridge?.Dispose();
                _shutdown.Dispose();
                _gameReadyTimeoutTimer.Dispose();
                _browser.Dispose();
                _loadingOverlay.Dispose();
            }

            base.Dispose(disposing);
        }

        private async Task StartApplicationAsync()
        {
            var context = new ApplicationInitializationContext(this, DefaultStartUri);
            var cancellationToken = _shutdown.Token;

            // An OperationCanceledException is swallowed only when this form's shutdown token is
            // cancelled; any other cancellation falls through to the generic handler and shows an
            // error.
            try
            {
                foreach (var initializer in _initializers)
                {
                    // Checked between initializers only; an initializer that ignores the token
                    // still finishes before the next check.
                    cancellationToken.ThrowIfCancellationRequested();
                    await initializer.InitializeAsync(context, cancellationToken);
                }

                // Cookies, storage and cache persist under ChannelIdentity.DataRoot across runs.
                var userDataFolder = Path.Combine(ChannelIdentity.DataRoot, "WebView2");

                // A null browserExecutableFolder uses the installed WebView2 Runtime; when none is
                // found, WebView2RuntimeNotFoundException gets its own message below.
                _environment = await CoreWebView2Environment.CreateAsync(
                    browserExecutableFolder: null,
                    userDataFolder: userDataFolder);

                // The core must exist before the cache check, because clearing goes through
                // CoreWebView2.Profile.
                await _browser.EnsureCoreWebView2Async(_environment);
                // Repeated after each await because the form may have started closing while it was
                // pending.
                cancellationToken.ThrowIfCancellationRequested();
                await RefreshDiskCacheForCurrentVersionAsync(userDataFolder);
                cancellationToken.ThrowIfCancellationRequested();
                await ConfigureBrowserAsync();

                foreach (var initializer in _initializers)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    await initializer.BrowserReadyAsync(context, _browser, cancellationToken);
                }

                // WebView2 requires receiving a bitmap update before its content can compose.
                // It stays behind the native loading overlay until the game completes its first draw.
                _browser.Visible = true;
                _browser.SendToBack();
                _loadingOverlay.BringToFront();

                // Example: a query of "?p=jalbeto" becomes "p=jalbeto&_pc_boot=<32 hex>", and an
                // empty query becomes just "_pc_boot=<32 hex>". TrimStart removes the '?' that
                // UriBuilder.Query returns.
                var startUri = new UriBuilder(context.StartUri);
                var existingQuery = startUri.Query.TrimStart('?');
                startUri.Query = (existingQuery.Length == 0 ? string.Empty : existingQuery + "&") +
                                 "_pc_boot=" + Guid.NewGuid().ToString("N");
                // AbsoluteUri gives the escaped form of the built address.
                _browser.CoreWebView2.Navigate(startUri.Uri.AbsoluteUri);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Normal shutdown.
            }
            catch (WebView2RuntimeNotFoundException)
            {
                ShowStartupError(
                    "Microsoft Edge WebView2 Runtime\uC744 \uCC3E\uC744 \uC218 \uC5C6\uC2B5\uB2C8\uB2E4." + Environment.NewLine +
                    "WebView2 Runtime\uC744 \uC124\uCE58\uD55C \uD6C4 \uD504\uB85C\uADF8\uB7A8\uC744 \uB2E4\uC2DC \uC2DC\uC791\uD574 \uC8FC\uC138\uC694.");
            }
            catch (Exception ex)
            {
                // Any other startup failure shows its exception message on the overlay.
                ShowStartupError("\uD504\uB85C\uADF8\uB7A8\uC744 \uC2DC\uC791\uD558\uC9C0 \uBABB\uD588\uC2B5\uB2C8\uB2E4: " + ex.Message);
            }
        }

        private async Task RefreshDiskCacheForCurrentVersionAsync(string userDataFolder)
        {
            // ToString(3) keeps major.minor.build; for 1.4.2 the marker text is
            // "1.4.2|jssdk-3.2.8", so revision-only changes keep the cache. A missing version
            // falls back to 0.0.0.
            var version = typeof(MainForm).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
            var currentVersion = version + "|" + DiskCacheSchemaVersion;
            var markerPath = Path.Combine(
                userDataFolder,
                "disk-cache-version.txt");

            try
            {
                // A missing marker reads as empty, which never matches, so the first run always
                // clears the cache.
                var storedVersion = File.Exists(markerPath)
                    ? File.ReadAllText(markerPath).Trim()
                    : string.Empty;
                if (string.Equals(storedVersion, currentVersion, StringComparison.Ordinal))
                    return;

                // The clear happens before the marker is written; if clearing throws, the marker
                // stays old and the next start tries again.
                await _browser.CoreWebView2.Profile.ClearBrowsingDataAsync(
                    CoreWebView2BrowsingDataKinds.DiskCache);
                Directory.CreateDirectory(userDataFolder);
                File.WriteAllText(markerPath, currentVersion);
            }
            catch (Exception ex)
            {
                // Failure is only logged, and startup continues with the existing cache.
                Trace.TraceWarning("WebView2 disk cache refresh failed: {0}", ex.Message);
            }
        }

        private async Task ConfigureBrowserAsync()
        {
            var core = _browser.CoreWebView2;
            core.Settings.AreBrowserAcceleratorKeysEnabled = true;
            core.Settings.AreDefaultContextMenusEnabled = true;
            // Dev tools are off, while the built-in error page stays on so failed loads still
            // render something.
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsBuiltInErrorPageEnabled = true;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsZoomControlEnabled = true;

            _popupManager = new BrowserPopupManager(this, _environment);
            _popupManager.Attach(core);
            // When the configured scheme is not valid, no bridge is created and
            // _externalAuthBridge stays null.
            if (ExternalAuthOptions.IsValidScheme(ExternalAuthOptions.Scheme))
            {
                _externalAuthBridge = new ExternalAuthBridge(this, core, null);
            }

            core.WebMessageReceived += OnWebMessageReceived;
            // Until the game is shown, each navigation resets readiness so a signal or completion
            // from an earlier page cannot reveal a later one. Once the game is shown, navigations
            // are left alone.
            core.NavigationStarting += (_, __) =>
            {
                if (_gameDisplayed)
                    return;

                _gameReadyTimeoutTimer.Stop();
                _initialNavigationFinished = false;
                _gameReadySource = null;
                _completedNavigationSource = null;
            };
            core.NavigationCompleted += (_, args) =>
            {
                // Ignored once shown, after the browser became unusable, while a reload is
                // pending, or during shutdown; the reload callback clears _recoveryScheduled
                // before calling Reload, so the reload's own completion is handled.
                if (_gameDisplayed || _browserUnavailable || _recoveryScheduled || _shutdown.IsCancellationRequested)
                    return;

                if (!args.IsSuccess)
                {
                    // The game may cancel the startup navigation while switching pages during login.
                    if (args.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled)
                        return;

                    // Any other failure hides the browser and shows an error that includes the
                    // status name.
                    ShowStartupError(
                        "\uAC8C\uC784 \uD398\uC774\uC9C0\uB97C \uBD88\uB7EC\uC624\uC9C0 \uBABB\uD588\uC2B5\uB2C8\uB2E4. " +
                        "\uB124\uD2B8\uC6CC\uD06C \uC5F0\uACB0\uC744 \uD655\uC778\uD55C \uD6C4 \uB2E4\uC2DC \uC2DC\uB3C4\uD574 \uC8FC\uC138\uC694." +
                        Environment.NewLine + "\uC624\uB958: " + args.WebErrorStatus);
                }
                else
                {
                    _initialNavigationFinished = true;
                    // Recorded for TryShowGameWhenReady; if it fails to match, the 15-second
                    // fallback timer starts.
                    _completedNavigationSource = core.Source;
                    if (!TryShowGameWhenReady())
                        _gameReadyTimeoutTimer.Start();
                }
            };
            core.ProcessFailed += OnProcessFailed;
            var serializer = new JavaScriptSerializer();
            // Serializing produces a quoted, escaped JavaScript string literal that can be
            // embedded directly in the script.
            var readyToken = serializer.Serialize(_gameReadySignalToken);
            // Runs in each new document. It polls every 100 ms until a scene named 'Main' exists
            // and GameCanvas has a nonzero size. It then waits for the next after-draw event when
            // available, plus two animation frames, before posting. The notified flag allows one
            // post per document, and exceptions while polling just schedule another attempt.
            await core.AddScriptToExecuteOnDocumentCreatedAsync(@"
                (() => {
                    let notified = false;
                    const notifyGameReady = () => {
                        if (notified) return;
                        notified = true;
                        window.requestAnimationFrame(() => {
                            window.requestAnimationFrame(() => {
                                window.chrome.webview.postMessage({
                                    type: '" + GameReadyMessageType + @"',
                                    token: " + readyToken + @"
                                });
                            });
                        });
                    };

                    const waitForMainScene = () => {
                        try {
                            const scene = globalThis.cc?.director?.getScene?.();
                            const canvas = document.getElementById('GameCanvas');
                            if (scene?.name === 'Main' && canvas && canvas.width > 0 && canvas.height > 0) {
                                const director = globalThis.cc?.director;
                                const afterDraw = globalThis.cc?.Director?.EVENT_AFTER_DRAW;
                                if (afterDraw && typeof director?.once === 'function') {
                                    director.once(afterDraw, notifyGameReady);
                                } else {
                                    notifyGameReady();
                                }
                                return;
                            }
                        } catch (_) {
                            // Cocos is still initializing; keep the native loading image visible.
                        }
                        window.setTimeout(waitForMainScene, 100);
                    };

                    waitForMainScene();
                })();");
        }

        private void OnProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs args)
        {
            // Failures raised while closing or after disposal are not logged or handled.
            if (IsDisposed || Disposing || _shutdown.IsCancellationRequested)
                return;

            BrowserFailureLog.Write(
                "kind=" + args.ProcessFailedKind.ToString() +
                "; reason=" + args.Reason.ToString() +
                "; exitCode=" + args.ExitCode.ToString());
            // Kind, reason and exit code are logged before deciding; HandleProcessFailure uses
            // only the kind.
            HandleProcessFailure(args.ProcessFailedKind);
        }

        /// <summary>
        /// Internal, so code elsewhere in the assembly can feed failures here; returns immediately
        /// once the browser is marked unavailable.
        /// </summary>
        internal void HandleProcessFailure(CoreWebView2ProcessFailedKind kind)
        {
            if (IsDisposed || Disposing || _shutdown.IsCancellationRequested || _browserUnavailable)
                return;

            // A browser process exit cannot be recovered here, so it is treated as permanent.
            if (kind == CoreWebView2ProcessFailedKind.BrowserProcessExited)
            {
                _browserUnavailable = true;
                ShowStartupError("웹 구성 요소가 종료되었습니다. 프로그램을 다시 시작해 주세요.");
                return;
            }

            // Only main or frame renderer exits lead to a reload; every other kind is ignored
            // after logging.
            if (kind != CoreWebView2ProcessFailedKind.RenderProcessExited &&
                kind != CoreWebView2ProcessFailedKind.FrameRenderProcessExited)
            {
                return;
            }

            // At most one reload is pending at any time.
            if (_recoveryScheduled)
                return;

            var currentTick = _recoveryClock.ElapsedMilliseconds;
            // Drops attempts at least 300000 ms old. Example: attempts at 0, 60000 and 120000 with
            // a crash at 310000 drop the first, so the reload proceeds; a crash at 200000 finds
            // three attempts and stops recovery.
            while (_recoveryAttempts.Count > 0 && currentTick - _recoveryAttempts.Peek() >= 300000)
                _recoveryAttempts.Dequeue();

            if (_recoveryAttempts.Count >= 3)
            {
                _browserUnavailable = true;
                BrowserFailureLog.Write("Automatic reload stopped: three attempts within five minutes.");
                ShowStartupError("게임 화면 복구에 반복해서 실패했습니다. 프로그램을 다시 시작해 주세요.");
                return;
            }

            // Recorded before the reload runs, so it still counts if Reload throws.
            _recoveryAttempts.Enqueue(currentTick);
            _recoveryScheduled = true;
            _gameReadyTimeoutTimer.Stop();
            // The reload runs later from the UI message loop rather than inside the failure event
            // handler.
            BeginInvoke(new Action(() =>
            {
                // Cleared first, so a later failure can schedule again even when this callback
                // returns early.
                _recoveryScheduled = false;
                if (IsDisposed || Disposing || _shutdown.IsCancellationRequested || _browserUnavailable)
                    return;

                try
                {
                    // Resets readiness so the reloaded page must complete and signal again, and
                    // restores the startup layout with the overlay in front.
                    _gameDisplayed = false;
                    _initialNavigationFinished = false;
                    _gameReadySource = null;
                    _completedNavigationSource = null;
                    _loadingOverlay.StartLoading();
                    _browser.Visible = true;
                    _browser.SendToBack();
                    BrowserFailureLog.Write("Reloading game after renderer exit.");
                    _browser.CoreWebView2.Reload();
                }
                catch (Exception ex)
                {
                    _browserUnavailable = true;
                    BrowserFailureLog.Write("Reload failed: " + ex.GetType().Name);
                    ShowStartupError("게임 화면을 복구하지 못했습니다. 프로그램을 다시 시작해 주세요.");
                }
            }));
        }

        private void OnWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs args)
        {
            // After the game is shown, every message is ignored here.
            if (_gameDisplayed || _shutdown.IsCancellationRequested)
                return;

            try
            {
                var serializer = new JavaScriptSerializer();
                // Payloads that are not JSON objects either throw, which is caught below, or fail
                // the null and field checks.
                var message = serializer.Deserialize<Dictionary<string, object>>(args.WebMessageAsJson);
                // type and token must both be strings that match exactly; anything else is dropped
                // silently.
                if (message == null ||
                    !message.TryGetValue("type", out var type) ||
                    !string.Equals(type as string, GameReadyMessageType, StringComparison.Ordinal) ||
                    !message.TryGetValue("token", out var token) ||
                    !string.Equals(token as string, _gameReadySignalToken, StringComparison.Ordinal))
                    return;

                // If the navigation has not completed yet, NavigationCompleted calls
                // TryShowGameWhenReady later with this stored source.
                _gameReadySource = args.Source;
                TryShowGameWhenReady();
            }
            catch (Exception ex)
            {
                Trace.TraceWarning("First-frame message failed: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Returns true only after showing the game, which needs a completed navigation and a ready
        /// message from that same URI, compared case-insensitively. A signal from a document at
        /// another URI never matches and leaves the fallback timer to reveal the page.
        /// </summary>
        private bool TryShowGameWhenReady()
        {
            if (!_initialNavigationFinished ||
                string.IsNullOrEmpty(_completedNavigationSource) ||
                !string.Equals(_gameReadySource, _completedNavigationSource, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            ShowGame();
            return true;
        }

        private void ShowGame()
        {
            // Idempotent: a second call, such as a timer tick after a matched message, does
            // nothing.
            if (_gameDisplayed || _browserUnavailable || IsDisposed || _shutdown.IsCancellationRequested)
                return;

            _gameDisplayed = true;
            // Stopping the timer here keeps a pending tick from running after the game is visible.
            _gameReadyTimeoutTimer.Stop();
            _loadingOverlay.StopLoading();
            _loadingOverlay.Visible = false;
            _browser.Visible = true;
            _browser.BringToFront();
        }

        private void ShowStartupError(string message)
        {
            // Errors are suppressed during shutdown or after disposal.
            if (IsDisposed || _shutdown.IsCancellationRequested)
                return;

            // The browser is hidden and the timer stopped, so neither a late tick nor the page can
            // cover the error on the overlay.
            _browser.Visible = false;
            _gameReadyTimeoutTimer.Stop();
            _loadingOverlay.ShowError(message);
        }
    }
}
