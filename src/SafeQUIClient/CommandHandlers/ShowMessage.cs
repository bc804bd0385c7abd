using System;
using System.Collections.Generic;
using System.Windows.Forms;
using SafeQUIClient.Commands;

namespace SafeQUIClient.CommandHandlers
{
    /// <summary>
    /// Message: message, caption, buttons (a MessageBoxButtons name), icon (a MessageBoxIcon name) in
    /// </summary>
    public class ShowMessage : CommandHandler
    {
        /// <summary>
        /// Creates the message box's command
        /// </summary>
        public override Command Create(Dictionary<string, string> parameters)
        {
            return new ShowMessageCommand(parameters["message"], parameters["caption"],
                (MessageBoxButtons)Enum.Parse(typeof(MessageBoxButtons), parameters["buttons"]),
                (MessageBoxIcon)Enum.Parse(typeof(MessageBoxIcon), parameters["icon"]));
        }

        /// <summary>
        /// None: the button pressed is the result
        /// </summary>
        public override Dictionary<string, string> GetResultParameters(Command command)
        {
            return new Dictionary<string, string>();
        }
    }
}
