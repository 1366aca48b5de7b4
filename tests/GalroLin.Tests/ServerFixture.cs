using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace GalroLin.Tests
{
    /// <summary>
    /// Starts the web server stand-in (stubs/Server, built with the solution) on a free loopback
    /// port and stops it after the tests. Url is the school url to give the app.
    /// </summary>
    public sealed class ServerFixture : IDisposable
    {
        private readonly Process _server;

        public string Url { get; }

        public ServerFixture()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Url = $"http://{IPAddress.Loopback}:{((IPEndPoint)listener.LocalEndpoint).Port}/";
            listener.Stop();

            var start = new ProcessStartInfo("dotnet")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            foreach (var arg in new[] { ServerDll(), "--urls", Url.TrimEnd('/'), "--Logging:LogLevel:Default=Warning" })
            {
                start.ArgumentList.Add(arg);
            }

            _server = Process.Start(start);
            // The server's output is drained so that it never blocks on a full pipe.
            _server.OutputDataReceived += (_, _) => { };
            _server.ErrorDataReceived += (_, _) => { };
            _server.BeginOutputReadLine();
            _server.BeginErrorReadLine();

            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
            for (var waited = 0; waited < 30_000 && !_server.HasExited; waited += 200)
            {
                try
                {
                    if (client.GetAsync(Url).GetAwaiter().GetResult().IsSuccessStatusCode)
                    {
                        return;
                    }
                }
                catch (HttpRequestException)
                {
                }
                catch (TaskCanceledException)
                {
                }

                Thread.Sleep(200);
            }

            Dispose();
            throw new InvalidOperationException($"The server stand-in did not answer at {Url}");
        }

        /// <summary>
        /// stubs/Server/bin/&lt;configuration&gt;/net10.0/Server.dll, the configuration being the
        /// tests' own.
        /// </summary>
        private static string ServerDll()
        {
            var output = new DirectoryInfo(AppContext.BaseDirectory);
            var root = output;
            while (root != null && !File.Exists(Path.Combine(root.FullName, "GalroLin.sln")))
            {
                root = root.Parent;
            }

            return Path.Combine(root?.FullName ?? ".", "stubs", "Server", "bin", output.Parent?.Name ?? "Debug", "net10.0", "Server.dll");
        }

        public void Dispose()
        {
            if (!_server.HasExited)
            {
                _server.Kill(true);
                _server.WaitForExit();
            }

            _server.Dispose();
        }
    }

    /// <summary>
    /// Tests in [Collection("Server")] share one running stand-in, and the logs and settings that
    /// CommonFixture starts, so they run apart from the other tests.
    /// </summary>
    [CollectionDefinition("Server", DisableParallelization = true)]
    public class ServerCollection : ICollectionFixture<ServerFixture>, ICollectionFixture<CommonFixture>
    {
    }
}
