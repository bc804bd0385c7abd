using System.Collections.Generic;
using SafeQUIClient.Commands;

namespace SafeQUIClient.CommandHandlers
{
    /// <summary>
    /// ReadProperty: name in; value out, empty when there is none
    /// </summary>
    public class GetProperty : CommandHandler
    {
        /// <summary>
        /// Creates the command that reads the value
        /// </summary>
        public override Command Create(Dictionary<string, string> parameters)
        {
            return new GetPropertyCommand(parameters["name"]);
        }

        /// <summary>
        /// The value read
        /// </summary>
        public override Dictionary<string, string> GetResultParameters(Command command)
        {
            return new Dictionary<string, string>()
            {
                { "value", ((GetPropertyCommand)command).Value ?? "" },
            };
        }
    }
}
