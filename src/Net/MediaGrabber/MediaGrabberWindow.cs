/*
 * Collects the media addresses that captures report as rows, and starts downloads of the chosen
 * rows through the download manager. MediaCaptured may be called from any thread: it builds the
 * request details at once and queues the row onto the window's thread with BeginInvoke, where a
 * row whose address is already listed is skipped. ShowGrabber and ShowNotification also go through
 * BeginInvoke, and a user close only hides the form, so rows stay listed between showings.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using XDM.Net.Interceptor;

namespace XDM.Net.MediaGrabber
{
    /// <summary>
    /// Lists the media that the browser integration captures, one row an address; a double-click
    /// or DOWNLOAD downloads the chosen rows. Closing it only hides it.
    /// </summary>
    public class MediaGrabberWindow : Form, IMediaGrabber
    {
        /// <summary>
        /// The constructor leaves this null, so it must be assigned before a row is downloaded or
        /// the click handler fails.
        /// </summary>
        public IDownloadManager mgr;
        XDMConfig config;
        ListView list = new ListView();
        Button button1 = new Button();

        public MediaGrabberWindow(XDMConfig config)
        {
            this.config = config;
            this.Text = "Media Grabber";
            this.ClientSize = new Size(500, 300);
            this.BackColor = Color.FromArgb(40, 40, 40);
            list.View = View.Details;
            list.FullRowSelect = true;
            list.Dock = DockStyle.Fill;
            list.BackColor = Color.FromArgb(40, 40, 40);
            list.ForeColor = Color.White;
            list.Columns.Add("Name", 250);
            list.Columns.Add("Type", 130);
            list.Columns.Add("Size", 100);
            list.DoubleClick += new EventHandler(this.button1_Click);
            button1.Text = "DOWNLOAD";
            button1.Dock = DockStyle.Bottom;
            button1.Height = 40;
            button1.FlatStyle = FlatStyle.Flat;
            button1.FlatAppearance.BorderSize = 0;
            button1.ForeColor = Color.White;
            button1.FlatAppearance.MouseOverBackColor = Color.FromArgb(51, 181, 229);
            button1.Click += new EventHandler(this.button1_Click);
            this.Controls.Add(list);
            this.Controls.Add(button1);
            // Captures arrive on the interceptor's threads before the window is first shown.
            this.CreateHandle();
        }

        public void MediaCaptured(string file, string url, string type, string size, string referer, string user_agent, ArrayList cookies, bool playlist)
        {
            DownloadInterceptInfo info = new DownloadInterceptInfo();
            info.url = url;
            info.referer = referer;
            info.ua = user_agent;
            info.cookies = cookies;
            // The details are built before the hop to the window thread, so the queued delegate
            // only touches the list; the check and the add run together on that thread, so two
            // captures of one address cannot both add a row.
            this.BeginInvoke((MethodInvoker)delegate
            {
                if (!list.Items.ContainsKey(url))
                {
                    // The address is the row's key for the duplicate check, file is the text shown
                    // under Name, and -1 means no image.
                    ListViewItem item = list.Items.Add(url, file, -1);
                    item.SubItems.Add(type);
                    item.SubItems.Add(size);
                    item.Tag = info;
                }
            });
        }

        public void MediaCaptured(string file, string v_url, string a_url, string type, string size, string referer, string user_agent, ArrayList cookies)
        {
            // Lists the capture under the video address alone, with the same columns.
            MediaCaptured(file, v_url, type, size, referer, user_agent, cookies, false);
        }

        public void MediaCaptured(string file, string url, string type, string size, string referer, string user_agent, ArrayList cookies, byte[] data)
        {
            MediaCaptured(file, url, type, size, referer, user_agent, cookies, false);
        }

        public void ShowGrabber()
        {
            this.BeginInvoke((MethodInvoker)delegate
            {
                this.Show();
                this.Activate();
            });
        }

        public void ShowNotification()
        {
            if (config.showVideoNotification)
            {
                ShowGrabber();
            }
        }

        /// <summary>
        /// The list's double-click shares this handler; each selected row is downloaded under its
        /// Name text into the configured folder, carrying that row's referer, agent and cookies.
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {
            foreach (ListViewItem item in list.SelectedItems)
            {
                DownloadInterceptInfo info = (DownloadInterceptInfo)item.Tag;
                mgr.DownloadNow(info.url, item.Text, config.Dest_dir, null, null, info, false, null);
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only a user close becomes a hide; other close reasons, such as the application
            // ending, close the form.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                this.Hide();
            }
            base.OnFormClosing(e);
        }
    }
}
