/*
 * Looks up the latest published version in a per-channel manifest. It returns an AvailableUpdate
 * only when that version is newer than the running one and offers an https download address. The
 * public constructor reads three channel settings from the app config; the internal one builds the
 * manifest address from them. CheckAsync then fetches the manifest and hands its text to Parse.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Configuration;
using System.Web.Script.Serialization;

namespace JalbeTo.Updates
{
    internal sealed class AvailableUpdate
    {
        public AvailableUpdate(string version, Uri downloadUri) { Version = version; DownloadUri = downloadUri; }
        public string Version { get; }
        public Uri DownloadUri { get; }
    }

    internal sealed class UpdateChecker
    {
        private const string VersionManifestBase = "https://member.example/jssdk/pcVersion/";

        private readonly HttpClient _client;
        private readonly Version _currentVersion;

        public UpdateChecker(HttpClient client, Version currentVersion)
            : this(client, currentVersion, ConfigurationManager.AppSettings["Channel.GameCode"] ?? string.Empty,
                  ConfigurationManager.AppSettings["Channel.Platform"] ?? string.Empty,
                  ConfigurationManager.AppSettings["Channel.PackageName"] ?? string.Empty)
        {
        }

        internal UpdateChecker(HttpClient client, Version currentVersion, string gameCode, string platform, string packageName)
        {
            _client = client;
            _currentVersion = currentVersion;
            // All three values are required after trimming, then escaped and joined by
            // underscores; for example, g, pc and p give a manifest file named ver_g_pc_p.txt.
            string[] parts = { gameCode.Trim(), platform.Trim(), packageName.Trim() };
            if (Array.Exists(parts, string.IsNullOrEmpty)) { throw new ArgumentException("Channel.GameCode, Channel.Platform and Channel.PackageName are required for version checking."); }
            Endpoint = VersionManifestBase + "ver_" + string.Join("_", Array.ConvertAll(parts, Uri.EscapeDataString)) + ".txt";
        }

        internal string Endpoint { get; }

        public async Task<AvailableUpdate> CheckAsync(CancellationToken cancellationToken)
        {
            // A fresh random query value and a no-cache header keep caches from returning an older
            // manifest; a non-success status throws.
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, Endpoint + "?_pc_check=" + Guid.NewGuid().ToString("N")))
            {
                request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
                using (HttpResponseMessage response = await _client.SendAsync(request, cancellationToken).ConfigureAwait(false))
                {
                    response.EnsureSuccessStatusCode();
                    string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    cancellationToken.ThrowIfCancellationRequested();
                    return Parse(body, _currentVersion);
                }
            }
        }

        /// <summary>
        /// Returns null rather than throwing when ver or url is missing or not a string, when the
        /// version is not exactly three digit-only parts, when it is not newer, or when the url is
        /// not https with a host and no user info. Malformed JSON still throws from the serializer.
        /// </summary>
        internal static AvailableUpdate Parse(string body, Version currentVersion)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 65536 };
            Dictionary<string, object> values = serializer.Deserialize<Dictionary<string, object>>(body.TrimStart('\uFEFF'));
            object rawVersion;
            object rawUrl;
            string version;
            string url;
            if (values == null || !values.TryGetValue("ver", out rawVersion) || (version = rawVersion as string) == null
                || !values.TryGetValue("url", out rawUrl) || (url = rawUrl as string) == null) { return null; }
            string[] components = version.Split('.');
            if (components.Length != 3) { return null; }
            int[] parsed = new int[3];
            for (int i = 0; i < components.Length; i++)
            {
                // The regex rules out signs and spaces that int.TryParse would accept, and
                // TryParse still rejects parts too large for int.
                if (components[i].Length == 0 || !Regex.IsMatch(components[i], @"\A[0-9]+\z") || !int.TryParse(components[i], out parsed[i])) { return null; }
            }
            Version availableVersion = new Version(parsed[0], parsed[1], parsed[2]);
            Version comparableCurrentVersion = new Version(currentVersion.Major, currentVersion.Minor, Math.Max(0, currentVersion.Build));
            Uri downloadUri;
            if (availableVersion <= comparableCurrentVersion || !Uri.TryCreate(url, UriKind.Absolute, out downloadUri)
                || downloadUri.Scheme != Uri.UriSchemeHttps || string.IsNullOrEmpty(downloadUri.Host) || !string.IsNullOrEmpty(downloadUri.UserInfo))
            {
                return null;
            }
            return new AvailableUpdate(version, downloadUri);
        }
    }
}
