/*
 * Lists status controls in a top-down scrolling panel laid over a "no status" label, hiding the
 * panel whenever it holds no controls so the label shows instead. Controls placed in the public
 * Status list before the form loads are added on load and removed when they raise Close; AddStatus
 * and RemoveStatus change the panel afterwards.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

using Companion.Properties;

namespace Companion
{
    public partial class FormStatus : BaseForm
    {
        public class StatusButtonArgs : EventArgs
        {
            public enum ButtonAction { retry, configure };
            public ControlStatus Status;
            public ButtonAction Action;

            public StatusButtonArgs() { }
        }
        

        public FormStatus()
        {
            InitializeComponent();

            MinimizeBox = false;
            MaximizeBox = false;

            Text = Resources.statusFormTitle;
            labelNoStatus.Text = Resources.noStatusToReport;
            flowLayoutPanelStatus.Visible = false;
        }

        public void RemoveStatus(Control status)
        {
            flowLayoutPanelStatus.Controls.Remove(status);

            // Hiding the empty panel uncovers labelNoStatus, which sits beneath it at the same
            // location.
            if (flowLayoutPanelStatus.Controls.Count == 0)
            {
                flowLayoutPanelStatus.Visible = false;
            }
        }

        public void AddStatus(Control status)
        {
            flowLayoutPanelStatus.Controls.Add(status);
            flowLayoutPanelStatus.Visible = true;
        }

        private void Status_Close(object sender, EventArgs e)
        {
            RemoveStatus((Control) sender);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            if (Status != null)
            {
                foreach (ControlStatus cs in Status)
                {
                    // Only controls from the Status list get this Close handler; controls passed
                    // to AddStatus are not subscribed.
                    cs.Close += new EventHandler<EventArgs>(Status_Close);
                    flowLayoutPanelStatus.Controls.Add(cs);
                }

                if (Status.Count > 0)
                {
                    flowLayoutPanelStatus.Visible = true;
                }
            }
        }
    }
}
