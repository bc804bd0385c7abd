using System;
using System.Collections.Generic;
using SafeQUIClient.Commands;

namespace SafeQUIClient.CommandHandlers
{
    /// <summary>
    /// AuthUserPass: job, login, message, timeout (seconds) in; login, password out
    /// </summary>
    public class AuthenticateUsernamePassword : CommandHandler
    {
        /// <summary>
        /// Creates the dialog's command
        /// </summary>
        public override Command Create(Dictionary<string, string> parameters)
        {
            return new AuthenticateUsernamePasswordCommand(parameters["job"], parameters["login"], parameters["message"], TimeSpan.FromSeconds(int.Parse(parameters["timeout"])));
        }

        /// <summary>
        /// The login and password typed
        /// </summary>
        public override Dictionary<string, string> GetResultParameters(Command command)
        {
            AuthenticateUsernamePasswordCommand authentication = (AuthenticateUsernamePasswordCommand)command;
            return new Dictionary<string, string>()
            {
                { "login", authentication.Login },
                { "password", authentication.Password },
            };
        }
    }
}
