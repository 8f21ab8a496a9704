namespace Api.WebSocket.Messages
{
    /// <summary>
    /// Just a message requesting the directory content
    /// </summary>
    public class DirectoryContentRequestMessage : GenericMessage
    {
        /// <summary>
        /// The directory to return its content
        /// </summary>
        public string DirectoryPath { get; set; } = string.Empty;

        /// <summary>
        /// The message type
        /// </summary>
        public override MessageType Type { get { return MessageType.DirectoryContentRequest; } }

        /// <summary>
        /// Just tells which action the user clicked on
        /// </summary>
        public enum RequestAction
        {
            /// <summary>
            /// Request is the default value when the field is missing from the JSON.
            /// </summary>
            Request,
            Back,
            Forward,
        }

        /// <summary>
        /// If true, don't send any information about file
        /// </summary>
        public bool ForTreeView { get; set; }

        /// <summary>
        /// Just tells the reason of the request
        /// </summary>
        public RequestAction From { get; set; }
    }
}
