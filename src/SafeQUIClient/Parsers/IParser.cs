namespace SafeQUIClient.Parsers
{
    /// <summary>
    /// Turns the bytes of a pipe message into a Message and back
    /// </summary>
    public interface IParser
    {
        /// <summary>
        /// Reads a message; throws when the bytes are not one
        /// </summary>
        Message GetMessageFromBytes(byte[] bytes);

        /// <summary>
        /// Writes a message
        /// </summary>
        byte[] GetBytesFromMessage(Message message);
    }
}
