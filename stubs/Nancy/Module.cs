// Stand-in for Nancy's modules, routes, negotiation, bootstrapper and pipelines, written for this program.
using System;
using System.Collections.Generic;
using Nancy.Bootstrapper;
using Nancy.Responses;
using Nancy.TinyIoc;

namespace Nancy
{
    internal class Route
    {
        public string Method;
        public string Path;
        public Func<dynamic, dynamic> Action;

        /// <summary>"/" followed by the non-empty segments, so "/A/" + "/" is "/A".</summary>
        public static string Normalize(string path)
        {
            return "/" + string.Join("/", path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries));
        }
    }

    public abstract class NancyModule
    {
        internal readonly List<Route> Routes = new List<Route>();

        protected NancyModule(string modulePath)
        {
            Get = new RouteBuilder("GET", modulePath, Routes);
            Post = new RouteBuilder("POST", modulePath, Routes);
        }

        public RouteBuilder Get { get; }

        public RouteBuilder Post { get; }

        /// <summary>Set by the host before a route runs.</summary>
        public NancyContext Context { get; set; }

        public Request Request => Context.Request;

        public IResponseFormatter Response { get; } = new ResponseFormatter();

        public Negotiator Negotiate => new Negotiator();

        public class RouteBuilder
        {
            private readonly string method;
            private readonly string modulePath;
            private readonly List<Route> routes;

            internal RouteBuilder(string method, string modulePath, List<Route> routes)
            {
                this.method = method;
                this.modulePath = modulePath;
                this.routes = routes;
            }

            public Func<dynamic, dynamic> this[string path]
            {
                set => routes.Add(new Route { Method = method, Path = Route.Normalize(modulePath + "/" + path), Action = value });
            }
        }
    }

    public class NancyInternalConfiguration
    {
        public IList<Type> Serializers { get; } = new List<Type> { typeof(DefaultJsonSerializer) };
    }

    /// <summary>The host uses a subclass of this found among the loaded types, else this class itself.</summary>
    public class DefaultNancyBootstrapper
    {
        protected NancyInternalConfiguration InternalConfiguration { get; } = new NancyInternalConfiguration();

        protected virtual void ApplicationStartup(TinyIoCContainer container, IPipelines pipelines)
        {
        }

        protected virtual void RequestStartup(TinyIoCContainer requestContainer, IPipelines pipelines, NancyContext context)
        {
        }

        internal void RunApplicationStartup(TinyIoCContainer container, IPipelines pipelines) => ApplicationStartup(container, pipelines);

        internal void RunRequestStartup(TinyIoCContainer container, IPipelines pipelines, NancyContext context) => RequestStartup(container, pipelines, context);
    }
}

namespace Nancy.Responses
{
    /// <summary>Rendered by the host as JSON of Model with StatusCode.</summary>
    public class Negotiator
    {
        public object Model { get; private set; }

        public HttpStatusCode StatusCode { get; private set; } = HttpStatusCode.OK;

        public Negotiator WithModel(object model)
        {
            Model = model;
            return this;
        }

        public Negotiator WithStatusCode(HttpStatusCode statusCode)
        {
            StatusCode = statusCode;
            return this;
        }
    }
}

namespace Nancy.Bootstrapper
{
    public interface IPipelines
    {
        /// <summary>In order; the first non-null Response ends the request before any route runs.</summary>
        Pipeline<Func<NancyContext, Response>> BeforeRequest { get; set; }

        /// <summary>Run after the response is set (not after an error).</summary>
        Pipeline<Action<NancyContext>> AfterRequest { get; set; }

        /// <summary>Run when the request throws; the first non-null Response is sent, else a 500.</summary>
        Pipeline<Func<NancyContext, Exception, Response>> OnError { get; set; }
    }

    public class Pipeline<T>
    {
        public List<T> Items { get; } = new List<T>();

        public void AddItemToEndOfPipeline(T item) => Items.Add(item);

        public static Pipeline<T> operator +(Pipeline<T> pipeline, T item)
        {
            pipeline.Items.Add(item);
            return pipeline;
        }
    }

    internal class Pipelines : IPipelines
    {
        public Pipelines()
        {
        }

        /// <summary>A copy, so per-request additions leave the application's pipelines alone.</summary>
        public Pipelines(IPipelines source)
        {
            BeforeRequest.Items.AddRange(source.BeforeRequest.Items);
            AfterRequest.Items.AddRange(source.AfterRequest.Items);
            OnError.Items.AddRange(source.OnError.Items);
        }

        public Pipeline<Func<NancyContext, Response>> BeforeRequest { get; set; } = new Pipeline<Func<NancyContext, Response>>();

        public Pipeline<Action<NancyContext>> AfterRequest { get; set; } = new Pipeline<Action<NancyContext>>();

        public Pipeline<Func<NancyContext, Exception, Response>> OnError { get; set; } = new Pipeline<Func<NancyContext, Exception, Response>>();
    }
}

namespace Nancy.TinyIoc
{
    /// <summary>Only handed to the bootstrapper's startup methods; nothing is registered in it.</summary>
    public class TinyIoCContainer
    {
    }
}
