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
        private CoreWebView2Environment initializedEnvironment;
        private CoreWebView2 core;

        public WebView2()
        {
            follow.Tick += delegate { FollowControl(); };
        }

        /// <summary>Null until the browser has started, and again once its process has died.</summary>
        public CoreWebView2 CoreWebView2
        {
            get { return core != null && core.IsBrowserRunning ? core : null; }
        }

        public Color DefaultBackgroundColor
        {
            get { return BackColor; }
            set { BackColor = value; CoreWebView2?.SetBackgroundColor(value); }
        }

        /// <summary>
        /// Starts the browser once, and refuses another environment after that, as the SDK does; after the
        /// browser process has died it starts a new one.
        /// </summary>
        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 != null)
            {
                if (environment != null && environment != initializedEnvironment)
                    throw new ArgumentException("The control is already initialized with another environment.", nameof(environment));
                return;
            }
            core?.Close();
            core = null;
            if (environment == null) environment = await CoreWebView2Environment.CreateAsync();
            initializedEnvironment = environment;
            placedBounds = ScreenBounds();
            placedVisible = true;
            core = await environment.StartBrowserAsync(this, placedBounds);
            core.SetBackgroundColor(BackColor);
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
                core?.Close();
            }
            base.Dispose(disposing);
        }
    }
}
