using System.Drawing;
using System.Windows.Forms;
using XDM.Net;

namespace XDM.Gui
{
    /// <summary>
    /// One row of the download list: what OnDrawItem draws, and the download it stands for.
    /// </summary>
    class XDMDownloadListViewItem : ListViewItem
    {
        public Image icon;
        public string title;
        public string status;
        public string date;
        public DownloadEntry item;
    }

    /// <summary>
    /// A download in the list: hidden ones show only where showHidden is set, queued ones wait
    /// for StartQueue.
    /// </summary>
    class DownloadEntry
    {
        public bool hidden;
        public bool queued;
        public ConnectionManager downloader;
    }
}
