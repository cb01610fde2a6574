/*
 * Shows a fixed-size about dialog whose texts come from resources and from the version information
 * of the running executable file. The constructor runs the designer layout first and then replaces
 * each placeholder text. It also wires a click on the website label to start a process, using that
 * label's text as a web address.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using System.Reflection;
using System.Diagnostics;

namespace Companion
{
    /// <summary>
    /// Summary description for FormAbout.
    /// </summary>
    public class FormAbout : BaseForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components;

        private System.Windows.Forms.PictureBox pictureBoxLogo;
        private System.Windows.Forms.Label labelCopyrights;
        private System.Windows.Forms.LinkLabel linkLabelCompanyWebsite;
        private System.Windows.Forms.Label labelVersion;
        private System.Windows.Forms.Label labelCompanyName;

        public FormAbout()
        {
            InitializeComponent();
            // The title is set after InitializeComponent, so it replaces the designer's
            // placeholder title.
            this.Text = Companion.Properties.Resources.aboutFormTitle;

            MinimizeBox = false;
            MaximizeBox = false;

            FileVersionInfo vi = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
            labelCompanyName.Text = Companion.Properties.Resources.aboutCompanyName;
            labelCopyrights.Text = vi.LegalCopyright;
            // The resource format string gets the file version as its first argument, so it needs
            // a {0} placeholder for the version to appear.
            labelVersion.Text = string.Format(Companion.Properties.Resources.aboutVersionFormat, vi.FileVersion);
            linkLabelCompanyWebsite.Text = Companion.Properties.Resources.aboutCompanyWebsite;

            // The click handler is attached after the label text is set from resources, so the
            // text it reads is the resource address.
            linkLabelCompanyWebsite.Click += new System.EventHandler(this.linkLabelCompanyWebsite_Click);
        }

        private void linkLabelCompanyWebsite_Click(object sender, System.EventArgs e)
        {
            // The address is the label's displayed text with a web scheme in front. The resource
            // text must therefore be a bare host and path with no scheme of its own.
            Process.Start(new ProcessStartInfo("http://" + linkLabelCompanyWebsite.Text));
        }

        private void pictureBoxLogo_Click(object sender, System.EventArgs e)
        {
        }

        private void labelVersion_Click(object sender, System.EventArgs e)
        {
        }

        private void linkLabelCompanyWebsite_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
        {
        }

        private void labelCompanyName_Click(object sender, System.EventArgs e)
        {
        }

        private void labelCopyrights_Click(object sender, System.EventArgs e)
        {
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Components are released only when disposing is true, while base disposal runs in
            // both cases.
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            this.pictureBoxLogo = new System.Windows.Forms.PictureBox();
            this.labelCopyrights = new System.Windows.Forms.Label();
            this.linkLabelCompanyWebsite = new System.Windows.Forms.LinkLabel();
            this.labelVersion = new System.Windows.Forms.Label();
            this.labelCompanyName = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxLogo)).BeginInit();
            this.SuspendLayout();
            // 
            // pictureBoxLogo
            // 
            this.pictureBoxLogo.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.pictureBoxLogo.Image = global::Companion.Properties.Resources.logo_180x72;
            this.pictureBoxLogo.Location = new System.Drawing.Point(16, 12);
            this.pictureBoxLogo.Name = "pictureBoxLogo";
            this.pictureBoxLogo.Size = new System.Drawing.Size(256, 72);
            this.pictureBoxLogo.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
            this.pictureBoxLogo.TabIndex = 0;
            this.pictureBoxLogo.TabStop = false;
            this.pictureBoxLogo.Click += new System.EventHandler(this.pictureBoxLogo_Click);
            // 
            // labelCopyrights
            // 
            this.labelCopyrights.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)));
            this.labelCopyrights.Location = new System.Drawing.Point(12, 132);
            this.labelCopyrights.Name = "labelCopyrights";
            this.labelCopyrights.Size = new System.Drawing.Size(260, 13);
            this.labelCopyrights.TabIndex = 1;
            this.labelCopyrights.Text = "label1";
            this.labelCopyrights.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.labelCopyrights.Click += new System.EventHandler(this.labelCopyrights_Click);
            // 
            // linkLabelCompanyWebsite
            // 
            this.linkLabelCompanyWebsite.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)));
            this.linkLabelCompanyWebsite.Location = new System.Drawing.Point(12, 186);
            this.linkLabelCompanyWebsite.Name = "linkLabelCompanyWebsite";
            this.linkLabelCompanyWebsite.Size = new System.Drawing.Size(260, 13);
            this.linkLabelCompanyWebsite.TabIndex = 2;
            this.linkLabelCompanyWebsite.TabStop = true;
            this.linkLabelCompanyWebsite.Text = "linkLabel1";
            this.linkLabelCompanyWebsite.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.linkLabelCompanyWebsite.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabelCompanyWebsite_LinkClicked);
            // 
            // labelVersion
            // 
            this.labelVersion.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)));
            this.labelVersion.Location = new System.Drawing.Point(12, 159);
            this.labelVersion.Name = "labelVersion";
            this.labelVersion.Size = new System.Drawing.Size(260, 13);
            this.labelVersion.TabIndex = 3;
            this.labelVersion.Text = "label2";
            this.labelVersion.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.labelVersion.Click += new System.EventHandler(this.labelVersion_Click);
            // 
            // labelCompanyName
            // 
            this.labelCompanyName.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)));
            this.labelCompanyName.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelCompanyName.Location = new System.Drawing.Point(12, 98);
            this.labelCompanyName.Name = "labelCompanyName";
            this.labelCompanyName.Size = new System.Drawing.Size(260, 20);
            this.labelCompanyName.TabIndex = 4;
            this.labelCompanyName.Text = "label3";
            this.labelCompanyName.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.labelCompanyName.Click += new System.EventHandler(this.labelCompanyName_Click);
            // 
            // FormAbout
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(284, 261);
            this.Controls.Add(this.labelCompanyName);
            this.Controls.Add(this.labelVersion);
            this.Controls.Add(this.linkLabelCompanyWebsite);
            this.Controls.Add(this.labelCopyrights);
            this.Controls.Add(this.pictureBoxLogo);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Name = "FormAbout";
            this.Text = "FormAbout";
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxLogo)).EndInit();
            this.ResumeLayout(false);
        }
        #endregion
    }
}
