namespace Companion
{
    partial class FormStatus
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        public System.Collections.Generic.List<ControlStatus> Status = null;
        private System.Windows.Forms.Label labelNoStatus;
        private System.Windows.Forms.FlowLayoutPanel flowLayoutPanelStatus;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.labelNoStatus = new System.Windows.Forms.Label();
            this.flowLayoutPanelStatus = new System.Windows.Forms.FlowLayoutPanel();
            this.SuspendLayout();
            // 
            // labelNoStatus
            // 
            this.labelNoStatus.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.labelNoStatus.Location = new System.Drawing.Point(13, 13);
            this.labelNoStatus.Name = "labelNoStatus";
            this.labelNoStatus.Size = new System.Drawing.Size(413, 273);
            this.labelNoStatus.TabIndex = 0;
            this.labelNoStatus.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // flowLayoutPanelStatus
            // 
            this.flowLayoutPanelStatus.AutoScroll = true;
            this.flowLayoutPanelStatus.FlowDirection = System.Windows.Forms.FlowDirection.TopDown;
            this.flowLayoutPanelStatus.Location = new System.Drawing.Point(13, 13);
            this.flowLayoutPanelStatus.Name = "flowLayoutPanelStatus";
            this.flowLayoutPanelStatus.Size = new System.Drawing.Size(413, 270);
            this.flowLayoutPanelStatus.TabIndex = 1;
            // 
            // FormStatus
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(438, 295);
            this.Controls.Add(this.flowLayoutPanelStatus);
            this.Controls.Add(this.labelNoStatus);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Name = "FormStatus";
            this.Text = "Companion Status";
            this.ResumeLayout(false);

        }

        #endregion
    }
}
