// Stand-in for Nancy's self host, written for this program on HttpListener.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using Nancy.Bootstrapper;
using Nancy.Responses;
using Nancy.TinyIoc;

namespace Nancy.Hosting.Self
{
    /// <summary>
    /// Serves the loaded NancyModule subclasses under the base address, using the loaded DefaultNancyBootstrapper
    /// subclass (else the base class) for the pipelines.
    /// </summary>
    public class NancyHost : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string basePath;
        private readonly TinyIoCContainer container = new TinyIoCContainer();
        private readonly Pipelines pipelines = new Pipelines();
        private readonly List<(Type Module, Route Route)> routes = new List<(Type, Route)>();
        private readonly ConcurrentDictionary<Type, Type> implementations = new ConcurrentDictionary<Type, Type>();
        private List<Type> types;
        private DefaultNancyBootstrapper bootstrapper;

        public NancyHost(Uri baseUri)
        {
            var prefix = baseUri.GetLeftPart(UriPartial.Path).TrimEnd('/') + "/";
            listener.Prefixes.Add(prefix);
            basePath = new Uri(prefix).AbsolutePath.TrimEnd('/');
        }

        public void Start()
        {
            types = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).SelectMany(LoadableTypes).ToList();
            var bootstrapperType = Concrete(typeof(DefaultNancyBootstrapper)).FirstOrDefault(t => t != typeof(DefaultNancyBootstrapper));
            bootstrapper = (DefaultNancyBootstrapper)Activator.CreateInstance(bootstrapperType ?? typeof(DefaultNancyBootstrapper));
            bootstrapper.RunApplicationStartup(container, pipelines);

            // Each module is built once here to learn its routes; a type that cannot load or be built is skipped.
            foreach (var type in Concrete(typeof(NancyModule)).ToList())
            {
                NancyModule module;
                try
                {
                    module = (NancyModule)Create(type);
                }
                catch (Exception)
                {
                    continue;
                }
                routes.AddRange(module.Routes.Select(r => (type, r)));
            }

            listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Stop();
        }

        public void Dispose()
        {
            listener.Close();
        }

        private static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => t != null);
            }
        }

        /// <summary>Loaded concrete types assignable to baseType; a type that throws when inspected is left out.</summary>
        private IEnumerable<Type> Concrete(Type baseType)
        {
            return types.Where(t =>
            {
                try
                {
                    return !t.IsAbstract && !t.IsInterface && baseType.IsAssignableFrom(t);
                }
                catch (Exception)
                {
                    return false;
                }
            });
        }

        /// <summary>Each constructor parameter gets a new instance of the one concrete loaded type assignable to it.</summary>
        private object Create(Type type)
        {
            var parameters = type.GetConstructors()[0].GetParameters();
            var args = parameters.Select(p => Activator.CreateInstance(implementations.GetOrAdd(p.ParameterType, t => Concrete(t).First())));
            return Activator.CreateInstance(type, args.ToArray());
        }

        private void Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    // Stop or Dispose ends GetContext with an exception; the loop condition then ends the thread.
                    continue;
                }
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        private void Handle(HttpListenerContext http)
        {
            try
            {
                var r = http.Request;
                var path = r.Url.AbsolutePath.Substring(basePath.Length);
                var context = new NancyContext { Request = new Request(r.HttpMethod, path, r.Url.Query, r.Headers, r.InputStream) };
                var requestPipelines = new Pipelines(pipelines);
                bootstrapper.RunRequestStartup(container, requestPipelines, context);
                try
                {
                    context.Response = requestPipelines.BeforeRequest.Items.Select(f => f(context)).FirstOrDefault(x => x != null) ?? Dispatch(context);
                    requestPipelines.AfterRequest.Items.ForEach(a => a(context));
                }
                catch (Exception e)
                {
                    context.Response = requestPipelines.OnError.Items.Select(f => f(context, e)).FirstOrDefault(x => x != null)
                        ?? new Response { StatusCode = HttpStatusCode.InternalServerError };
                }
                Write(context.Response, http.Response);
            }
            catch (Exception)
            {
                try
                {
                    http.Response.StatusCode = (int)HttpStatusCode.InternalServerError;
                }
                catch (Exception)
                {
                    // Closed already, by the listener's own answer or for a client that hung up: only this request ends.
                    http.Response.Abort();
                }
            }
            finally
            {
                http.Response.Close();
            }
        }

        private Response Dispatch(NancyContext context)
        {
            var request = context.Request;
            var path = Route.Normalize(request.Path);
            var matches = routes.Where(m => string.Equals(m.Route.Path, path, StringComparison.OrdinalIgnoreCase)).ToList();
            if (matches.Count == 0)
            {
                return new Response { StatusCode = HttpStatusCode.NotFound };
            }
            var match = matches.FirstOrDefault(m => string.Equals(m.Route.Method, request.Method, StringComparison.OrdinalIgnoreCase));
            if (match.Module == null)
            {
                return new Response { StatusCode = HttpStatusCode.MethodNotAllowed };
            }

            var module = (NancyModule)Create(match.Module);
            module.Context = context;
            var route = module.Routes.First(x => x.Method == match.Route.Method && x.Path == match.Route.Path);
            object result = route.Action(new DynamicDictionary());
            switch (result)
            {
                case Response response:
                    return response;
                case Negotiator negotiator:
                    return new JsonResponse(negotiator.Model, new DefaultJsonSerializer()) { StatusCode = negotiator.StatusCode };
                case null:
                    return new Response();
                default:
                    return new JsonResponse(result, new DefaultJsonSerializer());
            }
        }

        /// <summary>The body is rendered first, so a failing serializer still leaves the status unsent.</summary>
        private static void Write(Response response, HttpListenerResponse http)
        {
            var body = new MemoryStream();
            response.Contents(body);
            http.StatusCode = (int)response.StatusCode;
            if (!string.IsNullOrEmpty(response.ContentType))
            {
                http.ContentType = response.ContentType;
            }
            foreach (var header in response.Headers)
            {
                http.AddHeader(header.Key, header.Value);
            }
            http.ContentLength64 = body.Length;
            body.WriteTo(http.OutputStream);
        }
    }
}
