/*
 * Checks that the media grabber form lists media links, whether they come from a /flv message or
 * from a video passing through the proxy, and that a chosen row can be downloaded. The constructor
 * looks up the grabber form and its list; rows are keyed by URL, and every list access goes
 * through OnUI.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace XDM.Tests
{
    [Collection("App")]
    public class MediaGrabberTests
    {
        App app;
        Form grabber;
        ListView rows;

        public MediaGrabberTests(App app)
        {
            this.app = app;
            grabber = App.Get<Form>(app.Window, "grabber");
            rows = App.Get<ListView>(grabber, "list");
        }

        [Fact]
        public void FlvLinksAreListedAndAChosenOneDownloads()
        {
            string first = app.Server.Url("/files/flv1.mp4"), second = app.Server.Url("/files/flv2.mp4");
            // Only flv1.mp4 gets content, a copy of clip.mp4; flv2.mp4 is listed but never
            // downloaded.
            app.Server.Files["flv1.mp4"] = app.Server.Files["clip.mp4"];
            // One /flv message can carry several link headers; it is answered with HTTP/1.0 200.
            Assert.StartsWith("HTTP/1.0 200 OK", App.Send("GET /flv HTTP/1.1\r\nlink: " + first + "\r\nlink: " + second + "\r\n\r\n"));
            App.WaitFor(() => app.OnUI(() => rows.Items.ContainsKey(first) && rows.Items.ContainsKey(second) && grabber.Visible));
            app.OnUI(() =>
            {
                // Clearing the selection first leaves only the first row selected when button1
                // starts the download.
                rows.SelectedItems.Clear();
                rows.Items[first].Selected = true;
            });
            app.Click(grabber, "button1");
            var item = app.WaitForStatus(first, "Finished");
            Assert.Equal("flv1.mp4", item.title);
            Assert.Equal(app.Server.Files["clip.mp4"], DownloadingTests.Saved(item));
        }

        [Fact]
        public void ProxiedVideoIsListedOnceWithItsSize()
        {
            string url = app.Server.Url("/files/clip.mp4");
            // The same video is fetched twice through the proxy; each answer must relay the 2048
            // zero bytes unchanged.
            for (int i = 0; i < 2; i++)
            {
                string answer = App.Send("GET " + url + " HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n");
                Assert.StartsWith("HTTP/1.1 200 OK", answer);
                Assert.EndsWith("\r\n\r\n" + new string('\0', 2048), answer);
            }
            App.WaitFor(() => app.OnUI(() => rows.Items.ContainsKey(url)));
            // Single fails if the two fetches produced two rows; 2048 bytes are shown as "2.0 KB".
            Assert.Equal(new[] { "clip.mp4", "video/mp4", "2.0 KB" },
                app.OnUI(() => rows.Items.Cast<ListViewItem>().Where(r => r.Name == url).Single().SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text).ToArray()));
        }
    }
}
