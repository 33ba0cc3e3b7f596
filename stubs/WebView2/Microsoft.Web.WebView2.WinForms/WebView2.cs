// Stand-in for the WebView2 Windows Forms control (Microsoft.Web.WebView2.WinForms), which runs on
// Windows only. It shows the address it was navigated to instead of the page. Built everywhere but
// Windows.
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Uri Source
        {
            get { return CoreWebView2 == null || CoreWebView2.Source == null ? null : new Uri(CoreWebView2.Source); }
        }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null)
            {
                CoreWebView2 = new CoreWebView2(this);
                CoreWebView2.NavigationCompleted += delegate { Invalidate(); };
            }
            return Task.FromResult(0);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            TextRenderer.DrawText(e.Graphics, Source == null ? "" : Source.ToString(), Font, ClientRectangle, ForeColor,
                TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
        }
    }
}
