using System;
using System.Configuration;

namespace JalbeTo.AppsFlyer
{
    /// <summary>
    /// AppsFlyer application configuration from App.config or JalbeTo.exe.config.
    /// </summary>
    internal sealed class AppsFlyerOptions
    {
        /// <param name="appId">AppsFlyer app identifier.</param>
        /// <param name="devKey">AppsFlyer development key.</param>
        /// <param name="gameCode">Channel being deployed.</param>
        /// <param name="platform">Target platform.</param>
        /// <param name="packageName">Distributed package name.</param>
        internal AppsFlyerOptions(string appId, string devKey, string gameCode, string platform, string packageName)
        {
            AppId = appId;
            DevKey = devKey;
            GameCode = gameCode;
            Platform = platform;
            PackageName = packageName;
        }

        public string AppId { get; }

        public string DevKey { get; }

        public string GameCode { get; }

        public string Platform { get; }

        public string PackageName { get; }

        /// <summary>
        /// Reads and validates settings; initialization remains disabled when the switch is false.
        /// </summary>
        /// <param name="options">Loaded settings when validation succeeds.</param>
        /// <param name="error">Validation reason when the feature is enabled but invalid.</param>
        /// <returns>True only when the feature is enabled and the required settings are valid.</returns>
        public static bool TryLoad(out AppsFlyerOptions options, out string error)
        {
            options = null;
            error = null;
            // A missing or unparsable switch counts as disabled. In that case the method returns
            // false with error still null, so callers can tell "off" from "invalid".
            if (!ReadBoolean("AppsFlyer.Enabled"))
            {
                return false;
            }

            var appId = Read("AppsFlyer.AppId");
            var devKey = Read("AppsFlyer.DevKey");
            if (string.IsNullOrWhiteSpace(appId) || string.IsNullOrWhiteSpace(devKey))
            {
                error = "AppsFlyer is enabled, but AppId or DevKey is empty.";
                return false;
            }
            // The pattern is checked against the untrimmed value, so leading or trailing spaces
            // fail. For example, "com.app-1" passes and "ab" is too short.
            if (!System.Text.RegularExpressions.Regex.IsMatch(
                    appId,
                    "^[A-Za-z0-9._-]{3,50}$"))
            {
                error = "AppsFlyer.AppId must contain 3-50 letters, numbers, dots, underscores, or hyphens.";
                return false;
            }

            // Read never returns null, so Trim cannot throw here. Whitespace-only values become
            // empty and are rejected below.
            var gameCode = Read("Channel.GameCode").Trim();
            var platform = Read("Channel.Platform").Trim();
            var packageName = Read("Channel.PackageName").Trim();
            if (string.IsNullOrEmpty(gameCode) || string.IsNullOrEmpty(platform) || string.IsNullOrEmpty(packageName))
            {
                error = "Channel.GameCode, Channel.Platform and Channel.PackageName are required.";
                return false;
            }

            // DevKey is only checked for being non-blank, not for format. It is trimmed here, like
            // AppId.
            options = new AppsFlyerOptions(
                appId.Trim(), devKey.Trim(), gameCode, platform, packageName);
            return true;
        }

        private static string Read(string key)
        {
            // A missing key reads as the empty string, never null.
            return ConfigurationManager.AppSettings[key] ?? string.Empty;
        }

        private static bool ReadBoolean(string key)
        {
            bool value;
            // Only bool.TryParse forms such as "true" or "False" count, in any case and with
            // surrounding whitespace allowed. Values like "1" or "yes" read as false.
            return bool.TryParse(Read(key), out value) && value;
        }
    }
}
