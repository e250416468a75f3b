/*
 * When started as an external sign-in callback, the entry point forwards the callback argument and
 * exits without any UI. Otherwise it installs fatal-error dialogs, records an app-open event and
 * runs the main form with its three initializers. WebBridgeSourcePolicy is the check the native
 * bridge applies to page sources and request targets.
 */
using System;
using System.Windows.Forms;
using JalbeTo.ExternalAuth;
using JalbeTo.Initialization;

namespace JalbeTo
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            // Any invocation containing the callback argument exits here. It is forwarded only
            // when there are exactly two arguments with the callback argument first, and every
            // error is swallowed.
            if (Array.IndexOf(args, ExternalAuthOptions.CallbackArgument) >= 0)
            {
                // Never display an exception from an unexpected invocation: the URL generally contains a single-use OAuth code.
                if (args.Length == 2 && args[0] == ExternalAuthOptions.CallbackArgument)
                {
                    try { ExternalAuthSessions.Forward(ChannelIdentity.Id, ExternalAuthOptions.Scheme, args[1]); }
                    catch { }
                }
                return;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.ThreadException += delegate(object _, System.Threading.ThreadExceptionEventArgs e) { ShowFatalError("프로그램 실행 중 오류가 발생했습니다.", e.Exception); };
            AppDomain.CurrentDomain.UnhandledException += delegate(object _, UnhandledExceptionEventArgs e)
            {
                ShowFatalError("처리되지 않은 오류가 발생했습니다.", e.ExceptionObject as Exception);
            };
            // The same initializer instance records the open event before the form starts and is
            // then passed as the last initializer.
            var appsFlyerInitializer = new AppsFlyerInitializer();
            appsFlyerInitializer.TrackEvent("APP_OPEN", null, null);
            Application.Run(new MainForm(new IApplicationInitializer[] { new DefaultApplicationInitializer(), new UpdateCheckInitializer(), appsFlyerInitializer }));
        }

        private static void ShowFatalError(string message, Exception exception)
        {
            MessageBox.Show(message + Environment.NewLine + Environment.NewLine + (exception?.Message ?? "알 수 없는 오류"),
                ChannelIdentity.GameName, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    internal static class WebBridgeSourcePolicy
    {
        internal static bool IsAllowed(string source)
        {
            Uri uri;
            return Uri.TryCreate(source, UriKind.Absolute, out uri)
                && (string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase));
        }
    }
}
