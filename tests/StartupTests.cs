/*
 * Runs the program's main window through Shell, waits for its web page, then checks the page, the
 * files it creates and the window's controls. The crash test kills the browser processes that use
 * the install profile folder, waits for the retry button, presses it and expects the page back in
 * the same place. The last test copies the exe alone into an empty temporary folder and runs it
 * under mono with a fresh HOME. It then reads the page list from the browser's debugging port.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading;
using Xunit;

namespace ShopSRM.Tests
{
    public class StartupTests
    {
        [Fact]
        public void LoadsTheInterfaceFromTheInstallFolder()
        {
            using (var shell = new Shell())
            {
                shell.WaitForPage();
                Assert.True(File.Exists(Path.Combine(Shell.InstallDir, "crm-app.html")));
                // A broken image reports a natural width of 0, so "256" shows the logo really
                // loaded; the script result comes back as JSON text.
                Assert.Equal("256", shell.Script("document.querySelector('#appRoot img').naturalWidth"));
                Assert.Contains("Kassa SRM", shell.Script("document.getElementById('appRoot').innerText"));
                Assert.True(Directory.Exists(Path.Combine(Shell.DownloadsDir, "Документы", "Чеки")));
                Assert.True(File.Exists(Path.Combine(Shell.InstallDir, "WebView2Profile", "DevToolsActivePort")));
                Assert.Null(shell.FindButton("Повторить загрузку"));
            }
        }

        [Theory]
        [InlineData("")]
        [InlineData("type=renderer.*")] // the browser lives on, so a retry must reuse it
        public void ABrowserCrashShowsTheErrorPanelAndRetryLoadsThePageAgain(string process)
        {
            using (var shell = new Shell())
            {
                shell.WaitForPage();
                // Taken before the crash so the replacement view can be checked against the same
                // place.
                Rectangle bounds = shell.OnUi(() => shell.WebView.Bounds);
                // With an empty pattern every process with this profile dies; with
                // "type=renderer.*" only the renderers die.
                Shell.KillBrowser(Path.Combine(Shell.InstallDir, "WebView2Profile"), process);
                Shell.WaitUntil(() => shell.FindButton("Повторить загрузку") != null, "no error panel after the crash");
                Assert.False(shell.OnUi(() => shell.WebView.Visible));

                shell.OnUi(() => shell.FindButton("Повторить загрузку").PerformClick());
                shell.WaitForPage();
                Assert.Null(shell.FindButton("Повторить загрузку"));
                Assert.True(shell.OnUi(() => shell.WebView.Visible));
                Assert.Equal(bounds, shell.OnUi(() => shell.WebView.Bounds)); // still below the title bar
            }
        }

        [Fact]
        public void TheExeAloneInAnEmptyFolderStartsAndLoadsThePage()
        {
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "shopsrm-" + Guid.NewGuid())).FullName;
            string home = Directory.CreateDirectory(Path.Combine(folder, "home")).FullName;
            // Only the assembly is copied, so any other file the program needs must come from
            // itself.
            File.Copy(typeof(SrmMainForm).Assembly.Location, Path.Combine(folder, "ShopSRM.exe"));
            var start = new ProcessStartInfo("mono", "ShopSRM.exe") { WorkingDirectory = folder, UseShellExecute = false };
            start.EnvironmentVariables["HOME"] = home;
            // Mono maps local application data to HOME/.local/share, so this is the install
            // folder's profile for the new HOME.
            string profile = Path.Combine(home, ".local", "share", "Kassa SRM", "WebView2Profile");
            using (Process program = Process.Start(start))
            {
                try
                {
                    string pages = "";
                    Shell.WaitUntil(() =>
                    {
                        string portFile = Path.Combine(profile, "DevToolsActivePort");
                        // The port file's first line is the port; until the file exists and the
                        // port answers, the exception counts as not yet.
                        try { pages = new WebClient { Encoding = System.Text.Encoding.UTF8 }.DownloadString("http://127.0.0.1:" + File.ReadAllLines(portFile)[0] + "/json/list"); }
                        catch (Exception) { return false; }
                        return pages.Contains("crm-app.html") && pages.Contains("\"title\": \"Kassa SRM\"");
                    }, "the copied exe never showed its page", 60000);
                    Assert.False(File.Exists(Path.Combine(folder, "Microsoft.Web.WebView2.Core.dll")));
                }
                finally
                {
                    // The browser runs in its own processes, which would outlive the program.
                    program.Kill();
                    Shell.KillBrowser(profile);
                }
            }
        }
    }
}
