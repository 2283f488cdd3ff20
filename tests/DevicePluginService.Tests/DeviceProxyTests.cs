/*
 * Checks that DeviceProxy sends device calls over HTTP to a workstation listener and turns its
 * JSON replies into results. A background task answers exactly two requests, in arrival order,
 * with a fixed INITIALIZE reply and then a fixed CAPTURE reply. It records each request's method
 * and raw URL in a list shared with the test thread. The test checks that list by index after each
 * proxy call, so Initialize must reach the listener first and Capture second.
 */
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Calbevex.BELVIZA.DevicePluginService.Proxy;
using Xunit;

namespace DevicePluginService.Tests
{
    public class DeviceProxyTests
    {
        [Fact]
        public void ForwardsToTheWorkstationAndReadsItsReplies()
        {
            // The workstation that DeviceProxyConfig.xml in the test output names for every device type.
            var requests = new List<string>();
            using (var workstation = new HttpListener())
            {
                workstation.Prefixes.Add("http://127.0.0.1:9911/");
                workstation.Start();
                // GetContext blocks until a request arrives, so the loop pairs the first reply
                // with Initialize and the second with Capture.
                Task serve = Task.Run(() =>
                {
                    foreach (string reply in new[] { "{\"command\":\"INITIALIZE\",\"status\":\"SUCCESS\",\"message\":\"ready\"}", "{\"command\":\"CAPTURE\",\"status\":\"SUCCESS\",\"image\":\"AAEC\"}" })
                    {
                        HttpListenerContext context = workstation.GetContext();
                        // The entry is added before the reply is written, so it is already in the
                        // list when the proxy call returns and the test reads it.
                        requests.Add(context.Request.HttpMethod + " " + context.Request.RawUrl);
                        byte[] body = Encoding.UTF8.GetBytes(reply);
                        context.Response.ContentType = "application/json";
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                });

                // The template type is set to Photo before useProxy is asserted, so the check
                // applies to the Photo setting.
                DeviceProxy.setTemplateType("Photo");
                Assert.True(DeviceProxy.useProxy());

                var initialized = DeviceProxy.Initialize("Photo", "Photograph from File");
                // The space in the plugin name arrives percent-encoded as %20 in the query string.
                Assert.Equal("POST /CaptureManager/Initialize?deviceType=Photo&pluginName=Photograph%20from%20File", requests[0]);
                Assert.Equal("SUCCESS", initialized.Status);
                Assert.Equal("ready", initialized.Message);

                var captured = DeviceProxy.Capture(true);
                // The auto-crop flag appears in the query as .NET's bool text, True.
                Assert.Equal("GET /CaptureManager/Capture?autoCrop=True", requests[1]);
                Assert.Equal("AAEC", captured.Image);
                // Waiting makes sure both exchanges finished, and rethrows any listener failure,
                // before the listener is disposed.
                serve.Wait();
            }
        }
    }
}
