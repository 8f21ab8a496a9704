using Api.WebSocket.Messages;
using log4net;
using Newtonsoft.Json;
using System;
using System.Text;

namespace Api.WebSocket
{
    /// <summary>
    /// Represent a WebSocket message aka: all sent and received messages by clients
    /// </summary>
    public class WebSocketMessage
    {
        /// <summary>
        /// The message sending time
        /// </summary>
        public uint Timestamp { get; set; }

        /// <summary>
        /// The type of the encrypted message
        /// </summary>
        public MessageType Type { get; set; }

        /// <summary>
        /// The encrypted message
        /// </summary>
        public string EncryptedMessage { get; set; }

        /// <summary>
        /// For logging purpose
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(nameof(WebSocketMessage));

        /// <summary>
        /// Yep private, use <see cref="TryCreate(GenericMessage, string, out WebSocketMessage)"/>
        /// </summary>
        private WebSocketMessage()
        {

        }

        /// <summary>
        /// Serialize the message to be sent
        /// </summary>
        /// <returns>The JSON representation of the message as byte array</returns>
        public byte[] GetRawMessage()
        {
            // The whole envelope, including Timestamp and Type in clear, is serialized; only
            // EncryptedMessage carries the payload.
            string serializedMessage = JsonConvert.SerializeObject(this);
            return Encoding.UTF8.GetBytes(serializedMessage);
        }

        /// <summary>
        /// Creates the message to be sent by encrypting the serialized <paramref name="genericMessage"/>
        /// with the <paramref name="encryptionKey"/>
        /// </summary>
        /// <param name="genericMessage">the message to send</param>
        /// <param name="encryptionKey">the encryption key to use</param>
        /// <param name="webSocketMessage">the resulting message to send (non-null even when false is returned)</param>
        /// <returns>false if something goes wrong</returns>
        public static bool TryCreate(GenericMessage genericMessage, string encryptionKey, out WebSocketMessage webSocketMessage)
        {
            // Assigned before the try so the out value is never null, even when false is returned.
            webSocketMessage = new WebSocketMessage();
            try
            {
                // The timestamp is taken first because it is also passed to the encryption, so the
                // receiver can decrypt with the same value it reads from the envelope.
                webSocketMessage.Timestamp = SignedMessage.GetTimestamp();
                string serializeGenericMessage = JsonConvert.SerializeObject(genericMessage);

                // Type stays unencrypted so the receiver can pick the concrete message class
                // before deserializing the decrypted JSON.
                webSocketMessage.Type = genericMessage.Type;
                webSocketMessage.EncryptedMessage = EncryptionHelper.EncryptString(encryptionKey, webSocketMessage.Timestamp.ToString(), serializeGenericMessage);
                return true;
            }
            catch (Exception ex)
            {
                // Any failure, from serialization or encryption, is logged and reported as false
                // rather than thrown.
                log.Error("An error occurred while trying to create message", ex);
                return false;
            }
        }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
