// Stand-in for Microsoft.Web.WebView2.WinForms.WebView2 (NuGet package Microsoft.Web.WebView2): a plain control that
// hosts the stand-in CoreWebView2 of Core.cs and draws nothing of the page.
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Color DefaultBackgroundColor
        {
            get { return BackColor; }
            set { BackColor = value; }
        }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null) { CoreWebView2 = new CoreWebView2(); }
            return Task.FromResult(0);
        }
    }
}
