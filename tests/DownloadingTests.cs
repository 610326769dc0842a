/*
 * Runs downloads end to end against the test server, then checks the saved bytes and the Range
 * headers the server logged. Download and DownloadNow start a download through the main window on
 * the UI thread, skipping the dialog, and WaitForStatus waits until that URL's list entry reaches
 * the given status. RangesAsked reads the server's request log, so the counts it gives include
 * every GET for the path made so far. Files are copied under new names so that each test counts
 * only its own requests. Config values a test changes are restored in a finally block.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using XDM.Gui;
using XDM.Net;
using XDM.Net.Http;
using XDM.Net.Interceptor;
using Xunit;

namespace XDM.Tests
{
    [Collection("App")]
    public class DownloadingTests
    {
        App app;

        public DownloadingTests(App app)
        {
            this.app = app;
        }

        internal static byte[] Saved(XDMDownloadListViewItem item)
        {
            // Reads the file from the directory and name the downloader reports, which can differ
            // from the name requested (see twice_1.zip below).
            return File.ReadAllBytes(Path.Combine(item.item.downloader.GetDestdir(), item.item.downloader.GetFileName()));
        }

        string[] RangesAsked(string path)
        {
            // Gives one entry per GET for the path: that request's Range header line, or null when
            // it sent none.
            return app.Server.Requests.Where(r => r.StartsWith("GET " + path + " ")).
                Select(r => r.Split('\n').FirstOrDefault(h => h.StartsWith("Range: "))).ToArray();
        }

        void DownloadNow(string url, string name)
        {
            // Runs on the UI thread because the main window is a form.
            app.OnUI(() => app.Window.DownloadNow(url, name, app.Config.Dest_dir, null, null, new DownloadInterceptInfo(), false));
        }

        XDMDownloadListViewItem Download(string path, string name)
        {
            string url = app.Server.Url(path);
            DownloadNow(url, name);
            return app.WaitForStatus(url, "Finished");
        }

        [Fact]
        public void DialogDownloadFetchesRangesInParallel()
        {
            // A copy under its own name keeps this test's requests apart from other tests that
            // fetch big.bin.
            app.Server.Files["ranged.bin"] = app.Server.Files["big.bin"];
            string url = app.Server.Url("/files/ranged.bin");
            app.Click(app.Link(url), "button3");
            var item = app.WaitForStatus(url, "Finished");
            Assert.Equal(app.Server.Files["big.bin"], Saved(item));
            Assert.Equal("ranged.bin", item.title);
            // 1000003 bytes in maxConn (8) ranges of 125000, the last one 125003 long.
            Assert.Equal(new[] { "Range: bytes=0-", "Range: bytes=0-", "Range: bytes=125000-", "Range: bytes=875000-" },
                RangesAsked("/files/ranged.bin").Where(r => r == "Range: bytes=0-" || r.EndsWith("=125000-") || r.EndsWith("=875000-")).OrderBy(r => r, System.StringComparer.Ordinal).ToArray());
            // Eight pieces starting at 0, 125000, … 875000, plus one more request from 0, make 9
            // GETs, which is why "bytes=0-" appears twice above.
            Assert.Equal(9, RangesAsked("/files/ranged.bin").Length);
        }

        [Fact]
        public void RangePastTwoGigabytesIsAskedFromItsStart()
        {
            string url = app.Server.Url("/files/a.zip");
            // 3000000000 is larger than int.MaxValue (2147483647), so the offset in the Range
            // header must be written from a long without overflowing.
            new HelperConnection(app.Config, 3000000000L, 10, url, null, new Connection(), "a.zip",
                app.Config.timeOut, new DownloadInterceptInfo(), null, false).Run();
            Assert.Contains("Range: bytes=3000000000-", RangesAsked("/files/a.zip"));

            // The same range asked by a browser through the proxy.
            App.Send("GET " + app.Server.Url("/files/page.html") + " HTTP/1.1\r\nHost: 127.0.0.1\r\nRange: bytes=3000000000-\r\n\r\n");
            Assert.Contains("Range: bytes=3000000000-", RangesAsked("/files/page.html"));
        }

        [Fact]
        public void FileShorterThanMaxConnGetsOneRangePerByte()
        {
            // The expected list fits a three-byte file: a request from 0, then one piece starting
            // at each of bytes 0, 1 and 2.
            app.Server.Files["short.zip"] = app.Server.Files["tiny.zip"];
            Assert.Equal(app.Server.Files["tiny.zip"], Saved(Download("/files/short.zip", "short.zip")));
            Assert.Equal(new[] { "Range: bytes=0-", "Range: bytes=0-", "Range: bytes=1-", "Range: bytes=2-" }, RangesAsked("/files/short.zip").OrderBy(r => r).ToArray());
        }

        [Fact]
        public void ServerIgnoringRangeSendsTheWholeFile()
        {
            // Under /norange/ the server ignores Range, so the whole file arrives in the first
            // answer and no piece requests follow; only a single GET is logged.
            Assert.Equal(app.Server.Files["big.bin"], Saved(Download("/norange/big.bin", "whole.bin")));
            Assert.Single(RangesAsked("/norange/big.bin"));
        }

        [Fact]
        public void MissingFileAndUnreachableHostFail()
        {
            // Binding to port 0 gets a free port, and stopping the listener leaves nothing
            // listening there, so connecting to that address is refused.
            var closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            string unreachable = "http://127.0.0.1:" + ((IPEndPoint)closed.LocalEndpoint).Port + "/a.zip";
            closed.Stop();
            foreach (string url in new[] { app.Server.Url("/files/none.zip"), unreachable })
            {
                DownloadNow(url, "none.zip");
                app.WaitForStatus(url, "Failed");
            }
        }

        [Fact]
        public void RangeWithNoDataFailsTheDownload()
        {
            int timeOut = app.Config.timeOut;
            // /stall/ sends no data, and the 1.5 s timeout makes the download fail quickly.
            app.Config.timeOut = 1500;
            try
            {
                string url = app.Server.Url("/stall/a.zip");
                DownloadNow(url, "stall.zip");
                app.WaitForStatus(url, "Failed");
            }
            finally
            {
                app.Config.timeOut = timeOut;
            }
        }

        [Fact]
        public void CredentialsFromTheDialogAreSentAndKeptForTheHost()
        {
            app.Server.Files["auth.zip"] = app.Server.Files["a.zip"];
            string url = app.Server.Url("/auth/auth.zip");
            var dlg = app.Link(url);
            var before = app.Open<AuthDlg>();
            // ClickLater is used because the credentials dialog has to be found and filled in
            // while it is open.
            app.ClickLater(dlg, "enterCredentialsToolStripMenuItem");
            var auth = app.WaitForNew(before);
            app.OnUI(() =>
            {
                App.Get<TextBox>(auth, "textBox1").Text = "u";
                App.Get<TextBox>(auth, "textBox2").Text = "p";
            });
            app.Click(auth, "button1");
            app.Click(dlg, "button3");
            Assert.Equal(app.Server.Files["a.zip"], Saved(app.WaitForStatus(url, "Finished")));

            // A new dialog for a URL on the same host comes with the user name and password
            // entered earlier.
            var next = app.Link(app.Server.Url("/auth/next.zip"));
            Assert.Equal("u", App.Get<string>(next, "user"));
            Assert.Equal("p", App.Get<string>(next, "pass"));
            app.Click(next, "button11");
        }

        [Fact]
        public void ServerAskingForCredentialsOpensTheCredentialsDialog()
        {
            // No credentials are given up front; the server's request for them opens a credentials
            // dialog for host 127.0.0.1.
            app.Server.Files["asked.zip"] = app.Server.Files["a.zip"];
            string url = app.Server.Url("/auth/asked.zip");
            var before = app.Open<AuthDlg>();
            DownloadNow(url, "asked.zip");
            var auth = app.WaitForNew(before);
            Assert.Equal("127.0.0.1", auth.host);
            app.OnUI(() =>
            {
                App.Get<TextBox>(auth, "textBox1").Text = "u";
                App.Get<TextBox>(auth, "textBox2").Text = "p";
            });
            app.Click(auth, "button1");
            Assert.Equal(app.Server.Files["a.zip"], Saved(app.WaitForStatus(url, "Finished")));
        }

        [Fact]
        public void FinishedDownloadIsScanned()
        {
            string script = Path.Combine(App.Root, "scan.sh");
            string report = Path.Combine(App.Root, "scanned.txt");
            // The script writes its first argument into the report file, and that argument is
            // expected to be the full path of the saved file.
            File.WriteAllText(script, "echo \"$1\" > '" + report + "'\n");
            app.Config.ScanPath = "/bin/sh";
            app.Config.ScanArg = script;
            try
            {
                var item = Download("/files/a.zip", "scan.zip");
                // The report is written after the download finishes, so the test waits until the
                // file has content.
                App.WaitFor(() => File.Exists(report) && File.ReadAllText(report).Length > 0);
                Assert.Equal(Path.Combine(app.Config.Dest_dir, "scan.zip"), File.ReadAllText(report).Trim());
            }
            finally
            {
                app.Config.ScanPath = null;
            }
        }

        [Fact]
        public void SecondDownloadOfTheSameNameTakesAFreeName()
        {
            // With the duplicate action in force at this point, a second download named twice.zip
            // is saved as twice_1.zip, and the first file keeps its bytes.
            Download("/files/a.zip", "twice.zip");
            var second = Download("/files/tiny.zip", "twice.zip");
            Assert.Equal("twice_1.zip", second.title);
            Assert.Equal(app.Server.Files["tiny.zip"], Saved(second));
            Assert.Equal(app.Server.Files["a.zip"], File.ReadAllBytes(Path.Combine(app.Config.Dest_dir, "twice.zip")));

            // With OVERWRITE, the third download reuses twice.zip and replaces its contents.
            app.Config.dupAction = XDMConfig.OVERWRITE;
            try
            {
                var third = Download("/files/tiny.zip", "twice.zip");
                Assert.Equal("twice.zip", third.title);
                Assert.Equal(app.Server.Files["tiny.zip"], Saved(third));
            }
            finally
            {
                app.Config.dupAction = XDMConfig.PROMPT;
            }
        }
    }
}
