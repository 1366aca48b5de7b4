using System.Net;
using System.Net.Http;
using Common.Factory;
using Xunit;

namespace GalroLin.Tests
{
    /// <summary>Job 2: the proxy the connection settings save is the one every server call goes through.</summary>
    public class ProxyTests
    {
        [Fact]
        public void ClientFactoryRoutesThroughTheSavedProxyOrNone()
        {
            var proxy = new WebProxy("127.0.0.1", 3128);

            var handler = (HttpClientHandler)new ProxyHttpClientFactory(proxy).CreateMessageHandler();
            var direct = (HttpClientHandler)new ProxyHttpClientFactory(null).CreateMessageHandler();

            Assert.True(handler.UseProxy);
            Assert.Same(proxy, handler.Proxy);
            Assert.Null(direct.Proxy);
        }
    }
}
