namespace Api.WebSocket.Messages
{
    /// <summary>
    /// Represent a generic WebSocketMessage
    /// </summary>
    public abstract class GenericMessage
    {
        /// <summary>
        /// The message type
        /// </summary>
        public abstract MessageType Type { get; }
    }
}
