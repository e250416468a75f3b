/*
 * Carries a sign-in callback URL from a short-lived process to the running launcher over a
 * per-channel named pipe. Forward connects as the client and writes the URL as UTF-8. ListenAsync
 * serves one connection at a time, reads up to the end of the stream and passes the URL on. Both
 * sides accept only URLs that IsCallback matches to the scheme. The listener ends on cancellation
 * or on its first failure.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace JalbeTo.ExternalAuth
{
    /// <summary>
    /// Carries a sign-in callback URL from the process that the OS starts for it to the running launcher of the channel.
    /// </summary>
    internal static class ExternalAuthSessions
    {
        /// <summary>
        /// Forward throws a TimeoutException to its caller if no launcher accepts the connection
        /// within 3 seconds.
        /// </summary>
        private const int ConnectTimeoutMilliseconds = 3000;
        private const int MaximumUrlLength = 8192;

        /// <summary>Hands a URL of the scheme to the running launcher; anything else is dropped.</summary>
        public static void Forward(string channelId, string scheme, string url)
        {
            // Unrelated URLs are dropped before any connection is tried.
            if (!IsCallback(scheme, url))
                return;

            using (var pipe = new NamedPipeClientStream(".", PipeName(channelId), PipeDirection.Out))
            {
                pipe.Connect(ConnectTimeoutMilliseconds);
                var bytes = Encoding.UTF8.GetBytes(url);
                pipe.Write(bytes, 0, bytes.Length);
                pipe.Flush();
            }
        }

        /// <summary>Hands each forwarded callback URL of the scheme to onCallback until cancelled.</summary>
        public static async Task ListenAsync(string channelId, string scheme, Action<string> onCallback, CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    // Allows a single instance, in-only byte mode. A fresh server is created for
                    // each loop pass after the previous client is done.
                    using (var pipe = new NamedPipeServerStream(PipeName(channelId), PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
                    using (cancellationToken.Register(pipe.Dispose))
                    {
                        // Cancelling disposes the pipe through the registration above, so a
                        // pending wait ends promptly.
                        await pipe.WaitForConnectionAsync(cancellationToken);
                        // One character more than the maximum is allocated so an overlong URL can
                        // be detected: 8193 characters read means the URL exceeds 8192 and is
                        // dropped.
                        var buffer = new char[MaximumUrlLength + 1];
                        var reader = new StreamReader(pipe, Encoding.UTF8);
                        // Reads until the client closes its end or the buffer is full.
                        var length = await reader.ReadBlockAsync(buffer, 0, buffer.Length);
                        var url = new string(buffer, 0, length);
                        if (length <= MaximumUrlLength && IsCallback(scheme, url))
                            onCallback(url);
                    }
                }
                catch (Exception ex)
                {
                    // Any exception, including one thrown by onCallback, ends listening for good.
                    // It is traced only when cancellation was not requested.
                    if (!cancellationToken.IsCancellationRequested)
                        Trace.TraceWarning("Sign-in callback listener stopped: {0}", ex.Message);
                    return;
                }
            }
        }

        internal static bool IsCallback(string scheme, string url)
        {
            Uri uri;
            return ExternalAuthOptions.IsValidScheme(scheme)
                && Uri.TryCreate(url, UriKind.Absolute, out uri)
                && string.Equals(uri.Scheme, scheme, StringComparison.OrdinalIgnoreCase);
        }

        private static string PipeName(string channelId)
        {
            // Channel id "jalbeto" gives the pipe name "JalbeTo.jalbeto.ExternalAuth", so each
            // channel's launcher listens on its own pipe.
            return "JalbeTo." + channelId + ".ExternalAuth";
        }
    }
}
