using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Common.Factory
{
    /// <summary>
    /// Sends a request for a host named in the settings' host addresses to that host's address:
    /// the scheme, host and port are replaced, the path and query kept. Other hosts, and every
    /// host when there is no map, are called as they are.
    /// </summary>
    public class HostAddressHandler : DelegatingHandler
    {
        private readonly Dictionary<string, string> _hostAddresses;
        public HostAddressHandler(Dictionary<string, string> hostAddresses, HttpMessageHandler innerHandler) : base(innerHandler)
        {
            _hostAddresses = hostAddresses;
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (_hostAddresses != null && request.RequestUri != null && _hostAddresses.TryGetValue(request.RequestUri.Host, out var address))
            {
                var target = new Uri(address);
                request.RequestUri = new UriBuilder(request.RequestUri) { Scheme = target.Scheme, Host = target.Host, Port = target.Port }.Uri;
            }

            return base.SendAsync(request, cancellationToken);
        }
    }
}
