using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Audible.Common;
using AudibleDevicesAppWin32.AudibleReadyDevices.TransferFileToDevice;
using Newtonsoft.Json;
using Xunit;
using WinHttp = Windows.Web.Http;

namespace AudibleWin32Adapter.Tests
{
    /// <summary>
    /// An HTTP server on 127.0.0.1 that answers each request with the next of its responses.
    /// </summary>
    public sealed class TestServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly Queue<Action<HttpListenerResponse>> responses;

        public TestServer(params Action<HttpListenerResponse>[] responses)
        {
            this.responses = new Queue<Action<HttpListenerResponse>>(responses);
            // Binding port 0 makes the OS pick a free port. The socket is stopped again so
            // HttpListener can take that port.
            var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)socket.LocalEndpoint).Port + "/";
            socket.Stop();
            listener.Prefixes.Add(Url);
            listener.Start();
            // Serve runs in the background until Dispose closes the listener.
            Task.Run(Serve);
        }

        public string Url { get; private set; }

        public int Requests { get; private set; }

        public string UserAgent { get; private set; }

        public string Method { get; private set; }

        public string ContentType { get; private set; }

        public string Body { get; private set; }

        public static Action<HttpListenerResponse> Status(int status, string body = "body")
        {
            return response =>
            {
                response.StatusCode = status;
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                response.OutputStream.Write(bytes, 0, bytes.Length);
            };
        }

        private async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    // GetContextAsync throws once the listener is closed, and the return below
                    // ends the loop.
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                // The request's details are recorded before the response is sent. Once the
                // client's await finishes, the test reads them.
                Requests++;
                UserAgent = context.Request.UserAgent;
                Method = context.Request.HttpMethod;
                ContentType = context.Request.ContentType;
                Body = new StreamReader(context.Request.InputStream).ReadToEnd();
                // Each request uses up one queued response, so a test must queue at least as many
                // responses as requests it makes.
                responses.Dequeue()(context.Response);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }

    public class CommonTests
    {
        private static Task<WinHttp.HttpResponseMessage> Send(string url, Dictionary<WinHttp.HttpStatusCode, bool> extraSuccessCodes = null)
        {
            var parameters = new RequestHelper.HttpRequestParameters() { Url = url, Method = WinHttp.HttpMethod.Get, ExtraSuccessCodes = extraSuccessCodes };
            // Retry count 3 with a 10 ms delay keeps the retry tests fast.
            return RequestHelper.SendRequestWithRetry(parameters, 3, TimeSpan.FromMilliseconds(10));
        }

        [Fact]
        public async Task SendRequestWithRetry_TriesA500Again_AndNoOtherFailure()
        {
            // A 500 is retried: two requests, and the second response's body is returned.
            using (var server = new TestServer(TestServer.Status(500), TestServer.Status(200, "licence")))
            {
                var response = await Send(server.Url);
                Assert.Equal("licence", Encoding.UTF8.GetString(await RequestHelper.ReadByteResponse(response)));
                Assert.Equal(2, server.Requests);
                Assert.Equal(RequestHelper.UserAgentHeader, server.UserAgent);
            }

            // A 404 is not retried. Null comes back after one request, and the queued 200 is never
            // served.
            using (var server = new TestServer(TestServer.Status(404), TestServer.Status(200)))
            {
                Assert.Null(await Send(server.Url));
                Assert.Equal(1, server.Requests);
            }

            // An empty URL gives null rather than an exception.
            Assert.Null(await Send(""));
        }

        [Fact]
        public async Task SendRequestWithRetry_SendsTheMethodBodyAndMediaType()
        {
            using (var server = new TestServer(TestServer.Status(200)))
            {
                var parameters = new RequestHelper.HttpRequestParameters() { Url = server.Url, Method = WinHttp.HttpMethod.Post, Content = "--b\r\nlicence\r\n--b--", MediaType = "multipart/form-data", MultipartContentBoundary = "b" };
                Assert.NotNull(await RequestHelper.SendRequestWithRetry(parameters, 1, TimeSpan.Zero));
                Assert.Equal("POST", server.Method);
                // The charset and the boundary are appended to the given media type.
                Assert.Equal("multipart/form-data; charset=utf-8; boundary=b", server.ContentType);
                Assert.Equal("--b\r\nlicence\r\n--b--", server.Body);
            }
        }

        [Fact]
        public async Task SendRequestWithRetry_FollowsTheExtraSuccessCodes()
        {
            using (var server = new TestServer(TestServer.Status(404), TestServer.Status(409)))
            {
                // A code mapped to true comes back as the response, and a code mapped to false
                // gives null. The server holds only two responses, so each Send must make exactly
                // one request.
                var codes = new Dictionary<WinHttp.HttpStatusCode, bool>() { { (WinHttp.HttpStatusCode)404, true }, { (WinHttp.HttpStatusCode)409, false } };
                Assert.Equal((WinHttp.HttpStatusCode)404, (await Send(server.Url, codes)).StatusCode);
                Assert.Null(await Send(server.Url, codes));
            }
        }

        [Fact]
        public async Task ReadByteResponse_UnpacksAGzipBody()
        {
            var packed = new MemoryStream();
            // The GZipStream must be disposed before packed is read, or its final block is never
            // written. ToArray still works after that dispose closes packed.
            using (var gzip = new GZipStream(packed, CompressionMode.Compress))
            {
                // 7 is the byte length of "licence".
                gzip.Write(Encoding.UTF8.GetBytes("licence"), 0, 7);
            }
            using (var server = new TestServer(response =>
            {
                response.AddHeader("Content-Encoding", "gzip");
                response.OutputStream.Write(packed.ToArray(), 0, packed.ToArray().Length);
            }))
            {
                Assert.Equal("licence", Encoding.UTF8.GetString(await RequestHelper.ReadByteResponse(await Send(server.Url))));
            }
        }

        [Fact]
        public void DurationConverter_ReadsWholeMinutes_AndLeavesTheValueForAFloat()
        {
            var settings = new JsonSerializerSettings { Converters = { new DurationConverter() } };
            var request = new TransferFileToDeviceRequest();

            // An integer Duration is read as whole minutes: 90 becomes 1 h 30 min.
            JsonConvert.PopulateObject("{\"Duration\":90}", request, settings);
            Assert.Equal(TimeSpan.FromMinutes(90), request.Duration);

            // The same request is reused. A float leaves Duration unchanged, so it still holds the
            // 90 minutes set above.
            JsonConvert.PopulateObject("{\"Duration\":1.5}", request, settings);
            Assert.Equal(TimeSpan.FromMinutes(90), request.Duration);
        }
    }
}
