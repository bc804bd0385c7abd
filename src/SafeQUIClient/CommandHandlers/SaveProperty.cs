using System.Collections.Generic;
using SafeQUIClient.Commands;

namespace SafeQUIClient.CommandHandlers
{
    /// <summary>
    /// SaveProperty: name, value in
    /// </summary>
    public class SaveProperty : CommandHandler
    {
        /// <summary>
        /// Creates the command that keeps the value
        /// </summary>
        public override Command Create(Dictionary<string, string> parameters)
        {
            return new SavePropertyCommand(parameters["name"], parameters["value"]);
        }

        /// <summary>
        /// None: the result says it was kept
        /// </summary>
        public override Dictionary<string, string> GetResultParameters(Command command)
        {
            return new Dictionary<string, string>();
        }
    }
}
