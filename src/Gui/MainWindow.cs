/*
 * Keeps the list of downloads and acts as the IDownloadManager that each ConnectionManager reports
 * to. On load, a background thread accepts connections on the loopback port and hands each one to
 * a DownloadInterceptor wired to this window and the media grabber. Closing the window stops the
 * listener, which ends that loop. AddDownload creates downloads, which either start at once or are
 * flagged as queued until StartQueue. Callbacks from download, interceptor and listener threads go
 * through BeginInvoke before they touch the list or open a window.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using XDM.Net;
using XDM.Net.Http;
using XDM.Net.Interceptor;
using XDM.Net.MediaGrabber;
using XDM.Net.YouTube;
using XDM.Utils;

namespace XDM.Gui
{
    /// <summary>
    /// The download list. It listens on 127.0.0.1:9614 for the browser integration, whose
    /// DownloadInterceptors open the dialogs that add downloads here.
    /// </summary>
    public class MainWindow : Form, IDownloadManager
    {
        XDMConfig config;
        MediaGrabberWindow grabber;
        TcpListener listener;
        XDMDownloadListView list = new XDMDownloadListView();
        /// <summary>
        /// Every download, hidden or not. list.Items holds only the visible ones, so lookups by
        /// downloader search this list.
        /// </summary>
        List<XDMDownloadListViewItem> entries = new List<XDMDownloadListViewItem>();
        /// <summary>
        /// Holds whatever AddObject is given until RemoveObject. Nothing in this class reads it.
        /// </summary>
        ArrayList objects = new ArrayList();
        // A blank placeholder for each download's icon.
        static Image icon = new Bitmap(32, 32);

        /// <summary>
        /// Setting grabber.mgr lets the grabber call back into this window. The listener starts in
        /// OnLoad rather than here, so the handle that BeginInvoke needs exists before any
        /// interceptor calls back.
        /// </summary>
        public MainWindow(XDMConfig config, MediaGrabberWindow grabber)
        {
            this.config = config;
            this.grabber = grabber;
            grabber.mgr = this;
            this.Text = "Downloads";
            this.ClientSize = new Size(600, 400);
            this.Controls.Add(list);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Binding to loopback accepts connections from this machine only.
            listener = new TcpListener(IPAddress.Loopback, 9614);
            listener.Start();
            // A background thread so the blocking accept loop does not keep the process alive
            // after the form closes.
            Thread t = new Thread(Accept);
            t.IsBackground = true;
            t.Start();
        }

        /// <summary>
        /// AcceptTcpClient blocks until a client connects. Each interceptor is started and the loop
        /// goes straight back to waiting.
        /// </summary>
        void Accept()
        {
            try
            {
                while (true)
                {
                    DownloadInterceptor interceptor = new DownloadInterceptor(listener.AcceptTcpClient(), config);
                    interceptor.downloadManager = this;
                    interceptor.media_grabber = grabber;
                    interceptor.Start();
                }
            }
            catch (Exception ex)
            {
                // The listener was stopped.
                Logger.Log(ex.Message);
            }
        }

        /// <summary>
        /// Stopping the listener makes the pending AcceptTcpClient throw, which ends Accept's loop.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            listener.Stop();
            base.OnFormClosed(e);
        }

        /// <summary>
        /// Configures a ConnectionManager without starting it. Overwrite is on only when dupAction
        /// is OVERWRITE; otherwise Finish picks a numbered free name. A hidden download is kept in
        /// entries but appears in the list only when showHidden is set.
        /// </summary>
        XDMDownloadListViewItem AddDownload(string url, string name, string folder, string user, string pass, DownloadInterceptInfo info, bool hidden)
        {
            ConnectionManager cm = new ConnectionManager(config);
            cm.SetUrl(url);
            cm.SetFileName(name);
            cm.SetDestdir(folder);
            cm.SetTempdir(config.Temp_dir);
            cm.SetParams(info);
            cm.SetCredential(user, pass);
            cm.SetOverriteIfFileExists(config.dupAction == XDMConfig.OVERWRITE);
            cm.SetManager(this);
            XDMDownloadListViewItem item = new XDMDownloadListViewItem();
            item.icon = icon;
            item.title = name;
            item.status = "Waiting";
            item.date = DateTime.Now.ToShortDateString();
            item.item = new DownloadEntry { downloader = cm, hidden = hidden };
            entries.Add(item);
            if (!hidden || config.showHidden)
            {
                list.Items.Add(item);
            }
            return item;
        }

        /// <summary>
        /// When a user name is given, the credential is saved under the URL's host. new Uri throws
        /// on a malformed url before any download is added.
        /// </summary>
        public void DownloadNow(string url, string name, string folder, string user, string pass, DownloadInterceptInfo info, bool hidden, string fmt = null)
        {
            if (!String.IsNullOrEmpty(user))
            {
                PasswordManager.SaveCredential(new Uri(url).Host, user, pass);
            }
            AddDownload(url, name, folder, user, pass, info, hidden).item.downloader.Start();
        }

        /// <summary>
        /// Builds the intercept info from the separate arguments, adds a visible download flagged
        /// as queued, and starts every queued download when q is true.
        /// </summary>
        public void Add2Queue(string url, string name, string folder, string user, string pass, string referer, string ua, ArrayList cookies, bool q)
        {
            DownloadInterceptInfo info = new DownloadInterceptInfo();
            info.url = url;
            info.referer = referer;
            info.ua = ua;
            info.cookies = cookies;
            AddDownload(url, name, folder, user, pass, info, false).item.queued = true;
            if (q)
            {
                StartQueue();
            }
        }

        /// <summary>
        /// Clearing the flag before Start keeps a later StartQueue from starting the same download
        /// twice. Hidden queued downloads start as well.
        /// </summary>
        public void StartQueue()
        {
            foreach (XDMDownloadListViewItem item in entries)
            {
                if (item.item.queued)
                {
                    item.item.queued = false;
                    item.item.downloader.Start();
                }
            }
            // Repaints so the rows reflect the new states.
            list.Invalidate();
        }

        /// <summary>
        /// Runs on the UI thread a change of the list item of the download that sent it.
        /// </summary>
        void UpdateItem(object sender, Action<XDMDownloadListViewItem> change)
        {
            // BeginInvoke queues the change and returns at once, so a download thread never waits
            // on the UI. The lookup and change run on the UI thread.
            this.BeginInvoke((MethodInvoker)delegate
            {
                // Matches by reference against the ConnectionManager that sent the callback.
                XDMDownloadListViewItem item = entries.Find(x => x.item.downloader == sender);
                change(item);
                list.Invalidate();
            });
        }

        /// <summary>
        /// Builds the status as downloaded / length (progress) speed from strings Progress has
        /// already formatted. di is captured and read later on the UI thread.
        /// </summary>
        public void UpdateManager(object sender, object data)
        {
            DownloadInfo di = (DownloadInfo)data;
            UpdateItem(sender, item => item.status = di.downloaded + " / " + di.length + " (" + di.progress + ") " + di.speed);
        }

        /// <summary>
        /// The title takes the file name Finish settled on, which may carry a _n suffix.
        /// </summary>
        public void DownloadComplete(object sender)
        {
            ConnectionManager cm = (ConnectionManager)sender;
            UpdateItem(sender, item =>
            {
                item.title = cm.GetFileName();
                item.status = "Finished " + cm.GetSize();
            });
            // A scan starts only when a scanner path is configured. It targets the file at its
            // final name and runs on the calling thread without waiting for the list update.
            if (!String.IsNullOrEmpty(config.ScanPath))
            {
                new VirusScanner(config.ScanPath, config.ScanArg, Path.Combine(cm.GetDestdir(), cm.GetFileName())).StartScan();
            }
        }

        public void DownloadFailed(object sender)
        {
            UpdateItem(sender, item => item.status = "Failed");
        }

        public void DownloadPaused(object sender, object data)
        {
            UpdateItem(sender, item => item.status = "Paused");
        }

        /// <summary>
        /// Forwards with no file name, so the window's SetFile is not called.
        /// </summary>
        public void InterceptDownload(DownloadInterceptInfo info, DownloadWaitObject wo)
        {
            InterceptDownload(info, null, wo);
        }

        /// <summary>
        /// Opens a non-modal NewDownloadWindow on the UI thread, prefilled with the URL and the
        /// configured destination folder. wo and info go to the window unchanged.
        /// </summary>
        public void InterceptDownload(DownloadInterceptInfo info, string file, DownloadWaitObject wo)
        {
            this.BeginInvoke((MethodInvoker)delegate
            {
                NewDownloadWindow window = new NewDownloadWindow(wo);
                window.mgr = this;
                window.SetURL(info.url);
                window.SetFolder(config.Dest_dir);
                window.interceptInfo = info;
                if (file != null)
                {
                    window.SetFile(file);
                }
                window.Show();
            });
        }

        /// <summary>
        /// Called from a download thread after a 401. BeginInvoke returns at once, so that thread
        /// ends while the modal AuthDlg waits, and OK there restarts the download through
        /// SetCredential.
        /// </summary>
        public void GetCredentials(ConnectionManager mgr, string host)
        {
            this.BeginInvoke((MethodInvoker)delegate
            {
                AuthDlg dlg = new AuthDlg();
                dlg.man = mgr;
                dlg.host = host;
                dlg.ShowDialog(this);
            });
        }

        /// <summary>
        /// Fetches the watch page and reports each stream in it to the grabber.
        /// </summary>
        public void YTCallback(string yturl)
        {
            // Fetches on a background thread so the network wait stays off the UI thread. The
            // grabber is called from this thread.
            Thread t = new Thread(delegate()
            {
                try
                {
                    HTTPClient client = XDMHTTPClient.Create(yturl, null, config);
                    client.GetResponse();
                    // Each parsed YouTubeVideoInfo becomes a captured media entry named from its
                    // own URL, with yturl as the page.
                    ArrayList streams = new JSONParser().List(client.GetStream());
                    client.Close();
                    foreach (YouTubeVideoInfo v in streams)
                    {
                        grabber.MediaCaptured(XDMUtils.GetFileName(v.url), v.url, v.type, v.quality, yturl, null, null, false);
                    }
                    grabber.ShowGrabber();
                }
                catch (Exception ex)
                {
                    // Any failure is only logged, and then the grabber is not shown.
                    Logger.Log(ex);
                }
            });
            t.IsBackground = true;
            t.Start();
        }

        public void ShowGrabber()
        {
            grabber.ShowGrabber();
        }

        public void RestoreWindow()
        {
            this.BeginInvoke((MethodInvoker)delegate
            {
                this.Show();
                this.Activate();
            });
        }

        /// <summary>
        /// Close goes through OnFormClosed, which stops the listener.
        /// </summary>
        public void Exit()
        {
            this.BeginInvoke((MethodInvoker)this.Close);
        }

        /// <summary>
        /// Saves the settings object shared with every download and interceptor.
        /// </summary>
        public void ConfigChanged()
        {
            config.Save();
        }

        public void AddObject(object obj)
        {
            objects.Add(obj);
        }

        public void RemoveObject(object obj)
        {
            objects.Remove(obj);
        }

        // Nothing in the program calls these.
        public void ShowBatchDialog(object obj) { }
        public void AddItems2Queue(ArrayList list) { }
        public void DownloadConfirmed(object sender, object data) { }
        public void StartDASHDownload(string url1, string url2, string name, string folder, string user, string pass, DownloadInterceptInfo info, object item, bool overriteExisting, string format) { }
    }
}
