/*
 * Shows a modal message box titled with the IDD_SOFTNAME resource, choosing its buttons and icon
 * from the requested icon.
 */
using System.Windows.Forms;

namespace ObveZa.app
{
    public class CMessageBox
    {
        public static DialogResult ShowMsg(string msg, MessageBoxIcon type = MessageBoxIcon.Asterisk)
        {
            switch (type)
            {
                case MessageBoxIcon.Warning:
                return MessageBox.Show(msg, Properties.Resources.IDD_SOFTNAME, MessageBoxButtons.OK, MessageBoxIcon.Warning);

                // Asterisk has the same enum value as Information, so the default argument lands
                // in this case.
                case MessageBoxIcon.Information:
                return MessageBox.Show(msg, Properties.Resources.IDD_SOFTNAME, MessageBoxButtons.OK, MessageBoxIcon.Information);
                
                case MessageBoxIcon.Error:
                return MessageBox.Show(msg, Properties.Resources.IDD_SOFTNAME, MessageBoxButtons.OK, MessageBoxIcon.Error);

                case MessageBoxIcon.Question:
                // This is the only case that offers Cancel alongside OK.
                return MessageBox.Show(msg, Properties.Resources.IDD_SOFTNAME, MessageBoxButtons.OKCancel, MessageBoxIcon.Question);

                // Reached by None or by values outside the listed icons, and shown without an
                // icon.
                default:
                return MessageBox.Show(msg, Properties.Resources.IDD_SOFTNAME);
            }
        }
    }
}
