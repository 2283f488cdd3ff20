/*
 * Routes HTTP requests under the /CaptureManager base path to a V3Service. Each handler reads
 * query parameters or binds a PluginModel from the body, checks them with Preconditions, and
 * passes the current Context to the matching service method. Plugin names are checked against the
 * static SupportedPlugins list before the service is called. Some outcomes become HTTP statuses
 * here: an empty plugin list or a NoPlugin error gives 404, and a preview exception with one
 * particular message gives 405. The POST routes that have no result send an empty Response.
 */
using Nancy;
using Nancy.ModelBinding;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Calbevex.BELVIZA.DevicePluginService.REST.Models;
using Calbevex.BELVIZA.DCCI.Device.Api;
using Calbevex.BELVIZA.DevicePluginService.REST.Utils;
using Sharpility.Base;
using Calbevex.BELVIZA.Utilities;

namespace Calbevex.BELVIZA.DevicePluginService.REST.Modules
{
    public sealed class V3Module : NancyModule
    {
        /// <summary>
        /// These are the names accepted by the plugins filter and by POST /active-plugin. Matching
        /// uses List.Contains, so a name must match exactly, including case.
        /// </summary>
        public static readonly List<string> SupportedPlugins = new List<string>
        {
            "Document from File",
            "Demo Finger Capture",
            "Photograph from File",
            "Pin from File",
            "Signature from File",
            "Canon DSLR",
            "Ingenico PinPad",
            "Snapshell",
            "Verifone PinPad",
            "Cross Match Guardian scanner",
            "Cross Match Verifier 300 scanner"
        };
        
        public V3Module(V3Service service) : base("/CaptureManager")
        {
            Get["/ping"] = parameters =>
            {
                return service.PingGet(Context);
            };
            Get["/version"] = parameters =>
            {
                return service.VersionGet(Context);
            };
            Get["/plugins"] = parameters =>
            {
                var deviceType = Parameters.ValueOf<DevType?>(parameters, Context.Request, "deviceType", ParameterType.Query);
                var name = Parameters.ValueOf<string>(parameters, Context.Request, "name", ParameterType.Query);
                if (name != null)
                {
                    // Preconditions.IsNotNull receives null when the name is not in the list, so
                    // an unsupported name is rejected through the same null check as a missing
                    // value. For example, 'Canon DSLR' passes, but 'canon dslr' does not.
                    Preconditions.IsNotNull(SupportedPlugins.Contains(name) ? name : null, $"'plugin.Name' {name} is not supported.");
                }

                var result = service.PluginsGet(Context, deviceType, name);
                // An empty result is reported as a 404 carrying an ErrorModel, not as an empty
                // array.
                if (result.Count == 0) {
                    return Negotiate
                    .WithModel(ErrorModel.Builder().Message("Plugin not found.").StatusCode(null).Build())
                    .WithStatusCode(HttpStatusCode.NotFound);
                }

                return result.ToArray();
            };
            Get["/active-plugin"] = _ =>
            {
                BaseResponseModel result = service.ActivePluginGet(Context);

                // Only an ErrorModel whose message equals the localized NoPlugin string becomes a
                // 404. Other error models are returned with the default status.
                if (result is ErrorModel && result.Message == SR.GetString("NoPlugin"))
                {
                    return Negotiate
                        .WithModel(result)
                        .WithStatusCode(HttpStatusCode.NotFound);
                }

                return result;
            };
            Post["/active-plugin"] = _parameters =>
            {
                var plugin = this.Bind<PluginModel>();

                Preconditions.IsNotNull(plugin, $"Required parameter: 'plugin' is missing at 'ActivePluginPost'");
                Preconditions.IsNotNull(plugin.Name, $"Required parameter: 'plugin.Name' is missing at 'ActivePluginPost'.");
                    // The checks run in this order: body present, Name present, Name supported,
                    // then DeviceType present.
                    Preconditions.IsNotNull(SupportedPlugins.Contains(plugin.Name) ? plugin.Name : null, $"'plugin.Name' {plugin.Name} is not supported.");
                Preconditions.IsNotNull(plugin.DeviceType, $"Required parameter: 'plugin.DeviceType' is missing at 'ActivePluginPost'.");

                service.ActivePluginPost(Context, plugin);
                // Sends an empty content type with no body, and the status is the Response
                // default.
                return new Response() { ContentType = "" };
            };
            Post["/active-plugin/capture"] = _ => 
            {
                return service.ActivePluginCapturePost(Context);
            };
            Get["/active-plugin/preview"] = parameters =>
            {
                try
                {
                    return service.ActivePluginPreviewGet(Context);
                }
                catch (Exception e)
                {
                    // The exception is recognized only by its exact message text. Any other
                    // exception is rethrown.
                    if (e.Message == "Method Not Allowed.")
                    {
                        return Negotiate
                            .WithModel(ErrorModel.Builder().Message("Method Not Allowed.").StatusCode(null).Build())
                            .WithStatusCode(HttpStatusCode.MethodNotAllowed);
                    }

                    throw e;
                }
            };
            Post["/active-plugin/start"] = _ => 
            {
                service.ActivePluginStartPost(Context);
                return new Response() { ContentType = "" };
            };
            Post["/active-plugin/stop"] = _ => 
            {
                service.ActivePluginStopPost(Context);
                return new Response() { ContentType = "" };
            };
            Post["/capture"] = _parameters =>
            {
                var plugin = this.Bind<PluginModel>();

                // Only the presence of a body is checked here. Name and DeviceType reach the
                // service without the supported-name check used by POST /active-plugin.
                Preconditions.IsNotNull(plugin, $"Required parameter: 'plugin' is missing at 'CapturePost'");

                return service.CapturePost(Context, plugin);
            };
        }
    }
}
