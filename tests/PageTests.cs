/*
 * Checks the page inside the window end to end. Each test starts a Shell, waits for the page, and
 * fills in forms and clicks buttons through JavaScript. It then checks the files saved under the
 * downloads folder or the text and caption of the dialogs the page raises. Download and Post are
 * the shared steps: Download builds its script from values quoted by Literal, and Post runs a
 * script and returns the dialog it opens. The tests compare Script's answers as text, so a boolean
 * comes back as true or false.
 */
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ShopSRM.Tests
{
    public class PageTests
    {
        /// <summary>
        /// Example: Saved("Отчёты", "Продажи", "a.csv") gives DownloadsDir/Отчёты/Продажи/a.csv,
        /// with the segments joined by Path.Combine.
        /// </summary>
        private static string Saved(params string[] parts)
        {
            return Path.Combine(new[] { Shell.DownloadsDir }.Concat(parts).ToArray());
        }

        private static void Download(Shell shell, string name, string text)
        {
            shell.Script("document.getElementById('downloadName').value=" + Literal(name) + ";document.getElementById('downloadText').value=" + Literal(text) +
                ";document.getElementById('downloadButton').click()");
        }

        private static string Literal(string text)
        {
            // Backslashes are doubled before quotes are escaped; the other order would turn each
            // added \' into \\', which ends the literal. Example: a\b'c becomes 'a\\b\'c'.
            return "'" + text.Replace("\\", "\\\\").Replace("'", "\\'") + "'";
        }

        private static void WaitForFile(string path)
        {
            Shell.WaitUntil(() => File.Exists(path), "not saved: " + path);
        }

        private static Shell.Dialog Post(Shell shell, string script)
        {
            shell.Script(script);
            // The script is expected to open exactly one dialog, which this returns once it
            // appears.
            return shell.WaitForDialog();
        }

        [Fact]
        public void ClosingAsksWithThePagesTextAndOnlyYesCloses()
        {
            using (var shell = new Shell())
            {
                shell.WaitForPage();
                shell.OnUi(() => shell.Form.Close());
                Shell.Dialog ask = shell.WaitForDialog();
                Assert.Equal("Закрытие Kassa SRM", ask.Caption);
                // The count in the text is the number of files downloaded in this session, 0 here
                // since nothing has been downloaded yet.
                Assert.Equal("Закрыть Kassa SRM? Файлов скачано за сеанс: 0.", ask.Text);
                ask.Press("No");
                // The half second gives a close that was wrongly allowed time to hide the window
                // before Visible is checked.
                Thread.Sleep(500);
                Assert.True(shell.OnUi(() => shell.Form.Visible));

                shell.OnUi(() => shell.FindButton("×").PerformClick());
                shell.WaitForDialog().Press("Yes");
                // Yes is expected to dispose the form, not just hide it.
                Shell.WaitUntil(() => shell.OnUi(() => shell.Form.IsDisposed), "Yes did not close the window");
            }
        }

        [Fact]
        public void DownloadsLandInTheirSectionAndCategoryAndTheDlButtonShowsTheLog()
        {
            using (var shell = new Shell())
            {
                shell.WaitForPage();
                // Each name is expected to pick a section and a category: sales to Отчёты/Продажи,
                // receipt to Документы/Чеки, оферта to Юридические документы, and notes, which
                // matches none of these, to Отчёты/Все отчёты.
                Download(shell, "sales-december.csv", "итого;100");
                WaitForFile(Saved("Отчёты", "Продажи", "sales-december.csv"));
                Download(shell, "receipt-15.txt", "чек");
                WaitForFile(Saved("Документы", "Чеки", "receipt-15.txt"));
                Download(shell, "оферта.txt", "условия");
                WaitForFile(Saved("Документы", "Юридические документы", "оферта.txt"));
                Download(shell, "notes.txt", "заметки");
                WaitForFile(Saved("Отчёты", "Все отчёты", "notes.txt"));
                Assert.Equal("итого;100", File.ReadAllText(Saved("Отчёты", "Продажи", "sales-december.csv")));

                // The log starts hidden, and only the DL button in the window shows it; the wait
                // allows for the page updating after the click.
                Assert.Equal("true", shell.Script("document.getElementById('downloadsLog').hidden"));
                shell.OnUi(() => shell.FindButton("DL").PerformClick());
                Shell.WaitUntil(() => shell.Script("document.getElementById('downloadsLog').hidden") == "false", "DL did not show the log");
                Assert.Contains("receipt-15.txt", shell.Script("document.getElementById('downloadsList').innerText"));
            }
        }

        [Fact]
        public void OpenOfAFileNoLongerSavedTellsWhereItLooked()
        {
            using (var shell = new Shell())
            {
                shell.WaitForPage();
                Download(shell, "smena 1.txt", "смена");
                string path = Saved("Отчёты", "Смены", "smena 1.txt");
                WaitForFile(path);
                File.Delete(path);
                shell.Script("window.showDownloadsLog()");
                Shell.Dialog missing = Post(shell, "document.querySelector('#downloadsList li button').click()");
                // The message names the full path the program looked at, the same path this test
                // deleted.
                Assert.Equal("Файл не найден в папке загрузок Kassa SRM:\n" + path, missing.Text);
                missing.Press("OK");
            }
        }

        [Fact]
        public void AttachmentsAreSavedWithManifestsUnderUniqueNames()
        {
            using (var shell = new Shell())
            {
                shell.WaitForPage();
                // {0} is the file's content and {1} its name as JavaScript; a DataTransfer is used
                // because a file input's files can only be set from a FileList.
                string send = "document.getElementById('attachStore').value='Магазин: Центр/1';document.getElementById('attachNetwork').value='Сеть А';" +
                    "document.getElementById('attachSection').value='Чеки';var files=new DataTransfer();files.items.add(new File([{0}],{1}));" +
                    "document.getElementById('attachFile').files=files.files;document.getElementById('attachButton').click()";
                // An empty first argument gives new File([],'empty.txt'), a file of zero bytes,
                // which is expected not to be saved at all.
                shell.Script(string.Format(send, "", "'empty.txt'"));
                shell.Script(string.Format(send, "'привет'", "'photo.txt'"));
                shell.Script(string.Format(send, "'второй'", "'photo.txt'"));
                // The store name Магазин: Центр/1 is expected as the folder Магазин_ Центр_1, with
                // the colon and the slash each turned into an underscore.
                string folder = Saved("Вложения", "Магазин_ Центр_1", "Сеть А", "Чеки");
                // Only photo-2.txt, from the last of the three scripts, is waited for before the
                // earlier results are checked.
                WaitForFile(Path.Combine(folder, "photo-2.txt"));

                Assert.Equal("привет", File.ReadAllText(Path.Combine(folder, "photo.txt")));
                Assert.Equal("второй", File.ReadAllText(Path.Combine(folder, "photo-2.txt")));
                string manifest = File.ReadAllText(Path.Combine(folder, "photo.txt.manifest.json"));
                // The size 12 is the byte count of привет in UTF-8: six Cyrillic letters of two
                // bytes each.
                Assert.StartsWith("{\"filename\":\"photo.txt\",\"size\":12,", manifest);
                Assert.False(File.Exists(Path.Combine(folder, "empty.txt")));
            }
        }

        [Fact]
        public void UpdateOffersRefuseBadLinksAndAskBeforeOpening()
        {
            using (var shell = new Shell())
            {
                shell.WaitForPage();
                string offer = "document.getElementById('updateUrl').value={0};document.getElementById('updateVersion').value='2.1';" +
                    "document.getElementById('updateType').value='плановое';document.getElementById('updateButton').click()";

                // Three offers are posted: no link, a link that is not http or https, and a valid
                // https link; only the last one asks before opening.
                Shell.Dialog noLink = Post(shell, string.Format(offer, "''"));
                Assert.Equal("В обновлении не указан файл для скачивания.", noLink.Text);
                noLink.Press("OK");

                Shell.Dialog ftp = Post(shell, string.Format(offer, "'ftp://updates.example/kassa.exe'"));
                Assert.Equal("Ссылка на файл обновления должна начинаться с http:// или https://.", ftp.Text);
                ftp.Press("OK");

                Shell.Dialog ask = Post(shell, string.Format(offer, "'https://updates.example/kassa-2.1.exe'"));
                Assert.Equal("Обновление Kassa SRM", ask.Caption);
                Assert.StartsWith("Скачать и открыть Kassa SRM 2.1?", ask.Text);
                Assert.EndsWith("\n\nТип: плановое", ask.Text);
                ask.Press("No");
                Thread.Sleep(1000);
                // After No, no form whose type is named MessageBoxForm may still be open, so
                // pressing No must not lead to a further dialog.
                Assert.False(shell.OnUi(() => Application.OpenForms.Cast<Form>().Any(f => f.GetType().Name == "MessageBoxForm")));
            }
        }
    }
}
