/*
 * Checks a control's text for emptiness, first clearing every error the provider shows, then
 * marking the control "Empty" when it has no text.
 */
using System.Windows.Forms;
using System.Security.Cryptography;

namespace SafeQUIClient
{
    public static class FormValidator
    {
        public static bool IsTextBoxEmpty(ErrorProvider errorProvider, Control control)
        {
            errorProvider.Clear();
            if (!string.IsNullOrEmpty(control.Text)) return false;
            errorProvider.SetError(control, "Empty");
            return true;
        }

    }

    
}
