/*
 * Works the new-download dialog's buttons, menu items and the message boxes they raise, and checks
 * the list entries, queue, blocked list and grabber rows that result. ClickLater starts a click
 * that raises a message box; Answer then presses the named button and returns the message text,
 * which the tests compare. Config and environment changes are undone in a finally block.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using XDM.Gui;
using XDM.Net;
using XDM.Net.Interceptor;
using Xunit;

namespace XDM.Tests
{
    [Collection("App")]
    public class NewDownloadDialogTests
    {
        App app;

        public NewDownloadDialogTests(App app)
        {
            this.app = app;
        }

        void SetText(Form f, string field, string text)
        {
            // Text boxes are set on the UI thread because they belong to the form.
            app.OnUI(() => App.Get<TextBox>(f, field).Text = text);
        }

        [Fact]
        public void DownloadLaterQueuesAndYesStartsTheQueue()
        {
            app.Server.Files["later.zip"] = app.Server.Files["a.zip"];
            string url = app.Server.Url("/files/later.zip");
            app.ClickLater(app.Link(url), "downloadLaterToolStripMenuItem");
            // Answering No leaves the download waiting in the queue; the pause that follows shows
            // that no request for it reaches the server.
            Assert.Equal("Add to Download Queue?", app.Answer("No"));
            var queued = app.WaitForStatus(url, "Waiting");
            Assert.True(queued.item.queued);
            System.Threading.Thread.Sleep(500);
            Assert.DoesNotContain(app.Server.Requests, r => r.Contains("/files/later.zip"));

            app.ClickLater(app.Link(app.Server.Url("/files/tiny.zip")), "downloadLaterToolStripMenuItem");
            // Answering Yes starts the queue, which finishes the earlier queued download and
            // clears its queued flag.
            app.Answer("Yes");
            Assert.Equal(app.Server.Files["a.zip"], DownloadingTests.Saved(app.WaitForStatus(url, "Finished")));
            Assert.False(queued.item.queued);
        }

        [Fact]
        public void HiddenDownloadIsListedOnlyWhereShowHiddenIsSet()
        {
            string url = app.Server.Url("/files/tiny.zip");
            var dlg = app.Link(url);
            // This menu item marks the download hidden, so its entry is kept out of the main list.
            app.Click(dlg, "toolStripMenuItem1");
            app.Click(dlg, "button3");
            var hidden = app.WaitForStatus(url, "Finished");
            Assert.True(hidden.item.hidden);
            var list = App.Get<ListView>(app.Window, "list");
            Assert.False(app.OnUI(() => list.Items.Contains(hidden)));

            app.Config.showHidden = true;
            try
            {
                // With showHidden set, the newest entry appears in the list.
                app.OnUI(() => app.Window.DownloadNow(url, "shown.zip", app.Config.Dest_dir, null, null, new DownloadInterceptInfo(), true));
                Assert.True(app.OnUI(() => list.Items.Contains(app.Entries().Last())));
            }
            finally
            {
                app.Config.showHidden = false;
            }
        }

        [Fact]
        public void BlockedAddressOpensNoDialogAlsoAfterARestart()
        {
            string blocked = "http://localhost:" + app.Server.Port + "/files/a.zip";
            var dlg = app.Link(blocked);
            app.ClickLater(dlg, "dontCaptureDownloadsFromThisAddressToolStripMenuItem");
            Assert.Contains("'localhost'", app.Answer("Yes"));
            App.WaitFor(() => !app.OnUI(() => dlg.Visible));
            try
            {
                // Reloading the saved list stands in for a restart: the entry has to survive a
                // save and a load.
                BlockedSiteMgr.Load();
                Assert.Contains("localhost", BlockedSiteMgr.Blist);
                App.Send("GET /link HTTP/1.1\r\nlink: " + blocked + "\r\n\r\n");
                app.Click(app.Link(app.Server.Url("/files/a.zip")), "button11");
                Assert.DoesNotContain(app.Open<NewDownloadWindow>(), f => app.Text(f, "textBox1").Contains("localhost"));
            }
            finally
            {
                BlockedSiteMgr.Blist.Remove("localhost");
                // Saving after the removal keeps localhost out of the stored list as well.
                BlockedSiteMgr.Save();
            }
        }

        [Fact]
        public void IgnoreClosesTheDialogWithoutDownloading()
        {
            int count = app.Entries().Count;
            var dlg = app.Link(app.Server.Url("/files/ignored.zip"));
            app.ClickLater(dlg, "button2");
            // Ignore asks whether to block the host; answering No closes the dialog and adds
            // neither a list entry nor a blocked host.
            Assert.Contains("'127.0.0.1'", app.Answer("No"));
            App.WaitFor(() => app.OnUI(() => dlg.IsDisposed));
            Assert.Equal(count, app.Entries().Count);
            Assert.DoesNotContain(BlockedSiteMgr.Blist, h => h == "127.0.0.1");
        }

        [Fact]
        public void WatchPagesListTheirStreamsInTheGrabber()
        {
            var rows = App.Get<ListView>(App.Get<Form>(app.Window, "grabber"), "list");
            Environment.SetEnvironmentVariable("http_proxy", app.Server.Url("/"));
            app.Config.useSystemProxy = true;
            try
            {
                var dlg = app.Link(app.Server.Url("/files/a.zip"));
                SetText(dlg, "textBox1", "http://www.youtube.com/watch?v=1");
                app.Click(dlg, "button3");
                App.WaitFor(() => app.OnUI(() => rows.Items.ContainsKey("http://127.0.0.1/v/sd.webm?v=1")));
                var hd = app.OnUI(() => rows.Items["http://127.0.0.1/v/hd.mp4?v=1"]);
                // Each stream row shows its file name, type and quality, and its tag holds the
                // watch page as referer.
                Assert.Equal(new[] { "hd.mp4", "video/mp4", "hd720" }, app.OnUI(() => hd.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text).ToArray()));
                Assert.Equal("http://www.youtube.com/watch?v=1", ((DownloadInterceptInfo)hd.Tag).referer);

                // The same from the browser: a link, and the page itself through the proxy.
                App.Send("GET /link HTTP/1.1\r\nlink: http://www.youtube.com/watch?v=2\r\n\r\n");
                Assert.Contains("hd.mp4?v=3", App.Send("GET http://www.youtube.com/watch?v=3 HTTP/1.1\r\nHost: www.youtube.com\r\n\r\n"));
                App.WaitFor(() => app.OnUI(() => rows.Items.ContainsKey("http://127.0.0.1/v/sd.webm?v=2") && rows.Items.ContainsKey("http://127.0.0.1/v/sd.webm?v=3")));
            }
            finally
            {
                app.Config.useSystemProxy = false;
                Environment.SetEnvironmentVariable("http_proxy", null);
            }
        }

        [Fact]
        public void AddressAndNameAreChecked()
        {
            var dlg = app.Link(app.Server.Url("/files/a.zip"));
            SetText(dlg, "textBox1", "");
            app.ClickLater(dlg, "button3");
            Assert.Equal("Address can not be empty!", app.Answer("OK"));
            SetText(dlg, "textBox1", "mailto:someone@localhost");
            app.ClickLater(dlg, "button3");
            Assert.Equal("Protocol mailto is currently not supported", app.Answer("OK"));
            SetText(dlg, "textBox1", app.Server.Url("/files/a.zip"));
            SetText(dlg, "textBox2", "");
            app.ClickLater(dlg, "button3");
            Assert.Equal("File name can not be empty", app.Answer("OK"));

            string bare = "127.0.0.1:" + app.Server.Port + "/files/tiny.zip";
            SetText(dlg, "textBox1", bare);
            app.Click(dlg, "button3");
            var item = app.WaitForStatus("http://" + bare, "Finished");
            Assert.Equal("127.0.0.1_" + app.Server.Port + "_files_tiny.zip", item.title);
            Assert.Equal(app.Server.Files["tiny.zip"], DownloadingTests.Saved(item));
        }
    }
}
