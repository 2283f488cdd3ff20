/*
 * Configures the Nancy host once at startup and again for each request. At startup it lifts the
 * JSON size limit and adds a wildcard CORS header to responses that lack one. When the license
 * mode is "MA", it also rejects any request whose Authorization header fails JWT validation,
 * answering with a 401 JSON error. Per request, an unhandled exception becomes a 400 JSON
 * ErrorModel carrying the exception message, and each response's Contents value is written to the
 * console.
 */
using System.Linq;
using Calbevex.BELVIZA.DevicePluginService.REST.Models;
using Calbevex.BELVIZA.Licensing;
using Calbevex.BELVIZA.Utilities.JWT;
using Nancy;
using Nancy.Bootstrapper;
using Nancy.Json;
using Nancy.Responses;
using Nancy.TinyIoc;

namespace Calbevex.BELVIZA.DevicePluginService.REST
{
  public class Bootstrapper : DefaultNancyBootstrapper
  {
    protected override void ApplicationStartup(TinyIoCContainer container, IPipelines pipelines)
    {
      // Raises the serializer's length cap to the maximum int so large payloads are not rejected
      // for size.
      JsonSettings.MaxJsonLength = int.MaxValue;

      var jsonSerializer = InternalConfiguration.Serializers; // NEVER remove this line.
      pipelines.AfterRequest += ctx =>
      {
        // Checks first so that a header a route already set is kept, and Add does not try to add a
        // second one.
        if (!ctx.Response.Headers.ContainsKey("Access-Control-Allow-Origin"))
        {
          ctx.Response.Headers.Add("Access-Control-Allow-Origin", "*");
        }
      };

      if (License.LicenseMode == "MA")
      {
        // Returning a response from BeforeRequest ends the request there, while returning null
        // lets routing continue.
        pipelines.BeforeRequest += ctx =>
        {
          var jwtToken = ctx.Request.Headers["Authorization"].FirstOrDefault();

          if (!JwtHelper.ValidateAuthorizationHeader(jwtToken))
          {
            // ErrorModel's builder throws on a null Message, so an empty string is passed to
            // satisfy its validation.
            var validateResponse = ErrorModel.Builder().Message("").Build();

            return new JsonResponse(
              validateResponse,
              new DefaultJsonSerializer())
            { StatusCode = HttpStatusCode.Unauthorized };
          }

          return null;
        };
      }

      base.ApplicationStartup(container, pipelines);
    }
    protected override void RequestStartup(TinyIoCContainer requestContainer, IPipelines pipelines, NancyContext context)
    {
      // Added per request, this handler builds the error with a null StatusCode field, which
      // ErrorModel's validation allows.
      pipelines.OnError.AddItemToEndOfPipeline((ctx, ex) =>
      {
        System.Console.WriteLine(ex.Message);
        var validateResponse = ErrorModel.Builder().Message(ex.Message).StatusCode(null).Build();
        return new JsonResponse(
          validateResponse,
          new DefaultJsonSerializer())
        { StatusCode = HttpStatusCode.BadRequest };

      });
      pipelines.AfterRequest.AddItemToEndOfPipeline(ctx =>
      {
        System.Console.WriteLine(ctx.Response.Contents);
      });
      base.RequestStartup(requestContainer, pipelines, context);
    }
  }
}
