/*
 * Provides an owner-drawn tile list: each tile spans the full client width, is 70 pixels tall, and
 * is painted in OnDrawItem with a background, selection fill, icon, optional queued badge,
 * separator, title, status and right-aligned date. Pen, brush and font objects are built once in
 * the constructor and reused on every paint. WndProc lets NM_CUSTOMDRAW notifications reach the
 * base control only while a WM_PAINT is being handled, and drops them at any other time. The
 * horizontal scrollbar is hidden when the handle is created and again after every resize.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using XDM.Win32;

namespace XDM.Gui
{
    public enum ListViewMessages
    {
        /// <summary>
        /// Later members are offsets from this base, so SetExtendedStyle is 0x1000 + 54 = 0x1036
        /// and GetExtendedStyle is 0x1037.
        /// </summary>
        First = 0x1000,
        SetExtendedStyle = (First + 54),
        GetExtendedStyle = (First + 55),
    }

    class XDMDownloadListView : ListView
    {
        /// <summary>
        /// Drawing objects created once in the constructor and shared by every OnDrawItem call.
        /// </summary>
        Font titleFont;
        Font statusFont;
        Brush focusBrush;
        Color statColor;
        Brush iconBrush;
        Brush prgBorderBrush;
        Brush prgSolidPrgBrush;
        Brush hiddenBgBrush;

        /// <summary>
        /// OwnerDraw makes OnDrawItem do all tile painting; the 100-pixel tile width is a starting
        /// value that OnSizeChanged replaces.
        /// </summary>
        public XDMDownloadListView()
        {
            View = View.Tile;
            BackColor = Color.White;
            BorderStyle = BorderStyle.None;
            TileSize = new Size(100, 70);
            OwnerDraw = true;
            titleFont = new Font(FontFamily.GenericSansSerif, 10.5f, FontStyle.Regular);
            statusFont = new Font(FontFamily.GenericSansSerif, 8.5f, FontStyle.Regular);
            HotTracking = false;
            HoverSelection = false;
            focusBrush = new SolidBrush(Color.FromArgb(51, 181, 229));
            statColor = Color.FromArgb(60, 60, 60);
            Dock = DockStyle.Fill;
            iconBrush = new SolidBrush(Color.FromArgb(60, 60, 60));
            prgBorderBrush = new SolidBrush(Color.FromArgb(200, 200, 200));
            prgSolidPrgBrush = new SolidBrush(Color.FromArgb(51, 181, 229));
            hiddenBgBrush = new SolidBrush(Color.FromArgb(220, 220, 220));
        }

        /// <summary>
        /// The scrollbar call needs a window handle, so it runs only after base.OnHandleCreated has
        /// made one.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            NativeMethods.ShowScrollBar(Handle, NativeMethods.SB_HORZ, false);
            ListViewHelper.EnableDoubleBuffer(this);
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            // Tiles track the client width, so a 600-pixel-wide client gives 600x70 tiles and one
            // tile per row; a width of 0 is skipped and keeps the previous size.
            base.OnSizeChanged(e);
            var cw = ClientSize.Width;
            if (cw > 0) TileSize = new Size(cw, 70);
            NativeMethods.ShowScrollBar(Handle, NativeMethods.SB_HORZ, false);
        }

        /// <summary>
        /// True only while the base control is processing a WM_PAINT message; WndProc reads it to
        /// filter custom-draw notifications.
        /// </summary>
        bool isInWmPaintMsg;

        protected override void WndProc(ref Message m)
        {
            const int OCM_NOTIFY = 0x204E;
            const int WM_PAINT = 0x000F;
            const int NM_CUSTOMDRAW = -12;

            switch (m.Msg)
            {
                case OCM_NOTIFY:
                    var nm = (NMHDR)m.GetLParam(typeof(NMHDR));
                    // A custom-draw notification that arrives outside painting returns without
                    // calling base.WndProc, so the control does not act on it; inside painting it
                    // is passed through. Every other notification always reaches the base.
                    if (nm.code == NM_CUSTOMDRAW)
                    {
                        if (isInWmPaintMsg) base.WndProc(ref m);
                        return;
                    }
                    base.WndProc(ref m);
                    break;
                case WM_PAINT:
                    // The flag brackets the base call so any NM_CUSTOMDRAW sent while painting
                    // sees it set; it is cleared once that call returns.
                    isInWmPaintMsg = true;
                    base.WndProc(ref m);
                    isInWmPaintMsg = false;
                    break;
                default:
                    base.WndProc(ref m);
                    break;
            }
        }

        protected override void OnDrawItem(DrawListViewItemEventArgs e)
        {
            // Every item in this list must be an XDMDownloadListViewItem; any other item type
            // makes this cast throw InvalidCastException.
            XDMDownloadListViewItem item = (XDMDownloadListViewItem)e.Item;
            var g = e.Graphics;
            // Mono hands over bounds only as large as the item's text; the tile has TileSize.
            var bounds = new Rectangle(e.Bounds.Location, TileSize);

            // The inner item may be null, and in that case the tile gets the plain white
            // background.
            if (item.item != null && item.item.hidden)
            {
                g.FillRectangle(hiddenBgBrush, bounds);
            }
            else
            {
                g.FillRectangle(Brushes.White, bounds);
            }

            // The selection fill is drawn after the background so that it covers it.
            if ((e.State & ListViewItemStates.Selected) != 0)
            {
                e.Graphics.FillRectangle(focusBrush, bounds);
            }

            if (item.icon != null)
            {
                // The icon is centred on (30,30) and then shifted; a 32x32 icon gives left = 14
                // and lands at bounds.Left + 42, bounds.Top + 18.
                var left = 30 - item.icon.Width / 2;
                var top = 30 - item.icon.Height / 2;
                e.Graphics.DrawImageUnscaled(item.icon, bounds.Left + left + 28, bounds.Top + top + 4);
                // For that 32-pixel icon, the queued badge is drawn at bounds.Left + 58,
                // bounds.Top + 63, near the icon's lower-right corner.
                if (item.item != null && item.item.queued)
                {
                    e.Graphics.DrawImageUnscaled(XDM.Properties.Resources.q, bounds.Left + left + 8 + 36,
                        bounds.Top + top + 4 + 45);
                }
            }

            // Draws a separator along the tile's bottom edge, ending 10 pixels before the tile
            // width.
            e.Graphics.DrawLine(Pens.LightGray, bounds.Left + 10, bounds.Y + bounds.Height, bounds.Width - 10, bounds.Y + bounds.Height);

            //title
            var titleRect = new Rectangle(bounds.Left + 75 + 20, bounds.Top + 10, bounds.Width - 95 - 30, 25);
            // The title column starts 95 pixels in; on a 600-pixel tile its width is 600 - 125 =
            // 475, it is 25 pixels high and the text is vertically centred on one line.
            TextRenderer.DrawText(e.Graphics, item.title, titleFont, titleRect, Color.Black, TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);

            //status
            var statusRect = new Rectangle(bounds.Left + 75 + 20, bounds.Top + 35, bounds.Width - 100 - 64, 30);
            // The status area is narrower, 600 - 164 = 436 on a 600-pixel tile, which leaves room
            // for the date on the right.
            TextRenderer.DrawText(e.Graphics, item.status, statusFont, statusRect, statColor, TextFormatFlags.SingleLine);

            //date
            var dateWidth = (int)e.Graphics.MeasureString(item.date, statusFont).Width + 5;
            // The date is right-aligned: a measured width of 60 becomes 65, so on a 600-pixel tile
            // it starts at bounds.Left + 509.
            var dateRect = new Rectangle(bounds.Left + bounds.Width - dateWidth - 26,
                                    bounds.Top + 35, dateWidth, 30);

            TextRenderer.DrawText(e.Graphics, item.date, statusFont, dateRect, statColor, TextFormatFlags.SingleLine);
        }

        /// <summary>
        /// Mirrors the Win32 NMHDR header so it can be read from the message LParam; field order
        /// and types must match the native layout.
        /// </summary>
        public struct NMHDR
        {
            public IntPtr hwndFrom;
            public IntPtr idFrom;
            public int code;
        }
    }
}
