/*
 * A full-size black label docked over the game view. It shows a centered loading message or an
 * error text and is brought to the front whenever it is shown.
 */
using System.Drawing;
using System.Windows.Forms;

namespace JalbeTo
{
    /// <summary>
    /// Covers the game view while the game loads, and shows startup errors in its place.
    /// </summary>
    internal sealed class LoadingOverlay : Label
    {
        private const string LoadingText = "게임을 불러오는 중입니다...";

        public LoadingOverlay()
        {
            Dock = DockStyle.Fill;
            TextAlign = ContentAlignment.MiddleCenter;
            BackColor = Color.Black;
            ForeColor = Color.White;
            Font = new Font(SystemFonts.MessageBoxFont.FontFamily, 12F);
            Text = LoadingText;
        }

        public void StartLoading()
        {
            // The text is reset because ShowError may have replaced it.
            Text = LoadingText;
            Visible = true;
            // BringToFront puts the label above sibling controls docked in the same parent, such
            // as the browser.
            BringToFront();
        }

        public void StopLoading()
        {
            // The text is kept; the next StartLoading or ShowError sets it again.
            Visible = false;
        }

        public void ShowError(string message)
        {
            // The error replaces the loading text and stays until StartLoading or StopLoading is
            // called.
            Text = message;
            Visible = true;
            BringToFront();
        }
    }
}
