/*
 * Wraps one WebSocket connection to a publishing server, with sending and receiving handled
 * separately. TryCreateClient connects to the server's API port and builds the Client, whose
 * constructor starts a background thread that drains a blocking queue. TrySendMessage only
 * enqueues; the sending thread encrypts each message through WebSocketMessage.TryCreate and writes
 * its UTF-8 JSON in chunks of at most 65536 bytes. ReceiveMessageAsync reassembles frames in a
 * reused buffer, checks the timestamp, decrypts and deserializes by message type. CloseAsync sets
 * a flag that silences receive errors caused by the close, and Dispose cancels the sending loop
 * and releases the socket.
 */
using System;
using System.Collections.Concurrent;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Api.WebSocket.Messages;
using log4net;
using Newtonsoft.Json;
using WebSockets = System.Net.WebSockets;

namespace Api.WebSocket.Models
{
    /// <summary>
    /// Represents WebSocket client
    /// </summary>
    public class Client : IDisposable
    {
        /// <summary>
        ///  For easier purpose (and logging) generate an unique id for client
        /// </summary>
        public Guid UniqueId { get; set; } = Guid.NewGuid();

        /// <summary>
        /// The underlying WebSocket
        /// </summary>
        private WebSockets.WebSocket _socket { get; set; }

        /// <summary>
        /// Byte array used as an internal buffer
        /// </summary>
        private byte[] _internalBuffer;

        /// <summary>
        /// The internal buffer wrapped inside a byte segment array
        /// Avoiding writing "new ArraySegment<byte>(_internalBuffer)" for each use of it
        /// </summary>
        private ArraySegment<byte> _buffer;

        /// <summary>
        /// The last folder path browsed by this client
        /// </summary>
        public string LastBrowsedFolderPath { get; set; } = string.Empty;

        /// <summary>
        /// All messages to send are pushed here
        /// </summary>
        private BlockingCollection<GenericMessage> _messagesToSend = new BlockingCollection<GenericMessage>(new ConcurrentQueue<GenericMessage>());

        /// <summary>
        /// The cancellation token of the sending messages thread
        /// </summary>
        private CancellationTokenSource _sendCancellationTokenSource = new CancellationTokenSource();

        /// <summary>
        /// Maximum buffer length while receiving or sending messages.
        /// So the message is either (<= 64 * 1024) Bytes length or split that requires incremental sending/receiving
        /// </summary>
        public static readonly int MaximumBufferLength = 65536;

        /// <summary>
        /// For logging purpose
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(nameof(Client));

        /// <summary>
        /// The key to encrypt messages with
        /// </summary>
        private string _key;

        /// <summary>
        /// A thread that only send messages (getting from a <see cref="_messagesToSend"/>)
        /// </summary>
        private Thread _sendingThread;

        /// <summary>
        /// Initializes WebSocket client
        /// </summary>
        /// <param name="socket"></param>
        public Client(WebSockets.WebSocket socket, string key)
        {
            _socket = socket;
            // Allocated once and reused by every receive, so ReceiveAsync can fill at most 65536
            // bytes per call, matching the buffer size set on the socket in TryCreateClient.
            _internalBuffer = new byte[MaximumBufferLength];
            _buffer = new ArraySegment<byte>(_internalBuffer);
            _key = key;

            // A background thread does not keep the process alive on exit; the thread starts
            // immediately, so messages can be queued as soon as the constructor returns.
            _sendingThread = new Thread(ProcessMessagesToSend) { IsBackground = true, Name = "Process web socket messages to send thread" };
            _sendingThread.Start();
        }

        /// <summary>
        /// Process the sending thread workload by sending message from the queue
        /// </summary>
        private async void ProcessMessagesToSend()
        {
            // The loop ends only when Dispose cancels the token; until then every failure is
            // logged and the next message is taken.
            while (!_sendCancellationTokenSource.IsCancellationRequested)
            {
                try
                {
                    // Take blocks until a message is queued or the token is cancelled;
                    // cancellation throws OperationCanceledException, handled below, after which
                    // the loop condition ends the loop.
                    GenericMessage messageToSend = _messagesToSend.Take(_sendCancellationTokenSource.Token);
                    try
                    {
                        // When TryCreate fails (it logs the cause itself) the message is dropped
                        // without sending anything.
                        if (WebSocketMessage.TryCreate(messageToSend, _key, out WebSocketMessage webSocketMessage))
                        {
                            byte[] rawMessage = webSocketMessage.GetRawMessage();

                            int bytesSent = 0;
                            int bytesToSend = 0;
                            bool isEndOfMessage = false;
                            do
                            {
                                // Chunk size is the remaining byte count, capped at the buffer
                                // length. E.g. a 150000-byte message goes out as 65536, 65536 and
                                // 18928 bytes; a message of exactly 131072 bytes goes out as two
                                // full 65536-byte chunks.
                                if (rawMessage.Length - bytesSent < MaximumBufferLength)
                                {
                                    bytesToSend = rawMessage.Length - bytesSent;
                                }
                                else
                                {
                                    bytesToSend = MaximumBufferLength;
                                }

                                // Only the last chunk carries the end-of-message flag, which is
                                // what lets the receiver join the chunks in ReceiveMessageAsync.
                                isEndOfMessage = bytesSent + bytesToSend == rawMessage.Length;
                                // Each chunk is awaited before the next one, and the next message
                                // is only taken once this one is fully written, so chunks of two
                                // messages never interleave.
                                await _socket.SendAsync(new ArraySegment<byte>(rawMessage, bytesSent, bytesToSend), WebSockets.WebSocketMessageType.Binary, isEndOfMessage, CancellationToken.None);

                                bytesSent += bytesToSend;
                            } while (bytesSent < rawMessage.Length);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed send is logged and the message is lost; the loop carries on
                        // with the queue.
                        log.Error("An error occurred while sending message", ex);
                    }
                }
                catch (OperationCanceledException)
                {
                    log.Debug("Web socket message processing have been cancelled");
                }
                catch (Exception ex)
                {
                    log.Error("An error occurred while processing web socket messages to send", ex);
                }

            }
        }

        /// <summary>
        /// Tries create the client by connecting to the underlying web socket
        /// </summary>
        /// <param name="server">the server to connect to</param>
        /// <param name="client"></param>
        /// <returns></returns>
        public static bool TryCreateClient(Server server, out Client client)
        {
            client = null;
            try
            {
                // A key is required because every message is encrypted with it; the throw routes
                // this case to the common log-and-return-false path.
                if (string.IsNullOrEmpty(server.Key))
                {
                    throw new Exception(server.Name + " server key is empty");
                }

                WebSockets.ClientWebSocket clientWebSocket = new WebSockets.ClientWebSocket();
                // Receive and send buffers match MaximumBufferLength, the same size as the chunks
                // written by the sending loop.
                clientWebSocket.Options.SetBuffer(MaximumBufferLength, MaximumBufferLength);

                string hostname = server.Hostname;
                // When a reverse proxy private IP is set, it replaces the server hostname as the
                // connection target.
                if (!string.IsNullOrEmpty(server.ReverseProxyInformation.PrivateIp))
                {
                    hostname = server.ReverseProxyInformation.PrivateIp;
                }

                Uri uri = new Uri($"ws://{hostname}:{server.ApiPort}");
                log.Debug($"Try connecting to {uri}");
                // Wait blocks the caller until the handshake ends; a connection failure surfaces
                // as an exception caught below, so the method returns false rather than throwing.
                clientWebSocket.ConnectAsync(uri, CancellationToken.None).Wait();

                // Only an open socket gets wrapped; any other state is turned into an exception so
                // it shares the same error path and logging.
                if (clientWebSocket.State == WebSockets.WebSocketState.Open)
                {
                    client = new Client(clientWebSocket, server.Key);
                    log.Debug($"Socket client: {client.UniqueId}");
                }
                else
                {
                    throw new Exception($"Couldn't connect to {uri} [state: {Enum.GetName(typeof(WebSockets.WebSocketState), clientWebSocket.State)}]");
                }

                return true;
            }
            catch (Exception ex)
            {
                log.Error("An error occurred while trying to create web socket client for server " + server.Name, ex);
            }

            return false;
        }

        public bool IsOpened
        {
            get
            {
                return WebSockets.WebSocketState.Open.Equals(_socket.State);
            }
        }

        /// <summary>
        /// Send a message to the client
        /// </summary>
        /// <param name="genericMessage">the message to send to the web socket client</param>
        public bool TrySendMessage(GenericMessage genericMessage)
        {
            // Refuses once Dispose has cancelled the token or the socket is no longer open, since
            // queued messages would never be sent.
            if (!IsOpened || _sendCancellationTokenSource.IsCancellationRequested)
            {
                return false;
            }

            // True means only that the message was queued; the actual send happens later on the
            // sending thread and may still fail there.
            return _messagesToSend.TryAdd(genericMessage);
        }

        /// <summary>
        /// Set by CloseAsync so that a receive interrupted by this client's own close is not logged
        /// as an error.
        /// </summary>
        private bool _isClosing = false;

        /// <summary>
        /// Retrieves the message sent by the web socket client
        /// </summary>
        /// <returns>The decoded message</returns>
        public async Task<GenericMessage> ReceiveMessageAsync()
        {
            // Stays null on a close frame, an unknown type or any failure, so callers get null for
            // every case that yields no message.
            GenericMessage message = null;
            try
            {
                // Use a stringBuilder since the message may be sent by chunks
                StringBuilder sb = new StringBuilder();
                WebSockets.WebSocketReceiveResult result;
                bool isClosedMessageReceived = false;
                do
                {
                    // Each call overwrites the shared buffer, so its bytes are decoded right away
                    // before the next read.
                    result = await _socket.ReceiveAsync(_buffer, CancellationToken.None);
                    if (result.MessageType == WebSockets.WebSocketMessageType.Close)
                    {
                        isClosedMessageReceived = true;
                        break;
                    }
                    else if (result.MessageType != WebSockets.WebSocketMessageType.Binary)
                    {
                        // Text frames are rejected; the sending loop always writes binary frames.
                        throw new Exception("Invalid message type");
                    }

                    sb.Append(Encoding.UTF8.GetString(_internalBuffer, 0, result.Count));
                } while (_socket.State.Equals(WebSockets.WebSocketState.Open) && !result.EndOfMessage);

                if (isClosedMessageReceived)
                {
                    log.Debug($"{UniqueId} - close message has been received");
                    return null;
                }

                WebSocketMessage webSocketMessage = JsonConvert.DeserializeObject<WebSocketMessage>(sb.ToString());
                if (webSocketMessage == null)
                {
                    throw new Exception("Cannot deserialize message as web socket message");
                }

                // The timestamp is checked before decrypting, and its string form is then passed
                // to DecryptString, matching how TryCreate passes it to EncryptString.
                if (SignedMessage.IsToolOldOrTooYoung(webSocketMessage.Timestamp))
                {
                    throw new Exception("Web socket message is too old or too young");
                }

                string messageJson = EncryptionHelper.DecryptString(_key, webSocketMessage.Timestamp.ToString(), webSocketMessage.EncryptedMessage);
                // Only these six types are mapped; any other type is logged, leaves message null
                // and so also triggers the exception below.
                switch (webSocketMessage.Type)
                {
                    case MessageType.Echo:
                        message = JsonConvert.DeserializeObject<EchoMessage>(messageJson);
                        break;

                    case MessageType.DirectoryContentRequest:
                        message = JsonConvert.DeserializeObject<DirectoryContentRequestMessage>(messageJson);
                        break;

                    case MessageType.DirectoryContent:
                        message = JsonConvert.DeserializeObject<DirectoryContentMessage>(messageJson);
                        break;

                    case MessageType.File:
                        message = JsonConvert.DeserializeObject<FileMessage>(messageJson);
                        break;

                    case MessageType.Drive:
                        message = JsonConvert.DeserializeObject<DriveMessage>(messageJson);
                        break;

                    case MessageType.DriveRequest:
                        message = JsonConvert.DeserializeObject<DriveRequestMessage>(messageJson);
                        break;

                    default:
                        log.Error($"Unkown message [type: {webSocketMessage.Type}]");
                        break;
                }

                if(message == null)
                {
                    throw new Exception("Cannot deserialize message");
                }
            }
            catch (Exception ex)
            {
                // Errors are swallowed either way; the flag only controls whether they are logged.
                if(!_isClosing)
                {
                    log.Error($"An error occurred while receiving message for client {UniqueId}", ex);
                }
            }

            return message;
        }

        public async Task CloseAsync()
        {
            try
            {
                if (_socket.State == WebSockets.WebSocketState.Open)
                {
                    _isClosing = true;
                    // CloseOutputAsync sends the close frame without waiting for the peer's; the
                    // socket is not disposed here, so Dispose is still needed.
                    await _socket.CloseOutputAsync(WebSockets.WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None);
                }
            }
            catch (Exception ex)
            {
                log.Error("An error occurred while closing web socket", ex);
            }
        }

        #region Disposable Pattern Application
        private bool disposedValue = false;

        protected virtual void Dispose(bool disposing)
        {
            // Makes repeated Dispose calls do nothing after the first.
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Ends the sending thread, which waits in Take until this token is cancelled.
                    _sendCancellationTokenSource.Cancel();
                    if (_socket != null)
                    {
                        _socket.Dispose();
                        _socket.Abort();
                    }
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
