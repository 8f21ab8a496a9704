using Api.Models;

namespace Api
{
    /// <summary>
    /// A publishing server: where the WebSocket client connects and the shared secret that signs
    /// and encrypts the messages exchanged with it.
    /// </summary>
    public class Server
    {
        public string Name { get; set; } = string.Empty;
        public string Hostname { get; set; } = string.Empty;

        /// <summary>
        /// The shared secret
        /// </summary>
        public string Key { get; set; } = string.Empty;
        public int ApiPort { get; set; }

        /// <summary>
        /// Never null: an empty instance means no reverse proxy
        /// </summary>
        public ReverseProxyInformation ReverseProxyInformation { get; set; } = new ReverseProxyInformation();
    }
}
