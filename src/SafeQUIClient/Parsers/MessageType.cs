namespace SafeQUIClient.Parsers
{
    /// <summary>
    /// What a message is: a client's request, or the helper's reply to it
    /// </summary>
    public enum MessageType
    {
        Request,
        Response,
        Error
    }
}
