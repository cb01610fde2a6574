/*
 * Fixed dialog showing a message and a progress bar; UpdateMessage swaps the text and advances the
 * bar, and a null message closes it.
 */
using System.Windows.Forms;

using Companion.Properties;

namespace Companion
{
    public partial class FormProgress : BaseForm
    {
        public FormProgress(string message)
        {
            InitializeComponent();

            MinimizeBox = false;
            MaximizeBox = false;

            Text = Resources.progressFormTitle;
            labelMessage.Text = message;
        }

        public void UpdateMessage(string message)
        {
            if (message != null)
            {
                labelMessage.Text = message;
                // Step is 25 against the default Maximum of 100, so four updates fill the bar.
                progressBarPairing.Value += progressBarPairing.Step;
            }
            else
            {
                Close();
            }
        }
    }
}
