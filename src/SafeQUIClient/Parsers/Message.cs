using System.Collections.Generic;

namespace SafeQUIClient.Parsers
{
    /// <summary>
    /// A message on the pipe: a name, a type and string parameters
    /// </summary>
    public class Message
    {
        /// <summary>
        /// The request's name, which picks its handler; a reply keeps its request's name
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Request, Response or Error
        /// </summary>
        public MessageType Type { get; }

        /// <summary>
        /// The parameters, by name
        /// </summary>
        public Dictionary<string, string> MessageContents { get; }

        /// <summary>
        /// Creates a message
        /// </summary>
        public Message(string name, MessageType type, Dictionary<string, string> messageContents)
        {
            Name = name;
            Type = type;
            MessageContents = messageContents;
        }
    }
}
