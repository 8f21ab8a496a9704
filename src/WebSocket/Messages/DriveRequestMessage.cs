namespace Api.WebSocket.Messages
{
    /// <summary>
    /// Request local machine drives
    /// </summary>
    public class DriveRequestMessage : GenericMessage
    {
        /// <summary>
        /// Asks the remote side for a DriveMessage.
        /// </summary>
        public override MessageType Type
        {
            get { return MessageType.DriveRequest; }
        }
    }
}
