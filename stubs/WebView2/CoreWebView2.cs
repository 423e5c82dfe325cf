// Stand-in for the WebView2 SDK's CoreWebView2: each member hands its work to Chromium over the DevTools
// protocol, and the browser's events are raised on the UI thread of the hosting control.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2
    {
        private const string Binding = "__webview2PostMessage";
        private readonly Process browser;
        private readonly DevToolsConnection devTools;
        private readonly Control host;
        private readonly string sessionId;
        private readonly int windowId;
        private readonly string downloadTempFolder;
        private readonly Dictionary<string, string> downloadTargets = new Dictionary<string, string>();
        private bool navigationPending;
        private bool closing;

        /// <summary>
        /// Nothing in this stub reads these settings, so changing one has no effect, unlike
        /// WebView2, where each turns its browser feature on or off.
        /// </summary>
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public CoreWebView2Profile Profile { get; } = new CoreWebView2Profile();

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        private CoreWebView2(Process browser, DevToolsConnection devTools, Control host, string sessionId, int windowId, string downloadTempFolder)
        {
            this.browser = browser;
            this.devTools = devTools;
            this.host = host;
            this.sessionId = sessionId;
            this.windowId = windowId;
            this.downloadTempFolder = downloadTempFolder;
        }

        internal static async Task<CoreWebView2> AttachAsync(Process browser, Uri endpoint, Control host, string userDataFolder)
        {
            var devTools = new DevToolsConnection();
            await devTools.ConnectAsync(endpoint);
            Dictionary<string, object> page = null;
            for (int tries = 0; page == null; tries++)
            {
                if (tries > 0) await Task.Delay(100);
                var targets = (object[])(await devTools.SendAsync("Target.getTargets", null))["targetInfos"];
                page = targets.Cast<Dictionary<string, object>>().FirstOrDefault(t => (string)t["type"] == "page");
            }
            var targetId = page["targetId"];
            string sessionId = (string)(await devTools.SendAsync("Target.attachToTarget", new { targetId, flatten = true }))["sessionId"];
            int windowId = (int)(await devTools.SendAsync("Browser.getWindowForTarget", new { targetId }))["windowId"];
            string downloadTempFolder = Path.Combine(userDataFolder, "Downloads in progress");
            Directory.CreateDirectory(downloadTempFolder);
            var core = new CoreWebView2(browser, devTools, host, sessionId, windowId, downloadTempFolder);
            devTools.EventReceived += (method, args) => host.BeginInvoke(new Action(() => core.OnDevToolsEvent(method, args)));
            browser.EnableRaisingEvents = true;
            browser.Exited += delegate { if (!core.closing && !host.IsDisposed) host.BeginInvoke(new Action(core.OnBrowserExited)); };
            await devTools.SendAsync("Page.enable", null, sessionId);
            await devTools.SendAsync("Inspector.enable", null, sessionId);
            await devTools.SendAsync("Runtime.enable", null, sessionId);
            await devTools.SendAsync("Runtime.addBinding", new { name = Binding }, sessionId);
            // Pages get only window.chrome.webview.postMessage in this stub; in WebView2 the
            // object also has addEventListener for messages from the host, and hostObjects.
            await core.AddScriptToExecuteOnDocumentCreatedAsync("window.chrome=window.chrome||{};window.chrome.webview={postMessage:function(m){" + Binding + "(JSON.stringify(m));}};");
            await devTools.SendAsync("Browser.setDownloadBehavior", new { behavior = "allowAndName", downloadPath = downloadTempFolder, eventsEnabled = true });
            // The start page's own load event must not be taken for the first Navigate's.
            while (await core.ExecuteScriptAsync("document.readyState") != "\"complete\"") await Task.Delay(50);
            return core;
        }

        public async Task<string> ExecuteScriptAsync(string javaScript)
        {
            var reply = await devTools.SendAsync("Runtime.evaluate", new { expression = javaScript, returnByValue = true }, sessionId);
            var result = (Dictionary<string, object>)reply["result"];
            if (reply.ContainsKey("exceptionDetails") || !result.ContainsKey("value")) return "null";
            return DevToolsConnection.Json().Serialize(result["value"]);
        }

        public async Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            return (string)(await devTools.SendAsync("Page.addScriptToEvaluateOnNewDocument", new { source = javaScript }, sessionId))["identifier"];
        }

        public void Navigate(string uri)
        {
            // NavigationCompleted fires here only for a Navigate call, on the next load event;
            // WebView2 raises it for every navigation, including those the page starts itself.
            navigationPending = true;
            devTools.SendAsync("Page.navigate", new { url = uri }, sessionId).ContinueWith(sent =>
            {
                object error = null;
                if (sent.IsFaulted || sent.Result.TryGetValue("errorText", out error))
                    host.BeginInvoke(new Action(() => OnNavigationFailed(error as string ?? "")));
            });
        }

        internal void SetBackgroundColor(Color color)
        {
            _ = devTools.SendAsync("Emulation.setDefaultBackgroundColorOverride",
                new { color = new { r = color.R, g = color.G, b = color.B, a = color.A / 255.0 } }, sessionId);
        }

        /// <summary>Places the browser's window over the control, or off the screen while the control is hidden.</summary>
        internal void SetBounds(Rectangle screenBounds, bool visible)
        {
            if (!visible) screenBounds.Location = new Point(-screenBounds.Width - 20000, -screenBounds.Height - 20000);
            _ = devTools.SendAsync("Browser.setWindowBounds", new
            {
                windowId,
                bounds = new { left = screenBounds.X, top = screenBounds.Y, width = screenBounds.Width, height = screenBounds.Height }
            });
        }

        internal void Close()
        {
            closing = true;
            devTools.Dispose();
            try { if (!browser.HasExited) browser.Kill(); } catch (InvalidOperationException) { }
            browser.WaitForExit(5000);
        }

        internal bool IsBrowserRunning
        {
            get { return !browser.HasExited; }
        }

        private void OnBrowserExited()
        {
            if (closing || host.IsDisposed) return;
            ProcessFailed?.Invoke(this, new CoreWebView2ProcessFailedEventArgs { ProcessFailedKind = CoreWebView2ProcessFailedKind.BrowserProcessExited });
        }

        private void OnNavigationFailed(string errorText)
        {
            navigationPending = false;
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = false, WebErrorStatus = CoreWebView2NavigationCompletedEventArgs.StatusFor(errorText) });
        }

        private void OnDevToolsEvent(string method, Dictionary<string, object> args)
        {
            if (closing) return;
            if (method == "Runtime.bindingCalled" && (string)args["name"] == Binding)
                WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs((string)args["payload"]));
            else if (method == "Page.loadEventFired" && navigationPending)
            {
                navigationPending = false;
                NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = true });
            }
            else if (method == "Inspector.targetCrashed")
                ProcessFailed?.Invoke(this, new CoreWebView2ProcessFailedEventArgs { ProcessFailedKind = CoreWebView2ProcessFailedKind.RenderProcessExited });
            else if (method == "Browser.downloadWillBegin")
            {
                var e = new CoreWebView2DownloadStartingEventArgs { ResultFilePath = Path.Combine(Profile.DefaultDownloadFolderPath, Path.GetFileName((string)args["suggestedFilename"])) };
                DownloadStarting?.Invoke(this, e);
                downloadTargets[(string)args["guid"]] = e.ResultFilePath;
            }
            else if (method == "Browser.downloadProgress" && (string)args["state"] != "inProgress")
            {
                string guid = (string)args["guid"], target;
                if (!downloadTargets.TryGetValue(guid, out target)) return;
                downloadTargets.Remove(guid);
                if ((string)args["state"] != "completed") return;
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Delete(target);
                File.Move(Path.Combine(downloadTempFolder, guid), target);
            }
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
    }

    public class CoreWebView2Profile
    {
        public string DefaultDownloadFolderPath { get; set; } =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        private readonly string webMessageAsJson;

        internal CoreWebView2WebMessageReceivedEventArgs(string webMessageAsJson)
        {
            this.webMessageAsJson = webMessageAsJson;
        }

        /// <summary>The message when the page posted a string; anything else throws, as in the SDK.</summary>
        public string TryGetWebMessageAsString()
        {
            string message = DevToolsConnection.Json().DeserializeObject(webMessageAsJson) as string;
            if (message == null) throw new ArgumentException("The message posted by the page is not a string.");
            return message;
        }
    }

    /// <summary>
    /// In this stub the args carry only ResultFilePath; WebView2's also have Cancel, Handled and
    /// GetDeferral, so a handler here cannot cancel or defer a download.
    /// </summary>
    public class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        public string ResultFilePath { get; set; }
    }

    public enum CoreWebView2ProcessFailedKind
    {
        BrowserProcessExited = 0,
        RenderProcessExited = 1,
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; internal set; }
    }

    public enum CoreWebView2WebErrorStatus
    {
        Unknown = 0,
        Timeout = 7,
        ConnectionReset = 10,
        CannotConnect = 12,
        HostNameNotResolved = 13,
        OperationCanceled = 14,
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }

        /// <summary>
        /// Error texts not listed below give Unknown, and the enum has only six of WebView2's
        /// statuses, so failures that WebView2 reports with a more specific status come out as
        /// Unknown here.
        /// </summary>
        internal static CoreWebView2WebErrorStatus StatusFor(string errorText)
        {
            switch (errorText)
            {
                case "net::ERR_TIMED_OUT": return CoreWebView2WebErrorStatus.Timeout;
                case "net::ERR_CONNECTION_RESET": return CoreWebView2WebErrorStatus.ConnectionReset;
                case "net::ERR_CONNECTION_REFUSED": return CoreWebView2WebErrorStatus.CannotConnect;
                case "net::ERR_NAME_NOT_RESOLVED": return CoreWebView2WebErrorStatus.HostNameNotResolved;
                case "net::ERR_ABORTED": return CoreWebView2WebErrorStatus.OperationCanceled;
                default: return CoreWebView2WebErrorStatus.Unknown;
            }
        }
    }
}
