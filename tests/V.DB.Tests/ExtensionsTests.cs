/*
 * Holds two test classes. ExtensionsTests checks Task.TimeoutAfter and int.GetStoreProfile.
 * HttpClientExtensionsTests starts an HttpListener on a free loopback port and runs an echo loop
 * in the background that replies with the request's method, body and content type as JSON. The
 * tests then call the HttpClient extension methods and check what the server saw. xUnit constructs
 * the class anew for each test, so every test gets its own listener and client, and Dispose closes
 * both.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using V;
using V.DB.Messages;
using Xunit;

namespace V.DB.Tests
{
    public class ExtensionsTests
    {
        [Fact]
        public async Task TimeoutAfterPassesResultsInTimeAndThrowsWhenLate()
        {
            // A task that is already complete, or one that finishes well inside the limit, passes
            // its result through; the non-generic overload just completes.
            Assert.Equal(1, await Task.FromResult(1).TimeoutAfter(10));
            Assert.Equal(2, await Task.Delay(10).ContinueWith(x => 2).TimeoutAfter(5000));
            await Task.Delay(10).TimeoutAfter(5000);

            // A 5000 delay against a 20 limit must throw TimeoutException, for both the generic
            // and the plain Task overloads.
            await Assert.ThrowsAsync<TimeoutException>(() => Task.Delay(5000).ContinueWith(x => 3).TimeoutAfter(20));
            await Assert.ThrowsAsync<TimeoutException>(() => Task.Delay(5000).TimeoutAfter(20));
        }

        [Fact]
        public void GetStoreProfileReadsThePathId()
        {
            Assert.Equal(PathStoreProfiles.None, 0.GetStoreProfile());
            Assert.Equal(PathStoreProfiles.PublishRequest, 1.GetStoreProfile());
            Assert.Equal(PathStoreProfiles.PublishStored, 2.GetStoreProfile());
            Assert.Equal(PathStoreProfiles.SubscriptionStored, (-1).GetStoreProfile());
        }
    }

    public class HttpClientExtensionsTests : IDisposable
    {
        public class Echo
        {
            public string Method { get; set; }
            public string Body { get; set; }
            public string ContentType { get; set; }
        }

        readonly HttpListener _listener = new HttpListener();
        readonly HttpClient _client = new HttpClient();

        public HttpClientExtensionsTests()
        {
            // Binding to port 0 makes the OS pick a free port; the probe is stopped at once so the
            // HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            // The trailing slash lets relative names such as "p" resolve under the base address,
            // and HttpListener prefixes must end in "/".
            _client.BaseAddress = new Uri($"http://127.0.0.1:{port}/");
            _listener.Prefixes.Add(_client.BaseAddress.ToString());
            _listener.Start();
            // Not awaited: the echo loop keeps running in the background while the tests send
            // requests.
            Task.Run(Serve);
        }

        // Answers each request with its method, body and content type; /fail answers 500.
        async Task Serve()
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                var request = context.Request;
                var echo = new Echo
                {
                    Method = request.HttpMethod,
                    Body = new StreamReader(request.InputStream).ReadToEnd(),
                    ContentType = request.ContentType
                };
                var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(echo));
                // Only the path /fail gets 500; ErrorStatusThrowsUnlessAskedNotTo relies on it.
                context.Response.StatusCode = request.Url.AbsolutePath == "/fail" ? 500 : 200;
                // Every response carries this cookie; CookiesReadsSetCookie reads it back.
                context.Response.AddHeader("Set-Cookie", "session=YWI=; Path=/");
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Close();
            _client.Dispose();
        }

        /// <summary>
        /// Awaits the response and then parses the echoed JSON into an Echo.
        /// </summary>
        async Task<Echo> Read(Task<HttpResponseMessage> response) => await (await response).Content.ReadAsJsonAsync<Echo>();

        [Fact]
        public async Task EachVerbSendsItsMethodAndBody()
        {
            var data = new { A = 1 };
            // The entries pair by index with `responses`. The AsString variants still send
            // application/json, and PatchAsync with no content arrives with an empty body and no
            // content type at all.
            var expected = new List<(string, string, string)>
            {
                ("PATCH", "{\"A\":1}", "application/json"),
                ("PATCH", "raw", "application/json"),
                ("PATCH", "", null),
                ("DELETE", "{\"A\":1}", "application/json"),
                ("DELETE", "raw", "application/json"),
                ("POST", "{\"A\":1}", "application/json"),
                ("POST", "raw", "application/json"),
                ("PUT", "{\"A\":1}", "application/json"),
                ("PUT", "raw", "application/json"),
            };
            // All nine requests start at once, but each task is awaited by index, so arrival order
            // at the listener does not matter.
            var responses = new[]
            {
                _client.PatchJsonAsync("p", data),
                _client.PatchAsStringAsync("p", "raw"),
                _client.PatchAsync("p"),
                _client.DeleteJsonAsync("d", data),
                _client.DeleteAsStringAsync("d", "raw"),
                _client.PostAsJsonAsync("o", data),
                _client.PostAsStringAsync("o", "raw"),
                _client.PutAsJsonAsync("u", data),
                _client.PutAsStringAsync("u", "raw"),
            };

            for (int i = 0; i < responses.Length; i++)
            {
                var echo = await Read(responses[i]);
                // Only the media type is compared; parameters after ";", such as a charset, are
                // cut off.
                Assert.Equal(expected[i], (echo.Method, echo.Body, echo.ContentType?.Split(';')[0]));
            }
            Assert.Equal("GET", (await _client.GetAsJsonAsync<Echo>("g")).Method);
        }

        [Fact]
        public async Task ErrorStatusThrowsUnlessAskedNotTo()
        {
            // By default an error status becomes an HttpRequestException for PATCH, GET and POST
            // alike.
            await Assert.ThrowsAsync<HttpRequestException>(() => _client.PatchAsync("fail"));
            await Assert.ThrowsAsync<HttpRequestException>(() => _client.GetAsJsonAsync<Echo>("fail"));
            await Assert.ThrowsAsync<HttpRequestException>(() => _client.PostAsJsonAsync("fail", 1));

            // Passing false as the third argument returns the 500 response instead of throwing.
            var response = await _client.PostAsJsonAsync("fail", 1, false);
            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        }

        [Fact]
        public async Task CookiesReadsSetCookie()
        {
            var response = await _client.GetAsync("c");

            // Only the name and value are expected; the "Path=/" attribute does not become an
            // entry.
            Assert.Equal(new Dictionary<string, string> { ["session"] = "YWI=" }, response.Cookies(_client.BaseAddress));
        }
    }
}
