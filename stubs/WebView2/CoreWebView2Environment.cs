// Stand-in for the WebView2 SDK's environment: finds Debian's Chromium and starts it with a DevTools port.
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    /// <summary>
    /// The class is empty and CreateAsync ignores its options argument, unlike WebView2, whose
    /// options carry settings such as AdditionalBrowserArguments and Language.
    /// </summary>
    public class CoreWebView2EnvironmentOptions
    {
    }

    public class CoreWebView2Environment
    {
        private readonly string browserPath;
        private readonly string userDataFolder;

        private CoreWebView2Environment(string browserPath, string userDataFolder)
        {
            this.browserPath = browserPath;
            this.userDataFolder = userDataFolder;
        }

        /// <summary>Completes later, never within the call, as the SDK's does.</summary>
        public static async Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null,
            CoreWebView2EnvironmentOptions options = null)
        {
            string browser = await Task.Run(() => FindBrowser(browserExecutableFolder));
            // With no userDataFolder, the profile goes to WebView2Profile under the application's
            // base folder; WebView2's default is a folder named after the executable with
            // .WebView2 appended.
            return new CoreWebView2Environment(browser, userDataFolder ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WebView2Profile"));
        }

        public static string GetAvailableBrowserVersionString(string browserExecutableFolder = null)
        {
            var psi = new ProcessStartInfo(FindBrowser(browserExecutableFolder), "--version");
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            using (Process process = Process.Start(psi))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return Regex.Match(output, @"\d+(\.\d+)+").Value;
            }
        }

        /// <summary>The folder given, else WEBVIEW2_BROWSER_EXECUTABLE_FOLDER, else PATH.</summary>
        private static string FindBrowser(string folder)
        {
            if (string.IsNullOrEmpty(folder)) folder = Environment.GetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER");
            var folders = string.IsNullOrEmpty(folder)
                ? (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)
                : new[] { folder };
            string found = folders.Where(f => f.Length > 0).Select(f => Path.Combine(f, "chromium")).FirstOrDefault(File.Exists);
            if (found == null) throw new FileNotFoundException("Couldn't find a compatible WebView2 Runtime installation (chromium).");
            return found;
        }

        internal async Task<CoreWebView2> StartBrowserAsync(System.Windows.Forms.Control host, Rectangle bounds)
        {
            Directory.CreateDirectory(userDataFolder);
            string portFile = Path.Combine(userDataFolder, "DevToolsActivePort");
            File.Delete(portFile);
            string args = "--app=data:text/html, --remote-debugging-port=0 --user-data-dir=\"" + userDataFolder + "\"" +
                " --no-first-run --disable-background-networking --disable-component-update --disable-sync" +
                " --window-position=" + bounds.X + "," + bounds.Y + " --window-size=" + Math.Max(bounds.Width, 1) + "," + Math.Max(bounds.Height, 1);
            if (Environment.UserName == "root") args += " --no-sandbox --test-type";
            var psi = new ProcessStartInfo(browserPath, args);
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            Process browser = Process.Start(psi);
            browser.OutputDataReceived += delegate { };
            browser.ErrorDataReceived += delegate { };
            browser.BeginOutputReadLine();
            browser.BeginErrorReadLine();
            try
            {
                // The file holds the port, then the browser's WebSocket path, once both are written.
                string[] port = new string[0];
                for (int waited = 0; port.Length < 2; waited += 50)
                {
                    if (browser.HasExited || waited > 30000) throw new InvalidOperationException("The browser process did not start.");
                    await Task.Delay(50);
                    if (File.Exists(portFile)) port = File.ReadAllLines(portFile);
                }
                return await CoreWebView2.AttachAsync(browser, new Uri("ws://127.0.0.1:" + port[0] + port[1]), host, userDataFolder);
            }
            catch
            {
                if (!browser.HasExited) browser.Kill();
                throw;
            }
        }
    }
}
