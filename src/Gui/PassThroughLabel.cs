using System;
using System.Windows.Forms;

namespace XDM.Gui
{
    /// <summary>
    /// A label that lets a mouse press through to the control beneath it, so a borderless form
    /// can be dragged by its title.
    /// </summary>
    class PassThroughLabel : Label
    {
        protected override void WndProc(ref Message m)
        {
            const int WM_NCHITTEST = 0x84;
            const int HTTRANSPARENT = -1;
            if (m.Msg == WM_NCHITTEST)
            {
                m.Result = (IntPtr)HTTRANSPARENT;
                return;
            }
            base.WndProc(ref m);
        }
    }
}
