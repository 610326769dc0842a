using System;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using XDM.Gui;
using XDM.Net;
using XDM.Net.MediaGrabber;

[assembly: InternalsVisibleTo("XDM.Tests")]

namespace XDM
{
    static class Program
    {
        /// <summary>
        /// The program's folder under the user's application-data folder, with its settings,
        /// blocked sites and passwords.
        /// </summary>
        public static string AppDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "XDM");

        [STAThread]
        static void Main()
        {
            Directory.CreateDirectory(AppDir);
            XDMConfig config = new XDMConfig(Path.Combine(AppDir, "xdm.cfg"));
            config.Load();
            if (String.IsNullOrEmpty(config.Dest_dir))
            {
                config.Dest_dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            }
            if (String.IsNullOrEmpty(config.Temp_dir))
            {
                config.Temp_dir = Path.GetTempPath();
            }
            // A download fetches up to maxConn ranges from one host at once, and the browser's
            // requests go through the interceptor beside them.
            ServicePointManager.DefaultConnectionLimit = int.MaxValue;
            BrowserList.config = config;
            BlockedSiteMgr.Load();
            Application.EnableVisualStyles();
            Application.Run(new MainWindow(config, new MediaGrabberWindow(config)));
            config.Save();
            // Downloads and browser connections run on threads of their own.
            Environment.Exit(0);
        }
    }
}
