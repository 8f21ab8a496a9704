namespace Api.Models
{
    /// <summary>
    /// How a publishing server is reached behind a reverse proxy
    /// </summary>
    public class ReverseProxyInformation
    {
        /// <summary>
        /// When set, the client connects to this address instead of the server's hostname
        /// </summary>
        public string PrivateIp { get; set; } = string.Empty;
    }
}
