using System.Collections.Generic;
using SafeQUIClient.Commands;

namespace SafeQUIClient.CommandHandlers
{
    /// <summary>
    /// Turns a request's parameters into a command, and the executed command into the reply's
    /// parameters
    /// </summary>
    public abstract class CommandHandler
    {
        /// <summary>
        /// Creates the command; a missing or wrong parameter throws
        /// </summary>
        public abstract Command Create(Dictionary<string, string> parameters);

        /// <summary>
        /// The reply's parameters besides "result"
        /// </summary>
        public abstract Dictionary<string, string> GetResultParameters(Command command);
    }
}
