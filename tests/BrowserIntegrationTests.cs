/*
 * Drives the running application with raw HTTP text sent to its local listener, then checks what
 * shows up in the new-download dialog or in the answer that comes back. A download request opens a
 * dialog filled from the headers the browser sent, and a proxied download is answered 204. Other
 * answers, CONNECT tunnels and blocked hosts are relayed to the caller. Every test here that opens
 * a dialog dismisses it with button11 before it ends, and tests that change the timeout or the
 * blocked list put them back in a finally block.
 */
using System.Collections;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using XDM.Gui;
using XDM.Net;
using XDM.Net.YouTube;
using Xunit;

namespace XDM.Tests
{
    /// <summary>
    /// Being in the xUnit "App" collection gives each test the single shared App fixture through
    /// the constructor, and keeps these tests from running in parallel with the others in that
    /// collection.
    /// </summary>
    [Collection("App")]
    public class BrowserIntegrationTests
    {
        App app;

        public BrowserIntegrationTests(App app)
        {
            this.app = app;
        }

        /// <summary>
        /// Builds a proxy-style request whose request line carries the absolute URL; each entry in
        /// lines must end in \r\n itself, or it runs into the blank line that closes the headers.
        /// </summary>
        static string Get(string url, string lines = "")
        {
            return App.Send("GET " + url + " HTTP/1.1\r\nHost: 127.0.0.1\r\n" + lines + "\r\n");
        }

        [Fact]
        public void LinkOpensTheDialogWithWhatTheBrowserSent()
        {
            string url = app.Server.Url("/files/a.zip");
            // Header names come in lower case; the checks below show that the values are kept as
            // sent and that the single cookie "k=v" becomes a one-element list.
            var dlg = app.Link(url, "cookie: k=v\r\nreferer: http://ref/\r\nuser-agent: UA\r\n");
            Assert.Equal(url, app.Text(dlg, "textBox1"));
            var info = dlg.interceptInfo;
            // The file name field is filled from the last path segment of the URL, "a.zip".
            Assert.Equal("a.zip", app.Text(dlg, "textBox2"));
            Assert.Equal("http://ref/", info.referer);
            Assert.Equal("UA", info.ua);
            Assert.Equal(new ArrayList { "k=v" }, info.cookies);
            app.Click(dlg, "button11");
        }

        [Fact]
        public void ParamOpensTheDialog()
        {
            string url = app.Server.Url("/files/a.zip");
            // The dialogs already open are recorded before the request is sent, so WaitForNew can
            // pick out the one this request opens.
            var before = app.Open<NewDownloadWindow>();
            // A PARAM message uses "name:value" lines with no space after the colon and ends with
            // an empty line.
            App.Send("PARAM\r\nurl:" + url + "\r\nreferer:http://ref/\r\ncookies:k=v\r\n\r\n");
            var dlg = app.WaitForNew(before);
            Assert.Equal(url, app.Text(dlg, "textBox1"));
            var info = dlg.interceptInfo;
            Assert.Equal("http://ref/", info.referer);
            Assert.Equal(new ArrayList { "k=v" }, info.cookies);
            app.Click(dlg, "button11");
        }

        [Fact]
        public void ProxiedDownloadIsTakenFromTheBrowser()
        {
            string url = app.Server.Url("/files/a.zip");
            var before = app.Open<NewDownloadWindow>();
            // A proxied GET for a download is answered with 204 rather than with the file, and the
            // dialog takes its user agent and cookie from this request's headers.
            Assert.StartsWith("HTTP/1.1 204 No Content", Get(url, "User-Agent: UA\r\nCookie: k=v\r\n"));
            var dlg = app.WaitForNew(before);
            Assert.Equal(url, app.Text(dlg, "textBox1"));
            var info = dlg.interceptInfo;
            Assert.Equal("UA", info.ua);
            Assert.Equal(new ArrayList { "k=v" }, info.cookies);
            app.Click(dlg, "button11");
        }

        [Fact]
        public void ContentDispositionNameIsMatched()
        {
            var before = app.Open<NewDownloadWindow>();
            // Only the 204 and the appearance of a new dialog are checked here; the dialog's
            // fields are not.
            Assert.StartsWith("HTTP/1.1 204 No Content", Get(app.Server.Url("/cd?id=1")));
            app.Click(app.WaitForNew(before), "button11");
        }

        [Fact]
        public void OtherAnswersAreRelayed()
        {
            // A page that is not taken as a download is passed back unchanged, headers and body
            // included.
            string page = Get(app.Server.Url("/files/page.html"));
            Assert.StartsWith("HTTP/1.1 200 OK", page);
            Assert.Contains("Content-Type: text/html", page);
            Assert.EndsWith("\r\n\r\nhello page", page);

            // A HEAD answer must end right after its blank header line, with no body.
            string head = App.Send("HEAD " + app.Server.Url("/files/page.html") + " HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n");
            Assert.StartsWith("HTTP/1.1 200 OK", head);
            Assert.EndsWith("\r\n\r\n", head);

            string postHead = "POST " + app.Server.Url("/post") + " HTTP/1.1\r\nHost: 127.0.0.1\r\nContent-Type: text/plain\r\n";
            // A Content-Length of 9 covers exactly the nine bytes of "name=post", which the test
            // server sends back as the body.
            string post = App.Send(postHead + "Content-Length: 9\r\n\r\nname=post");
            Assert.StartsWith("HTTP/1.1 200 OK", post);
            Assert.EndsWith("\r\n\r\nname=post", post);

            // An empty body, and a body with no length that is longer than one 8 KB read.
            Assert.StartsWith("HTTP/1.1 200 OK", App.Send(postHead + "Content-Length: 0\r\n\r\n"));
            // 20000 bytes need at least three 8192-byte reads, so with no Content-Length the relay
            // has to keep reading past the first read.
            string body = new string('x', 20000);
            Assert.EndsWith("\r\n\r\n" + body, App.Send(postHead + "\r\n" + body));
        }

        [Fact]
        public void PostBodyCutShortEndsTheRequest()
        {
            int timeOut = app.Config.timeOut;
            // A 1.5 s timeout makes the stalled body give up quickly; the finally block restores
            // the value because the config is shared with every other test.
            app.Config.timeOut = 1500;
            try
            {
                using (var c = new TcpClient("127.0.0.1", 9614))
                {
                    // The header promises 100 bytes, but only the 9 bytes of "name=post" follow.
                    var b = Encoding.ASCII.GetBytes("POST " + app.Server.Url("/post") + " HTTP/1.1\r\nHost: 127.0.0.1\r\nContent-Length: 100\r\n\r\nname=post");
                    c.GetStream().Write(b, 0, b.Length);
                    // Closing the sending side lets the application reach end of stream while it
                    // still expects 91 more bytes.
                    c.Client.Shutdown(SocketShutdown.Send);
                    // Poll takes microseconds, so the test waits up to 20 s for the 502 answer.
                    Assert.True(c.Client.Poll(20000000, SelectMode.SelectRead), "no answer");
                    Assert.StartsWith("HTTP/1.1 502 Bad Gateway", new StreamReader(c.GetStream(), Encoding.ASCII).ReadToEnd());
                }
            }
            finally
            {
                app.Config.timeOut = timeOut;
            }
        }

        [Fact]
        public void ConnectRelaysBothWays()
        {
            // A raw TcpClient is used because the tunnel needs the same connection to stay open
            // for a second request after the CONNECT.
            using (var c = new TcpClient("127.0.0.1", 9614))
            {
                var s = c.GetStream();
                s.ReadTimeout = 10000;
                var b = Encoding.ASCII.GetBytes("CONNECT 127.0.0.1:" + app.Server.Port + " HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n");
                s.Write(b, 0, b.Length);
                var r = new StreamReader(s, Encoding.ASCII);
                Assert.Equal("HTTP/1.0 200 OK", r.ReadLine());
                // Skips the remaining header lines up to the empty line that ends them.
                while (r.ReadLine().Length > 0) { }
                // Once the tunnel is set up, the request is written in origin form, with only the
                // path, and it reaches the test server unchanged.
                b = Encoding.ASCII.GetBytes("GET /files/page.html HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n");
                s.Write(b, 0, b.Length);
                Assert.Equal("HTTP/1.1 200 OK", r.ReadLine());
                while (r.ReadLine().Length > 0) { }
                var body = new char[10];
                // ReadBlock keeps reading until all 10 chars of "hello page" have arrived or the
                // stream ends.
                r.ReadBlock(body, 0, 10);
                Assert.Equal("hello page", new string(body));
            }
        }

        [Fact]
        public void BlockedHostIsNotCaptured()
        {
            BlockedSiteMgr.Blist.Add("127.0.0.1");
            try
            {
                Assert.StartsWith("HTTP/1.1 200 OK", Get(app.Server.Url("/files/tiny.zip")));
                App.Send("GET /link HTTP/1.1\r\nlink: " + app.Server.Url("/files/a.zip") + "\r\n\r\n");
                // A link to the same file through localhost, which is not blocked, opens a dialog.
                // The check after it then expects no open dialog whose address holds 127.0.0.1.
                var dlg = app.Link("http://localhost:" + app.Server.Port + "/files/a.zip");
                Assert.DoesNotContain(app.Open<NewDownloadWindow>(), f => app.Text(f, "textBox1").Contains("127.0.0.1"));
                app.Click(dlg, "button11");
            }
            finally
            {
                BlockedSiteMgr.Blist.Remove("127.0.0.1");
            }
        }

        [Fact]
        public void JSONParserListsEachStreamOfThePage()
        {
            // The watch page is built with the token "t", which shows up as the query of each
            // stream URL; the two streams are expected in page order, hd720 mp4 first and then
            // webm.
            ArrayList found = new JSONParser().List(new MemoryStream(Encoding.UTF8.GetBytes(TestServer.WatchPage("t"))));
            var streams = found.Cast<YouTubeVideoInfo>().ToList();
            Assert.Equal(2, streams.Count);
            Assert.Equal("http://127.0.0.1/v/hd.mp4?t", streams[0].url);
            Assert.Equal("video/mp4", streams[0].type);
            Assert.Equal("hd720", streams[0].quality);
            Assert.Equal("video/webm; codecs=\"vp8\"", streams[1].type);
            Assert.Equal("medium", streams[1].quality);
        }
    }
}
