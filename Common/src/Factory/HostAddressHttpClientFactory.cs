using Flurl.Http.Configuration;
using System.Collections.Generic;
using System.Net.Http;

namespace Common.Factory
{
    /// <summary>
    /// Flurl client factory whose clients send through a HostAddressHandler, so the hosts in the
    /// given host addresses reach their address. Its handler is Flurl's default one.
    /// </summary>
    public class HostAddressHttpClientFactory : DefaultHttpClientFactory
    {
        private readonly Dictionary<string, string> _hostAddresses;
        public HostAddressHttpClientFactory(Dictionary<string, string> hostAddresses)
        {
            _hostAddresses = hostAddresses;
        }

        public override HttpClient CreateHttpClient(HttpMessageHandler handler)
        {
            return base.CreateHttpClient(new HostAddressHandler(_hostAddresses, handler));
        }
    }
}
