using System;
using System.Configuration;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace JalbeTo.ExternalAuth
{
    /// <summary>
    /// The URL scheme that brings the sign-in provider's redirect back to the launcher, and its per-user registration.
    /// </summary>
    internal static class ExternalAuthOptions
    {
        /// <summary>The switch before the callback URL: JalbeTo.exe --external-auth-callback &lt;url&gt;.</summary>
        public const string CallbackArgument = "--external-auth-callback";

        private static readonly string[] WebSchemes = { "http", "https", "file", "ftp", "ws", "wss", "about", "blob", "data", "javascript", "mailto" };

        public static string Scheme
        {
            get { return (ConfigurationManager.AppSettings["ExternalAuth.Scheme"] ?? string.Empty).Trim(); }
        }

        public static bool IsValidScheme(string scheme)
        {
            return scheme != null
                && Regex.IsMatch(scheme, @"\A[A-Za-z][A-Za-z0-9+.\-]*\z")
                && Array.IndexOf(WebSchemes, scheme.ToLowerInvariant()) < 0;
        }

        /// <summary>HKCU\Software\Classes\&lt;Scheme&gt; with a URL Protocol value and shell\open\command running this exe with the switch.</summary>
        public static bool IsRegistered()
        {
            var scheme = Scheme;
            if (!IsValidScheme(scheme))
                return false;

            var callbackCommand = "\"" + typeof(ExternalAuthOptions).Assembly.Location + "\" " + CallbackArgument + " \"%1\"";
            using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Classes\" + scheme))
            using (var command = key?.OpenSubKey(@"shell\open\command"))
            {
                return key?.GetValue("URL Protocol") != null
                    && string.Equals(command?.GetValue(null) as string, callbackCommand, StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
