/*
 * Lays out a fixed-size mail settings dialog with labelled boxes for SMTP host, port, user and
 * password, and for recipient, sender, subject and body. The boxes are public so the opening form
 * can fill and read them. Both buttons carry a DialogResult, so a click closes the modal dialog
 * with that result and needs no handler.
 */
using System.Windows.Forms;

namespace ConfigBwH
{
    /// <summary>
    /// Mail options of the quota action; FrmMain fills the boxes from mail.ini and writes them back
    /// when the dialog closes with OK.
    /// </summary>
    public class FrmMail : Form
    {
        public System.Windows.Forms.TextBox txtHost;
        private System.Windows.Forms.Label label1;
        public System.Windows.Forms.TextBox txtPort;
        private System.Windows.Forms.Label label2;
        public System.Windows.Forms.TextBox txtSmtpUser;
        private System.Windows.Forms.Label label3;
        public System.Windows.Forms.TextBox txtSmtpPass;
        private System.Windows.Forms.Label label4;
        public System.Windows.Forms.TextBox txtTo;
        private System.Windows.Forms.Label label5;
        public System.Windows.Forms.TextBox txtFrom;
        private System.Windows.Forms.Label label6;
        public System.Windows.Forms.TextBox txtSubj;
        private System.Windows.Forms.Label label7;
        public System.Windows.Forms.TextBox txtBody;
        private System.Windows.Forms.Label label8;
        private System.Windows.Forms.Button btnOK;
        private System.Windows.Forms.Button btnCancel;

        public FrmMail()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Enter presses OK and Esc presses Cancel, except in the body box, where AcceptsReturn
        /// makes Enter add a line break; the password box masks what is typed.
        /// </summary>
        private void InitializeComponent()
        {
            this.label1 = new System.Windows.Forms.Label();
            this.txtHost = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.txtPort = new System.Windows.Forms.TextBox();
            this.label3 = new System.Windows.Forms.Label();
            this.txtSmtpUser = new System.Windows.Forms.TextBox();
            this.label4 = new System.Windows.Forms.Label();
            this.txtSmtpPass = new System.Windows.Forms.TextBox();
            this.label5 = new System.Windows.Forms.Label();
            this.txtTo = new System.Windows.Forms.TextBox();
            this.label6 = new System.Windows.Forms.Label();
            this.txtFrom = new System.Windows.Forms.TextBox();
            this.label7 = new System.Windows.Forms.Label();
            this.txtSubj = new System.Windows.Forms.TextBox();
            this.label8 = new System.Windows.Forms.Label();
            this.txtBody = new System.Windows.Forms.TextBox();
            this.btnOK = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 15);
            this.label1.Name = "label1";
            this.label1.Text = "SMTP host";
            this.txtHost.Location = new System.Drawing.Point(110, 12);
            this.txtHost.Name = "txtHost";
            this.txtHost.Size = new System.Drawing.Size(360, 20);
            this.txtHost.TabIndex = 0;
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(12, 41);
            this.label2.Name = "label2";
            this.label2.Text = "SMTP port";
            this.txtPort.Location = new System.Drawing.Point(110, 38);
            this.txtPort.Name = "txtPort";
            this.txtPort.Size = new System.Drawing.Size(360, 20);
            this.txtPort.TabIndex = 1;
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(12, 67);
            this.label3.Name = "label3";
            this.label3.Text = "SMTP user";
            this.txtSmtpUser.Location = new System.Drawing.Point(110, 64);
            this.txtSmtpUser.Name = "txtSmtpUser";
            this.txtSmtpUser.Size = new System.Drawing.Size(360, 20);
            this.txtSmtpUser.TabIndex = 2;
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(12, 93);
            this.label4.Name = "label4";
            this.label4.Text = "SMTP password";
            this.txtSmtpPass.Location = new System.Drawing.Point(110, 90);
            this.txtSmtpPass.Name = "txtSmtpPass";
            this.txtSmtpPass.Size = new System.Drawing.Size(360, 20);
            this.txtSmtpPass.TabIndex = 3;
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(12, 119);
            this.label5.Name = "label5";
            this.label5.Text = "To";
            this.txtTo.Location = new System.Drawing.Point(110, 116);
            this.txtTo.Name = "txtTo";
            this.txtTo.Size = new System.Drawing.Size(360, 20);
            this.txtTo.TabIndex = 4;
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(12, 145);
            this.label6.Name = "label6";
            this.label6.Text = "From";
            this.txtFrom.Location = new System.Drawing.Point(110, 142);
            this.txtFrom.Name = "txtFrom";
            this.txtFrom.Size = new System.Drawing.Size(360, 20);
            this.txtFrom.TabIndex = 5;
            this.label7.AutoSize = true;
            this.label7.Location = new System.Drawing.Point(12, 171);
            this.label7.Name = "label7";
            this.label7.Text = "Subject";
            this.txtSubj.Location = new System.Drawing.Point(110, 168);
            this.txtSubj.Name = "txtSubj";
            this.txtSubj.Size = new System.Drawing.Size(360, 20);
            this.txtSubj.TabIndex = 6;
            this.label8.AutoSize = true;
            this.label8.Location = new System.Drawing.Point(12, 197);
            this.label8.Name = "label8";
            this.label8.Text = "Body";
            this.txtBody.Location = new System.Drawing.Point(110, 194);
            this.txtBody.Name = "txtBody";
            this.txtBody.Size = new System.Drawing.Size(360, 120);
            this.txtBody.TabIndex = 7;
            this.txtSmtpPass.UseSystemPasswordChar = true;
            this.txtBody.Multiline = true;
            this.txtBody.AcceptsReturn = true;
            this.txtBody.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOK.Location = new System.Drawing.Point(314, 320);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(75, 24);
            this.btnOK.TabIndex = 8;
            this.btnOK.Text = "&OK";
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(395, 320);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 24);
            this.btnCancel.TabIndex = 9;
            this.btnCancel.Text = "&Cancel";
            this.AcceptButton = this.btnOK;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(484, 356);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.txtHost);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.txtPort);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.txtSmtpUser);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.txtSmtpPass);
            this.Controls.Add(this.label5);
            this.Controls.Add(this.txtTo);
            this.Controls.Add(this.label6);
            this.Controls.Add(this.txtFrom);
            this.Controls.Add(this.label7);
            this.Controls.Add(this.txtSubj);
            this.Controls.Add(this.label8);
            this.Controls.Add(this.txtBody);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.btnCancel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FrmMail";
            this.ShowIcon = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Mail options";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
