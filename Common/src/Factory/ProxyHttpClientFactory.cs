using System.Collections.Generic;
using System.Net;
using System.Net.Http;

namespace Common.Factory
{
    /// <summary>
    /// Flurl client factory that routes requests through the given proxy. A null proxy gives a
    /// default handler, which uses the system proxy settings. The hosts in the given host
    /// addresses reach their address, as with HostAddressHttpClientFactory.
    /// </summary>
    public class ProxyHttpClientFactory : HostAddressHttpClientFactory
    {
        private readonly WebProxy _proxy;
        public ProxyHttpClientFactory(WebProxy proxy, Dictionary<string, string> hostAddresses = null) : base(hostAddresses)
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
