using Flurl.Http.Configuration;
using System.Net;
using System.Net.Http;

namespace Common.Factory
{
    /// <summary>
    /// Flurl client factory that routes requests through the given proxy. A null proxy gives a
    /// default handler, which uses the system proxy settings.
    /// </summary>
    public class ProxyHttpClientFactory : DefaultHttpClientFactory
    {
        private readonly WebProxy _proxy;
        public ProxyHttpClientFactory(WebProxy proxy)
        {
            _proxy = proxy;
        }

        public override HttpMessageHandler CreateMessageHandler()
        {
            if (_proxy != null)
            {
                return new HttpClientHandler { Proxy = _proxy, UseProxy = true };
            }

            return new HttpClientHandler();
        }
    }
}
