namespace Api.WebSocket.Messages
{
    /// <summary>
    /// Represent an echo message used to check if messages can reach the publishing server
    /// </summary>
    public class EchoMessage : GenericMessage
    {
        /// <summary>
        /// Returns the message type
        /// </summary>
        public override MessageType Type
        {
            // The type is fixed so the receiver can deserialize this class.
            get { return MessageType.Echo; }
        }

        /// <summary>
        /// Contains informative message
        /// </summary>
        public string Text { get; set; }
    }
}
