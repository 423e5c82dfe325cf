/*
 * Hosts a local HTML interface in a borderless WinForms window with a custom title bar, and
 * connects that page to the desktop. On Load, the page and logo are written from embedded
 * resources into a per-user folder and WebView2 is started. If WebView2 will not start, the
 * runtime is installed from an embedded bootstrapper and startup is tried again. The page is then
 * loaded and checked for a visible render, and any failure swaps the browser for an error panel
 * with a retry button. String messages from the page with the prefixes update:, attachment: and
 * download: open update links, save base64 attachments with manifests, or open, print or reveal
 * files in a sorted downloads tree. Closing always goes through a confirmation dialog whose text
 * the page can supply, and closeApproved lets the second pass through FormClosing go ahead.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ShopSRM
{
    internal sealed class SrmMainForm : Form
    {
        private const string AppTitle = "Kassa SRM";
        private const string AppFolder = "Kassa SRM";
        private const string ProductDisplayName = "Kassa SRM";
        private const bool FutureAdSlotEnabled = false;
        /// <summary>
        /// Sending WM_NCLBUTTONDOWN with HTCAPTION tells Windows the left button went down on a
        /// caption, so the system runs its own window-move loop for the borderless form.
        /// </summary>
        private const int WM_NCLBUTTONDOWN = 0xA1;
        private const int HTCAPTION = 0x2;
        private readonly WebView2 webView;
        private readonly string installDir;
        private readonly string downloadsDir;
        private Button maximizeButton;
        private Control chromeBar;
        private Panel startupErrorPanel;
        /// <summary>
        /// Set only after the user confirms closing or presses the error panel's close button; once
        /// true, FormClosing stops cancelling and RequestCloseAsync returns at once.
        /// </summary>
        private bool closeApproved;
        /// <summary>
        /// Bounds from before the working-area maximize, put back by ToggleMaximize;
        /// maximizedToWorkingArea says whether they are currently in use.
        /// </summary>
        private Rectangle restoreNormalBounds;
        private bool maximizedToWorkingArea;
        [DllImport("user32.dll")] private static extern bool ReleaseCapture();
        [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);

        public SrmMainForm()
        {
            // Extracted HTML, logo, WebView2 profile and runtime bootstrapper live under the
            // user's local application data; user-facing files go under Documents, both in a
            // folder named AppFolder.
            installDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppFolder);
            downloadsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), AppFolder);
            webView = new WebView2();
            Text = AppTitle;
            Width = 1280;
            Height = 820;
            MinimumSize = new Size(980, 640);
            StartPosition = FormStartPosition.CenterScreen;
            // With no system border, the 1-pixel padding leaves a strip of the dark BackColor
            // around the docked controls, which acts as the window frame.
            FormBorderStyle = FormBorderStyle.None; Padding = new Padding(1); BackColor = Color.FromArgb(22,36,42);
            // If the icon cannot be read from the executable, the window keeps the default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            webView.Dock = DockStyle.Fill;
            webView.DefaultBackgroundColor = Color.FromArgb(237, 241, 238);
            // The browser is added before the bar, so the Top-docked 38-pixel bar is laid out
            // first and the Fill-docked browser takes the remaining area below it.
            Controls.Add(webView);
            chromeBar = BuildWindowChrome(); Controls.Add(chromeBar);
            // Loading starts from Load, once the window handle exists, so the browser control can
            // be initialised; errors shown later need the form to be live.
            Load += async delegate { await LoadInterfaceAsync(); };
            // Opens maximized to the working area; the centred 1280x820 bounds become the restore
            // bounds.
            Shown += delegate { MaximizeToWorkingArea(); };
            FormClosing += SrmMainForm_FormClosing;
        }

        /// <summary>
        /// Builds the title bar: a dark top panel holding a transparent drag panel (icon plus
        /// title) and a right-aligned row of buttons. Pressing on the bar, drag panel, icon or
        /// label starts a system window move, and double-clicking any of them except the icon
        /// toggles maximize.
        /// </summary>
        private Control BuildWindowChrome()
        {
            Panel bar = new Panel(); bar.Dock=DockStyle.Top; bar.Height=38; bar.BackColor=Color.FromArgb(22,36,42);
            bar.MouseDown += Chrome_MouseDown; bar.DoubleClick += delegate { ToggleMaximize(); };
            Panel drag = new Panel(); drag.Dock=DockStyle.Fill; drag.BackColor=Color.Transparent;
            drag.MouseDown += Chrome_MouseDown; drag.DoubleClick += delegate { ToggleMaximize(); }; bar.Controls.Add(drag);
            PictureBox icon = new PictureBox(); icon.Left=14; icon.Top=8; icon.Width=22; icon.Height=22; icon.SizeMode=PictureBoxSizeMode.Zoom;
            try { Icon ico = Icon.ExtractAssociatedIcon(Application.ExecutablePath); if (ico!=null) icon.Image=ico.ToBitmap(); } catch { }
            icon.MouseDown += Chrome_MouseDown; drag.Controls.Add(icon);
            // The label fills the drag panel and its 44-pixel left padding leaves room for the
            // 22-pixel icon at x=14; BringToFront keeps the icon drawn above the label.
            Label titleLabel = new Label(); titleLabel.Text=AppTitle; titleLabel.Dock=DockStyle.Fill; titleLabel.ForeColor=Color.FromArgb(238,248,246); titleLabel.Font=new Font("Segoe UI",10F,FontStyle.Bold); titleLabel.TextAlign=ContentAlignment.MiddleLeft; titleLabel.Padding=new Padding(44,0,0,0); titleLabel.MouseDown += Chrome_MouseDown; titleLabel.DoubleClick += delegate { ToggleMaximize(); }; drag.Controls.Add(titleLabel); icon.BringToFront();
            // 184 pixels is exactly four 46-pixel buttons with no margins, so the row holds
            // minimize, DL, maximize and close in that order.
            FlowLayoutPanel rightActions = new FlowLayoutPanel(); rightActions.Dock=DockStyle.Right; rightActions.Width=184; rightActions.Margin=Padding.Empty; rightActions.Padding=Padding.Empty; rightActions.FlowDirection=FlowDirection.LeftToRight; rightActions.BackColor=Color.Transparent; bar.Controls.Add(rightActions);
            Button min = ChromeButton("−"); min.Click += delegate { WindowState = FormWindowState.Minimized; }; rightActions.Controls.Add(min);
            // Created before the DL button but added to the row after it, so the visual order is
            // minimize, DL, maximize, close.
            maximizeButton=ChromeButton("□");
            Button downloads = ChromeButton("DL"); downloads.Font=new Font("Segoe UI",9F,FontStyle.Bold); downloads.Click += async delegate { await ShowDownloadsAsync(); }; rightActions.Controls.Add(downloads);
            maximizeButton.Click += delegate { ToggleMaximize(); }; rightActions.Controls.Add(maximizeButton);
            Button close = ChromeButton("×"); close.Click += async delegate { await RequestCloseAsync(); }; rightActions.Controls.Add(close);
            return bar;
        }
        /// <summary>
        /// Flat borderless button sized to the bar height. Hovering turns the close glyph red and
        /// the others a lighter shade, and leaving resets the colour.
        /// </summary>
        private static Button ChromeButton(string text)
        {
            Button b=new Button(); b.Text=text; b.Width=46; b.Height=38; b.Margin=Padding.Empty; b.FlatStyle=FlatStyle.Flat; b.FlatAppearance.BorderSize=0; b.BackColor=Color.FromArgb(22,36,42); b.ForeColor=Color.FromArgb(238,248,246); b.Font=new Font("Segoe UI",13F,FontStyle.Bold); b.TabStop=false; b.Cursor=Cursors.Hand;
            b.MouseEnter += delegate { b.BackColor = text=="×" ? Color.FromArgb(180,65,55) : Color.FromArgb(34,52,58); };
            b.MouseLeave += delegate { b.BackColor=Color.FromArgb(22,36,42); };
            return b;
        }
        /// <summary>
        /// Only the left button starts a move. ReleaseCapture frees the mouse capture the control
        /// took on mouse-down so the system move loop can take over the mouse.
        /// </summary>
        private void Chrome_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left) return;
            ReleaseCapture(); SendMessage(Handle, WM_NCLBUTTONDOWN, HTCAPTION, 0);
        }
        /// <summary>
        /// The maximize button shows □ when the next click will maximize and ❐ when it will
        /// restore.
        /// </summary>
        private void ToggleMaximize()
        {
            // Not NativeMaximized and not FullScreen. Instead of covering the taskbar,
            // fit inside the monitor's working area so the workspace is large and the taskbar remains visible.
            if (maximizedToWorkingArea) { Bounds=restoreNormalBounds; maximizedToWorkingArea=false; if (maximizeButton!=null) maximizeButton.Text="□"; }
            else MaximizeToWorkingArea();
        }
        /// <summary>
        /// Example: a 1280x820 window on a 1920x1080 screen whose taskbar takes 40 pixels becomes
        /// 1920x1040 at the origin, with the earlier rectangle saved for restoring.
        /// </summary>
        private void MaximizeToWorkingArea()
        {
            // Saved only when not already maximized, so calling this twice does not overwrite the
            // restore bounds with the maximized rectangle.
            if (!maximizedToWorkingArea) restoreNormalBounds=Bounds;
            // Screen.FromControl picks the monitor holding most of the window, so the window
            // maximizes on the monitor it is on.
            Bounds=Screen.FromControl(this).WorkingArea; maximizedToWorkingArea=true; if (maximizeButton!=null) maximizeButton.Text="❐";
        }
        /// <summary>
        /// Asks the page to show its downloads log, if the page defines that function. It does
        /// nothing before the browser exists, and script errors are ignored.
        /// </summary>
        private async Task ShowDownloadsAsync()
        {
            try { if (webView.CoreWebView2!=null) await webView.CoreWebView2.ExecuteScriptAsync("window.showDownloadsLog && window.showDownloadsLog();"); }
            catch { }
        }

        /// <summary>
        /// Routes string messages posted by the page by prefix (case-insensitive): update: and
        /// attachment: pass the rest on as JSON text. download: carries an operation and a
        /// URL-escaped file name, and anything else is ignored.
        /// </summary>
        private void CoreWebView2_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            string raw = e.TryGetWebMessageAsString();
            if (string.IsNullOrWhiteSpace(raw)) return;
            if (raw.StartsWith("update:", StringComparison.OrdinalIgnoreCase))
            {
                HandleUpdateMessage(raw.Substring("update:".Length));
                return;
            }
            if (raw.StartsWith("attachment:", StringComparison.OrdinalIgnoreCase))
            {
                SaveAttachmentMessage(raw.Substring("attachment:".Length));
                return;
            }
            if (!raw.StartsWith("download:", StringComparison.OrdinalIgnoreCase)) return;

            // Format: download:operation:filename or download:open:filename
            string[] parts = raw.Split(new[] { ':' }, 3);
            // Splitting into at most three parts keeps any further colons inside the name part; a
            // message with no second colon is dropped.
            if (parts.Length < 3) return;
            string op = parts[1];
            // Example: "download:print:sub%2Freport.pdf" gives op "print" and name
            // "sub/report.pdf", turned into "sub\report.pdf". GetFileName then keeps only
            // "report.pdf", so the page can address only files in the sorted tree by bare name.
            string name = Uri.UnescapeDataString(parts[2]).Replace("/", "\\");
            name = Path.GetFileName(name);
            // Rebuilt with the same rules as CoreWebView2_DownloadStarting, so the path matches
            // the folder the download was redirected to.
            string path = SavedFilePath(name);
            try
            {
                // "folder" works even when the file is gone: Explorer opens with the file selected
                // if it exists, otherwise it opens its category folder, which is created first.
                if (op == "folder")
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path) ?? downloadsDir);
                    if (File.Exists(path)) Process.Start("explorer.exe", "/select,\"" + path + "\"");
                    else Process.Start("explorer.exe", "\"" + (Path.GetDirectoryName(path) ?? downloadsDir) + "\"");
                    return;
                }
                // Every other operation needs the file to exist; otherwise the user is told the
                // full path that was looked for.
                if (!File.Exists(path))
                {
                    MessageBox.Show(this, "Файл не найден в папке загрузок Kassa SRM:\n" + path, AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                if (op == "print")
                {
                    // Uses the shell's "print" verb, so printing goes through whatever program is
                    // registered for the file type.
                    ProcessStartInfo psi=new ProcessStartInfo(path); psi.UseShellExecute=true; psi.Verb="print"; psi.CreateNoWindow=true; Process.Start(psi); return;
                }
                // Any other operation, such as "open", opens the file with its default associated
                // program.
                ProcessStartInfo startInfo = new ProcessStartInfo(path); startInfo.UseShellExecute = true; Process.Start(startInfo);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Не удалось выполнить действие с файлом:\n" + ex.Message, AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Takes the link from the first non-blank of file_url, download_url and url, and accepts
        /// only absolute http or https links. After a Yes answer, the link is handed to the shell,
        /// which opens it with the system's handler. Nothing is downloaded or installed by this
        /// method itself, and any exception ends in a warning dialog.
        /// </summary>
        private void HandleUpdateMessage(string json)
        {
            try
            {
                string url = JsonStringValue(json, "file_url");
                if (string.IsNullOrWhiteSpace(url)) url = JsonStringValue(json, "download_url");
                if (string.IsNullOrWhiteSpace(url)) url = JsonStringValue(json, "url");
                if (string.IsNullOrWhiteSpace(url))
                {
                    MessageBox.Show(this, "В обновлении не указан файл для скачивания.", AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                Uri updateUri;
                if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out updateUri) ||
                    (updateUri.Scheme != Uri.UriSchemeHttp && updateUri.Scheme != Uri.UriSchemeHttps))
                {
                    MessageBox.Show(this, "Ссылка на файл обновления должна начинаться с http:// или https://.", AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                string version = JsonStringValue(json, "version");
                string releaseType = JsonStringValue(json, "release_type");
                // The dialog names the version when one is given and adds the release type on its
                // own line when present.
                string label = string.IsNullOrWhiteSpace(version) ? "обновление Kassa SRM" : "Kassa SRM " + version;
                string text = "Скачать и открыть " + label + "?\n\nУстановку нужно будет подтвердить вручную. Если открыта смена, сначала закройте её.";
                if (!string.IsNullOrWhiteSpace(releaseType)) text += "\n\nТип: " + releaseType;
                DialogResult res = MessageBox.Show(this, text, "Обновление Kassa SRM", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (res != DialogResult.Yes) return;
                ProcessStartInfo psi = new ProcessStartInfo(updateUri.AbsoluteUri); psi.UseShellExecute = true; Process.Start(psi);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Не удалось открыть обновление:\n" + ex.Message, AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Finds the first "name": "..." pair anywhere in the text with a regex, ignoring case and
        /// nesting, and unescapes the value with Regex.Unescape. A key whose value is not a string,
        /// or a missing key, gives "". Example: {"release_type":"beta"} with name "release_type"
        /// gives "beta".
        /// </summary>
        private static string JsonStringValue(string json, string name)
        {
            if (string.IsNullOrWhiteSpace(json) || string.IsNullOrWhiteSpace(name)) return "";
            Match m = Regex.Match(json, "\"" + Regex.Escape(name) + "\"\\s*:\\s*\"((?:\\\\.|[^\"])*)\"", RegexOptions.IgnoreCase);
            if (!m.Success) return "";
            return Regex.Unescape(m.Groups[1].Value);
        }

        /// <summary>
        /// e.Cancel is set before the await, because once the handler yields the close has already
        /// been decided. RequestCloseAsync later calls Close again, and that second pass finds
        /// closeApproved set and lets it through.
        /// </summary>
        private async void SrmMainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (closeApproved) return;
            e.Cancel = true;
            await RequestCloseAsync();
        }

        /// <summary>
        /// Shared by the title-bar close button and FormClosing: it asks with page-supplied text,
        /// and only on Yes does it mark the close approved, tell the page, and close.
        /// </summary>
        private async Task RequestCloseAsync()
        {
            if (closeApproved) return;
            string message = await ReadExitMessageAsync();
            message = RepairText(message);
            // Button2 (No) is the default, so pressing Enter on the dialog does not close the
            // window.
            DialogResult result = MessageBox.Show(this, message, "Закрытие Kassa SRM",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);

            if (result != DialogResult.Yes)
            {
                return;
            }

            // Set before the awaited script and Close, so the FormClosing raised by Close does not
            // cancel and ask again.
            closeApproved = true;
            try
            {
                if (webView.CoreWebView2 != null)
                {
                    // Lets the page know the close was confirmed; a missing browser or script
                    // failure is ignored and the window still closes.
                    await webView.CoreWebView2.ExecuteScriptAsync("window.__allowShopSrmClose = true;");
                }
            }
            catch
            {
            }
            Close();
        }

        /// <summary>
        /// Gets the confirmation text from the page's appExitMessage function if it exists.
        /// ExecuteScriptAsync returns the result JSON-encoded, so it is decoded and repaired. The
        /// fixed question is used if there is no browser, the script throws, or the decoded text is
        /// blank.
        /// </summary>
        private async Task<string> ReadExitMessageAsync()
        {
            string fallback = "Вы уверены, что хотите закрыть приложение?";
            try
            {
                if (webView.CoreWebView2 == null)
                {
                    return fallback;
                }

                string raw = await webView.CoreWebView2.ExecuteScriptAsync(
                    "window.appExitMessage ? window.appExitMessage() : 'Вы уверены, что хотите закрыть приложение?'");
                return RepairText(DecodeJsonString(raw, fallback));
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// Treats the text as if it had been encoded in Windows code page 1251, takes those bytes,
        /// and decodes them as UTF-8. The result is kept only if it is non-blank, differs from the
        /// input, has no U+FFFD replacement character, and scores lower in MojibakeScore. Any
        /// exception, such as an encoding that cannot be used, returns the input unchanged.
        /// </summary>
        private static string RepairText(string value)
        {
            if (string.IsNullOrEmpty(value)) return value;
            try
            {
                byte[] bytes = Encoding.GetEncoding(1251).GetBytes(value);
                string repaired = Encoding.UTF8.GetString(bytes);
                if (!string.IsNullOrWhiteSpace(repaired) && repaired != value && !repaired.Contains("�") && MojibakeScore(repaired) < MojibakeScore(value))
                {
                    return repaired;
                }
            }
            catch
            {
            }
            return value;
        }

        /// <summary>
        /// Counts how many characters of the value belong to the fixed marker set; RepairText
        /// compares this count before and after the re-decode.
        /// </summary>
        private static int MojibakeScore(string value)
        {
            if (string.IsNullOrEmpty(value)) return 0;
            int score = 0;
            string markers = "РСВГÐÑÃÂâ";
            foreach (char c in value)
            {
                if (markers.IndexOf(c) >= 0) score++;
            }
            return score;
        }

        /// <summary>
        /// Removes one pair of surrounding quotes, turns \" into ", then applies Regex.Unescape.
        /// Example: the script result "\"A\\nB\"" becomes A, a newline, then B. Blank input or a
        /// blank result gives the fallback.
        /// </summary>
        private static string DecodeJsonString(string json, string fallback)
        {
            if (string.IsNullOrWhiteSpace(json)) return fallback;
            string value = json.Trim();
            if (value.Length >= 2 && value[0] == '"' && value[value.Length - 1] == '"')
            {
                value = value.Substring(1, value.Length - 2);
            }
            value = Regex.Unescape(value.Replace("\\\"", "\""));
            return string.IsNullOrWhiteSpace(value) ? fallback : value;
        }

        /// <summary>
        /// Fields read from the JSON the render check script returns: whether #appRoot exists, the
        /// length of the visible text found, and up to five collected script errors joined by
        /// newlines.
        /// </summary>
        private sealed class StartupCheck
        {
            public bool HasRoot;
            public int TextLength;
            public string Errors = "";

            public static StartupCheck FromJson(string json)
            {
                StartupCheck result = new StartupCheck();
                // The script returns JSON.stringify output, so ExecuteScriptAsync delivers a JSON
                // string holding JSON. Unwrapping the outer layer first turns the inner \" into
                // plain quotes, so the regexes below can match.
                string text = DecodeJsonString(json, json ?? "");
                Match rootMatch = Regex.Match(text, "\"hasRoot\"\\s*:\\s*(true|false)");
                Match lenMatch = Regex.Match(text, "\"textLength\"\\s*:\\s*(\\d+)");
                Match errorsMatch = Regex.Match(text, "\"errors\"\\s*:\\s*\"((?:\\\\.|[^\"])*)\"");
                // HasRoot is true only for a literal true; a missing key leaves it false, which
                // the check treats as a failed render.
                result.HasRoot = rootMatch.Success && rootMatch.Groups[1].Value == "true";
                // TextLength stays 0 if the key is missing or the number does not fit an int.
                if (lenMatch.Success) int.TryParse(lenMatch.Groups[1].Value, out result.TextLength);
                if (errorsMatch.Success) result.Errors = Regex.Unescape(errorsMatch.Groups[1].Value);
                return result;
            }
        }

        /// <summary>
        /// Writes the HTML and logo, then starts WebView2 with a profile under installDir. If that
        /// fails, it installs the runtime once and tries again; if it still fails, it shows help
        /// and stops. After a good start it configures the browser, adds the error-collecting
        /// script and event handlers, and navigates to the local file.
        /// </summary>
        private async Task LoadInterfaceAsync()
        {
            Directory.CreateDirectory(installDir);
            string htmlPath = Path.Combine(installDir, "crm-app.html");
            // The HTML is rewritten on every load, including retries, so the file on disk always
            // matches the embedded copy; a missing resource throws here before the browser is
            // touched.
            ExtractInterface(htmlPath);
            ExtractLogo();

            // A fixed profile folder under installDir keeps the page's storage and cookies from
            // one run to the next.
            string userDataDir = Path.Combine(installDir, "WebView2Profile");
            Directory.CreateDirectory(userDataDir);
            Exception initError = null;
            bool initialized = false;

            try
            {
                // A retry after a startup error reuses the browser that is already up and its handlers.
                if (webView.CoreWebView2 != null) { webView.CoreWebView2.Navigate(new Uri(htmlPath).AbsoluteUri); return; }
                // A null browser folder means the installed WebView2 runtime is used rather than a
                // bundled one.
                CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, userDataDir, null);
                await webView.EnsureCoreWebView2Async(environment);
                initialized = true;
            }
            catch (Exception ex)
            {
                initError = ex;
            }

            if (!initialized)
            {
                // The second attempt is made only if the runtime reports as available after the
                // install; otherwise the user gets the help dialog with the first error.
                bool installed = await TryInstallWebView2RuntimeAsync();
                if (!installed)
                {
                    ShowWebView2RuntimeHelp(initError);
                    return;
                }

                try
                {
                    CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, userDataDir, null);
                    await webView.EnsureCoreWebView2Async(environment);
                    initialized = true;
                }
                catch (Exception ex)
                {
                    ShowWebView2RuntimeHelp(ex);
                    return;
                }
            }

            // The download tree is created only after the browser starts, so a failed start leaves
            // Documents untouched.
            CreateStorageFolders();
            // Failure here is ignored because CoreWebView2_DownloadStarting still redirects each
            // download into downloadsDir.
            try { webView.CoreWebView2.Profile.DefaultDownloadFolderPath = downloadsDir; } catch { }
            webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            webView.CoreWebView2.Settings.AreDevToolsEnabled = false;
            webView.CoreWebView2.Settings.IsStatusBarEnabled = false;
            webView.CoreWebView2.Settings.IsZoomControlEnabled = false;
            // This script runs in every new document before the page's own scripts, so errors
            // thrown while the page starts are collected for VerifyInterfaceRenderedAsync to
            // report.
            await webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
                "window.__shopSrmStartupErrors=[];" +
                "window.addEventListener('error',function(e){window.__shopSrmStartupErrors.push((e.message||'Ошибка сценария')+' '+(e.filename||'')+':'+(e.lineno||0));});" +
                "window.addEventListener('unhandledrejection',function(e){var r=e.reason;window.__shopSrmStartupErrors.push((r&&r.message)||String(r||'Необработанная ошибка'));});");
            // Reached only on the first successful start, because the retry path above returns
            // early, so these handlers are attached once.
            webView.CoreWebView2.WebMessageReceived += CoreWebView2_WebMessageReceived;
            webView.CoreWebView2.DownloadStarting += CoreWebView2_DownloadStarting;
            webView.CoreWebView2.ProcessFailed += delegate(object sender, CoreWebView2ProcessFailedEventArgs args)
            {
                ShowStartupError("Интерфейс Kassa SRM остановился", "Системный компонент отображения WebView2 завершил работу: " + args.ProcessFailedKind);
            };
            // A failed navigation shows the error panel at once; a successful one marks the body
            // with a class for the page's styles, then checks that something actually rendered.
            webView.CoreWebView2.NavigationCompleted += async delegate(object sender, CoreWebView2NavigationCompletedEventArgs args)
            {
                if (!args.IsSuccess)
                {
                    ShowStartupError("Интерфейс Kassa SRM не загрузился", "Ошибка загрузки окна приложения: " + args.WebErrorStatus);
                    return;
                }
                try { await webView.CoreWebView2.ExecuteScriptAsync("document.body.classList.add('windows-shell');"); } catch { }
                await VerifyInterfaceRenderedAsync();
            };
            webView.CoreWebView2.Navigate(new Uri(htmlPath).AbsoluteUri);
        }

        /// <summary>
        /// Waits 900 ms for the page's scripts to run, then reads the DOM. A render counts as
        /// failed if #appRoot is missing or the trimmed text (from #appRoot, else #loginScreen,
        /// else the body) is under 8 characters. Example: hasRoot true with textLength 5 fails, and
        /// the collected script errors, or else a generic hint, are shown.
        /// </summary>
        private async Task VerifyInterfaceRenderedAsync()
        {
            try
            {
                await Task.Delay(900);
                string script = "(function(){var root=document.getElementById('appRoot');var login=document.getElementById('loginScreen');var text=((root&&root.innerText)||(login&&login.innerText)||document.body.innerText||'').trim();var errors=(window.__shopSrmStartupErrors||[]).slice(0,5).join('\\n');return JSON.stringify({hasRoot:!!root,textLength:text.length,text:text.slice(0,120),errors:errors});})()";
                string raw = await webView.CoreWebView2.ExecuteScriptAsync(script);
                StartupCheck result = StartupCheck.FromJson(raw);
                if (!result.HasRoot || result.TextLength < 8)
                {
                    string details = string.IsNullOrWhiteSpace(result.Errors)
                        ? "Файл интерфейса открылся, но рабочее окно не отрисовалось. Переустановите приложение этой сборкой или нажмите повтор загрузки."
                        : result.Errors;
                    ShowStartupError("Интерфейс Kassa SRM не отрисовался", details);
                }
            }
            catch (Exception ex)
            {
                ShowStartupError("Не удалось проверить запуск интерфейса", ex.Message);
            }
        }

        /// <summary>
        /// Repairs both texts, moves itself to the UI thread if called from elsewhere, and replaces
        /// any earlier error panel so only one is shown. The browser is hidden, not disposed, so a
        /// retry can reuse it.
        /// </summary>
        private void ShowStartupError(string title, string details)
        {
            title = RepairText(title);
            details = RepairText(details);
            if (InvokeRequired) { BeginInvoke(new Action(delegate { ShowStartupError(title, details); })); return; }
            if (startupErrorPanel != null)
            {
                Controls.Remove(startupErrorPanel);
                startupErrorPanel.Dispose();
                startupErrorPanel = null;
            }
            webView.Visible = false;
            startupErrorPanel = new Panel();
            startupErrorPanel.Dock = DockStyle.Fill;
            startupErrorPanel.BackColor = Color.FromArgb(237, 241, 238);
            startupErrorPanel.Padding = new Padding(44, 78, 44, 36);

            Label label = new Label();
            label.Text = title;
            label.Dock = DockStyle.Top;
            label.Height = 42;
            label.Font = new Font("Segoe UI", 18, FontStyle.Bold);
            label.ForeColor = Color.FromArgb(20, 32, 39);
            startupErrorPanel.Controls.Add(label);

            TextBox textBox = new TextBox();
            textBox.Text = "Приложение не должно открываться пустым экраном. Kassa SRM поймал ошибку загрузки и показывает её здесь.\r\n\r\n" + details;
            textBox.Dock = DockStyle.Top;
            textBox.Height = 160;
            textBox.Multiline = true;
            textBox.ReadOnly = true;
            textBox.BorderStyle = BorderStyle.FixedSingle;
            textBox.BackColor = Color.White;
            textBox.ForeColor = Color.FromArgb(40, 54, 60);
            textBox.Font = new Font("Segoe UI", 10);
            textBox.ScrollBars = ScrollBars.Vertical;
            startupErrorPanel.Controls.Add(textBox);
            // Among Top-docked controls, each BringToFront makes that control lay out after the
            // ones already added, so the stack reads title, then text, then buttons.
            textBox.BringToFront();

            FlowLayoutPanel actions = new FlowLayoutPanel();
            actions.Dock = DockStyle.Top;
            actions.Height = 52;
            actions.FlowDirection = FlowDirection.LeftToRight;
            actions.Padding = new Padding(0, 14, 0, 0);
            startupErrorPanel.Controls.Add(actions);
            actions.BringToFront();

            // Retry removes the panel, shows the browser again and reruns LoadInterfaceAsync. When
            // the browser already exists, that rewrites the HTML and just navigates again.
            Button retry = ErrorButton("Повторить загрузку");
            retry.Click += async delegate
            {
                if (startupErrorPanel != null)
                {
                    Controls.Remove(startupErrorPanel);
                    startupErrorPanel.Dispose();
                    startupErrorPanel = null;
                }
                webView.Visible = true;
                webView.BringToFront(); // docked again below the title bar, which the panel brought to the front
                await LoadInterfaceAsync();
            };
            actions.Controls.Add(retry);

            Button openFolder = ErrorButton("Открыть папку");
            openFolder.Click += delegate { try { Process.Start("explorer.exe", "\"" + installDir + "\""); } catch { } };
            actions.Controls.Add(openFolder);

            Button close = ErrorButton("Закрыть");
            // Skips the confirmation dialog, which would depend on a page that may not have
            // loaded.
            close.Click += delegate { closeApproved = true; Close(); };
            actions.Controls.Add(close);

            Controls.Add(startupErrorPanel);
            startupErrorPanel.BringToFront();
            // Brought to the front after the panel so the title bar stays on top of it and the
            // window can still be moved, maximized or closed.
            if (chromeBar != null) chromeBar.BringToFront();
        }

        /// <summary>
        /// Button style for the error panel actions: fixed 176x36, flat, white on teal, with a
        /// 10-pixel gap to its right.
        /// </summary>
        private static Button ErrorButton(string text)
        {
            Button button = new Button();
            button.Text = text;
            button.Width = 176;
            button.Height = 36;
            button.Margin = new Padding(0, 0, 10, 0);
            button.BackColor = Color.FromArgb(15, 122, 108);
            button.ForeColor = Color.White;
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = 0;
            button.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            return button;
        }

        /// <summary>
        /// Offers to open installDir in Explorer. The startup exception's message is shown only if
        /// starting Explorer itself fails.
        /// </summary>
        private void ShowWebView2RuntimeHelp(Exception ex)
        {
            string message =
                "Kassa SRM установлен, но на этом компьютере не найден или не запускается системный компонент " +
                "Microsoft Edge WebView2 Runtime.\n\n" +
                "Это не браузер Edge, а компонент Windows для встроенного окна приложения. Новый мастер установки " +
                "устанавливает этот компонент автоматически.\n\n" +
                "Открыть папку приложения для диагностики?";
            DialogResult result = MessageBox.Show(this, message, "Kassa SRM: требуется WebView2 Runtime", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
            if (result != DialogResult.Yes) return;
            try { Process.Start(new ProcessStartInfo("explorer.exe", "\"" + installDir + "\"") { UseShellExecute = true }); }
            catch { MessageBox.Show(this, "Подробности: " + ex.Message, AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Information); }
        }

        /// <summary>
        /// Extracts the bootstrapper, runs it silently and waits up to 90 seconds, then polls once
        /// a second up to 60 times until a runtime version is reported. Worst case is about two and
        /// a half minutes. Any exception skips straight to one final availability check, which is
        /// the result.
        /// </summary>
        private async Task<bool> TryInstallWebView2RuntimeAsync()
        {
            try
            {
                string setupPath = Path.Combine(installDir, "MicrosoftEdgeWebview2Setup.exe");
                ExtractWebView2Bootstrapper(setupPath);
                if (!File.Exists(setupPath)) return false;

                ProcessStartInfo psi = new ProcessStartInfo(setupPath, "/silent /install");
                // Not using the shell lets CreateNoWindow apply, so no console window appears
                // during the silent install.
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.WorkingDirectory = installDir;
                using (Process process = Process.Start(psi))
                {
                    if (process != null)
                    {
                        // Waiting on a pool thread keeps the UI thread responsive; the process is
                        // not killed if it runs past the timeout.
                        await Task.Run(delegate { process.WaitForExit(90000); });
                    }
                }

                for (int i = 0; i < 60; i++)
                {
                    if (IsWebView2RuntimeAvailable()) return true;
                    await Task.Delay(1000);
                }
            }
            catch
            {
            }
            return IsWebView2RuntimeAvailable();
        }

        /// <summary>
        /// An installed runtime reports a version string; any exception, or a blank version, counts
        /// as not available.
        /// </summary>
        private static bool IsWebView2RuntimeAvailable()
        {
            try
            {
                string version = CoreWebView2Environment.GetAvailableBrowserVersionString(null);
                return !string.IsNullOrWhiteSpace(version);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Redirects every browser download into the sorted tree under downloadsDir, keeping the
        /// file name the browser proposed, or a fixed default name if there is none. If anything
        /// fails, the browser's own path is left in place.
        /// </summary>
        private void CoreWebView2_DownloadStarting(object sender, CoreWebView2DownloadStartingEventArgs e)
        {
            try
            {
                string name = Path.GetFileName(e.ResultFilePath);
                if (string.IsNullOrWhiteSpace(name)) name = "ShopSRM-file";
                string target = SavedFilePath(name);
                Directory.CreateDirectory(Path.GetDirectoryName(target) ?? downloadsDir);
                e.ResultFilePath = target;
            }
            catch { }
        }

        /// <summary>
        /// Example: "sales-report.xlsx" matches no document keyword, so the section is Отчёты;
        /// "sales" picks Продажи, giving downloadsDir\Отчёты\Продажи\sales-report.xlsx.
        /// </summary>
        private string SavedFilePath(string filename)
        {
            string name = Path.GetFileName(filename ?? "ShopSRM-file");
            string category = CategoryForFile(name);
            string section = SectionForFile(name);
            return Path.Combine(downloadsDir, section, category, name);
        }

        /// <summary>
        /// Saves base64 content to downloadsDir\Вложения\store\network\section\filename. Each path
        /// part is cleaned and defaulted by SafePathPart, and an existing file leads to a new
        /// numbered name. The manifest object, or the whole message if there is none, is written
        /// next to the file as name.manifest.json. Blank base64 does nothing; invalid base64 or an
        /// I/O error shows a warning.
        /// </summary>
        private void SaveAttachmentMessage(string json)
        {
            try
            {
                string base64 = JsonStringValue(json, "base64");
                if (string.IsNullOrWhiteSpace(base64)) return;
                string filename = SafePathPart(JsonStringValue(json, "filename"), "attachment.bin");
                string store = SafePathPart(JsonStringValue(json, "storeName"), "Магазин");
                string network = SafePathPart(JsonStringValue(json, "networkName"), "Без сети");
                string section = SafePathPart(JsonStringValue(json, "section"), "Прочие файлы");
                byte[] data = Convert.FromBase64String(base64);
                string dir = Path.Combine(downloadsDir, "Вложения", store, network, section);
                Directory.CreateDirectory(dir);
                string target = UniqueFilePath(Path.Combine(dir, filename));
                File.WriteAllBytes(target, data);
                string manifest = JsonObjectValue(json, "manifest");
                if (string.IsNullOrWhiteSpace(manifest)) manifest = json;
                File.WriteAllText(target + ".manifest.json", manifest, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Не удалось сохранить вложение:\n" + ex.Message, AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Finds the first occurrence of the quoted key (ignoring case), then the first { after its
        /// colon, and counts braces while skipping string contents and escaped characters. Example:
        /// {"manifest":{"a":"}"},"x":1} gives {"a":"}"}. A missing key, brace or closing brace
        /// gives "".
        /// </summary>
        private static string JsonObjectValue(string json, string name)
        {
            if (string.IsNullOrWhiteSpace(json) || string.IsNullOrWhiteSpace(name)) return "";
            string key = "\"" + name + "\"";
            int i = json.IndexOf(key, StringComparison.OrdinalIgnoreCase);
            if (i < 0) return "";
            int colon = json.IndexOf(':', i + key.Length);
            if (colon < 0) return "";
            int start = json.IndexOf('{', colon);
            if (start < 0) return "";
            int depth = 0;
            bool inString = false;
            bool escape = false;
            for (int p = start; p < json.Length; p++)
            {
                char ch = json[p];
                if (escape) { escape = false; continue; }
                if (ch == '\\') { escape = true; continue; }
                if (ch == '"') { inString = !inString; continue; }
                if (inString) continue;
                if (ch == '{') depth++;
                if (ch == '}')
                {
                    depth--;
                    if (depth == 0) return json.Substring(start, p - start + 1);
                }
            }
            return "";
        }

        /// <summary>
        /// Example: if report.pdf exists it tries report-2.pdf up to report-999.pdf. If all of
        /// those exist, a local timestamp suffix is used without checking whether that name exists.
        /// </summary>
        private static string UniqueFilePath(string path)
        {
            if (!File.Exists(path)) return path;
            string dir = Path.GetDirectoryName(path) ?? "";
            string name = Path.GetFileNameWithoutExtension(path);
            string ext = Path.GetExtension(path);
            for (int i = 2; i < 1000; i++)
            {
                string candidate = Path.Combine(dir, name + "-" + i + ext);
                if (!File.Exists(candidate)) return candidate;
            }
            return Path.Combine(dir, name + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ext);
        }

        /// <summary>
        /// A blank value or "-" takes the fallback. File-name-invalid characters and the extra set
        /// in the regex become underscores, and whitespace runs collapse to one space. Example: "
        /// A/B  C " becomes "A_B C". A value that ends up blank falls back as well.
        /// </summary>
        private static string SafePathPart(string value, string fallback)
        {
            string v = string.IsNullOrWhiteSpace(value) || value == "-" ? fallback : value.Trim();
            foreach (char c in Path.GetInvalidFileNameChars()) v = v.Replace(c, '_');
            v = Regex.Replace(v, @"[\\/:*?""<>|#%{}\[\]~&]+", "_");
            v = Regex.Replace(v, @"\s+", " ").Trim();
            return string.IsNullOrWhiteSpace(v) ? fallback : v;
        }

        /// <summary>
        /// Creates each of the 12 folders under each of the 3 sections (36 folders);
        /// CreateDirectory leaves existing ones alone, so this can run on every load.
        /// </summary>
        private void CreateStorageFolders()
        {
            Directory.CreateDirectory(downloadsDir);
            string[] sections = new[] { "Отчёты", "Документы", "Вложения" };
            string[] folders = new[] { "Все отчёты", "Продажи", "Смены", "Склад", "Чеки", "Ценники", "Контрагенты", "История", "Документы", "Товары", "Приёмка", "Прочие файлы" };
            foreach (string section in sections)
            {
                foreach (string folder in folders)
                {
                    Directory.CreateDirectory(Path.Combine(downloadsDir, section, folder));
                }
            }
        }

        /// <summary>
        /// Lower-cases the name and checks for keyword stems: legal-document stems, then receipt,
        /// document or counterparty stems, send a file to Документы, and everything else goes to
        /// Отчёты. The tests are plain substring matches in Latin and Cyrillic.
        /// </summary>
        private static string SectionForFile(string filename)
        {
            string n = (filename ?? "").ToLowerInvariant();
            if (n.Contains("юрид") || n.Contains("соглаш") || n.Contains("оферт") || n.Contains("политик") || n.Contains("eula") || n.Contains("sla")) return "Документы";
            if (n.Contains("chek") || n.Contains("receipt") || n.Contains("document") || n.Contains("dokument") || n.Contains("kontragent") || n.Contains("client") || n.Contains("чек") || n.Contains("документ") || n.Contains("контрагент")) return "Документы";
            return "Отчёты";
        }

        /// <summary>
        /// Checks keyword groups in a fixed order, and the first match wins. Example:
        /// "price-label-chek.pdf" contains "chek", so it goes to Чеки before the price-label test
        /// is reached. Names matching nothing go to Все отчёты.
        /// </summary>
        private static string CategoryForFile(string filename)
        {
            string n = (filename ?? "").ToLowerInvariant();
            if (n.Contains("юрид") || n.Contains("соглаш") || n.Contains("оферт") || n.Contains("политик") || n.Contains("eula") || n.Contains("sla")) return "Юридические документы";
            if (n.Contains("chek") || n.Contains("receipt") || n.Contains("чек")) return "Чеки";
            if (n.Contains("label") || n.Contains("price") || n.Contains("ценник")) return "Ценники";
            if (n.Contains("prodazh") || n.Contains("sales") || n.Contains("продаж")) return "Продажи";
            if (n.Contains("smen") || n.Contains("shift") || n.Contains("смен")) return "Смены";
            if (n.Contains("sklad") || n.Contains("stock") || n.Contains("tovar") || n.Contains("товар") || n.Contains("склад")) return "Склад";
            if (n.Contains("kontragent") || n.Contains("client") || n.Contains("контрагент")) return "Контрагенты";
            if (n.Contains("history") || n.Contains("istoriya") || n.Contains("event") || n.Contains("истор")) return "История";
            if (n.Contains("currency") || n.Contains("valyut") || n.Contains("валют")) return "Валюты";
            if (n.Contains("module") || n.Contains("модул")) return "Статус модулей";
            return "Все отчёты";
        }

        /// <summary>
        /// Reads the embedded page as UTF-8 and overwrites the copy on disk; without the resource
        /// it throws, which stops LoadInterfaceAsync before WebView2 starts.
        /// </summary>
        private static void ExtractInterface(string htmlPath)
        {
            using (Stream resourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("crm-app.html"))
            {
                if (resourceStream == null) throw new InvalidOperationException("Файл интерфейса Kassa SRM не найден.");
                using (StreamReader reader = new StreamReader(resourceStream, Encoding.UTF8))
                {
                    File.WriteAllText(htmlPath, reader.ReadToEnd(), Encoding.UTF8);
                }
            }
        }

        /// <summary>
        /// Copies the embedded logo into installDir\assets, overwriting any earlier copy; a missing
        /// resource is skipped silently.
        /// </summary>
        private void ExtractLogo()
        {
            string assetsDir = Path.Combine(installDir, "assets");
            Directory.CreateDirectory(assetsDir);
            string target = Path.Combine(assetsDir, "shopsrm-icon-256.png");
            using (Stream logoStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("shopsrm-icon-256.png"))
            {
                if (logoStream == null) return;
                using (FileStream output = File.Create(target))
                {
                    logoStream.CopyTo(output);
                }
            }
        }

        /// <summary>
        /// Copies the embedded bootstrapper to setupPath; if the resource is missing, nothing is
        /// written and the caller decides from File.Exists.
        /// </summary>
        private static void ExtractWebView2Bootstrapper(string setupPath)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(setupPath));
            using (Stream setupStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("MicrosoftEdgeWebview2Setup.exe"))
            {
                if (setupStream == null) return;
                using (FileStream output = File.Create(setupPath))
                {
                    setupStream.CopyTo(output);
                }
            }
        }
    }
}
