using System.Windows.Forms;
using SafeQWindows;

namespace SafeQUIClient.Commands
{
    /// <summary>
    /// Shows a message box in the foreground
    /// </summary>
    public class ShowMessageCommand : Command
    {
        private readonly string text;
        private readonly string caption;
        private readonly MessageBoxButtons buttons;
        private readonly MessageBoxIcon icon;

        /// <summary>
        /// Creates the command
        /// </summary>
        public ShowMessageCommand(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            this.text = text;
            this.caption = caption;
            this.buttons = buttons;
            this.icon = icon;
        }

        /// <summary>
        /// Shows the box until a button is pressed; Result is that button
        /// </summary>
        public override void Execute()
        {
            Result = Program.MessageBoxShow(null, text, caption, buttons, icon);
        }
    }
}
