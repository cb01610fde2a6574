/*
 * Shows a fixed-size help dialog with four description labels, a picture and one button that
 * switches between two pages of text. The constructor fills the labels with the first page from
 * resources after the designer layout runs. No separate field holds the page state: the button's
 * current text is the state, and the click handler reads it to choose which page comes next.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Companion
{
    public class FormHelpToConnect : BaseForm
    {
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Label labelDescription1;
        private System.Windows.Forms.PictureBox pictureBox1;
        private System.Windows.Forms.Label labelDescription2;
        private System.Windows.Forms.Label labelDescription3;
        private System.Windows.Forms.Button buttonMoreInfo;
        private System.Windows.Forms.Label labelDescription4;

        public FormHelpToConnect()
        {
            InitializeComponent();
            MinimizeBox = false;
            MaximizeBox = false;
            this.Text = Companion.Properties.Resources.helpToConnectFormTitle;
            labelDescription1.Text = Companion.Properties.Resources.helpToConnectFormDescription1;
            labelDescription2.Text = Companion.Properties.Resources.helpToConnectFormDescription2;
            labelDescription3.Text = Companion.Properties.Resources.helpToConnectFormDescription3;
            labelDescription4.Text = Companion.Properties.Resources.helpToConnectFormDescription4;
            // The button starts with the text that leads to the unpair page. buttonMoreInfo_Click
            // compares against this exact string to decide which page to show.
            buttonMoreInfo.Text = Companion.Properties.Resources.helpToConnectButtonMoreInfoUnPair;
        }

        private void buttonMoreInfo_Click(object sender, EventArgs e)
        {
            // The current page is recognised by comparing the button text to a resource string. If
            // both button resource strings were equal, every click would show the unpair page and
            // the first page could not come back.
            if (buttonMoreInfo.Text == Companion.Properties.Resources.helpToConnectButtonMoreInfoUnPair)
            {
                labelDescription1.Text = Companion.Properties.Resources.helpToConnectFormDescriptionUnpair1;
                labelDescription2.Text = Companion.Properties.Resources.helpToConnectFormDescriptionUnpair2;
                // The unpair page uses only the first two labels, so the other two are blanked and
                // the picture is hidden.
                labelDescription3.Text = "";
                labelDescription4.Text = "";
                buttonMoreInfo.Text = Companion.Properties.Resources.helpToConnectButtonMoreInfoBack;
                pictureBox1.Visible = false;
            }
            else
            {
                // These lines restore what the constructor set, so the first page looks the same
                // when the user returns to it.
                pictureBox1.Visible = true;
                labelDescription1.Text = Companion.Properties.Resources.helpToConnectFormDescription1;
                labelDescription2.Text = Companion.Properties.Resources.helpToConnectFormDescription2;
                labelDescription3.Text = Companion.Properties.Resources.helpToConnectFormDescription3;
                labelDescription4.Text = Companion.Properties.Resources.helpToConnectFormDescription4;
                buttonMoreInfo.Text = Companion.Properties.Resources.helpToConnectButtonMoreInfoUnPair;
            }
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            // The base form's disposal runs whether or not the components container was released
            // above.
            base.Dispose(disposing);
        }
        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.labelDescription1 = new System.Windows.Forms.Label();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.labelDescription2 = new System.Windows.Forms.Label();
            this.labelDescription3 = new System.Windows.Forms.Label();
            this.buttonMoreInfo = new System.Windows.Forms.Button();
            this.labelDescription4 = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // labelDescription1
            // 
            this.labelDescription1.Location = new System.Drawing.Point(13, 13);
            this.labelDescription1.Name = "labelDescription1";
            this.labelDescription1.Size = new System.Drawing.Size(443, 52);
            this.labelDescription1.TabIndex = 0;
            this.labelDescription1.Text = "label1";
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = global::Companion.Properties.Resources.barcodeSppMode;
            this.pictureBox1.Location = new System.Drawing.Point(97, 202);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(283, 50);
            this.pictureBox1.TabIndex = 1;
            this.pictureBox1.TabStop = false;
            // 
            // labelDescription2
            // 
            this.labelDescription2.Location = new System.Drawing.Point(13, 65);
            this.labelDescription2.Name = "labelDescription2";
            this.labelDescription2.Size = new System.Drawing.Size(443, 52);
            this.labelDescription2.TabIndex = 2;
            this.labelDescription2.Text = "label1";
            // 
            // labelDescription3
            // 
            this.labelDescription3.Location = new System.Drawing.Point(13, 117);
            this.labelDescription3.Name = "labelDescription3";
            this.labelDescription3.Size = new System.Drawing.Size(443, 52);
            this.labelDescription3.TabIndex = 3;
            this.labelDescription3.Text = "label1";
            // 
            // buttonMoreInfo
            // 
            this.buttonMoreInfo.AutoSize = true;
            this.buttonMoreInfo.Location = new System.Drawing.Point(199, 261);
            this.buttonMoreInfo.Name = "buttonMoreInfo";
            this.buttonMoreInfo.Size = new System.Drawing.Size(75, 23);
            this.buttonMoreInfo.TabIndex = 4;
            this.buttonMoreInfo.Text = "button";
            this.buttonMoreInfo.UseVisualStyleBackColor = true;
            this.buttonMoreInfo.Click += new System.EventHandler(this.buttonMoreInfo_Click);
            // 
            // labelDescription4
            // 
            this.labelDescription4.Location = new System.Drawing.Point(16, 175);
            this.labelDescription4.Name = "labelDescription4";
            this.labelDescription4.Size = new System.Drawing.Size(440, 23);
            this.labelDescription4.TabIndex = 5;
            this.labelDescription4.Text = "label1";
            // 
            // FormHelpToConnect
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(468, 296);
            this.Controls.Add(this.labelDescription4);
            this.Controls.Add(this.buttonMoreInfo);
            this.Controls.Add(this.labelDescription3);
            this.Controls.Add(this.labelDescription2);
            this.Controls.Add(this.pictureBox1);
            this.Controls.Add(this.labelDescription1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Name = "FormHelpToConnect";
            this.Text = "FormHelpToConnect";
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }
}
