/*
 * Appends one timestamped line per call to a log file in the channel data folder, creating the
 * folder when needed.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace JalbeTo
{
    /// <summary>
    /// Records browser process failures and recovery steps under the channel's data folder.
    /// </summary>
    internal static class BrowserFailureLog
    {
        private static readonly object Gate = new object();

        internal const string FileName = "browser-failures.log";

        public static void Write(string text)
        {
            try
            {
                // The lock keeps appends from different threads in this process from interleaving.
                lock (Gate)
                {
                    Directory.CreateDirectory(ChannelIdentity.DataRoot);
                    // The stamp is local time to the millisecond in an invariant format, so it
                    // does not follow the user's culture settings.
                    File.AppendAllText(Path.Combine(ChannelIdentity.DataRoot, FileName), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + text + Environment.NewLine);
                }
            }
            catch (Exception ex)
            {
                // Logging failures are traced only; Write never throws to its caller.
                Trace.TraceWarning("Browser failure log write failed: {0}", ex.Message);
            }
        }
    }
}
