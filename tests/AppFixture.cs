/*
 * Starts the program inside the test process and drives it the way a user and a browser would. App
 * repeats Program.Main's setup with folders under a fresh temporary root, runs the main window on
 * its own STA thread and waits for it to be shown; its helpers run every control access on that
 * thread, find forms, fields and buttons by reflection, and poll until a state appears. TestServer
 * is the remote side, with one thread per connection. Parallel tests are off because all of them
 * share one window, the static Program.AppDir and port 9614.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using XDM;
using XDM.Gui;
using XDM.Net;
using XDM.Net.MediaGrabber;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace XDM.Tests
{
    /// <summary>
    /// The program as its start joins it: settings in a folder of the test's own, the main window
    /// with its grabber running on a UI thread and listening on 127.0.0.1:9614, and a web server.
    /// </summary>
    public class App
    {
        /// <summary>
        /// A new folder name for each test run, so files from an earlier run are never read.
        /// </summary>
        public static string Root = Path.Combine(Path.GetTempPath(), "xdm-tests-" + Guid.NewGuid());
        public XDMConfig Config;
        public MainWindow Window;
        public TestServer Server = new TestServer();

        public App()
        {
            // Set before anything else runs, so the password file and the other files kept there
            // land in the test folder.
            Program.AppDir = Directory.CreateDirectory(Path.Combine(Root, "app")).FullName;
            Config = new XDMConfig(Path.Combine(Program.AppDir, "xdm.cfg"));
            Config.Dest_dir = Directory.CreateDirectory(Path.Combine(Root, "Downloads")).FullName;
            Config.Temp_dir = Directory.CreateDirectory(Path.Combine(Root, "temp")).FullName;
            ServicePointManager.DefaultConnectionLimit = int.MaxValue;
            BrowserList.config = Config;
            BlockedSiteMgr.Load();
            var ready = new ManualResetEvent(false);
            // Window is assigned on this thread and read elsewhere only after Shown sets ready;
            // the assert fails the fixture if that takes more than 30 seconds.
            var ui = new Thread(() =>
            {
                Window = new MainWindow(Config, new MediaGrabberWindow(Config));
                Window.Shown += (s, e) => ready.Set();
                Application.Run(Window);
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.IsBackground = true;
            ui.Start();
            Assert.True(ready.WaitOne(30000));
        }

        public T OnUI<T>(Func<T> f)
        {
            // Invoke blocks until the delegate has run on the window's thread and hands back its
            // result as an object.
            return (T)Window.Invoke(f);
        }

        public void OnUI(Action a)
        {
            Window.Invoke(a);
        }

        /// <summary>
        /// Runs a click whose handler opens a modal box, without waiting for it.
        /// </summary>
        public void Later(Action a)
        {
            // Invoke would not return while a modal box's own message loop runs, so the test could
            // never answer it; BeginInvoke queues the action and returns at once.
            Window.BeginInvoke(a);
        }

        public static void WaitFor(Func<bool> done, int seconds = 20)
        {
            // Polls every 100 ms: with the default 20 seconds that is about 200 checks before the
            // assert reports a time-out.
            var end = DateTime.Now.AddSeconds(seconds);
            while (!done())
            {
                Assert.True(DateTime.Now < end, "timed out");
                Thread.Sleep(100);
            }
        }

        public List<T> Open<T>() where T : Form
        {
            // Only visible forms count, because a form closed by hiding, such as the media
            // grabber, stays in OpenForms.
            return OnUI(() => Application.OpenForms.OfType<T>().Where(f => f.Visible).ToList());
        }

        /// <summary>
        /// Waits for a form of type T that was not open before.
        /// </summary>
        public T WaitForNew<T>(List<T> before) where T : Form
        {
            T found = null;
            // Forms are told apart by reference, so before must be taken before the action that
            // opens the new one.
            WaitFor(() => (found = Open<T>().FirstOrDefault(f => !before.Contains(f))) != null);
            return found;
        }

        /// <summary>
        /// Answers the open message box with the button whose text holds answer.
        /// </summary>
        public string Answer(string answer)
        {
            string text = null;
            // Finding the box and clicking it happen in one call on the window thread, so the box
            // cannot close in between; the box's type is matched by name and its text read from
            // its msgbox_text field.
            WaitFor(() => OnUI(() =>
            {
                Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm" && f.Visible);
                if (box == null)
                {
                    return false;
                }
                text = Get<string>(box, "msgbox_text");
                // Mnemonic ampersands are removed before comparing, so "&Yes" matches "Yes"; First
                // throws when no button matches.
                Controls(box).OfType<Button>().First(b => b.Text.Replace("&", "") == answer).PerformClick();
                return true;
            }));
            return text;
        }

        static IEnumerable<Control> Controls(Control c)
        {
            return c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(Controls(x)));
        }

        public static T Get<T>(object o, string field)
        {
            // Walks up the base types because GetField on a derived type does not return private
            // fields declared in a base class.
            for (var t = o.GetType(); t != null; t = t.BaseType)
            {
                var f = t.GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (f != null)
                {
                    return (T)f.GetValue(o);
                }
            }
            throw new MissingFieldException(field);
        }

        /// <summary>
        /// Clicks a dialog's button or menu item, named as the dialog's field.
        /// </summary>
        public void Click(Form f, string field)
        {
            OnUI(() =>
            {
                // The field must hold a Button or a ToolStripItem; anything else fails the cast.
                object c = Get<object>(f, field);
                if (c is Button)
                {
                    ((Button)c).PerformClick();
                }
                else
                {
                    ((ToolStripItem)c).PerformClick();
                }
            });
        }

        public void ClickLater(Form f, string field)
        {
            Later(() => Click(f, field));
        }

        internal List<XDMDownloadListViewItem> Entries()
        {
            // Copied on the window thread, so the test reads a snapshot while the window goes on
            // changing the list.
            return OnUI(() => Get<List<XDMDownloadListViewItem>>(Window, "entries").ToList());
        }

        /// <summary>
        /// Waits for the list entry of the address to reach a status that starts with status.
        /// </summary>
        internal XDMDownloadListViewItem WaitForStatus(string url, string status)
        {
            XDMDownloadListViewItem item = null;
            // The last entry with the address is taken, so an address added again is judged by its
            // newest entry; the status matches by prefix and the wait is 30 seconds.
            WaitFor(() => (item = Entries().LastOrDefault(e => e.item.downloader.GetUrl() == url)) != null && item.status.StartsWith(status), 30);
            return item;
        }

        /// <summary>
        /// Hands a link to the program as the browser does and returns the dialog it opens.
        /// </summary>
        public NewDownloadWindow Link(string url, string lines = "")
        {
            var before = Open<NewDownloadWindow>();
            // The address rides in a link header; each extra line in lines must end in CRLF, and
            // the final empty line ends the headers.
            Assert.StartsWith("HTTP/1.1 200 OK", Send("GET /link HTTP/1.1\r\nlink: " + url + "\r\n" + lines + "\r\n"));
            return WaitForNew(before);
        }

        public string Text(Form f, string field)
        {
            return OnUI(() => Get<Control>(f, field).Text);
        }

        /// <summary>
        /// Sends raw lines to the program's port and returns all it answers.
        /// </summary>
        public static string Send(string request)
        {
            using (var c = new TcpClient("127.0.0.1", 9614))
            {
                // A stalled answer fails the read after 20 seconds instead of hanging; ReadToEnd
                // returns only when the program closes the connection.
                c.ReceiveTimeout = 20000;
                var s = c.GetStream();
                var b = Encoding.ASCII.GetBytes(request);
                s.Write(b, 0, b.Length);
                return new StreamReader(s, Encoding.ASCII).ReadToEnd();
            }
        }
    }

    [CollectionDefinition("App")]
    public class AppCollection : ICollectionFixture<App>
    {
    }

    /// <summary>
    /// A web server on 127.0.0.1 that also answers as an HTTP proxy: /files/NAME serves the
    /// file with ranges, /norange/NAME without, /auth/NAME asks for Basic u:p, /stall/NAME sends no
    /// body for a range past 0, /cd?... names a file only in Content-Disposition, /post echoes its
    /// body, and a /watch page holds two streams.
    /// </summary>
    public class TestServer
    {
        public int Port;
        public Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        /// <summary>
        /// Each request line and its headers joined by newlines; concurrent because every
        /// connection is served on its own thread.
        /// </summary>
        public ConcurrentQueue<string> Requests = new ConcurrentQueue<string>();
        /// <summary>
        /// Port 0 lets the system pick a free port, which is read back into Port once the listener
        /// has started.
        /// </summary>
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);

        /// <summary>
        /// A watch page with two streams, whose addresses end in the tag, and an object that is
        /// not a stream.
        /// </summary>
        public static string WatchPage(string tag)
        {
            // The unquoted key in {b: 1} is not valid JSON, the third object has no quality, and
            // the escaped slashes and quotes exercise string escapes; only the first two objects
            // are streams.
            return "<html><script>var a = {b: 1}; var player = {\"streams\": [" +
                "{\"url\": \"http:\\/\\/127.0.0.1\\/v\\/hd.mp4?" + tag + "\", \"type\": \"video\\/mp4\", \"quality\": \"hd720\"}," +
                "{\"url\": \"http:\\/\\/127.0.0.1\\/v\\/sd.webm?" + tag + "\", \"type\": \"video\\/webm; codecs=\\u0022vp8\\u0022\", \"quality\": \"medium\"}," +
                "{\"url\": \"http:\\/\\/127.0.0.1\\/v\\/x\", \"type\": \"video\\/mp4\"}]};</script></html>";
        }

        public TestServer()
        {
            // A fixed seed gives the same bytes on every run; a.zip is the first 5000 bytes of
            // big.bin.
            var random = new Random(1);
            Files["big.bin"] = new byte[1000003];
            random.NextBytes(Files["big.bin"]);
            Files["a.zip"] = Files["big.bin"].Take(5000).ToArray();
            Files["tiny.zip"] = new byte[] { 1, 2, 3 };
            Files["clip.mp4"] = new byte[2048];
            Files["page.html"] = Encoding.ASCII.GetBytes("hello page");
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            new Thread(() =>
            {
                while (true)
                {
                    var c = listener.AcceptTcpClient();
                    new Thread(() => Serve(c)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        public string Url(string path)
        {
            return "http://127.0.0.1:" + Port + path;
        }

        static string ReadLine(Stream s)
        {
            // Reads one byte at a time so nothing past the line end is taken from the stream;
            // carriage returns are dropped, and end of stream gives an empty line.
            var sb = new StringBuilder();
            int ch;
            while ((ch = s.ReadByte()) != -1 && ch != '\n')
            {
                if (ch != '\r') sb.Append((char)ch);
            }
            return sb.ToString();
        }

        void Serve(TcpClient c)
        {
            try
            {
                using (c)
                {
                    var s = c.GetStream();
                    while (true)
                    {
                        // Several requests are served on one connection until an empty first line,
                        // which is also what a closed stream yields.
                        string line = ReadLine(s);
                        if (line.Length == 0) return;
                        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        var all = new StringBuilder(line + "\n");
                        for (string h; (h = ReadLine(s)).Length > 0;)
                        {
                            all.Append(h + "\n");
                            headers[h.Substring(0, h.IndexOf(':'))] = h.Substring(h.IndexOf(':') + 1).Trim();
                        }
                        Requests.Enqueue(all.ToString());
                        byte[] body = new byte[headers.ContainsKey("Content-Length") ? int.Parse(headers["Content-Length"]) : 0];
                        for (int n = 0, r = 1; n < body.Length && r > 0; n += r) r = s.Read(body, n, body.Length - n);
                        // Resolving against the server's own base turns both an origin-form
                        // /files/a.zip and a proxy's absolute target into the same path and query.
                        Respond(s, line.Split(' ')[0], new Uri(new Uri(Url("/")), line.Split(' ')[1]).PathAndQuery, headers, body);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        void Respond(Stream s, string method, string path, Dictionary<string, string> headers, byte[] body)
        {
            string status = "200 OK", extra = "", type = "application/octet-stream";
            // For /files/a.zip the parts are "", "files" and "a.zip"; any other count, or an
            // unknown name, gives 404.
            string[] parts = path.Split('/');
            byte[] data;
            string range;
            if (method == "POST")
            {
                data = body;
            }
            else if (path.Contains("/watch"))
            {
                data = Encoding.UTF8.GetBytes(WatchPage(path.Substring(path.IndexOf('?') + 1)));
                type = "text/html";
            }
            else if (path.StartsWith("/cd"))
            {
                data = Files["big.bin"];
                extra = "Content-Disposition: attachment; filename=\"report.zip\"\r\n";
            }
            else if (parts.Length != 3 || !Files.TryGetValue(parts[2], out data))
            {
                Write(s, "404 Not Found", "text/plain", "", new byte[0]);
                return;
            }
            else if (parts[1] == "auth" && !(headers.TryGetValue("Authorization", out range) && range == "Basic dTpw"))
            {
                Write(s, "401 Unauthorized", "text/plain", "WWW-Authenticate: Basic realm=\"t\"\r\n", new byte[0]);
                return;
            }
            headers.TryGetValue("Range", out range);
            if (path.EndsWith(".mp4")) type = "video/mp4";
            if (path.EndsWith(".html")) type = "text/html";
            if (range != null && parts[1] != "norange")
            {
                // Only open-ended ranges are read: bytes=100- gives from 100, and for big.bin the
                // answer is 206 with bytes 100-1000002/1000003 and a body of 999903 bytes.
                long from = long.Parse(range.Substring(6).TrimEnd('-'));
                status = "206 Partial Content";
                extra = "Content-Range: bytes " + from + "-" + (data.Length - 1) + "/" + data.Length + "\r\n";
                if (parts[1] == "stall" && from > 0)
                {
                    // Sends the headers with a Content-Length but no body, then holds the
                    // connection for 60 seconds.
                    Write(s, status, type, extra + "Content-Length: " + (data.Length - from) + "\r\n", null);
                    Thread.Sleep(60000);
                }
                data = data.Skip((int)from).ToArray();
            }
            // A HEAD answer passes no data but still passes the length, so it gets the same
            // Content-Length a GET would.
            Write(s, status, type, extra, method == "HEAD" ? null : data, data.Length);
        }

        static void Write(Stream s, string status, string type, string extra, byte[] data, long length = -1)
        {
            var head = "HTTP/1.1 " + status + "\r\nContent-Type: " + type + "\r\n" + extra;
            // The header comes from length when it is given and from data otherwise; the stall
            // answer passes neither, because its length is already in extra.
            if (length >= 0 || data != null) head += "Content-Length: " + (length >= 0 ? length : data.Length) + "\r\n";
            var b = Encoding.ASCII.GetBytes(head + "\r\n");
            s.Write(b, 0, b.Length);
            if (data != null) s.Write(data, 0, data.Length);
            s.Flush();
        }
    }
}
