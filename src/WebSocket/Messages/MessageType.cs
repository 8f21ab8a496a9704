namespace Api.WebSocket.Messages
{
    /// <summary>
    /// MessageType represents the type of message that is sent to the server.
    /// </summary>
    public enum MessageType
    {
        /// <summary>
        /// Echo (1) indicates that the message is a debug response from the server and is not intended for the client.
        /// </summary>
        Echo = 1,

        /// <summary>
        /// DirectoryContentRequest (2) indicates that the message is a request to list the content of a directory.
        /// </summary>
        DirectoryContentRequest = 2,

        /// <summary>
        /// DirectoryContent (3) indicates that the message is a response containing the content of a directory.
        /// </summary>
        DirectoryContent = 3,

        /// <summary>
        /// Drive (4) indicates that the message is a response containing the content of a drive.
        /// </summary>
        Drive = 4,

        /// <summary>
        /// DriveRequest (5) indicates that the message is a request to list the content of a drive.
        /// </summary>
        DriveRequest = 5,
        /// <summary>
        /// File (6) indicates that this is a File message
        /// </summary>
        File = 6
    }
}
