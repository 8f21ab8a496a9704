namespace Api.WebSocket.Messages
{
    /// <summary>
    /// Represent a message that contains a single file only
    /// </summary>
    public class FileMessage : GenericMessage

    {
        /// <summary>
        /// The message type
        /// </summary>
        public override MessageType Type
        {
            // The type is fixed so the receiver can deserialize this class.
            get { return MessageType.File; }
        }

        /// <summary>
        /// The file to return inside this message
        /// </summary>
        public FileModel File { get; set; }
    }
}
