/*
 * WebClient subclass that sends a UTF-8 JSON content type by default and applies a per-request
 * timeout in milliseconds (5000 unless given) to every WebRequest it creates.
 */
using System;
using System.Net;
using System.Text;

namespace Api
{
    public class ApiWebClient : WebClient
    {
        public int Timeout { get; set; }

        public ApiWebClient() : this(5000) { }

        public ApiWebClient(int timeout)
        {
            Timeout = timeout;
            Headers[HttpRequestHeader.ContentType] = "application/json; charset=utf-8";
            Encoding = Encoding.UTF8;
        }

        protected override WebRequest GetWebRequest(Uri address)
        {
            var request = base.GetWebRequest(address);
            if (request != null)
            {
                request.Timeout = Timeout;
            }
            return request;
        }
    }
}
