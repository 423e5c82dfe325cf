using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ShopSRM.Tests
{
    /// <summary>The program's main window on its own UI thread, driven as a user would.</summary>
    internal sealed class Shell : IDisposable
    {
        public static readonly string InstallDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Kassa SRM");
        public static readonly string DownloadsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Kassa SRM");
        public readonly SrmMainForm Form;

        /// <summary>
        /// One UI thread serves every test: Mono's WinForms synchronization context stays bound to the
        /// first UI thread, so awaits on a later one would never resume.
        /// </summary>
        private static readonly Lazy<Control> UiThread = new Lazy<Control>(() =>
        {
            var ready = new ManualResetEventSlim();
            Control invoker = null;
            var thread = new Thread(() =>
            {
                invoker = new Control();
                invoker.CreateControl();
                ready.Set();
                Application.Run();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            ready.Wait();
            return invoker;
        });

        public Shell()
        {
            if (!Environment.GetFolderPath(Environment.SpecialFolder.Personal).StartsWith(Path.GetTempPath()))
                throw new InvalidOperationException("Run the tests with a throwaway HOME, as the README says.");
            Form = (SrmMainForm)UiThread.Value.Invoke(new Func<SrmMainForm>(() => new SrmMainForm()));
            // Not waited for: Mono pumps messages while showing, so a dialog of the startup may open inside Show.
            UiThread.Value.BeginInvoke(new Action(Form.Show));
        }

        public WebView2 WebView
        {
            get { return OnUi(() => Form.Controls.OfType<WebView2>().Single()); }
        }

        public T OnUi<T>(Func<T> action)
        {
            return (T)UiThread.Value.Invoke(action);
        }

        public void OnUi(Action action)
        {
            UiThread.Value.Invoke(action);
        }

        public string Script(string javaScript)
        {
            WaitUntil(() => OnUi(() => WebView.CoreWebView2 != null), "the browser never started");
            Task<string> result = OnUi(() => WebView.CoreWebView2.ExecuteScriptAsync(javaScript));
            // A crashed page never answers.
            if (!result.Wait(10000)) throw new TimeoutException("the page did not answer");
            return result.Result;
        }

        /// <summary>Waits until the page's interface is open and the shell's startup check has run.</summary>
        public void WaitForPage()
        {
            WaitUntil(() =>
            {
                // While a retry replaces a dead browser, the old one answers with an error.
                try { return Script("document.getElementById('appRoot') ? document.body.classList.contains('windows-shell') : false") == "true"; }
                catch (Exception) { return false; }
            }, "the page never loaded");
            Thread.Sleep(1500);
        }

        public Button FindButton(string text)
        {
            return OnUi(() => All(Form).OfType<Button>().FirstOrDefault(b => b.Text == text));
        }

        public static Control[] All(Control parent)
        {
            return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c))).ToArray();
        }

        /// <summary>The message box the shell shows next: its caption, its text, and a way to press one of its buttons.</summary>
        public Dialog WaitForDialog()
        {
            Form box = null;
            WaitUntil(() => (box = OnUi(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm"))) != null,
                "no message box appeared");
            return new Dialog(this, box);
        }

        public static void WaitUntil(Func<bool> condition, string failure, int milliseconds = 30000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > milliseconds) throw new TimeoutException(failure);
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Ends the browser processes that use the given profile folder, as a crash would; a process pattern
        /// such as "type=renderer.*" narrows it to those.
        /// </summary>
        public static void KillBrowser(string profile, string process = "")
        {
            Process.Start("pkill", "-KILL -f \"" + process + "user-data-dir=" + profile + "\"").WaitForExit();
        }

        public void Dispose()
        {
            OnUi(() => Form.Dispose());
        }

        public sealed class Dialog
        {
            private readonly Shell shell;
            private readonly Form box;

            public Dialog(Shell shell, Form box)
            {
                this.shell = shell;
                this.box = box;
                Caption = shell.OnUi(() => box.Text);
                Text = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
            }

            public string Caption { get; }
            public string Text { get; }

            public void Press(string button)
            {
                shell.OnUi(() => Shell.All(box).OfType<Button>().Single(b => b.Text == button).PerformClick());
                WaitUntil(() => shell.OnUi(() => box.IsDisposed || !box.Visible), "the message box stayed open");
            }
        }
    }
}
