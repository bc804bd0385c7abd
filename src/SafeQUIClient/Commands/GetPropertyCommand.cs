using Microsoft.Win32;

namespace SafeQUIClient.Commands
{
    /// <summary>
    /// Reads a value that SavePropertyCommand kept for the current user
    /// </summary>
    public class GetPropertyCommand : Command
    {
        private readonly string name;

        /// <summary>
        /// The value read, or null when there is none
        /// </summary>
        public string Value { get; private set; }

        /// <summary>
        /// Creates the command
        /// </summary>
        public GetPropertyCommand(string name)
        {
            this.name = name;
        }

        /// <summary>
        /// Reads the value; Result is whether there was one
        /// </summary>
        public override void Execute()
        {
            using (RegistryKey regkey = Registry.CurrentUser.CreateSubKey(@"Software\PrintersF"))
                Value = regkey.GetValue(name) as string;
            Result = Value != null;
        }
    }
}
