/*
 * A borderless, top-most, dark-themed dialog lets the user confirm, edit, defer or reject a
 * download. The interceptor's DownloadWaitObject is held until the user decides. Each exit path
 * sets its Cancelled flag, signals its evt and then nulls the field, so the wait is released only
 * once. Typing an address fills in a suggested file name and any stored credentials. Download
 * validates the address and hands off to the manager, Download Later queues it, and the window
 * registers with the manager when shown and unregisters in _Dispose.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO;
using XDM.Utils;
using XDM.Win32;
using XDM.Net;
using XDM.Net.Interceptor;

namespace XDM.Gui
{
    public class NewDownloadWindow : Form, AuthManager
    {
        /// <summary>
        /// Passed whole to mgr.DownloadNow and read for referer, cookies and user agent by Download
        /// Later; it starts as a fresh instance so those reads never hit a null object.
        /// </summary>
        public DownloadInterceptInfo interceptInfo = new DownloadInterceptInfo();
        public string _url = "";
        /// <summary>
        /// Target folder from SetFolder or the Browse dialog, passed on unchecked, so it may still
        /// be empty when a download starts.
        /// </summary>
        public string saveIn = "";
        /// <summary>
        /// Must be assigned before the window is shown, because OnShown calls AddObject on it
        /// without a null check.
        /// </summary>
        public XDM.Net.IDownloadManager mgr;
        /// <summary>
        /// Cancelled is always set before evt is signaled, so the flag is already in place when the
        /// waiting side is released.
        /// </summary>
        Net.Interceptor.DownloadWaitObject waitObject;
        /// <summary>
        /// Filled by the password-manager lookup in textBox1_TextChanged or by SetCredential, and
        /// forwarded with both Download and Download Later.
        /// </summary>
        string user;
        string pass;

        private IContainer components;
        private Button button2;
        private Button button3;
        private Button button4;
        private Label label1;
        private Label label2;
        private TextBox textBox1;
        private TextBox textBox2;
        private Button button1;
        private Panel panel1;
        private Label label10;
        private Panel panel2;
        private Panel panel4;
        private ContextMenuStrip contextMenuStrip1;
        private ToolStripMenuItem downloadLaterToolStripMenuItem;
        private ToolStripMenuItem enterCredentialsToolStripMenuItem;
        private ToolStripMenuItem dontCaptureDownloadsFromThisAddressToolStripMenuItem;
        private Button button11;
        private ToolStripMenuItem toolStripMenuItem1;

        /// <summary>
        /// Designer controls are built first, then themed here, so these colors replace the
        /// designer's values (for example the form's Black becomes RGB 40,40,40).
        /// </summary>
        public NewDownloadWindow(XDM.Net.Interceptor.DownloadWaitObject wo)
        {
            InitializeComponent();
            var label = new PassThroughLabel();
            label.Font = new Font("Segoe UI Semibold", 15.75f, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            label.Location = new Point(20, 15);
            label.Text = "NEW DOWNLOAD";
            label.AutoSize = false;
            label.ForeColor = Color.FromArgb(51, 181, 229);
            // The title spans the form width minus 30; with no border Width equals the ClientSize
            // width of 407, giving 377 px.
            label.Size = new Size(this.Width - 30, 40);
            label.AutoEllipsis = true;
            this.Controls.Add(label);

            this.waitObject = wo;
            this.BackColor = Color.FromArgb(40, 40, 40);

            panel1.BackColor = Color.FromArgb(70, 70, 70);
            button4.BackColor = Color.FromArgb(40, 40, 40);
            button2.BackColor = Color.FromArgb(40, 40, 40);
            button3.BackColor = Color.FromArgb(40, 40, 40);
            textBox1.BackColor = Color.FromArgb(40, 40, 40);
            textBox2.BackColor = Color.FromArgb(40, 40, 40);
            button1.BackColor = Color.FromArgb(40, 40, 40);

            button1.FlatAppearance.BorderColor = Color.FromArgb(51, 181, 229);
            label10.BackColor = Color.FromArgb(51, 181, 229);
            panel2.BackColor = Color.FromArgb(51, 181, 229);
            panel4.BackColor = Color.FromArgb(51, 181, 229);

            button1.FlatAppearance.MouseOverBackColor = Color.FromArgb(51, 181, 229);
            button2.FlatAppearance.MouseOverBackColor = Color.FromArgb(51, 181, 229);
            button3.FlatAppearance.MouseOverBackColor = Color.FromArgb(51, 181, 229);
            button4.FlatAppearance.MouseOverBackColor = Color.FromArgb(51, 181, 229);
            button11.FlatAppearance.MouseOverBackColor = Color.FromArgb(51, 181, 229);
        }  

        /// <summary>
        /// The form has no border, so releasing mouse capture and posting WM_NCLBUTTONDOWN with
        /// HT_CAPTION makes Windows treat a left press on the background as a title-bar drag that
        /// moves the window.
        /// </summary>
        private void Mouse_Down(object sender, MouseEventArgs e)
        {
            if (this.WindowState != FormWindowState.Maximized && e.Button == MouseButtons.Left)
            {
                NativeMethods.ReleaseCapture();
                NativeMethods.SendMessage(this.Handle, NativeMethods.WM_NCLBUTTONDOWN, NativeMethods.HT_CAPTION, 0);
            }
        }

        public void SetFolder(string folder)
        {
            this.saveIn = folder;
        }
        /// <summary>
        /// Setting textBox1.Text raises TextChanged, which overwrites the Save As box with a name
        /// derived from the URL, so SetFile must be called after SetURL to keep a supplied name.
        /// </summary>
        public void SetURL(string url)
        {
            this.textBox1.Text = url;
            this._url = url;
        }
        public void SetFile(string file)
        {
            this.textBox2.Text = file;
        }

        /// <summary>
        /// An address longer than one character focuses DOWNLOAD so Enter accepts it at once;
        /// otherwise the caret goes to the address box for typing.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            this.mgr.AddObject(this);
            base.OnShown(e);

            if (this.textBox1.Text.Length > 1)
                this.button3.Focus();
            else
                this.textBox1.Focus();
        }

        private void button1_Click(object sender, EventArgs e)
        {
            using (var dlg = new FolderBrowserDialog())
            {
                dlg.Description = "Please select the folder where the download will be saved";
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    string path = dlg.SelectedPath;
                    if (path != null)
                    {
                        this.saveIn = path;
                    }
                }
            }
        }

        /// <summary>
        /// Releases a still-pending waiter as cancelled, then hides, unregisters and disposes,
        /// swallowing signal and unregister errors so teardown finishes. After DownloadNow has
        /// already signaled, waitObject is null, so the accepted result is not turned into a
        /// cancellation.
        /// </summary>
        void _Dispose()
        {
            if (this.waitObject != null)
            {
                try
                {
                    this.waitObject.Cancelled = true;
                    this.waitObject.evt.Set();
                    this.waitObject = null;
                }
                catch(Exception)
                {

                }
            }
            this.Visible = false;
            try
            {
                this.mgr.RemoveObject(this);
            }
            catch(Exception)
            {

            }
            this.Dispose(true);
        }

        /// <summary>
        /// Handles closes that bypass the buttons, reporting cancellation only if no decision was
        /// signaled yet.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            if (this.waitObject != null)
            {
                try
                {
                    this.waitObject.Cancelled = true;
                    this.waitObject.evt.Set();
                    this.waitObject = null;
                }
                catch (Exception)
                {

                }
            }
            base.OnClosing(e);
        }

        /// <summary>
        /// Same teardown as _Dispose(); Download Later uses it.
        /// </summary>
        void _Dispose(bool close)
        {
            if (this.waitObject != null)
            {
                try
                {
                    this.waitObject.Cancelled = true;
                    this.waitObject.evt.Set();
                    this.waitObject = null;
                }
                catch (Exception)
                {

                }
            }
            this.Visible = false;
            try
            {
                this.mgr.RemoveObject(this);
            }
            catch (Exception)
            {

            }
            this.Dispose(true);
        }
        /// <summary>
        /// IGNORE is also the form's CancelButton, so Escape runs this too; SkipDownload offers to
        /// block the host before teardown.
        /// </summary>
        private void button2_Click(object sender, EventArgs e)
        {
            this.SkipDownload();
            _Dispose();
        }

        private void button4_Click(object sender, EventArgs e)
        {
            // Left and Bottom are screen coordinates, so the menu opens just below the form's
            // lower-left corner.
            contextMenuStrip1.Show(this.Left, this.Bottom);
            contextMenuStrip1.Opacity = this.Opacity;
        }

        private void button3_Click(object sender, EventArgs e)
        {
            DownloadNow();
        }

        /// <summary>
        /// The waiter is released as accepted before validation, so a validation error afterwards
        /// leaves the window open with waitObject already null.
        /// </summary>
        void DownloadNow()
        {
            if (this.waitObject != null)
            {
                try
                {
                    this.waitObject.Cancelled = false;
                    this.waitObject.evt.Set();
                    this.waitObject = null;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex + "");
                }
            }

            string url = textBox1.Text;
            if (String.IsNullOrEmpty(url))
            {
                MessageBox.Show(this, "Address can not be empty!", "XDM", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            else if (!url.StartsWith("http") && !url.StartsWith("ftp"))
            {
                try
                {
                    Uri u = new Uri(url);
                    if (u.Scheme.Equals("mms") || u.Scheme.Equals("file") ||
                        u.Scheme.Equals("rtsp") || u.Scheme.Equals("mailto") ||
                        u.Scheme.Equals("rtmp") || u.Scheme.Equals("rtmpe"))
                    {                        
                        MessageBox.Show("Protocol " + u.Scheme + " is currently not supported", "XDM", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                    else
                        throw new Exception();
                }
                catch (Exception)
                {
                    url = "http://" + url;
                }
            }
            try
            {
                Uri u = new Uri(url);
                if (!u.Scheme.Equals("http") && !u.Scheme.Equals("https") && !u.Scheme.Equals("ftp"))
                {                    
                    MessageBox.Show(this, "Protocol: " + u.Scheme + " is not supported", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
            }
            catch (Exception)
            {
                MessageBox.Show(this, "Invalid URL", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }


            string fname = textBox2.Text;
            if (fname.Length < 1)
            {
                MessageBox.Show(this, "File name can not be empty", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            string folder = this.saveIn;
            string user = this.user;
            string pass = this.pass;

            if (url.IndexOf(".youtube.com/watch") > 0)
            {
                this.mgr.YTCallback(url);
            }
            else
                mgr.DownloadNow(url, fname, folder, user, pass, this.interceptInfo, this.toolStripMenuItem1.Checked, null);
            _Dispose();
        }

        private void textBox1_TextChanged(object sender, EventArgs e)
        {
            string url = this.textBox1.Text;
            try
            {
                Uri uri = new Uri(url);
                string fileName = XDMUtils.CreateSafeFileName(Path.GetFileName(uri.LocalPath));
                if (fileName == null || fileName.Length < 1)
                {
                    string host = uri.Host;
                    host = host.Replace(".", "_");
                    fileName = XDMUtils.CreateSafeFileName(host);
                }
                this.textBox2.Text = fileName;

                // Credentials are replaced only when the lookup finds some for the host; otherwise
                // earlier values stay.
                NetCredential nc = PasswordManager.GetCredential(uri.Host);
                if (nc != null)
                {
                    this.user = nc.user;
                    this.pass = nc.pass;
                }
            }
            catch (Exception)
            {
                this.textBox2.Text = XDMUtils.CreateSafeFileName(this.textBox1.Text);
            }
        }

        private void checkBox1_CheckedChanged(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Enter starts one download; later Enter key-ups are ignored until another key is
        /// released, so after a failed validation a different key must be pressed before Enter
        /// works again.
        /// </summary>
        bool lastenter = false;
        private void textBox1_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                if (!lastenter)
                {
                    lastenter = true;
                    this.DownloadNow();
                }
            }
            else
            {
                lastenter = false;
            }
        }

        private void checkBox2_CheckedChanged(object sender, EventArgs e)
        {

        }

        private void textBox2_TextChanged(object sender, EventArgs e)
        {
            string ext = Path.GetExtension(textBox2.Text);
        }

        /// <summary>
        /// AuthManager member; the credentials dialog receives this window as its man. The pair is
        /// only stored and is used on the next submit.
        /// </summary>
        public void SetCredential(string host, string user, string pass)
        {
            this.user = user;
            this.pass = pass;
        }

        /// <summary>
        /// Validates like DownloadNow, except rtmp and rtmpe are missing from the early reject
        /// list. The queue prompt has no owner window. A Yes sets the start flag for Add2Queue, and
        /// the intercept data goes in as separate referer, user-agent and cookie values.
        /// </summary>
        private void downloadLaterToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (this.waitObject != null)
            {
                try
                {
                    this.waitObject.Cancelled = false;
                    this.waitObject.evt.Set();
                    this.waitObject = null;
                }
                catch (Exception)
                {

                }
            }

            string url = this.textBox1.Text;
            if (String.IsNullOrEmpty(url))
            {
                MessageBox.Show(this, "Address can not be empty!", "XDM", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            else if (!url.StartsWith("http") && !url.StartsWith("ftp"))
            {
                try
                {
                    Uri u = new Uri(url);
                    if (u.Scheme.Equals("mms") || u.Scheme.Equals("file") ||
                        u.Scheme.Equals("rtsp") || u.Scheme.Equals("mailto"))
                    {                        
                        MessageBox.Show("Protocol " + u.Scheme + " is not supported", "XDM", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                    else
                        throw new Exception();                    
                }
                catch (Exception)
                {
                    url = "http://" + url;
                }
            }
            try
            {
                Uri u = new Uri(url);
                if (!u.Scheme.Equals("http") && !u.Scheme.Equals("https") && !u.Scheme.Equals("ftp"))
                {                    
                    MessageBox.Show(this, "Protocol: " + u.Scheme + " is not supported", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
            }
            catch (Exception)
            {
                MessageBox.Show(this, "Invalid URL", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }


            string fname = this.textBox2.Text;
            if (fname.Length < 1)
            {
                MessageBox.Show(this, "File name can not be empty", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            string folder = this.saveIn;
            string referer = this.interceptInfo.referer;
            ArrayList cookies = this.interceptInfo.cookies;
            string ua = this.interceptInfo.ua;
            bool start = false;
            if (DialogResult.Yes == MessageBox.Show(null, "Add to Download Queue?", "Question", MessageBoxButtons.YesNo))
                start = true;
            this.mgr.Add2Queue(url, fname, folder, this.user, this.pass, referer, ua, cookies, start);            
            this._Dispose(true);
        }

        private void enterCredentialsToolStripMenuItem_Click(object sender, EventArgs e)
        {            
            var authDlg = new AuthDlg();
            authDlg.man = this;
            authDlg.SetCredentials(this.user, this.pass);
            authDlg.ShowDialog(this);
        }

        private void dontCaptureDownloadsFromThisAddressToolStripMenuItem_Click(object sender, EventArgs e)
        {
            this.SkipDownload();
            _Dispose();
        }

        /// <summary>
        /// IGNORE and "Dont capture…" both call this, so both offer to block the host. A Yes adds
        /// the host to BlockedSiteMgr.Blist and saves it at once. The window hides whatever the
        /// answer, unless the URL fails to parse, in which case the exception is swallowed and
        /// _Dispose hides it later.
        /// </summary>
        void SkipDownload()
        {
            if (this.waitObject != null)
            {
                try
                {
                    this.waitObject.Cancelled = true;
                    this.waitObject.evt.Set();
                    this.waitObject = null;
                }
                catch (Exception)
                {

                }
            }

            string url = this.textBox1.Text;
            try
            {
                if (!String.IsNullOrEmpty(url))
                {
                    Uri u = new Uri(url);
                    string host = u.Host;
                    if (DialogResult.Yes == MessageBox.Show(this,
                        "XDM won't download anything from this site: '" + host + "'\n\n\n" +
        "You can change this settings any time from 'Tools->Options->Exceptions'\n\n\n"
        + "Do you want to proceed?", "XDM", MessageBoxButtons.YesNo, MessageBoxIcon.Question))
                    {
                        BlockedSiteMgr.Blist.Add(host);
                        BlockedSiteMgr.Save();
                    }
                }
                this.Visible = false;
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// The image button at the top right; closing this way reports the download as cancelled.
        /// </summary>
        private void button11_Click(object sender, EventArgs e)
        {
            _Dispose();
        }

        private void toolStripMenuItem1_Click(object sender, EventArgs e)
        {
            // The designer doesn't set CheckOnClick, so the check state is toggled here by hand.
            this.toolStripMenuItem1.Checked = !this.toolStripMenuItem1.Checked;
        }

        /// <summary>
        /// components owns the context menu, so disposing it frees the menu too.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout. Panels 2 and 4 sit behind the text boxes at offset (1,1) and are 2 px
        /// larger (e.g. panel4 291×20 around textBox1 289×18), which shows as a 1 px accent border
        /// after the constructor colors them.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new Container();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(NewDownloadWindow));
            this.button2 = new Button();
            this.button3 = new Button();
            this.button4 = new Button();
            this.label1 = new Label();
            this.label2 = new Label();
            this.textBox1 = new TextBox();
            this.textBox2 = new TextBox();
            this.button1 = new Button();
            this.panel1 = new Panel();
            this.label10 = new Label();
            this.panel2 = new Panel();
            this.panel4 = new Panel();
            this.contextMenuStrip1 = new ContextMenuStrip(this.components);
            this.downloadLaterToolStripMenuItem = new ToolStripMenuItem();
            this.toolStripMenuItem1 = new ToolStripMenuItem();
            this.enterCredentialsToolStripMenuItem = new ToolStripMenuItem();
            this.dontCaptureDownloadsFromThisAddressToolStripMenuItem = new ToolStripMenuItem();
            this.button11 = new Button();
            this.panel1.SuspendLayout();
            this.panel2.SuspendLayout();
            this.panel4.SuspendLayout();
            this.contextMenuStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // button2
            // 
            this.button2.BackColor = Color.Transparent;
            this.button2.DialogResult = DialogResult.Cancel;
            this.button2.FlatAppearance.BorderSize = 0;
            this.button2.FlatStyle = FlatStyle.Flat;
            this.button2.Font = new Font("Segoe UI Semibold", 12f, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.button2.ForeColor = Color.White;
            this.button2.Location = new Point(284, 1);
            this.button2.Name = "button2";
            this.button2.Size = new Size(123, 54);
            this.button2.TabIndex = 8;
            this.button2.Text = "IGNORE";
            this.button2.UseVisualStyleBackColor = false;
            this.button2.Click += new EventHandler(this.button2_Click);
            // 
            // button3
            // 
            this.button3.FlatAppearance.BorderSize = 0;
            this.button3.FlatStyle = FlatStyle.Flat;
            this.button3.Font = new Font("Segoe UI Semibold", 12f, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.button3.ForeColor = Color.White;
            this.button3.Location = new Point(118, 1);
            this.button3.Name = "button3";
            this.button3.Size = new Size(164, 54);
            this.button3.TabIndex = 9;
            this.button3.Text = "DOWNLOAD";
            this.button3.UseVisualStyleBackColor = true;
            this.button3.Click += new EventHandler(this.button3_Click);
            // 
            // button4
            // 
            this.button4.FlatAppearance.BorderSize = 0;
            this.button4.FlatStyle = FlatStyle.Flat;
            this.button4.Font = new Font("Segoe UI Semibold", 12f, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.button4.ForeColor = Color.White;
            this.button4.Location = new Point(0, 1);
            this.button4.Name = "button4";
            this.button4.Size = new Size(116, 54);
            this.button4.TabIndex = 10;
            this.button4.Text = "MORE...";
            this.button4.UseVisualStyleBackColor = true;
            this.button4.Click += new EventHandler(this.button4_Click);
            // 
            // label1
            // 
            this.label1.ForeColor = Color.White;
            this.label1.Location = new Point(10, 78);
            this.label1.Name = "label1";
            this.label1.Size = new Size(61, 23);
            this.label1.TabIndex = 0;
            this.label1.Text = "Address:";
            this.label1.TextAlign = ContentAlignment.MiddleRight;
            // 
            // label2
            // 
            this.label2.ForeColor = Color.White;
            this.label2.Location = new Point(3, 108);
            this.label2.Name = "label2";
            this.label2.Size = new Size(68, 23);
            this.label2.TabIndex = 1;
            this.label2.Text = "Save As:";
            this.label2.TextAlign = ContentAlignment.MiddleRight;
            // 
            // textBox1
            // 
            this.textBox1.BackColor = Color.DimGray;
            this.textBox1.BorderStyle = BorderStyle.None;
            this.textBox1.Font = new Font("Segoe UI", 9.75f, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.textBox1.ForeColor = Color.White;
            this.textBox1.Location = new Point(1, 1);
            this.textBox1.Name = "textBox1";
            this.textBox1.Size = new Size(289, 18);
            this.textBox1.TabIndex = 3;
            this.textBox1.TextChanged += new EventHandler(this.textBox1_TextChanged);
            this.textBox1.KeyUp += new KeyEventHandler(this.textBox1_KeyUp);
            // 
            // textBox2
            // 
            this.textBox2.BackColor = Color.DimGray;
            this.textBox2.BorderStyle = BorderStyle.None;
            this.textBox2.Font = new Font("Segoe UI", 9.75f, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.textBox2.ForeColor = Color.White;
            this.textBox2.Location = new Point(1, 1);
            this.textBox2.Name = "textBox2";
            this.textBox2.Size = new Size(203, 18);
            this.textBox2.TabIndex = 4;
            this.textBox2.TextChanged += new EventHandler(this.textBox2_TextChanged);
            // 
            // button1
            // 
            this.button1.FlatAppearance.BorderColor = Color.White;
            this.button1.FlatStyle = FlatStyle.Flat;
            this.button1.ForeColor = Color.White;
            this.button1.Location = new Point(287, 110);
            this.button1.Name = "button1";
            this.button1.Size = new Size(80, 23);
            this.button1.TabIndex = 6;
            this.button1.Text = "Browse...";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new EventHandler(this.button1_Click);
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.button2);
            this.panel1.Controls.Add(this.button3);
            this.panel1.Controls.Add(this.button4);
            this.panel1.Location = new Point(0, 155);
            this.panel1.Name = "panel1";
            this.panel1.Size = new Size(408, 55);
            this.panel1.TabIndex = 13;
            // 
            // label10
            // 
            this.label10.Location = new Point(-3, 56);
            this.label10.Name = "label10";
            this.label10.Size = new Size(450, 2);
            this.label10.TabIndex = 18;
            // 
            // panel2
            // 
            this.panel2.BackColor = Color.White;
            this.panel2.Controls.Add(this.textBox2);
            this.panel2.Location = new Point(77, 111);
            this.panel2.Name = "panel2";
            this.panel2.Size = new Size(205, 20);
            this.panel2.TabIndex = 20;
            // 
            // panel4
            // 
            this.panel4.Controls.Add(this.textBox1);
            this.panel4.Location = new Point(77, 79);
            this.panel4.Name = "panel4";
            this.panel4.Size = new Size(291, 20);
            this.panel4.TabIndex = 22;
            // 
            // contextMenuStrip1
            // 
            this.contextMenuStrip1.Items.AddRange(new ToolStripItem[] {
                this.downloadLaterToolStripMenuItem,
                this.toolStripMenuItem1,
                this.enterCredentialsToolStripMenuItem,
                this.dontCaptureDownloadsFromThisAddressToolStripMenuItem});
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            this.contextMenuStrip1.Size = new Size(299, 114);
            // 
            // downloadLaterToolStripMenuItem
            // 
            this.downloadLaterToolStripMenuItem.Name = "downloadLaterToolStripMenuItem";
            this.downloadLaterToolStripMenuItem.Size = new Size(298, 22);
            this.downloadLaterToolStripMenuItem.Text = "Download Later";
            this.downloadLaterToolStripMenuItem.Click += new EventHandler(this.downloadLaterToolStripMenuItem_Click);
            // 
            // toolStripMenuItem1
            // 
            this.toolStripMenuItem1.Name = "toolStripMenuItem1";
            this.toolStripMenuItem1.Size = new Size(298, 22);
            this.toolStripMenuItem1.Text = "Mark as hidden download";
            this.toolStripMenuItem1.Click += new EventHandler(this.toolStripMenuItem1_Click);
            // 
            // enterCredentialsToolStripMenuItem
            // 
            this.enterCredentialsToolStripMenuItem.Name = "enterCredentialsToolStripMenuItem";
            this.enterCredentialsToolStripMenuItem.Size = new Size(298, 22);
            this.enterCredentialsToolStripMenuItem.Text = "Enter Credentials";
            this.enterCredentialsToolStripMenuItem.Click += new EventHandler(this.enterCredentialsToolStripMenuItem_Click);
            // 
            // dontCaptureDownloadsFromThisAddressToolStripMenuItem
            // 
            this.dontCaptureDownloadsFromThisAddressToolStripMenuItem.Name = "dontCaptureDownloadsFromThisAddressToolStripMenuItem";
            this.dontCaptureDownloadsFromThisAddressToolStripMenuItem.Size = new Size(298, 22);
            this.dontCaptureDownloadsFromThisAddressToolStripMenuItem.Text = "Dont capture downloads from this address";
            this.dontCaptureDownloadsFromThisAddressToolStripMenuItem.Click += new EventHandler(this.dontCaptureDownloadsFromThisAddressToolStripMenuItem_Click);
            // 
            // button11
            // 
            this.button11.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.button11.BackColor = Color.Transparent;
            this.button11.FlatAppearance.BorderSize = 0;
            this.button11.FlatStyle = FlatStyle.Flat;
            this.button11.Image = ((Image)(resources.GetObject("button11.Image")));
            this.button11.Location = new Point(375, 2);
            this.button11.Name = "button11";
            this.button11.Size = new Size(20, 23);
            this.button11.TabIndex = 23;
            this.button11.UseVisualStyleBackColor = false;
            this.button11.Click += new EventHandler(this.button11_Click);
            // 
            // NewDownloadWindow
            // 
            this.AutoScaleDimensions = new SizeF(6f, 13f);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.Black;
            this.CancelButton = this.button2;
            this.ClientSize = new Size(407, 209);
            this.Controls.Add(this.button11);
            this.Controls.Add(this.panel4);
            this.Controls.Add(this.panel2);
            this.Controls.Add(this.label10);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.FormBorderStyle = FormBorderStyle.None;
            this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "NewDownloadWindow";
            this.Opacity = 0.85;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "New Download";
            this.TopMost = true;
            this.MouseDown += new MouseEventHandler(this.Mouse_Down);
            this.panel1.ResumeLayout(false);
            this.panel2.ResumeLayout(false);
            this.panel2.PerformLayout();
            this.panel4.ResumeLayout(false);
            this.panel4.PerformLayout();
            this.contextMenuStrip1.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
