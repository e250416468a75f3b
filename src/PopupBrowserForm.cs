/*
 * A resizable secondary browser window, sized from the game window, that shows a loading label
 * until its WebView2 core is ready. The constructor fixes the size and position. InitializeAsync
 * must be awaited with a WebView2 environment before the browser is usable. It then applies
 * settings, mirrors the page title, closes when the page asks and hands the core to the popup
 * manager.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace JalbeTo
{
    internal sealed class PopupBrowserForm : Form
    {
        private const double GameWindowScale = 0.80;

        private readonly BrowserPopupManager _popupManager;
        private readonly Label _statusLabel;

        public PopupBrowserForm(Form gameWindow, BrowserPopupManager popupManager)
        {
            _popupManager = popupManager ?? throw new ArgumentNullException("popupManager");
            Text = ChannelIdentity.GameName;
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            StartPosition = FormStartPosition.Manual;
            FormBorderStyle = FormBorderStyle.Sizable;
            ShowInTaskbar = false;
            MinimizeBox = true;
            MaximizeBox = true;
            MinimumSize = new Size(480, 320);
            Bounds = CalculateInitialBounds(gameWindow);
            // The browser starts hidden, so the status label fills the window until
            // InitializeAsync reveals it.
            Browser = new WebView2
            {
                Dock = DockStyle.Fill,
                DefaultBackgroundColor = Color.White,
                Visible = false
            };
            _statusLabel = new Label
            {
                Dock = DockStyle.Fill,
                Text = "여는 중...",
                TextAlign = ContentAlignment.MiddleCenter,
                BackColor = Color.White,
                ForeColor = Color.FromArgb(55, 55, 55),
                Font = new Font(SystemFonts.MessageBoxFont.FontFamily, 11F)
            };
            Controls.Add(Browser);
            Controls.Add(_statusLabel);
        }

        public WebView2 Browser { get; }

        public async System.Threading.Tasks.Task InitializeAsync(CoreWebView2Environment environment)
        {
            await Browser.EnsureCoreWebView2Async(environment);
            CoreWebView2 core = Browser.CoreWebView2;
            core.Settings.AreBrowserAcceleratorKeysEnabled = true;
            core.Settings.AreDefaultContextMenusEnabled = true;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsBuiltInErrorPageEnabled = true;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsZoomControlEnabled = true;
            core.DocumentTitleChanged += delegate(object _, object __)
            {
                // Blank titles are ignored, so the window keeps its previous caption.
                if (!IsDisposed && !string.IsNullOrWhiteSpace(core.DocumentTitle)) { Text = core.DocumentTitle; }
            };
            core.WindowCloseRequested += delegate(object _, object __)
            {
                // Closing is queued with BeginInvoke so the form is not closed from inside the
                // WebView2 event handler.
                if (!IsDisposed) { BeginInvoke(new Action(Close)); }
            };
            _popupManager.Attach(core);
            _statusLabel.Visible = false;
            Browser.Visible = true;
            Browser.BringToFront();
        }

        /// <summary>
        /// Takes 80% of the game window's client area, at least 480x320 and at most the work area,
        /// centred on the game window and then pulled inside the work area. For example, a 1600x900
        /// client area at (100,50) gives 1280x720 at (260,140).
        /// </summary>
        private static Rectangle CalculateInitialBounds(Form gameWindow)
        {
            Rectangle parent = gameWindow.RectangleToScreen(gameWindow.ClientRectangle);
            Rectangle work = Screen.FromControl(gameWindow).WorkingArea;
            int width = Math.Min(work.Width, Math.Max(480, (int)Math.Round(parent.Width * GameWindowScale)));
            int height = Math.Min(work.Height, Math.Max(320, (int)Math.Round(parent.Height * GameWindowScale)));
            int left = parent.Left + ((parent.Width - width) / 2);
            int top = parent.Top + ((parent.Height - height) / 2);
            left = Math.Max(work.Left, Math.Min(left, work.Right - width));
            top = Math.Max(work.Top, Math.Min(top, work.Bottom - height));
            return new Rectangle(left, top, width, height);
        }
    }
}
