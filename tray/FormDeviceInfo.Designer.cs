namespace Companion
{
    partial class FormDeviceInfo
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.ProgressBar progressBarDeviceBattery;
        private System.Windows.Forms.Label labelDeviceBatteryLevel;
        private System.Windows.Forms.Label labelDeviceVersion;
        private System.Windows.Forms.Label labelDeviceType;
        private System.Windows.Forms.Label labelDeviceName;
        private System.Windows.Forms.Label labelTitleBatteryLevel;
        private System.Windows.Forms.Label labelTitleVersion;
        private System.Windows.Forms.Label labelTitleType;
        private System.Windows.Forms.Label labelTitleName;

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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormDeviceInfo));
            this.labelTitleName = new System.Windows.Forms.Label();
            this.labelTitleType = new System.Windows.Forms.Label();
            this.labelTitleVersion = new System.Windows.Forms.Label();
            this.labelTitleBatteryLevel = new System.Windows.Forms.Label();
            this.labelDeviceName = new System.Windows.Forms.Label();
            this.labelDeviceType = new System.Windows.Forms.Label();
            this.labelDeviceVersion = new System.Windows.Forms.Label();
            this.labelDeviceBatteryLevel = new System.Windows.Forms.Label();
            this.progressBarDeviceBattery = new System.Windows.Forms.ProgressBar();
            this.SuspendLayout();
            // 
            // labelTitleName
            // 
            this.labelTitleName.AutoSize = true;
            this.labelTitleName.Location = new System.Drawing.Point(19, 9);
            this.labelTitleName.Name = "labelTitleName";
            this.labelTitleName.Size = new System.Drawing.Size(38, 13);
            this.labelTitleName.TabIndex = 0;
            this.labelTitleName.Text = "Name:";
            // 
            // labelTitleType
            // 
            this.labelTitleType.AutoSize = true;
            this.labelTitleType.Location = new System.Drawing.Point(19, 43);
            this.labelTitleType.Name = "labelTitleType";
            this.labelTitleType.Size = new System.Drawing.Size(34, 13);
            this.labelTitleType.TabIndex = 1;
            this.labelTitleType.Text = "Type:";
            // 
            // labelTitleVersion
            // 
            this.labelTitleVersion.AutoSize = true;
            this.labelTitleVersion.Location = new System.Drawing.Point(19, 77);
            this.labelTitleVersion.Name = "labelTitleVersion";
            this.labelTitleVersion.Size = new System.Drawing.Size(45, 13);
            this.labelTitleVersion.TabIndex = 2;
            this.labelTitleVersion.Text = "Version:";
            // 
            // labelTitleBatteryLevel
            // 
            this.labelTitleBatteryLevel.AutoSize = true;
            this.labelTitleBatteryLevel.Location = new System.Drawing.Point(19, 111);
            this.labelTitleBatteryLevel.Name = "labelTitleBatteryLevel";
            this.labelTitleBatteryLevel.Size = new System.Drawing.Size(68, 13);
            this.labelTitleBatteryLevel.TabIndex = 3;
            this.labelTitleBatteryLevel.Text = "Battery level:";
            // 
            // labelDeviceName
            // 
            this.labelDeviceName.AutoSize = true;
            this.labelDeviceName.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelDeviceName.Location = new System.Drawing.Point(109, 9);
            this.labelDeviceName.Name = "labelDeviceName";
            this.labelDeviceName.Size = new System.Drawing.Size(41, 13);
            this.labelDeviceName.TabIndex = 4;
            this.labelDeviceName.Text = "label5";
            // 
            // labelDeviceType
            // 
            this.labelDeviceType.AutoSize = true;
            this.labelDeviceType.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelDeviceType.Location = new System.Drawing.Point(109, 43);
            this.labelDeviceType.Name = "labelDeviceType";
            this.labelDeviceType.Size = new System.Drawing.Size(41, 13);
            this.labelDeviceType.TabIndex = 5;
            this.labelDeviceType.Text = "label5";
            // 
            // labelDeviceVersion
            // 
            this.labelDeviceVersion.AutoSize = true;
            this.labelDeviceVersion.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelDeviceVersion.Location = new System.Drawing.Point(109, 77);
            this.labelDeviceVersion.Name = "labelDeviceVersion";
            this.labelDeviceVersion.Size = new System.Drawing.Size(78, 13);
            this.labelDeviceVersion.TabIndex = 6;
            this.labelDeviceVersion.Text = "requesting...";
            // 
            // labelDeviceBatteryLevel
            // 
            this.labelDeviceBatteryLevel.AutoSize = true;
            this.labelDeviceBatteryLevel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelDeviceBatteryLevel.Location = new System.Drawing.Point(295, 111);
            this.labelDeviceBatteryLevel.Name = "labelDeviceBatteryLevel";
            this.labelDeviceBatteryLevel.Size = new System.Drawing.Size(78, 13);
            this.labelDeviceBatteryLevel.TabIndex = 7;
            this.labelDeviceBatteryLevel.Text = "requesting...";
            // 
            // progressBarDeviceBattery
            // 
            this.progressBarDeviceBattery.Location = new System.Drawing.Point(112, 106);
            this.progressBarDeviceBattery.Name = "progressBarDeviceBattery";
            this.progressBarDeviceBattery.Size = new System.Drawing.Size(175, 23);
            this.progressBarDeviceBattery.TabIndex = 8;
            // 
            // FormDeviceInfo
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(371, 135);
            this.Controls.Add(this.progressBarDeviceBattery);
            this.Controls.Add(this.labelDeviceBatteryLevel);
            this.Controls.Add(this.labelDeviceVersion);
            this.Controls.Add(this.labelDeviceType);
            this.Controls.Add(this.labelDeviceName);
            this.Controls.Add(this.labelTitleBatteryLevel);
            this.Controls.Add(this.labelTitleVersion);
            this.Controls.Add(this.labelTitleType);
            this.Controls.Add(this.labelTitleName);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormDeviceInfo";
            this.Text = "Device Information";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }
}
