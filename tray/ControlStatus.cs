/*
 * Shows one bordered status entry: a bold title, a description, and a bottom row of Close, Retry
 * and Configure buttons. Each button stays hidden until its event gets a handler and hides again
 * once the last handler is removed, so callers pick the buttons by subscribing. A click raises the
 * matching event with the entry itself as sender.
 */
using System;
using System.Windows.Forms;

namespace Companion
{
    /// <summary>
    /// One entry of the status list: a title and a description, with a Close, Retry and Configure
    /// button. Each button shows only while its event has a handler, and a click raises the event
    /// with this entry as sender.
    /// </summary>
    public class ControlStatus : UserControl
    {
        public enum StatusType { error };

        /// <summary>
        /// AddControlStatus keeps a single status for each id below statusIdError; a status with an
        /// id at or above it is always added.
        /// </summary>
        public enum StatusId { statusIdNoBluetooth, statusIdNotConnectable, statusIdError, statusIdOther };

        private System.Windows.Forms.Label labelTitle;
        private System.Windows.Forms.Label labelDescription;
        private System.Windows.Forms.FlowLayoutPanel flowLayoutPanelButtons;
        private System.Windows.Forms.Button buttonClose;
        private System.Windows.Forms.Button buttonRetry;
        private System.Windows.Forms.Button buttonConfigure;

        /// <summary>
        /// These are the backing delegates for the custom event accessors. A null delegate means
        /// the matching button is hidden.
        /// </summary>
        private EventHandler<EventArgs> close;
        private EventHandler<EventArgs> retry;
        private EventHandler<EventArgs> configure;

        public ControlStatus()
        {
            InitializeComponent();
        }

        public StatusType Type { get; set; }

        public int Id { get; set; }

        public string Title
        {
            get { return labelTitle.Text; }
            set { labelTitle.Text = value; }
        }

        public string Description
        {
            get { return labelDescription.Text; }
            set { labelDescription.Text = value; }
        }

        public event EventHandler<EventArgs> Close
        {
            add { close += value; buttonClose.Visible = true; }
            // Visibility is recomputed from the remaining delegate, so removing one of two
            // handlers keeps the button shown.
            remove { close -= value; buttonClose.Visible = close != null; }
        }

        public event EventHandler<EventArgs> Retry
        {
            add { retry += value; buttonRetry.Visible = true; }
            remove { retry -= value; buttonRetry.Visible = retry != null; }
        }

        public event EventHandler<EventArgs> Configure
        {
            add { configure += value; buttonConfigure.Visible = true; }
            remove { configure -= value; buttonConfigure.Visible = configure != null; }
        }

        private void buttonClose_Click(object sender, EventArgs e)
        {
            // The sender is this entry, not the button, so one handler shared by many entries can
            // tell which one was clicked. With no handler, the click does nothing.
            close?.Invoke(this, EventArgs.Empty);
        }

        private void buttonRetry_Click(object sender, EventArgs e)
        {
            retry?.Invoke(this, EventArgs.Empty);
        }

        private void buttonConfigure_Click(object sender, EventArgs e)
        {
            configure?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The buttons start hidden, and the panel flows right to left. Close therefore sits at the
        /// far right, with Retry and then Configure to its left.
        /// </summary>
        private void InitializeComponent()
        {
            this.labelTitle = new System.Windows.Forms.Label();
            this.labelDescription = new System.Windows.Forms.Label();
            this.flowLayoutPanelButtons = new System.Windows.Forms.FlowLayoutPanel();
            this.buttonClose = new System.Windows.Forms.Button();
            this.buttonRetry = new System.Windows.Forms.Button();
            this.buttonConfigure = new System.Windows.Forms.Button();
            this.flowLayoutPanelButtons.SuspendLayout();
            this.SuspendLayout();
            // 
            // labelTitle
            // 
            this.labelTitle.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelTitle.Location = new System.Drawing.Point(6, 6);
            this.labelTitle.Name = "labelTitle";
            this.labelTitle.Size = new System.Drawing.Size(370, 16);
            this.labelTitle.TabIndex = 0;
            // 
            // labelDescription
            // 
            this.labelDescription.Location = new System.Drawing.Point(6, 24);
            this.labelDescription.Name = "labelDescription";
            this.labelDescription.Size = new System.Drawing.Size(370, 40);
            this.labelDescription.TabIndex = 1;
            // 
            // flowLayoutPanelButtons
            // 
            this.flowLayoutPanelButtons.Controls.Add(this.buttonClose);
            this.flowLayoutPanelButtons.Controls.Add(this.buttonRetry);
            this.flowLayoutPanelButtons.Controls.Add(this.buttonConfigure);
            this.flowLayoutPanelButtons.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.flowLayoutPanelButtons.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            this.flowLayoutPanelButtons.Name = "flowLayoutPanelButtons";
            this.flowLayoutPanelButtons.Size = new System.Drawing.Size(382, 30);
            this.flowLayoutPanelButtons.TabIndex = 2;
            // 
            // buttonClose
            // 
            this.buttonClose.Name = "buttonClose";
            this.buttonClose.Size = new System.Drawing.Size(75, 23);
            this.buttonClose.TabIndex = 0;
            this.buttonClose.Text = "Close";
            this.buttonClose.Visible = false;
            this.buttonClose.Click += new System.EventHandler(this.buttonClose_Click);
            // 
            // buttonRetry
            // 
            this.buttonRetry.Name = "buttonRetry";
            this.buttonRetry.Size = new System.Drawing.Size(75, 23);
            this.buttonRetry.TabIndex = 1;
            this.buttonRetry.Text = "Retry";
            this.buttonRetry.Visible = false;
            this.buttonRetry.Click += new System.EventHandler(this.buttonRetry_Click);
            // 
            // buttonConfigure
            // 
            this.buttonConfigure.Name = "buttonConfigure";
            this.buttonConfigure.Size = new System.Drawing.Size(75, 23);
            this.buttonConfigure.TabIndex = 2;
            this.buttonConfigure.Text = "Configure";
            this.buttonConfigure.Visible = false;
            this.buttonConfigure.Click += new System.EventHandler(this.buttonConfigure_Click);
            // 
            // ControlStatus
            // 
            this.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.Controls.Add(this.labelTitle);
            this.Controls.Add(this.labelDescription);
            this.Controls.Add(this.flowLayoutPanelButtons);
            this.Name = "ControlStatus";
            this.Size = new System.Drawing.Size(384, 96);
            this.flowLayoutPanelButtons.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
