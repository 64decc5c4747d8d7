/*
 * Shows a message box captioned DPL and returns the button the user pressed.
 */
using System.Windows.Forms;

namespace Slyde
{
    public static class ScriptCommon
    {
        public static DialogResult Msg(string text, MessageBoxButtons buttons, MessageBoxIcon icon) => MessageBox.Show(text, "DPL", buttons, icon);
    }
}
