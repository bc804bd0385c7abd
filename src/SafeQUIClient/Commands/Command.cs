namespace SafeQUIClient.Commands
{
    /// <summary>
    /// The work that a request asks for
    /// </summary>
    public abstract class Command
    {
        /// <summary>
        /// The outcome, set by Execute; its text is the reply's "result"
        /// </summary>
        public object Result { get; protected set; }

        /// <summary>
        /// Does the work
        /// </summary>
        public abstract void Execute();
    }
}
