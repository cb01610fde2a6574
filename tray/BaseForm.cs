using System.Windows.Forms;

namespace Companion
{
    /// <summary>
    /// Base of the tray program's forms.
    /// </summary>
    public class BaseForm : Form
    {
    }
}
