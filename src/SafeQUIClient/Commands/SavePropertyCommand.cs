using Microsoft.Win32;

namespace SafeQUIClient.Commands
{
    /// <summary>
    /// Keeps a named value for the current user under HKCU\Software\PrintersF
    /// </summary>
    public class SavePropertyCommand : Command
    {
        private readonly string name;
        private readonly string value;

        /// <summary>
        /// Creates the command
        /// </summary>
        public SavePropertyCommand(string name, string value)
        {
            this.name = name;
            this.value = value;
        }

        /// <summary>
        /// Writes the value; Result is true
        /// </summary>
        public override void Execute()
        {
            using (RegistryKey regkey = Registry.CurrentUser.CreateSubKey(@"Software\PrintersF"))
                regkey.SetValue(name, value);
            Result = true;
        }
    }
}
