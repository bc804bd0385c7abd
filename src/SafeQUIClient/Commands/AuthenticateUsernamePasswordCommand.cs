using System;
using SafeQWindows.Dialogs;

namespace SafeQUIClient.Commands
{
    /// <summary>
    /// Asks the user for a username and a password for a print job
    /// </summary>
    public class AuthenticateUsernamePasswordCommand : Command
    {
        private readonly string job;
        private readonly string login;
        private readonly string userMessage;
        private readonly TimeSpan timeout;

        /// <summary>
        /// The username in the dialog when it closed
        /// </summary>
        public string Login { get; private set; }

        /// <summary>
        /// The password in the dialog when it closed
        /// </summary>
        public string Password { get; private set; }

        /// <summary>
        /// Creates the command
        /// </summary>
        /// <param name="job">the job, shown in the title</param>
        /// <param name="login">the username the dialog starts with</param>
        /// <param name="userMessage">a message for the log</param>
        /// <param name="timeout">how long the dialog waits before it closes with Cancel</param>
        public AuthenticateUsernamePasswordCommand(string job, string login, string userMessage, TimeSpan timeout)
        {
            this.job = job;
            this.login = login;
            this.userMessage = userMessage;
            this.timeout = timeout;
        }

        /// <summary>
        /// Shows the dialog until it closes; Result is OK or Cancel
        /// </summary>
        public override void Execute()
        {
            using (UsernamePasswordDialog dialog = new UsernamePasswordDialog(job, login, userMessage, timeout))
            {
                Result = dialog.ShowDialog();
                Login = dialog.login.Text;
                Password = dialog.password.Text;
            }
        }
    }
}
