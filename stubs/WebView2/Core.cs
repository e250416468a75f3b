// Stand-in for Microsoft.Web.WebView2.Core (NuGet package Microsoft.Web.WebView2), which needs the Edge WebView2
// runtime that only Windows has. It renders nothing and runs no JavaScript: it keeps and prints the injected scripts
// and the messages posted to the page, and takes the page's side from standard input, one command a line:
//   N message <json> | N navigate <url> | N open <url> | N close | N title <text> | N fail <status> | N crash <kind>
// Tests drive a view through the same commands with Execute.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception
    {
    }

    public class CoreWebView2EnvironmentOptions
    {
    }

    public class CoreWebView2Environment
    {
        private CoreWebView2Environment() { }

        /// <summary>
        /// Unlike the real CreateAsync, which throws WebView2RuntimeNotFoundException when no Edge
        /// WebView2 runtime is installed, this one never fails; it ignores the browser folder and
        /// the options and only creates the user data folder.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            if (userDataFolder != null) { Directory.CreateDirectory(userDataFolder); }
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
        public bool IsBuiltInErrorPageEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
    }

    [Flags]
    public enum CoreWebView2BrowsingDataKinds
    {
        DiskCache = 1
    }

    public class CoreWebView2Profile
    {
        /// <summary>
        /// Nothing is cleared here; the returned task is already complete.
        /// </summary>
        public Task ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds dataKinds) { return Task.FromResult(0); }
    }

    public enum CoreWebView2WebErrorStatus
    {
        Unknown, CertificateIsInvalid, ServerUnreachable, Timeout, ConnectionAborted, ConnectionReset, Disconnected,
        CannotConnect, HostNameNotResolved, OperationCanceled, UnexpectedError
    }

    public enum CoreWebView2ProcessFailedKind
    {
        BrowserProcessExited, RenderProcessExited, RenderProcessUnresponsive, FrameRenderProcessExited,
        UtilityProcessExited, SandboxHelperProcessExited, GpuProcessExited
    }

    public enum CoreWebView2ProcessFailedReason
    {
        Unexpected
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string source, string json) { Source = source; WebMessageAsJson = json; }
        public string Source { get; }
        public string WebMessageAsJson { get; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(CoreWebView2WebErrorStatus status) { WebErrorStatus = status; }
        public bool IsSuccess { get { return WebErrorStatus == CoreWebView2WebErrorStatus.Unknown; } }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; }
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        internal CoreWebView2ProcessFailedEventArgs(CoreWebView2ProcessFailedKind kind) { ProcessFailedKind = kind; }
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; }
        /// <summary>
        /// Reason and ExitCode are fixed values here, whereas the real event arguments report the
        /// actual failure.
        /// </summary>
        public CoreWebView2ProcessFailedReason Reason { get { return CoreWebView2ProcessFailedReason.Unexpected; } }
        public int ExitCode { get { return 1; } }
    }

    public class CoreWebView2Deferral
    {
        private readonly Action _complete;
        internal CoreWebView2Deferral(Action complete) { _complete = complete; }
        public void Complete() { _complete(); }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        private readonly Action _complete;
        internal CoreWebView2NewWindowRequestedEventArgs(Action complete) { _complete = complete; }
        internal bool Deferred { get; private set; }
        public CoreWebView2 NewWindow { get; set; }
        public bool Handled { get; set; }
        public CoreWebView2Deferral GetDeferral() { Deferred = true; return new CoreWebView2Deferral(_complete); }
    }

    public class CoreWebView2
    {
        private static readonly Dictionary<int, CoreWebView2> Views = new Dictionary<int, CoreWebView2>();
        private static Thread _console;
        private readonly SynchronizationContext _ui;
        private readonly int _number;
        private readonly List<string> _scripts = new List<string>();
        private readonly List<string> _posted = new List<string>();

        internal CoreWebView2()
        {
            _ui = SynchronizationContext.Current ?? new SynchronizationContext();
            lock (Views)
            {
                _number = Views.Count + 1;
                Views.Add(_number, this);
                if (_console == null)
                {
                    _console = new Thread(ReadConsole) { IsBackground = true, Name = "WebView2 stand-in console" };
                    _console.Start();
                }
            }
            Print("created");
        }

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<object> WindowCloseRequested;
        public event EventHandler<object> DocumentTitleChanged;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;

        /// <summary>Stand-in only: the scripts added for new documents.</summary>
        public IReadOnlyList<string> Scripts { get { return _scripts; } }
        /// <summary>Stand-in only: the JSON messages posted to the page.</summary>
        public IReadOnlyList<string> PostedMessages { get { lock (_posted) { return _posted.ToArray(); } } }
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public CoreWebView2Profile Profile { get; } = new CoreWebView2Profile();
        public string Source { get; private set; } = "about:blank";
        public string DocumentTitle { get; private set; } = string.Empty;

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            _scripts.Add(javaScript);
            Print("script" + Environment.NewLine + javaScript);
            // The scripts are only kept and printed and never run on any page.
            return Task.FromResult(_scripts.Count.ToString());
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            lock (_posted) { _posted.Add(webMessageAsJson); }
            Print(webMessageAsJson);
        }

        public void Navigate(string uri)
        {
            Source = new Uri(uri).AbsoluteUri;
            Print("navigate " + Source);
            // No page is loaded: the navigation always reports success, and both events are raised
            // back to back on the captured context.
            _ui.Post(_ =>
            {
                NavigationStarting?.Invoke(this, new CoreWebView2NavigationStartingEventArgs());
                NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(CoreWebView2WebErrorStatus.Unknown));
            }, null);
        }

        public void Reload()
        {
            Navigate(Source);
        }

        /// <summary>Stand-in only: the page's side, one console command without its view number.</summary>
        public void Execute(string command)
        {
            string[] parts = command.Trim().Split(new[] { ' ' }, 2);
            string argument = parts.Length > 1 ? parts[1].Trim() : string.Empty;
            CoreWebView2WebErrorStatus status;
            CoreWebView2ProcessFailedKind kind;
            switch (parts[0])
            {
                case "message":
                    WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(Source, argument));
                    break;
                case "navigate":
                    Navigate(argument);
                    break;
                case "open":
                    CoreWebView2NewWindowRequestedEventArgs args = null;
                    args = new CoreWebView2NewWindowRequestedEventArgs(() => args.NewWindow?.Navigate(argument));
                    NewWindowRequested?.Invoke(this, args);
                    // When no handler sets NewWindow or Handled, the real control opens its own
                    // popup window; here nothing opens.
                    if (!args.Deferred) { args.NewWindow?.Navigate(argument); }
                    break;
                case "close":
                    WindowCloseRequested?.Invoke(this, null);
                    break;
                case "title":
                    DocumentTitle = argument;
                    DocumentTitleChanged?.Invoke(this, null);
                    break;
                case "fail" when Enum.TryParse(argument, out status) && status != CoreWebView2WebErrorStatus.Unknown:
                    NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(status));
                    break;
                case "crash" when Enum.TryParse(argument, out kind):
                    ProcessFailed?.Invoke(this, new CoreWebView2ProcessFailedEventArgs(kind));
                    break;
                default:
                    Print("unknown command: " + command);
                    break;
            }
        }

        private void Print(string text)
        {
            Console.Out.WriteLine("[webview2 " + _number + "] " + text);
            Console.Out.Flush();
        }

        private static void ReadConsole()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                string[] parts = line.Trim().Split(new[] { ' ' }, 2);
                int number;
                CoreWebView2 view;
                lock (Views)
                {
                    if (parts.Length < 2 || !int.TryParse(parts[0], out number) || !Views.TryGetValue(number, out view))
                    {
                        Console.Out.WriteLine("[webview2] usage: N message|navigate|open|close|title|fail|crash [argument]");
                        continue;
                    }
                }
                view._ui.Post(_ => view.Execute(parts[1]), null);
            }
        }
    }
}
