/*
 * Tests message signing against a server key, the timestamp window of signed messages, the
 * encrypted WebSocket envelope and the client timeout. A signature holds only for the key that
 * made it and only while its timestamp is recent. The envelope keeps the message type readable and
 * encrypts the body with the key and the envelope timestamp.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Api.WebSocket;
using Api.WebSocket.Messages;
using Newtonsoft.Json;
using Xunit;

namespace Api.Tests
{
    public class MessageTests
    {
        private readonly Server server = new Server { Name = "server", Key = "secret" };

        [Fact]
        public void A_signed_message_is_valid_with_its_key_only()
        {
            var message = new SignedMessage("hello");
            message.Sign(server);

            Assert.True(message.IsSignatureValid(server));
            // A server with a different key rejects the same signature.
            Assert.False(message.IsSignatureValid(new Server { Key = "other" }));
        }

        [Fact]
        public void A_signed_message_300_seconds_old_is_refused()
        {
            // The old timestamp is set before signing, so the signature matches, yet the message
            // is still refused for its age.
            var message = new SignedMessage("hello") { Timestamp = SignedMessage.GetTimestamp(DateTime.UtcNow.AddSeconds(-300)) };
            message.Sign(server);

            Assert.False(message.IsSignatureValid(server));
            // A timestamp 299 seconds ahead is still accepted, while one 300 seconds back is not.
            Assert.False(SignedMessage.IsToolOldOrTooYoung(SignedMessage.GetTimestamp(DateTime.UtcNow.AddSeconds(299))));
        }

        [Fact]
        public void A_websocket_message_carries_its_type_and_the_message_encrypted_with_key_and_timestamp()
        {
            Assert.True(WebSocketMessage.TryCreate(new EchoMessage { Text = "ping" }, "secret", out var message));
            // Parses the raw UTF-8 bytes as JSON, the same way the receiving side would.
            var received = JsonConvert.DeserializeObject<WebSocketMessage>(System.Text.Encoding.UTF8.GetString(message.GetRawMessage()));

            Assert.Equal(MessageType.Echo, received.Type);
            Assert.DoesNotContain("ping", received.EncryptedMessage);
            // Decryption takes the key plus the envelope timestamp as text.
            string json = EncryptionHelper.DecryptString("secret", received.Timestamp.ToString(), received.EncryptedMessage);
            Assert.Equal("ping", JsonConvert.DeserializeObject<EchoMessage>(json).Text);
        }

        [Fact]
        public void ApiWebClient_gives_up_after_its_timeout()
        {
            // Port 0 lets the system choose a free port; the listener accepts connections but
            // never answers, so the request can only end by timing out.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                var watch = Stopwatch.StartNew();
                var error = Assert.Throws<WebException>(() => new ApiWebClient(300).DownloadString("http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/"));

                Assert.Equal(WebExceptionStatus.Timeout, error.Status);
                // The lower bound shows the client waited roughly its 300 ms; the upper bound
                // leaves room for slow machines.
                Assert.InRange(watch.ElapsedMilliseconds, 250, 4000);
            }
            finally
            {
                // Stopping in finally frees the port even when an assertion fails.
                listener.Stop();
            }
        }
    }
}
