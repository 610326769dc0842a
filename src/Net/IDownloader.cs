/*
 * Declares the contracts between a single download, whoever listens to its progress, and a central
 * manager, along with two plain data carriers. An IDownloader is configured through setters for
 * URL, folders, file name, credentials and intercept parameters, then started, stopped or resumed.
 * It can hold an IDownloadManager and an IDownloadProgressListener, which receives DownloadInfo
 * snapshots through Update. The manager interface gathers queueing, completion, failure, pause,
 * credential, intercept and window operations.
 */
using XDM.Net.Interceptor;
using System.Collections;

namespace XDM.Net
{
    public interface AuthManager
    {
        void SetCredential(string host, string user, string pass);
    }

    /// <summary>
    /// Inherits the host-based SetCredential from AuthManager and adds a separate overload without
    /// a host.
    /// </summary>
    public interface IDownloader : AuthManager
    {
        int GetDownloadType();
        int GetState();
        void SetOverriteIfFileExists(bool overwrite);
        long GetFileSize();
        string GetSize();
        void SetCredential(string user, string pass);
        void SetParams(DownloadInterceptInfo p);
        DownloadInterceptInfo GetParams();
        void SetProgressListener(IDownloadProgressListener p);
        IDownloadProgressListener GetProgressListener();
        void SetTempdir(string tempdir);
        string GetTempdir();
        string GetFileName();
        void SetFileName(string file);
        void SetDestdir(string destdir);
        string GetDestdir();
        void SetUrl(string url);
        string GetUrl();
        void SetManager(IDownloadManager mgr);
        void SaveDownload();
        void Start();
        void Stop();
        void Resume();
    }

    public interface IDownloadProgressListener
    {
        void Update(DownloadInfo info);
        /// <summary>
        /// Receives the downloader it reports for and an integer maximum; IsValid lets callers
        /// check whether the listener should still be used.
        /// </summary>
        void InitProgressListener(IDownloader mgr, int max);
        bool IsValid();
    }

    /// <summary>
    /// A progress snapshot passed to Update; most display values are already strings, while the
    /// long arrays and numeric fields carry raw counts.
    /// </summary>
    public struct DownloadInfo
    {
	    public string url;
	    public string file;
	    public string status;
	    public string length;
	    public string downloaded;
	    public string speed;
	    public string eta;
	    public string resume;
	    public long[]   startoff;
        public long[]   len;
        public long[]   dwn;
        public long     rlen;
        public long     rdwn;
        public int      prg;
	    public string[] stat;
	    public string[] dwnld;
	    public int		state;
        public string   msg;
        public string   progress;
        public string category;
        public string tempdir;
        public string path;
    }

    public interface IDownloadManager
    {
        void AddObject(object obj);
        void RemoveObject(object obj);
        void ShowBatchDialog(object obj);
        void AddItems2Queue(ArrayList list);
        /// <summary>
        /// fmt is optional and defaults to null when callers leave it out.
        /// </summary>
        void DownloadNow(string url, string name, string folder, string user, string pass, DownloadInterceptInfo info, bool hidden, string fmt = null);
        void Add2Queue(string url, string name, string folder, string user, string pass, string referer, string ua, ArrayList cookies, bool q);
        void UpdateManager(object sender, object data);
        void DownloadComplete(object sender);
        void DownloadFailed(object sender);
        void DownloadConfirmed(object sender, object data);
        void DownloadPaused(object sender, object data);
        void InterceptDownload(DownloadInterceptInfo info, DownloadWaitObject wo);
        /// <summary>
        /// An overload that also takes a file name alongside the intercept information and wait
        /// object.
        /// </summary>
        void InterceptDownload(DownloadInterceptInfo info, string file, DownloadWaitObject wo);
        void GetCredentials(ConnectionManager mgr, string host);
        void ConfigChanged();
        void YTCallback(string yturl);
        void RestoreWindow();
        void StartQueue();
        void Exit();
        void ShowGrabber();

        /// <summary>
        /// Takes two URLs instead of one, plus the item, an overwrite flag and a format string.
        /// </summary>
        void StartDASHDownload(string url1, string url2, string name, string folder, string user, string pass, DownloadInterceptInfo info, object item, bool overriteExisting, string format);
    }

    /// <summary>
    /// Holds cookies, referer, user agent and content disposition as plain public fields.
    /// </summary>
    public struct HTTPParams
    {
        public ArrayList cookies; 
        public string referer;
        public string ua; 
        public string content_disposition;
    }
}
