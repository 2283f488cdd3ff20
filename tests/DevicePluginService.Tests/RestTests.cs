/*
 * Hosts the CaptureManager REST modules on a NancyHost at a loopback port and sends them real HTTP
 * requests. The tests check status codes, the JSON message text, the CORS header, and the
 * Authorization check in MA license mode. The constructor picks the port, each test calls
 * StartHost before sending, and Dispose stops the host. xUnit makes a new instance for every test,
 * so each test gets its own port and host. Dispose also clears the static License.LicenseMode so
 * that MA mode does not carry into later tests.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using Calbevex.BELVIZA.DevicePluginService.REST;
using Calbevex.BELVIZA.Licensing;
using Nancy.Hosting.Self;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DevicePluginService.Tests
{
    /// <summary>
    /// The program's REST modules and bootstrapper on the replacement host, on a free loopback port.
    /// </summary>
    public class RestTests : IDisposable
    {
        private readonly HttpClient _client = new HttpClient();
        private readonly string _baseAddress;
        private NancyHost _host;

        public RestTests()
        {
            // Binding to port 0 lets the OS choose an unused port. The probe is stopped at once so
            // that the host can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            _baseAddress = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/CaptureManager/";
            probe.Stop();
        }

        private void StartHost()
        {
            // The host serves the modules and bootstrapper of the assemblies already loaded.
            GC.KeepAlive(typeof(Bootstrapper));
            _host = new NancyHost(new Uri(_baseAddress.Replace("CaptureManager/", "")));
            _host.Start();
        }

        public void Dispose()
        {
            _host?.Dispose();
            License.LicenseMode = null;
        }

        private static string Message(HttpResponseMessage response)
        {
            // Every response checked here is a JSON object with a string message field. Result
            // blocks until the body is read.
            return (string)JObject.Parse(response.Content.ReadAsStringAsync().Result)["message"];
        }

        private static string Token(DateTime expires)
        {
            // Base64url as used in JWTs: padding is dropped, and + and / become - and _.
            Func<string, string> encode = text => Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            // Seconds since the Unix epoch; for example, 1970-01-01 00:01:40 UTC gives 100.
            long exp = (long)(expires - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            // The header and the signature are fixed. Only exp changes between the expired and the
            // valid token, so that is the one thing the MA test varies.
            return "Bearer " + encode("{\"alg\":\"HS256\"}") + "." + encode("{\"exp\":" + exp + "}") + ".c2lnbmF0dXJl";
        }

        [Fact]
        public void PingAndVersionAnswerWithTheCorsHeader()
        {
            StartHost();

            HttpResponseMessage ping = _client.GetAsync(_baseAddress + "ping").Result;
            Assert.Equal(HttpStatusCode.OK, ping.StatusCode);
            // The header must be present with exactly one value, *.
            Assert.Equal("*", ping.Headers.GetValues("Access-Control-Allow-Origin").Single());
            Assert.Equal("ACK", Message(ping));

            HttpResponseMessage version = _client.GetAsync(_baseAddress + "version").Result;
            // The version message is the four-part assembly version of the Bootstrapper's
            // assembly, for example 1.2.3.4.
            Assert.Equal(typeof(Bootstrapper).Assembly.GetName().Version.ToString(), Message(version));
        }

        [Fact]
        public void AFailedPreconditionAnswers400WithItsMessage()
        {
            StartHost();

            // The device type is given in lower case, and the plugin name is one the photo type
            // does not list.
            HttpResponseMessage plugins = _client.GetAsync(_baseAddress + "plugins?deviceType=photo&name=Scanner%20X").Result;
            Assert.Equal(HttpStatusCode.BadRequest, plugins.StatusCode);
            // The failed check's message becomes the response's message text, unchanged.
            Assert.Equal("'plugin.Name' Scanner X is not supported.", Message(plugins));

            // An empty JSON object carries no plugin name, so the required-parameter check fails.
            HttpResponseMessage activePlugin = _client.PostAsync(_baseAddress + "active-plugin", new StringContent("{}", Encoding.UTF8, "application/json")).Result;
            Assert.Equal(HttpStatusCode.BadRequest, activePlugin.StatusCode);
            Assert.Equal("Required parameter: 'plugin.Name' is missing at 'ActivePluginPost'.", Message(activePlugin));
        }

        [Fact]
        public void ABodylessPostTheListenerAnswersItselfLeavesTheHostServing()
        {
            StartHost();
            var uri = new Uri(_baseAddress);
            // A raw socket sends a hand-written request whose only header is Host.
            using (var socket = new TcpClient(uri.Host, uri.Port))
            {
                // No Content-Length: the listener answers 411 on its own and still hands the request on.
                var request = Encoding.ASCII.GetBytes("POST " + uri.AbsolutePath + "active-plugin/start HTTP/1.1\r\nHost: " + uri.Authority + "\r\n\r\n");
                socket.GetStream().Write(request, 0, request.Length);
                // One read of up to 1024 bytes waits for the listener's reply before the socket is
                // closed.
                socket.GetStream().Read(new byte[1024], 0, 1024);
            }

            // A later ordinary request still gets 200 from the same host.
            Assert.Equal(HttpStatusCode.OK, _client.GetAsync(_baseAddress + "ping").Result.StatusCode);
        }

        [Fact]
        public void InMaModeOnlyARequestWithAValidTokenPasses()
        {
            // The mode is set before the host starts, and Dispose clears it again.
            License.LicenseMode = "MA";
            StartHost();
            Func<string, HttpStatusCode> ping = authorization =>
            {
                var request = new HttpRequestMessage(HttpMethod.Get, _baseAddress + "ping");
                if (authorization != null)
                {
                    request.Headers.TryAddWithoutValidation("Authorization", authorization);
                }
                return _client.SendAsync(request).Result.StatusCode;
            };

            // No header and a token that expired five minutes ago both give 401. A token expiring
            // five minutes ahead gives 200.
            Assert.Equal(HttpStatusCode.Unauthorized, ping(null));
            Assert.Equal(HttpStatusCode.Unauthorized, ping(Token(DateTime.UtcNow.AddMinutes(-5))));
            Assert.Equal(HttpStatusCode.OK, ping(Token(DateTime.UtcNow.AddMinutes(5))));
        }
    }
}
