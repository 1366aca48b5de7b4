/*
 * Checks the Post, Get and PostFiles helpers against LocalServer. LocalServer is an HttpListener
 * on a free loopback port that answers a single request and records its method, path with query,
 * content type and body. Each test calls a helper, awaits the parsed reply, then checks both the
 * reply and what the server recorded. The expected paths begin with the api/sims_apis/v2/sims_app
 * prefix that the collection fixture stores in SharedObjects.ApiUrlPath.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Common.Extensions;
using Common.Models;
using Common.Shared;
using GalroLin.Models.App;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GalroLin.Tests
{
    /// <summary>
    /// The server calls: each helper reaches {school url}/api/sims_apis/v2/sims_app/{endpoint} with
    /// the caller's query and body, and hands back the parsed reply or the failure.
    /// </summary>
    [Collection("Common")]
    public class CommonApiTests
    {
        [Fact]
        public async Task PostSendsTheBodyAsJsonToTheEndpointWithTheQuery()
        {
            using var server = new LocalServer(200, "{\"status\":\"success\"}");
            var body = new MultiSimsIds
            {
                Records = new List<MultiSimsIds.Record> { new MultiSimsIds.Record { GalroLinId = "41", SimsId = new List<string> { "7" }, Type = "Clazz" } }
            };

            // The anonymous object becomes the query string, and the body is serialised as JSON.
            var result = await server.Url.Post<MultiSimsIds.Response>("update_sims_id", body, new { Application_Form_ID = 12 });

            Assert.Equal(SharedEnums.ApiStatus.Success, result.status);
            Assert.Equal("success", result.data.Status);
            Assert.Equal("POST", server.Method);
            Assert.Equal("/api/sims_apis/v2/sims_app/update_sims_id?Application_Form_ID=12", server.PathAndQuery);
            // The records come out under the JSON names pelvania_id and sims_id, with sims_id as
            // an array.
            var record = JObject.Parse(server.Body)["records"]![0]!;
            Assert.Equal("41", (string)record["pelvania_id"]);
            Assert.Equal("7", (string)record["sims_id"]![0]);
        }

        [Fact]
        public async Task GetWithNamedEndpointReadsATopLevelArray()
        {
            using var server = new LocalServer(200, "[{\"sims_id\":\"3\",\"question\":\"Q1\"}]");

            // A null query value is left out: page does not appear in the expected "?form_id=5".
            // The reply is a bare array, read straight into the list.
            var result = await server.Url.Get<List<TransitionDataItemReply>>(endpoint: "transition_tool_questions", queryParams: new { form_id = 5, page = (int?)null });

            Assert.Equal(SharedEnums.ApiStatus.Success, result.status);
            Assert.Equal("Q1", result.data.Single().Question);
            Assert.Equal("GET", server.Method);
            Assert.Equal("/api/sims_apis/v2/sims_app/transition_tool_questions?form_id=5", server.PathAndQuery);
        }

        [Fact]
        public async Task FailedReplyGivesErrorAndKeepsTheStatusCode()
        {
            using var server = new LocalServer(500, "{\"error\":\"boom\"}");

            // A null body goes out as the JSON text "null", as checked at the end of this test.
            var result = await server.Url.Post<MultiSimsIds.Response>(endpoint: "staff_read_notification", bodyData: null, queryParams: new { admissions_aspect_id = "9" });

            Assert.Equal(SharedEnums.ApiStatus.Error, result.status);
            Assert.Null(result.data);
            Assert.NotNull(result.exception);
            // A failed reply leaves data null and sets exception. It also keeps the status code as
            // text in SharedObjects.StatusCode.
            Assert.Equal("500", SharedObjects.StatusCode);
            Assert.Equal("null", server.Body);
        }

        [Fact]
        public async Task PostFilesSendsTheFormFieldsAndEveryFile()
        {
            using var server = new LocalServer(200, "{\"status\":\"success\",\"url\":\"http://127.0.0.1/r.html\"}");
            var files = new List<PostFile>
            {
                new PostFile { Key = "multiple_files[]", Name = "1_Debug_Log.txt", Stream = new MemoryStream(Encoding.UTF8.GetBytes("debug text")) },
                new PostFile { Key = "multiple_files[]", Name = "1_Event_Log.txt", Stream = new MemoryStream(Encoding.UTF8.GetBytes("event text")) }
            };

            // Both files share the key "multiple_files[]". The two trailing arguments are passed
            // as null.
            var result = await server.Url.PostFiles<PostFileResponse>(files, "upload_sims_log", new { publisher_name = "Log" }, null, null);

            Assert.Equal("http://127.0.0.1/r.html", result.data.Url);
            Assert.Equal("/api/sims_apis/v2/sims_app/upload_sims_log", server.PathAndQuery);
            Assert.StartsWith("multipart/form-data", server.ContentType);
            // The multipart body has to carry the form field, a file name and both files'
            // contents.
            Assert.Contains("name=publisher_name", server.Body);
            Assert.Contains("filename=1_Event_Log.txt", server.Body);
            Assert.Contains("debug text", server.Body);
            Assert.Contains("event text", server.Body);
        }

        /// <summary>
        /// Only question is mapped. Newtonsoft ignores the reply's sims_id field because no
        /// property matches it.
        /// </summary>
        public class TransitionDataItemReply
        {
            [Newtonsoft.Json.JsonProperty("question")]
            public string Question { get; set; }
        }

        /// <summary>
        /// Answers one request on a free port of 127.0.0.1 with a fixed status and body, and keeps
        /// what was asked.
        /// </summary>
        internal sealed class LocalServer : IDisposable
        {
            private readonly HttpListener _listener = new HttpListener();
            private readonly Task _serving;

            public LocalServer(int statusCode, string reply)
            {
                // Binding to port 0 lets the system pick a free port, which is read and then
                // released so HttpListener can take it.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();

                Url = $"http://127.0.0.1:{port}/";
                // HttpListener requires a prefix that ends in "/", which Url does.
                _listener.Prefixes.Add(Url);
                _listener.Start();
                // Serves exactly one request and then finishes.
                _serving = Task.Run(async () =>
                {
                    var context = await _listener.GetContextAsync();
                    Method = context.Request.HttpMethod;
                    PathAndQuery = context.Request.Url!.PathAndQuery;
                    ContentType = context.Request.ContentType;
                    // The request is read in full and the properties are set before the response
                    // is written. The awaited helper therefore returns only after they hold their
                    // values.
                    using (var reader = new StreamReader(context.Request.InputStream))
                    {
                        Body = await reader.ReadToEndAsync();
                    }

                    byte[] bytes = Encoding.UTF8.GetBytes(reply);
                    context.Response.StatusCode = statusCode;
                    context.Response.ContentType = "application/json";
                    await context.Response.OutputStream.WriteAsync(bytes);
                    context.Response.Close();
                });
            }

            public string Url { get; }
            public string Method { get; private set; }
            public string PathAndQuery { get; private set; }
            public string ContentType { get; private set; }
            public string Body { get; private set; }

            public void Dispose()
            {
                // Waits up to 5 seconds for the serving task, so a test that made no request is
                // not held forever, and then stops the listener.
                _serving.Wait(TimeSpan.FromSeconds(5));
                _listener.Close();
            }
        }
    }
}
