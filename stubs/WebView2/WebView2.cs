// Stand-in for the WebView2 SDK's WinForms control: Chromium's own window is kept over the control's
// screen rectangle, since the control cannot paint a browser here.
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private readonly Timer follow = new Timer { Interval = 100 };
        private Rectangle placedBounds;
        private bool placedVisible;

        public WebView2()
        {
            follow.Tick += delegate { FollowControl(); };
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Color DefaultBackgroundColor
        {
            get { return BackColor; }
            set { BackColor = value; CoreWebView2?.SetBackgroundColor(value); }
        }

        /// <summary>Starts the browser once; after the browser process has died it starts a new one.</summary>
        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 != null && CoreWebView2.IsBrowserRunning) return;
            CoreWebView2?.Close();
            CoreWebView2 = null;
            if (environment == null) environment = await CoreWebView2Environment.CreateAsync();
            placedBounds = ScreenBounds();
            placedVisible = true;
            CoreWebView2 = await environment.StartBrowserAsync(this, placedBounds);
            CoreWebView2.SetBackgroundColor(BackColor);
            follow.Start();
        }

        private Rectangle ScreenBounds()
        {
            return RectangleToScreen(ClientRectangle);
        }

        private void FollowControl()
        {
            Form form = FindForm();
            bool visible = Visible && form != null && form.WindowState != FormWindowState.Minimized;
            Rectangle bounds = ScreenBounds();
            if (CoreWebView2 == null || (visible == placedVisible && bounds == placedBounds)) return;
            placedVisible = visible;
            placedBounds = bounds;
            CoreWebView2.SetBounds(bounds, visible);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                follow.Dispose();
                CoreWebView2?.Close();
            }
            base.Dispose(disposing);
        }
    }
}
