using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Common.Extensions;
using Common.Factory;
using Common.Shared;
using Flurl.Http;
using GalroLin.Models.App;
using Xunit;

namespace GalroLin.Tests
{
    /// <summary>The proxy the connection settings save is the one every server call goes through.</summary>
    [Collection("Common")]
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

        /// <summary>
        /// A proxy saved after a host was called carries the next call to that host: the proxy is
        /// a loopback listener that answers the first request it is sent and keeps its request line.
        /// </summary>
        [Fact]
        public async Task SavedProxyCarriesTheNextCallToAHostAlreadyCalled()
        {
            using var server = new CommonApiTests.LocalServer(200, "{\"status\":\"success\"}");
            var proxy = new TcpListener(IPAddress.Loopback, 0);
            proxy.Start();
            var requestLine = Task.Run(async () =>
            {
                using var client = await proxy.AcceptTcpClientAsync();
                var stream = client.GetStream();
                var line = await new StreamReader(stream).ReadLineAsync();
                await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: 2\r\nConnection: close\r\n\r\n{}"));
                return line;
            });

            try
            {
                ApiExtensions.ConfigureProxy(null);
                Assert.Equal(SharedEnums.ApiStatus.Success, (await server.Url.Get<MultiSimsIds.Response>("properties")).status);

                ApiExtensions.ConfigureProxy(new WebProxy("127.0.0.1", ((IPEndPoint)proxy.LocalEndpoint).Port));
                Assert.Equal(SharedEnums.ApiStatus.Success, (await server.Url.Get<MultiSimsIds.Response>("properties")).status);

                Assert.Equal($"GET {server.Url}api/sims_apis/v2/sims_app/properties HTTP/1.1", await requestLine);
            }
            finally
            {
                proxy.Stop();
                ApiExtensions.ConfigureProxy(null);
                FlurlHttp.GlobalSettings.ResetDefaults();
            }
        }
    }
}
