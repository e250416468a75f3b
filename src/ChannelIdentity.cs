using System;
using System.IO;

namespace JalbeTo
{
    /// <summary>
    /// This build's channel: it names the data folder, the sign-in pipe and the page's channel id.
    /// </summary>
    internal static class ChannelIdentity
    {
        internal const string Id = "jalbeto";

        internal const string GameName = MainForm.ApplicationName;

        internal static readonly string DataRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JalbeTo", Id);
    }
}
