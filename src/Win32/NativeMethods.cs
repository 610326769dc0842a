using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using XDM.Gui;

namespace XDM.Win32
{
    /// <summary>
    /// The user32.dll calls of the dialog's drag and of the download list.
    /// </summary>
    static class NativeMethods
    {
        public const int WM_NCLBUTTONDOWN = 0xA1;
        public const int HT_CAPTION = 0x2;
        public const int SB_HORZ = 0;

        [DllImport("user32.dll")]
        public static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        public static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);

        [DllImport("user32.dll")]
        public static extern bool ShowScrollBar(IntPtr hWnd, int wBar, bool bShow);
    }

    static class ListViewHelper
    {
        const int LVS_EX_DOUBLEBUFFER = 0x10000;

        /// <summary>
        /// Turns on the list view's own double buffering, so owner drawing does not flicker.
        /// </summary>
        public static void EnableDoubleBuffer(ListView listView)
        {
            NativeMethods.SendMessage(listView.Handle, (int)ListViewMessages.SetExtendedStyle, LVS_EX_DOUBLEBUFFER, LVS_EX_DOUBLEBUFFER);
        }
    }
}
