/*
 * Carries startup state: the main window, a start URI that can be replaced after construction, and
 * an item bag whose string keys compare ordinally ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace JalbeTo.Initialization
{
    public sealed class ApplicationInitializationContext
    {
        internal ApplicationInitializationContext(Form mainWindow, Uri startUri)
        {
            MainWindow = mainWindow;
            StartUri = startUri;
            Items = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        }

        public Form MainWindow { get; }
        public Uri StartUri { get; set; }
        public IDictionary<string, object> Items { get; }
    }
}
