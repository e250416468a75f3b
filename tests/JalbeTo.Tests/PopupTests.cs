/*
 * Checks that window.open from the page opens a PopupBrowserForm owned by the game window, placed
 * inside the game window's client area and titled from its page. It also checks that a popup can
 * open its own popup, and that closing one popup leaves the other open.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Xunit;

namespace JalbeTo.Tests
{
    public class PopupTests
    {
        [Fact]
        public void WindowOpenShowsPopupsOwnedByTheGameWindow()
        {
            Ui.Begin();
            var gameWindow = new Form { StartPosition = FormStartPosition.Manual, Location = new Point(100, 100), ClientSize = new Size(1000, 600) };
            gameWindow.Show();
            var page = NativeBridgeTests.PageView();
            new BrowserPopupManager(gameWindow, CoreWebView2Environment.CreateAsync().Result).Attach(page);

            page.Execute("open https://shop.example/item?id=3");
            Ui.WaitFor(() => gameWindow.OwnedForms.Length == 1 && ((PopupBrowserForm)gameWindow.OwnedForms[0]).Browser.CoreWebView2?.Source == "https://shop.example/item?id=3");
            var shop = (PopupBrowserForm)gameWindow.OwnedForms[0];
            var client = gameWindow.RectangleToScreen(gameWindow.ClientRectangle);
            // For a 1000×600 client area the popup is 800×480 at (100, 60) from the client's
            // top-left, which here is 80% of each side, centered.
            Assert.Equal(new Rectangle(client.Left + 100, client.Top + 60, 800, 480), shop.Bounds);

            var shopView = shop.Browser.CoreWebView2;
            shopView.Execute("title Shop");
            Assert.Equal("Shop", shop.Text);

            shopView.Execute("open https://shop.example/pay");
            Ui.WaitFor(() => gameWindow.OwnedForms.Length == 2 && ((PopupBrowserForm)gameWindow.OwnedForms[1]).Browser.CoreWebView2?.Source == "https://shop.example/pay");
            // The popup's own window.open is also owned by the game window, not by the shop popup.
            var pay = gameWindow.OwnedForms[1];

            shopView.Execute("close");
            Ui.WaitFor(() => shop.IsDisposed);
            // Closing the shop leaves the pay popup open.
            Assert.True(pay.Visible);
            // Owned by the game window, whose closing closes them (on Windows; under Mono the program ends with it).
            Assert.Same(gameWindow, pay.Owner);
            gameWindow.Close();
            pay.Close();
        }
    }
}
