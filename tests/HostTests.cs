/*
 * Tests the window's title bar and its explorer.exe calls, with a Shell object starting the
 * program and running code on its UI thread. The title bar test checks that the window starts on
 * the screen's working area and that ❐ and □ switch between 1280×820 and that area. It then checks
 * that a real mouse press on the title raises no thread exception, and that − minimizes once
 * openbox runs. The other two tests put a recorder first on PATH through RecordExplorer, then read
 * its log with WaitForExplorer after the help dialog's Yes or after a button in the download log.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ShopSRM.Tests
{
    /// <summary>The window's Windows-only calls, answered here by the stand-ins in stubs/.</summary>
    public class HostTests
    {
        /// <summary>
        /// PATH is read once, when the class is first used, so every recorder's script and PATH
        /// prefix are built from the PATH in force before any test changed it.
        /// </summary>
        private static readonly string SearchPath = Environment.GetEnvironmentVariable("PATH");

        /// <summary>Puts a recorder, executable like the stand-in it copies, in front of the explorer.exe stand-in on PATH and returns the file it writes.</summary>
        private static string RecordExplorer()
        {
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "explorer-" + Guid.NewGuid())).FullName;
            string log = Path.Combine(folder, "explorer.log");
            string recorder = Path.Combine(folder, "explorer.exe");
            File.Copy(SearchPath.Split(':').Select(f => Path.Combine(f, "explorer.exe")).First(File.Exists), recorder);
            // The script restores the saved PATH before exec, because with the recorder's folder
            // still first, explorer.exe would resolve to the recorder again and run itself in a
            // loop; its output goes to the log.
            File.WriteAllText(recorder, "#!/bin/sh\nPATH='" + SearchPath + "' exec explorer.exe \"$@\" > '" + log + "'\n");
            Environment.SetEnvironmentVariable("PATH", folder + ":" + SearchPath);
            return log;
        }

        private static string WaitForExplorer(string log)
        {
            // File.Exists alone is not enough, because the shell's > redirection creates the log
            // empty before explorer.exe has written anything.
            Shell.WaitUntil(() => File.Exists(log) && File.ReadAllText(log).Contains("total"), "explorer.exe was not started");
            return File.ReadAllText(log);
        }

        [Fact]
        public void TitleBarButtonsMinimizeAndToggleTheWorkingAreaAndAPressRaisesNoError()
        {
            using (var shell = new Shell())
            {
                shell.WaitForPage();
                Rectangle workingArea = shell.OnUi(() => Screen.FromControl(shell.Form).WorkingArea);
                // The window is expected to open maximized, with bounds equal to the working area
                // and not the whole screen.
                Assert.Equal(workingArea, shell.OnUi(() => shell.Form.Bounds));

                shell.OnUi(() => shell.FindButton("❐").PerformClick());
                Assert.Equal(new Size(1280, 820), shell.OnUi(() => shell.Form.Size));
                shell.OnUi(() => shell.FindButton("□").PerformClick());
                Assert.Equal(workingArea, shell.OnUi(() => shell.Form.Bounds));
                Assert.NotNull(shell.FindButton("❐"));

                Exception error = null;
                ThreadExceptionEventHandler record = (sender, e) => error = e.Exception;
                Application.ThreadException += record;
                try
                {
                    // The point 80,10 inside the title label is turned into screen coordinates so
                    // that xdotool can press there with the real pointer; the second of sleep
                    // gives the UI thread time to raise any exception into the recorder.
                    Point title = shell.OnUi(() => Shell.All(shell.Form).OfType<Label>().First(l => l.Text == "Kassa SRM").PointToScreen(new Point(80, 10)));
                    Process.Start("xdotool", "mousemove " + title.X + " " + title.Y + " click 1").WaitForExit();
                    Thread.Sleep(1000);
                }
                finally
                {
                    Application.ThreadException -= record;
                }
                Assert.Null(error);

                // Minimizing is a window manager's work, which Xvfb alone lacks.
                using (Process windowManager = Process.Start("openbox"))
                {
                    Thread.Sleep(1500);
                    shell.OnUi(() => shell.FindButton("−").PerformClick());
                    Shell.WaitUntil(() => shell.OnUi(() => shell.Form.WindowState) == FormWindowState.Minimized, "− did not minimize", 5000);
                    // Closing openbox through its --exit command lets the process started above
                    // end, so that WaitForExit returns.
                    Process.Start("openbox", "--exit").WaitForExit();
                    windowManager.WaitForExit();
                }
            }
        }

        [Fact]
        public void WithNoBrowserTheHelpDialogOpensTheInstallFolder()
        {
            string log = RecordExplorer();
            // FindBrowser then looks for chromium only in the temp folder instead of on PATH, so
            // the browser cannot start and the program shows its help dialog.
            Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", Path.GetTempPath());
            try
            {
                using (var shell = new Shell())
                {
                    Shell.Dialog help = shell.WaitForDialog();
                    Assert.Equal("Kassa SRM: требуется WebView2 Runtime", help.Caption);
                    Assert.Null(shell.OnUi(() => shell.WebView.CoreWebView2));
                    help.Press("Yes");
                    Assert.Contains("explorer.exe: " + Shell.InstallDir + "\n", WaitForExplorer(log));
                }
            }
            finally
            {
                // The variable is cleared even when the test fails, so later tests find chromium
                // on PATH again.
                Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", null);
            }
        }

        [Fact]
        public void FolderOfAFileWhoseCategoryFolderIsGoneCreatesItAndShowsIt()
        {
            string log = RecordExplorer();
            using (var shell = new Shell())
            {
                shell.WaitForPage();
                shell.Script("document.getElementById('downloadName').value='currency-rates.txt';document.getElementById('downloadButton').click()");
                // The page is expected to file currency-rates.txt under Отчёты/Валюты, so deleting
                // that folder leaves the log entry pointing at a folder that is gone.
                string category = Path.Combine(Shell.DownloadsDir, "Отчёты", "Валюты");
                Shell.WaitUntil(() => File.Exists(Path.Combine(category, "currency-rates.txt")), "the download was not saved");
                Directory.Delete(category, true);

                // The third button among the log's entry buttons is the one this test expects to
                // open the file's folder; explorer.exe must then get the recreated category path.
                shell.Script("window.showDownloadsLog();document.querySelectorAll('#downloadsList li button')[2].click()");
                Assert.Contains("explorer.exe: " + category + "\n", WaitForExplorer(log));
                Assert.True(Directory.Exists(category));
            }
        }
    }
}
