/*
 * Collects a user name and password in a small fixed dark dialog. OK passes them with host to
 * man.SetCredential and closes, and Cancel closes without calling anything.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using XDM.Net;

namespace XDM.Gui
{
    /// <summary>
    /// Asks for a user name and password; OK hands them to man for host.
    /// </summary>
    public class AuthDlg : Form
    {
        /// <summary>
        /// Both must be set before the dialog is shown, since button1_Click hands them straight to
        /// SetCredential.
        /// </summary>
        public AuthManager man;
        public string host;

        private Label label1;
        private Label label2;
        private TextBox textBox1;
        private TextBox textBox2;
        private Button button1;
        private Button button2;

        public AuthDlg()
        {
            InitializeComponent();
            this.BackColor = Color.FromArgb(40, 40, 40);
            textBox1.BackColor = Color.FromArgb(70, 70, 70);
            textBox2.BackColor = Color.FromArgb(70, 70, 70);
            button1.FlatAppearance.MouseOverBackColor = Color.FromArgb(51, 181, 229);
            button2.FlatAppearance.MouseOverBackColor = Color.FromArgb(51, 181, 229);
        }

        /// <summary>
        /// Fills both boxes before showing, and the password box masks its text.
        /// </summary>
        public void SetCredentials(string user, string pass)
        {
            this.textBox1.Text = user;
            this.textBox2.Text = pass;
        }

        /// <summary>
        /// Empty boxes are passed on as empty strings. SetCredential runs on the UI thread before
        /// the dialog closes.
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {
            this.man.SetCredential(this.host, this.textBox1.Text, this.textBox2.Text);
            this.Close();
        }

        private void InitializeComponent()
        {
            this.label1 = new Label();
            this.label2 = new Label();
            this.textBox1 = new TextBox();
            this.textBox2 = new TextBox();
            this.button1 = new Button();
            this.button2 = new Button();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.ForeColor = Color.White;
            this.label1.Location = new Point(10, 20);
            this.label1.Name = "label1";
            this.label1.Size = new Size(70, 23);
            this.label1.Text = "User:";
            this.label1.TextAlign = ContentAlignment.MiddleRight;
            // 
            // label2
            // 
            this.label2.ForeColor = Color.White;
            this.label2.Location = new Point(10, 50);
            this.label2.Name = "label2";
            this.label2.Size = new Size(70, 23);
            this.label2.Text = "Password:";
            this.label2.TextAlign = ContentAlignment.MiddleRight;
            // 
            // textBox1
            // 
            this.textBox1.BorderStyle = BorderStyle.None;
            this.textBox1.ForeColor = Color.White;
            this.textBox1.Location = new Point(86, 23);
            this.textBox1.Name = "textBox1";
            this.textBox1.Size = new Size(190, 18);
            this.textBox1.TabIndex = 0;
            // 
            // textBox2
            // 
            this.textBox2.BorderStyle = BorderStyle.None;
            this.textBox2.ForeColor = Color.White;
            this.textBox2.Location = new Point(86, 53);
            this.textBox2.Name = "textBox2";
            this.textBox2.Size = new Size(190, 18);
            this.textBox2.TabIndex = 1;
            this.textBox2.UseSystemPasswordChar = true;
            // 
            // button1
            // 
            this.button1.FlatAppearance.BorderSize = 0;
            this.button1.FlatStyle = FlatStyle.Flat;
            this.button1.ForeColor = Color.White;
            this.button1.Location = new Point(110, 90);
            this.button1.Name = "button1";
            this.button1.Size = new Size(80, 30);
            this.button1.TabIndex = 2;
            this.button1.Text = "OK";
            this.button1.Click += new EventHandler(this.button1_Click);
            // 
            // button2
            // 
            this.button2.DialogResult = DialogResult.Cancel;
            this.button2.FlatAppearance.BorderSize = 0;
            this.button2.FlatStyle = FlatStyle.Flat;
            this.button2.ForeColor = Color.White;
            this.button2.Location = new Point(196, 90);
            this.button2.Name = "button2";
            this.button2.Size = new Size(80, 30);
            this.button2.TabIndex = 3;
            this.button2.Text = "Cancel";
            // 
            // AuthDlg
            // 
            this.AcceptButton = this.button1;
            this.CancelButton = this.button2;
            this.ClientSize = new Size(300, 135);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.textBox1);
            this.Controls.Add(this.textBox2);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.button2);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "AuthDlg";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Credentials";
            this.TopMost = true;
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
