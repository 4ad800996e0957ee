/*
 * Xunit tests that host CefWebBrowser in a shown Form over the ChromiumWebBrowser stub and check
 * the events, properties and script calls it passes on. Each test instance writes its pages into
 * its own random temp folder, which Dispose deletes along with the Form. The stub posts loads with
 * BeginInvoke, so tests pump messages through WaitFor. They wait until the Navigated URLs or
 * NewMessage strings that Host records reach an expected count, then assert on them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using CefSharp.Controls;
using quameVik.CoreCefSharp;
using Xunit;

namespace CoreCefSharp.Tests
{
    public class CefWebBrowserTests : IDisposable
    {
        /// <summary>
        /// Xunit builds a new instance for each test, so every test gets its own folder.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly Form _form = new Form { Text = "host", Size = new Size(400, 300) };
        /// <summary>
        /// Filled by the handlers that Host attaches; tests wait on their counts to know that an
        /// asynchronous load or script has finished.
        /// </summary>
        private readonly List<Uri> _navigated = new List<Uri>();
        private readonly List<string> _messages = new List<string>();

        public CefWebBrowserTests()
        {
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            _form.Dispose();
            Directory.Delete(_folder, true);
        }

        private string Page(string name, string html)
        {
            var path = Path.Combine(_folder, name);
            File.WriteAllText(path, html);
            return path;
        }

        // hosts the control in a shown Form, as a program does, and records what it raises
        private CefWebBrowser Host(CefWebBrowser cweb)
        {
            cweb.Navigated += (sender, e) => _navigated.Add(e.Url);
            // A message from any sender but this control is recorded as a fixed text, so an
            // assertion on the message fails if the sender is wrong.
            cweb.NewMessage += (sender, message) => _messages.Add(sender == cweb ? message : "from another control");
            _form.Controls.Add(cweb);
            // Showing the Form creates the handles; the stub starts its first load only from
            // OnHandleCreated, so without this nothing would load.
            _form.Show();
            return cweb;
        }

        private static void WaitFor(Func<bool> condition)
        {
            var end = DateTime.Now.AddSeconds(10);
            // DoEvents runs the work the stub posted with BeginInvoke on this thread. The loop
            // gives up after 10 seconds, and the final Assert then fails the test instead of
            // hanging, while a condition met on the last pass still passes.
            while (!condition() && DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            Assert.True(condition());
        }

        [Fact]
        public void LoadsThePageGivenAndRaisesNavigated()
        {
            var first = Page("first.html", "<p>first</p>");
            var second = Page("second.html", "<p>second</p>");
            // The constructor's URL is loaded once the handle exists, giving the first Navigated;
            // Url is expected as a Uri, not as the path string.
            var cweb = Host(new CefWebBrowser(first));
            WaitFor(() => _navigated.Count == 1);
            Assert.Equal(new Uri(first), cweb.Url);
            cweb.Navigate(second);
            WaitFor(() => _navigated.Count == 2);
            Assert.Equal(new[] { new Uri(first), new Uri(second) }, _navigated);
            Assert.Equal(new Uri(second), cweb.Url);
        }

        [Fact]
        public void PageTitleRaisesTitleChangedAndBecomesTheCaption()
        {
            // Expects the page's title in TitleChanged exactly once and also as the hosting Form's
            // caption.
            var cweb = new CefWebBrowser(Page("title.html", "<html><head><title>My page</title></head></html>"));
            var titles = new List<string>();
            cweb.TitleChanged += (sender, e) => titles.Add(e.Title);
            Host(cweb);
            WaitFor(() => _navigated.Count == 1);
            Assert.Equal(new[] { "My page" }, titles);
            Assert.Equal("My page", _form.Text);
        }

        [Fact]
        public void LoadStateChangedPassesLoadingThenDone()
        {
            // Even an empty page is expected to give loading true, then false; the stub raises
            // true before it reads the page and false after the page's scripts run.
            var cweb = new CefWebBrowser(Page("page.html", ""));
            var states = new List<bool>();
            cweb.LoadStateChanged += (sender, e) => states.Add(e.IsLoading);
            Host(cweb);
            WaitFor(() => states.Count == 2);
            Assert.Equal(new[] { true, false }, states);
        }

        [Fact]
        public void NavigatingCancelStopsThatLoad()
        {
            var cancelled = Page("cancelled.html", "<title>cancelled</title>");
            var allowed = Page("allowed.html", "<title>allowed</title>");
            // No URL is given, so nothing loads when the handle is created (the stub skips an
            // empty address), and only the two Navigate calls count.
            var cweb = new CefWebBrowser { ShowLoadingWait = true };
            var navigating = new List<string>();
            var titles = new List<string>();
            cweb.Navigating += (sender, e) =>
            {
                // TargetFrameName is expected to be empty for the main frame, which the stub names
                // ""; setting Cancel for the first page must stop that load, so only the second
                // page reaches Navigated and TitleChanged.
                navigating.Add(e.Url.LocalPath + "|" + e.TargetFrameName);
                e.Cancel = e.Url.LocalPath == cancelled;
            };
            cweb.TitleChanged += (sender, e) => titles.Add(e.Title);
            Host(cweb);
            cweb.Navigate(cancelled);
            cweb.Navigate(allowed);
            WaitFor(() => _navigated.Count == 1);
            Assert.Equal(new[] { cancelled + "|", allowed + "|" }, navigating);
            Assert.Equal(new[] { new Uri(allowed) }, _navigated);
            Assert.Equal(new[] { "allowed" }, titles);
        }

        [Fact]
        public void LoadingPanelCoversTheBrowserWhileAPageLoads()
        {
            var cweb = new CefWebBrowser { ShowLoadingWait = true };
            var panelShown = new List<bool>();
            Func<bool> shown = () => cweb.Controls.OfType<Panel>().Any(panel => panel.Visible);
            cweb.LoadStateChanged += (sender, e) =>
            {
                // Traced: the first load adds true, then false. The second load adds true; because
                // the count is then 3, switching ShowLoadingWait off adds false at once, and the
                // done event adds a final false: true, false, true, false, false.
                panelShown.Add(shown());
                if (e.IsLoading && panelShown.Count > 2)
                {
                    cweb.ShowLoadingWait = false;
                    panelShown.Add(shown());
                }
            };
            Host(cweb);
            // Both calls write the same path, so the second load is of the same file again.
            cweb.Navigate(Page("page.html", ""));
            cweb.Navigate(Page("page.html", ""));
            WaitFor(() => panelShown.Count == 5);
            Assert.Equal(new[] { true, false, true, false, false }, panelShown);
            // Single throws unless there is exactly one panel holding exactly one PictureBox, and
            // that PictureBox's image must be the control's LoadingGif.
            Assert.Same(cweb.LoadingGif, cweb.Controls.OfType<Panel>().Single().Controls.OfType<PictureBox>().Single().Image);
        }

        [Fact]
        public void MissingPageRaisesNavigateError()
        {
            var page = Page("page.html", "");
            var missing = Path.Combine(_folder, "missing.html");
            var cweb = Host(new CefWebBrowser(page));
            CefWebBrowserNavigateErrorEventArgs error = null;
            cweb.NavigateError += (sender, e) => error = e;
            WaitFor(() => _navigated.Count == 1);
            cweb.Navigate(missing);
            WaitFor(() => error != null);
            // The stub throws while reading the missing file, before it updates its main frame, so
            // Frame still holds the page loaded earlier; -6 is FileNotFound, which the stub gives
            // for a missing file.
            Assert.Equal(missing, error.UrlAddr);
            Assert.Equal(page, error.Frame);
            Assert.Equal(-6, error.StatusCode);
        }

        [Fact]
        public void LogFolderReceivesTheLogAndAMissingFolderIsIgnored()
        {
            var missing = Path.Combine(_folder, "missing.html");
            // The first folder exists and the second does not; the test expects the missing one to
            // be ignored, leaving the log in the temp folder, and expects that folder not to be
            // created.
            var cweb = new CefWebBrowser { LogFolder = Path.GetTempPath() };
            cweb.LogFolder = Path.Combine(_folder, "none");
            var errors = 0;
            cweb.NavigateError += (sender, e) => errors++;
            Host(cweb);
            cweb.Navigate(missing);
            WaitFor(() => errors == 1);
            // The log file is expected to be named Cefweb_ plus today's date as yyyyMMdd plus
            // .txt, and to contain the missing URL.
            Assert.Contains(missing, File.ReadAllText(Path.Combine(Path.GetTempPath(), "Cefweb_" + DateTime.Now.ToString("yyyyMMdd") + ".txt")));
            Assert.False(Directory.Exists(Path.Combine(_folder, "none")));
        }

        [Fact]
        public void GoBackAndGoForwardWalkThePagesLoaded()
        {
            var first = Page("first.html", "");
            var second = Page("second.html", "");
            var cweb = Host(new CefWebBrowser(first));
            WaitFor(() => _navigated.Count == 1);
            // In the stub, history holds first at index 0. After second it holds [first, second]
            // at index 1. GoBack reloads index 0 without trimming the list, so going forward stays
            // possible, and GoForward returns to index 1.
            Assert.False(cweb.CanGoBack);
            cweb.Navigate(second);
            WaitFor(() => _navigated.Count == 2);
            Assert.True(cweb.CanGoBack);
            Assert.False(cweb.CanGoForward);
            cweb.GoBack();
            WaitFor(() => _navigated.Count == 3);
            Assert.False(cweb.CanGoBack);
            Assert.True(cweb.CanGoForward);
            cweb.GoForward();
            WaitFor(() => _navigated.Count == 4);
            // Every history move still raises Navigated, so four loads give four entries.
            Assert.Equal(new[] { first, second, first, second }.Select(url => new Uri(url)), _navigated);
        }

        [Fact]
        public void InvokeScriptRunsThePagesFunction()
        {
            // The page's add sends '' + (2 + 3), which JavaScript makes the string "5", through a
            // bound object named TBWebView; that message is expected at NewMessage.
            var cweb = Host(new CefWebBrowser(Page("add.html", "<script>function add(a, b) { TBWebView.SendMessage('' + (a + b)); }</script>")));
            WaitFor(() => _navigated.Count == 1);
            cweb.InvokeScript("add", 2, 3);
            WaitFor(() => _messages.Count == 1);
            Assert.Equal("5", _messages[0]);
        }

        [Fact]
        public void PageScriptMessagesRaiseNewMessage()
        {
            // The script runs while the page loads, with no call from the host, and its message is
            // expected at NewMessage.
            Host(new CefWebBrowser(Page("message.html", "<script>TBWebView.SendMessage('hello host');</script>")));
            WaitFor(() => _messages.Count == 1);
            Assert.Equal("hello host", _messages[0]);
        }

        [Fact]
        public void DeviceListSetsTheStatusThatPageScriptReads()
        {
            var cweb = Host(new CefWebBrowser(Page("status.html", "<script>function status() { TBWebView.SendMessage('' + DeviceList.Status); }</script>")));
            WaitFor(() => _navigated.Count == 1);
            // Expects Status 1 for an object with a DeviceList member, and 0 for an array of such
            // objects and for an empty string. Each pass saves the message count first, so it
            // waits for its own reply.
            foreach (var deviceList in new[] { "{\"DeviceList\":[]}", "[{\"DeviceList\":1}]", "" })
            {
                var count = _messages.Count;
                cweb.DeviceList = deviceList;
                cweb.InvokeScript("status");
                WaitFor(() => _messages.Count > count);
            }
            Assert.Equal(new[] { "1", "0", "0" }, _messages);
        }

        [Fact]
        public void IsResizedGivesAControlSizedToZeroItsLastSize()
        {
            var cweb = Host(new CefWebBrowser());
            _form.Width += 100;
            // The inner browser is expected to match the outer control's size after the Form
            // grows.
            Assert.Equal(cweb.Size, cweb.Controls.OfType<ChromiumWebBrowser>().Single().Size);
            cweb.IsResized = true;
            cweb.Refresh();
            var size = cweb.Size;
            cweb.IsResized = false;
            // Undocked so that the width can be set directly; a docked control's size is laid out
            // by its parent.
            cweb.Dock = DockStyle.None;
            cweb.Width = 0;
            // With IsResized on, a control sized to zero is expected to get back the size recorded
            // at the earlier Refresh: the width after a Refresh, and the height at once.
            cweb.IsResized = true;
            cweb.Refresh();
            Assert.Equal(size, cweb.Size);
            cweb.Height = 0;
            Assert.Equal(size, cweb.Size);
        }

        [Fact]
        public void SettingsArePassedToTheBrowser()
        {
            var cweb = Host(new CefWebBrowser());
            var browser = cweb.Controls.OfType<ChromiumWebBrowser>().Single();
            var refreshed = 0;
            browser.Invalidated += (sender, e) => refreshed++;
            cweb.Name = "browser";
            cweb.EnableContextMenu = true;
            cweb.AllowDragAndDrop = true;
            // The stub has no ScrollBarsEnabled; across all of these settings, the inner browser
            // is expected to be invalidated exactly once.
            cweb.ScrollBarsEnabled = true;
            cweb.Visible = false;
            Assert.Equal("browser", browser.Name);
            Assert.True(browser.EnableContextMenu);
            Assert.True(browser.AllowDragAndDrop);
            Assert.False(browser.Visible);
            Assert.Equal(1, refreshed);
        }

        [Fact]
        public void DisposeEndsTheBrowserSubprocessesAndTheBrowser()
        {
            var subprocess = Path.Combine(_folder, "CefSharp.BrowserSubprocess");
            // Starts a process named like CefSharp's browser subprocess: a copy of sleep that runs
            // for 30 seconds.
            File.Copy("/bin/sleep", subprocess);
            var process = Process.Start(subprocess, "30");
            var other = Host(new CefWebBrowser());
            var cweb = Host(new CefWebBrowser());
            var browser = cweb.Controls.OfType<ChromiumWebBrowser>().Single();
            other.Dispose();
            // Disposing the first control is expected to leave the process running, and disposing
            // the second is expected to end it and dispose its inner browser.
            Assert.False(process.HasExited);
            cweb.Dispose();
            Assert.True(process.HasExited);
            Assert.True(browser.IsDisposed);
        }

        [Fact]
        public void NavigatedAndNavigatingSkipImagesBlankAndVoid()
        {
            var download = Page("download?file=image.png", "");
            var last = Page("last.html", "");
            var cweb = Host(new CefWebBrowser());
            var navigating = 0;
            cweb.Navigating += (sender, e) => navigating++;
            foreach (var url in new[] { Page("image.png", ""), "about:blank", "javascript:void(0);", download, last })
                cweb.Navigate(url);
            WaitFor(() => _navigated.Contains(new Uri(last)));
            Assert.Equal(new[] { new Uri(download), new Uri(last) }, _navigated);
            Assert.Equal(2, navigating);
            // An empty URL is expected to leave Url at the last page, checked at once without
            // waiting.
            cweb.Navigate("");
            Assert.Equal(new Uri(last), cweb.Url);
        }
    }
}
