/*
 * Downloads a single file and reports to the IDownloadManager set by SetManager, which together
 * with SetParams must be set before Start. Start runs Run on a background thread. A first request
 * from byte 0 either returns 206 with a known length, so FetchRanges shares the file among
 * HelperConnections and HelpComplete writes each finished range at its offset, or returns a plain
 * answer that Copy streams into the file. The part file sits in the temp folder under a
 * per-download id, and Finish moves it to the destination. Progress, completion, failure, pause
 * and credential requests all go to the manager.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using XDM.Net.Http;
using XDM.Net.Interceptor;
using XDM.Utils;

namespace XDM.Net
{
    /// <summary>
    /// Downloads one file. A first request learns its length and whether the server takes
    /// ranges; then HelperConnections fetch up to maxConn ranges at once into a file in the temp
    /// folder, which moves to the destination folder when every range is in.
    /// </summary>
    public class ConnectionManager : IDownloader, HelpListener
    {
        /// <summary>
        /// The values kept in state and returned by GetState.
        /// </summary>
        const int DOWNLOADING = 1, PAUSED = 2, FAILED = 3, COMPLETE = 4;

        XDMConfig config;
        IDownloadManager mgr;
        IDownloadProgressListener listener;
        DownloadInterceptInfo info;
        NetCredential credential;
        string url, file, destdir, tempdir;
        /// <summary>
        /// Names the .part and .state files in tempdir, so two downloads with the same file name do
        /// not collide there.
        /// </summary>
        string id = Guid.NewGuid().ToString();
        /// <summary>
        /// stopped is set by Stop on the caller's thread. Run, FetchRanges and Copy check it to end
        /// early.
        /// </summary>
        bool overwrite, stopped;
        /// <summary>
        /// length stays -1 until the first response. It can remain -1 when the server sends no
        /// Content-Length.
        /// </summary>
        long length = -1, downloaded;
        int state;
        DateTime started;
        List<HelperConnection> helpers = new List<HelperConnection>();

        public ConnectionManager(XDMConfig config)
        {
            this.config = config;
        }

        string PartFile
        {
            get { return Path.Combine(tempdir, id + ".part"); }
        }

        /// <summary>
        /// Resets stopped so a paused download can run again. Each call starts a fresh Run, which
        /// recreates the part file and counts from byte 0.
        /// </summary>
        public void Start()
        {
            stopped = false;
            state = DOWNLOADING;
            Thread t = new Thread(Run);
            t.IsBackground = true;
            t.Start();
        }

        void Run()
        {
            HTTPClient client = null;
            try
            {
                // info must be set, since its referer, user agent and cookies are read without a
                // check.
                client = XDMHTTPClient.Create(url, credential, config);
                if (!String.IsNullOrEmpty(info.referer))
                {
                    client.SetReferer(info.referer);
                }
                if (!String.IsNullOrEmpty(info.ua))
                {
                    client.SetUserAgent(info.ua);
                }
                client.AddCookies(info.cookies);
                // Asking for bytes from 0 onward makes a server that supports ranges answer 206,
                // which is how range support is detected. A server that ignores ranges answers
                // 200.
                client.SetRange(0);
                client.GetResponse();
                int code = client.GetResponseCode();
                // A 401 is not reported as a failure: the request is dropped and the manager asks
                // the user for credentials for the URL's host.
                if (code == (int)HttpStatusCode.Unauthorized)
                {
                    // SetCredential starts the download again with the answer.
                    client.Close();
                    mgr.GetCredentials(this, new Uri(url).Host);
                    return;
                }
                if (code != (int)HttpStatusCode.OK && code != (int)HttpStatusCode.PartialContent)
                {
                    throw new IOException("HTTP " + code + " " + client.GetResponseString());
                }
                length = client.GetContentLength();
                downloaded = 0;
                started = DateTime.Now;
                // Creates or empties the part file so HelpComplete and Copy can open it with
                // FileMode.Open.
                File.Create(PartFile).Close();
                // Ranges are used only for a 206 with a positive length. A 200, or a 206 without a
                // length, is read on this same connection by Copy.
                if (code == (int)HttpStatusCode.PartialContent && length > 0)
                {
                    client.Close();
                    FetchRanges();
                }
                else
                {
                    Copy(client.GetStream());
                    client.Close();
                }
                // After Stop the file stays in temp and nothing is reported here, because Stop has
                // already reported the pause.
                if (!stopped)
                {
                    Finish();
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex);
                // Stops any helpers still running, for example after a range stalled.
                foreach (HelperConnection h in helpers)
                {
                    h.Stop();
                }
                if (client != null)
                {
                    client.Close();
                }
                // A failure caused by Stop, such as an aborted read, is not reported as a failed
                // download.
                if (!stopped)
                {
                    state = FAILED;
                    mgr.DownloadFailed(this);
                }
            }
        }

        /// <summary>
        /// Splits the file into up to maxConn ranges of equal length, the last one taking what is
        /// left, and waits until each is written, failing when one gets no data for timeOut.
        /// </summary>
        void FetchRanges()
        {
            // count never exceeds length, so every range gets at least one byte. For example,
            // length 1000 and maxConn 3 give a chunk of 333 with ranges at 0, 333 and 666, the
            // last 334 bytes long. Length 10 and maxConn 8 give eight ranges, the last starting at
            // 7 with 3 bytes.
            int count = (int)Math.Min(config.maxConn, length);
            long chunk = length / count;
            // A new list replaces the previous run's, so Stop and Run's catch reach only this
            // run's helpers.
            helpers = new List<HelperConnection>();
            for (int i = 0; i < count; i++)
            {
                long start = i * chunk;
                long len = (i == count - 1) ? length - start : chunk;
                // Each helper gets this object as its HelpListener, the one whose HelpComplete
                // writes the range to disk.
                helpers.Add(new HelperConnection(config, start, len, url, this, new Connection(), file,
                    config.timeOut, info, credential, config.useSystemProxy));
            }
            foreach (HelperConnection h in helpers)
            {
                h.Start();
            }
            // Polls every 200 ms until every range is done or Stop is called.
            while (!stopped)
            {
                long sum = 0;
                bool all = true;
                foreach (HelperConnection h in helpers)
                {
                    MemoryStream ms = h.memStream;
                    // A done range counts its full length. Otherwise the count is the bytes
                    // buffered so far, or 0 while memStream is still null.
                    long got = h.c.done ? h.length : (ms == null ? 0 : ms.Length);
                    // Any growth resets that range's stall timer.
                    if (got != h.c.received)
                    {
                        h.c.received = got;
                        h.c.lastData = DateTime.Now;
                    }
                    else if (!h.c.done && (DateTime.Now - h.c.lastData).TotalMilliseconds > config.timeOut)
                    {
                        // A range with no new bytes for longer than timeOut ms fails the whole
                        // download through Run's catch.
                        throw new IOException("No data for the range at " + h.start);
                    }
                    sum += got;
                    all &= h.c.done;
                }
                downloaded = sum;
                Progress();
                if (all)
                {
                    return;
                }
                Thread.Sleep(200);
            }
        }

        /// <summary>
        /// Writes a finished range at its offset in the file.
        /// </summary>
        public void HelpComplete(object invoker, object data)
        {
            HelperConnection h = (HelperConnection)invoker;
            // The lock serialises helpers writing the same part file. Each write opens its own
            // stream and seeks to the range's start.
            lock (this)
            {
                using (FileStream fs = new FileStream(PartFile, FileMode.Open, FileAccess.Write))
                {
                    fs.Seek(h.start, SeekOrigin.Begin);
                    h.memStream.WriteTo(fs);
                }
                // done is set only after the bytes are on disk, so FetchRanges cannot return, and
                // Finish cannot move the file, before the last write.
                h.c.done = true;
            }
        }

        /// <summary>
        /// Writes the whole answer of a server that sent no range to the file.
        /// </summary>
        void Copy(Stream s)
        {
            byte[] buf = new byte[config.TcpBufferSize];
            DateTime shown = DateTime.Now;
            using (FileStream fs = new FileStream(PartFile, FileMode.Open, FileAccess.Write))
            {
                int r;
                // Stop ends the loop between reads, and a Read of 0 bytes marks the end of the
                // answer.
                while (!stopped && (r = s.Read(buf, 0, buf.Length)) > 0)
                {
                    fs.Write(buf, 0, r);
                    downloaded += r;
                    // Reports at most once every 200 ms.
                    if ((DateTime.Now - shown).TotalMilliseconds > 200)
                    {
                        Progress();
                        shown = DateTime.Now;
                    }
                }
            }
        }

        /// <summary>
        /// Moves the file to the destination folder, under a free name unless overwrite is set.
        /// </summary>
        void Finish()
        {
            // Sends a final report with the full count before the move.
            Progress();
            Directory.CreateDirectory(destdir);
            string name = file;
            string target = Path.Combine(destdir, file);
            // For example, with a.zip taken this tries a_1.zip, then a_2.zip, always built from
            // the original name. file keeps the chosen name for GetFileName.
            for (int i = 1; File.Exists(target) && !overwrite; i++)
            {
                file = Path.GetFileNameWithoutExtension(name) + "_" + i + Path.GetExtension(name);
                target = Path.Combine(destdir, file);
            }
            // With overwrite set, the existing file is removed so File.Move can succeed. Otherwise
            // target is free and Delete has nothing to remove.
            File.Delete(target);
            File.Move(PartFile, target);
            state = COMPLETE;
            mgr.DownloadComplete(this);
        }

        void Progress()
        {
            DownloadInfo di = new DownloadInfo();
            di.url = url;
            di.file = file;
            di.rlen = length;
            di.rdwn = downloaded;
            di.length = length > 0 ? XDMUtils.GetFormattedLength(length) : "Unknown";
            di.downloaded = XDMUtils.GetFormattedLength(downloaded);
            // For example, 300 of 1200 bytes gives 25. The multiply happens in long before the
            // cast.
            di.prg = length > 0 ? (int)(downloaded * 100 / length) : 0;
            di.progress = di.prg + "%";
            double seconds = (DateTime.Now - started).TotalSeconds;
            // The average speed since the first response. For example, 2,000,000 bytes after 4 s
            // gives 500,000 per second before formatting.
            di.speed = XDMUtils.GetFormattedLength(seconds > 0 ? (long)(downloaded / seconds) : 0) + "/s";
            mgr.UpdateManager(this, di);
            // The listener is optional and gets updates only while it reports itself valid.
            if (listener != null && listener.IsValid())
            {
                listener.Update(di);
            }
        }

        /// <summary>
        /// Sets stopped first so the download thread's loops end, then stops the helpers, saves the
        /// state and reports the pause.
        /// </summary>
        public void Stop()
        {
            stopped = true;
            foreach (HelperConnection h in helpers)
            {
                h.Stop();
            }
            state = PAUSED;
            SaveDownload();
            mgr.DownloadPaused(this, null);
        }

        /// <summary>
        /// Resuming is a full Start, which begins again from byte 0.
        /// </summary>
        public void Resume()
        {
            Start();
        }

        /// <summary>
        /// Writes the address, file name, folders, length and bytes downloaded to a state file in
        /// the temp folder.
        /// </summary>
        public void SaveDownload()
        {
            // Writes one value per line in this order: url, file, destdir, tempdir, length,
            // downloaded.
            File.WriteAllLines(Path.Combine(tempdir, id + ".state"),
                new string[] { url, file, destdir, tempdir, length.ToString(), downloaded.ToString() });
        }

        /// <summary>
        /// The answer to GetCredentials: the download starts again with it.
        /// </summary>
        public void SetCredential(string host, string user, string pass)
        {
            // host is not used. The credential applies to this download's URL on the next run.
            SetCredential(user, pass);
            Start();
        }

        public void SetCredential(string user, string pass)
        {
            // Read by Run and passed to each helper, so it takes effect on the next Start.
            credential = new NetCredential { user = user, pass = pass };
        }

        public int GetDownloadType() { return 0; }
        public int GetState() { return state; }
        public void SetOverriteIfFileExists(bool overwrite) { this.overwrite = overwrite; }
        public long GetFileSize() { return length; }
        public string GetSize() { return XDMUtils.GetFormattedLength(length); }
        public void SetParams(DownloadInterceptInfo p) { info = p; }
        public DownloadInterceptInfo GetParams() { return info; }
        public void SetProgressListener(IDownloadProgressListener p) { listener = p; }
        public IDownloadProgressListener GetProgressListener() { return listener; }
        public void SetTempdir(string tempdir) { this.tempdir = tempdir; }
        public string GetTempdir() { return tempdir; }
        public string GetFileName() { return file; }
        public void SetFileName(string file) { this.file = file; }
        public void SetDestdir(string destdir) { this.destdir = destdir; }
        public string GetDestdir() { return destdir; }
        public void SetUrl(string url) { this.url = url; }
        public string GetUrl() { return url; }
        public void SetManager(IDownloadManager mgr) { this.mgr = mgr; }
    }
}
