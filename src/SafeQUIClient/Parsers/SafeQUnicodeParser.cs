using System;
using System.Collections.Generic;
using System.Text;

namespace SafeQUIClient.Parsers
{
    /// <summary>
    /// UTF-16 text, lines ended by '\n': the name, the type, then one key=value line per parameter
    /// </summary>
    public class SafeQUnicodeParser : IParser
    {
        // Little endian, no byte order mark, and an exception on bytes that are not UTF-16.
        private static readonly Encoding encoding = new UnicodeEncoding(false, false, true);

        /// <summary>
        /// Reads a message; throws when the bytes are not one
        /// </summary>
        public Message GetMessageFromBytes(byte[] bytes)
        {
            string[] lines = encoding.GetString(bytes).Split('\n');
            if (lines.Length < 2 || lines[0].Length == 0) throw new FormatException("A message needs a name line and a type line");
            MessageType type = (MessageType)Enum.Parse(typeof(MessageType), lines[1]);

            Dictionary<string, string> contents = new Dictionary<string, string>();
            for (int i = 2; i < lines.Length; i++)
            {
                // The key ends at the first '=', so a value may hold '=' too.
                int separator = lines[i].IndexOf('=');
                if (separator < 1) throw new FormatException("Not a key=value line: " + lines[i]);
                contents.Add(lines[i].Substring(0, separator), lines[i].Substring(separator + 1));
            }
            return new Message(lines[0], type, contents);
        }

        /// <summary>
        /// Writes a message
        /// </summary>
        public byte[] GetBytesFromMessage(Message message)
        {
            StringBuilder text = new StringBuilder(message.Name).Append('\n').Append(message.Type);
            foreach (KeyValuePair<string, string> parameter in message.MessageContents)
                text.Append('\n').Append(parameter.Key).Append('=').Append(parameter.Value);
            return encoding.GetBytes(text.ToString());
        }
    }
}
